/*
 * Defines attached Color and Radius properties that the Android round-corner effect reads. Setting
 * Color on a View adds the nested routing effect, whose id resolves to that Android effect.
 * Setting Radius alone adds nothing, and Radius falls back to 8.0.
 */
using Net.Galvonix.UI;
using Xamarin.Forms;

namespace Net.Galvonix.UI
{
    public class RoundCornerEffect
    {
        public static readonly BindableProperty ColorProperty = BindableProperty.CreateAttached("Color", typeof(Color), typeof(RoundCornerEffect), Color.Default, propertyChanged: OnColorChanged);
        public static readonly BindableProperty RadiusProperty = BindableProperty.CreateAttached("Radius", typeof(double), typeof(RoundCornerEffect), 8.0);

        public RoundCornerEffect()
        {

        }

        public static Color GetColor(BindableObject view)
        {
            return (Color)view.GetValue(ColorProperty);
        }
        public static void SetColor(BindableObject view, Color value)
        {
            view.SetValue(ColorProperty, value);
        }

        public static double GetRadius(BindableObject view)
        {
            return (double)view.GetValue(RadiusProperty);
        }
        public static void SetRadius(BindableObject view, double value)
        {
            view.SetValue(RadiusProperty, value);
        }

        /// <summary>
        /// Only a View has an Effects list, so other bindables keep the value but get no effect.
        /// </summary>
        static void OnColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            View view = bindable as View;
            if (view == null)
                return;
            view.Effects.Add(new ButtonRoundCornerEffect());
        }
        class ButtonRoundCornerEffect : RoutingEffect
        {
            /// <summary>
            /// The id joins the ZalleNor group with the exported effect name.
            /// </summary>
            public ButtonRoundCornerEffect() : base("ZalleNor.ButtonRoundCornerEffect")
            {
            }
        }
    }
}
