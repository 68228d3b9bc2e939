/*
 * Android effect that gives the native control a filled rounded-rectangle background, using the
 * Radius and Color attached properties of RoundCornerEffect. OnAttached caches both values and
 * then draws. The drawable is built only when the control is an Android TextView, which Android
 * buttons are.
 */
using Android.Graphics.Drawables;
using Java.Security;
using Net.Galvonix.UI;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportEffect(typeof(Net.Galvonix.UI.ButtonRoundCornerEffect), "ButtonRoundCornerEffect")]

namespace Net.Galvonix.UI
{
    public class ButtonRoundCornerEffect : PlatformEffect
    {
        Android.Widget.TextView control;
        Android.Graphics.Color color;
        float radius;
        protected override void OnAttached()
        {
            control = Control as Android.Widget.TextView;
            UpdateRadius();
            UpdateColor();
            UpdateControl();
        }

        protected override void OnDetached()
        {
        }

        void UpdateControl()
        {
            if (control != null)
            {
                GradientDrawable gradientDrawable = new GradientDrawable();

                gradientDrawable.SetShape(ShapeType.Rectangle);
                // Radius is in dp and is 8 unless set; at density 3 that gives 8 * 3 + 0.5 = 24.5
                // px.
                gradientDrawable.SetCornerRadius(DensityUtils.dp2px(radius));
                // The Android color converts to its packed ARGB int.
                gradientDrawable.SetColor((int)color);

                Control.SetPadding(0, 0, 0, 0);

                Control.SetBackground(gradientDrawable);
            }
        }
        void UpdateRadius()
        {
            radius = (float)RoundCornerEffect.GetRadius(Element);
        }
        void UpdateColor()
        {
            color = RoundCornerEffect.GetColor(Element).ToAndroid();
        }
    }
}
