/*
 * Android half of the background routing effect. When attached, it reads the element's
 * BackgroundEffect and replaces the native control's background with a rectangle drawable built
 * from it. If FocusBgColor is set, a state list shows that color only while the control is pressed
 * and enabled. The assembly attributes register the type under the group and name that make up the
 * shared effect's id, and the values are read only once, in OnAttached.
 */
using Android.Graphics.Drawables;
using ZalleNor;
using System;
using System.Linq;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ResolutionGroupName("ZalleNor")]
[assembly: Xamarin.Forms.ExportEffect(typeof(Net.Galvonix.UI.BackgroundEffectNative), "BackgroundEffect")]

namespace Net.Galvonix.UI
{
    public class BackgroundEffectNative : PlatformEffect
    {
        public BackgroundEffectNative()
        {
        }

        /// <summary>
        /// Sizes are in dp and go through DensityUtils.dp2px, which throws unless DensityUtils.Init
        /// ran first; a radius of 4 at density 2 becomes 4 * 2 + 0.5 = 8.5 px. A zero width, a zero
        /// radius or a Default color leaves that part unset.
        /// </summary>
        private GradientDrawable CreateDrawable(int CornerRadius, int StrokeWidth, Xamarin.Forms.Color StrokeColor, Xamarin.Forms.Color BgColor)
        {
            GradientDrawable shape = new GradientDrawable();
            shape.SetShape(ShapeType.Rectangle);
            if (CornerRadius > 0)
                shape.SetCornerRadius(DensityUtils.dp2px(CornerRadius));
            if (StrokeWidth > 0 && StrokeColor != Xamarin.Forms.Color.Default)
                shape.SetStroke((int)DensityUtils.dp2px(StrokeWidth), StrokeColor.ToAndroid());
            if (BgColor != Xamarin.Forms.Color.Default)
                shape.SetColor((int)BgColor.ToAndroid());

            return shape;
        }

        protected override void OnAttached()
        {
            // The first BackgroundEffect among the element's effects is read. An element without
            // one gives null and nothing is drawn.
            var effect = Element.Effects.OfType<BackgroundEffect>().FirstOrDefault();
            if (effect == null)
                return;

            if (Control == null)
                return;

            var _drawableNormal = CreateDrawable(effect.CornerRadius, effect.StrokeWidth, effect.StrokeColor, effect.BgColor);
            Control.SetPadding(0, 0, 0, 0);
            if (effect.FocusBgColor == Xamarin.Forms.Color.Default)
                Control.SetBackground(_drawableNormal);
            else
            {
                var _drawablePressed = CreateDrawable(effect.CornerRadius, effect.StrokeWidth, effect.StrokeColor, effect.FocusBgColor);
                StateListDrawable _stateListDrawable = new StateListDrawable();
                // A state list uses the first entry that matches, so pressed-and-enabled must come
                // before enabled alone, and the empty set, which matches any state, must be last.
                _stateListDrawable.AddState(new int[] { Android.Resource.Attribute.StatePressed, Android.Resource.Attribute.StateEnabled }, _drawablePressed);
                _stateListDrawable.AddState(new int[] { Android.Resource.Attribute.StateEnabled }, _drawableNormal);
                _stateListDrawable.AddState(new int[] { Android.Resource.Attribute.StateFocused }, _drawableNormal);
                _stateListDrawable.AddState(new int[] { }, _drawableNormal);
                Control.SetBackground(_stateListDrawable);
            }
        }

        protected override void OnDetached()
        {
        }
    }
}
