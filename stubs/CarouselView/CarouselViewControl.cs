// Stand-in for CarouselView.FormsPlugin's CarouselViewControl: a Forms layout whose item views are
// real children, of which only the one at Position is shown.
using System;
using System.Collections;
using Xamarin.Forms;

namespace CarouselView.FormsPlugin.Abstractions
{
    public class PositionSelectedEventArgs : EventArgs
    {
        public int NewValue { get; set; }
    }

    public class CarouselViewControl : Layout<View>
    {
        public static readonly BindableProperty PositionProperty = BindableProperty.Create(
            nameof(Position), typeof(int), typeof(CarouselViewControl), 0, BindingMode.TwoWay,
            coerceValue: CoercePosition, propertyChanged: OnPositionChanged);

        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
            nameof(ItemsSource), typeof(IEnumerable), typeof(CarouselViewControl), null,
            propertyChanged: OnItemsSourceChanged);

        /// <summary>Raised whenever the shown item changes, whether the app or a swipe moved it.</summary>
        public event EventHandler<PositionSelectedEventArgs> PositionSelected;

        /// <summary>The index of the shown item; as with Android's ViewPager it stays within the items.</summary>
        public int Position
        {
            get { return (int)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        /// <summary>The item views, in order.</summary>
        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        static object CoercePosition(BindableObject bindable, object value)
        {
            int count = ((CarouselViewControl)bindable).Children.Count;
            return Math.Max(0, Math.Min((int)value, count - 1));
        }

        static void OnPositionChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var carousel = (CarouselViewControl)bindable;
            carousel.ShowPosition();
            carousel.PositionSelected?.Invoke(carousel, new PositionSelectedEventArgs { NewValue = (int)newValue });
        }

        static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var carousel = (CarouselViewControl)bindable;
            carousel.Children.Clear();
            if (newValue != null)
                foreach (object item in (IEnumerable)newValue)
                    carousel.Children.Add((View)item);
            carousel.CoerceValue(PositionProperty);
            carousel.ShowPosition();
        }

        void ShowPosition()
        {
            for (int i = 0; i < Children.Count; i++)
                Children[i].IsVisible = i == Position;
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            foreach (View child in Children)
                if (child.IsVisible)
                    return child.Measure(widthConstraint, heightConstraint, MeasureFlags.IncludeMargins);
            return new SizeRequest(Size.Zero);
        }

        /// <summary>Every item fills the carousel, as pages of a pager do, so a swipe finds it laid out.</summary>
        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            foreach (View child in Children)
                LayoutChildIntoBoundingRegion(child, new Rectangle(x, y, width, height));
        }
    }
}
