/*
 * Forwards Android touch events from the view that carries the effect to the shared TouchEffect's
 * TouchAction event. OnAttached finds the shared effect and subscribes to the native view's Touch,
 * and OnDetached unsubscribes under the same check. Each event becomes a press, move, release or
 * cancel, with its location scaled by the shared screen density.
 */
using System.Linq;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportEffect(typeof(Zalvito.Droid.TouchEffect), "TouchEffect")]

namespace Zalvito.Droid
{
    /// <summary>
    /// Android half of Zalvito.TouchEffect: turns the native view's touches into TouchAction
    /// events with the location in device-independent units relative to the view.
    /// </summary>
    public class TouchEffect : PlatformEffect
    {
        Android.Views.View view;
        Zalvito.TouchEffect formsEffect;

        protected override void OnAttached()
        {
            // Control is null when the element has no native control of its own, as for a layout,
            // so the container view takes the touches.
            view = Control ?? Container;
            formsEffect = (Zalvito.TouchEffect)Element.Effects.FirstOrDefault(e => e is Zalvito.TouchEffect);
            if (formsEffect != null && view != null)
                view.Touch += OnTouch;
        }

        protected override void OnDetached()
        {
            if (formsEffect != null && view != null)
                view.Touch -= OnTouch;
        }

        void OnTouch(object sender, Android.Views.View.TouchEventArgs args)
        {
            MotionEvent motionEvent = args.Event;
            TouchActionType type;
            switch (motionEvent.ActionMasked)
            {
                case MotionEventActions.Down:
                case MotionEventActions.PointerDown:
                    type = TouchActionType.Pressed;
                    break;
                case MotionEventActions.Move:
                    type = TouchActionType.Moved;
                    break;
                case MotionEventActions.Up:
                case MotionEventActions.PointerUp:
                    type = TouchActionType.Released;
                    break;
                case MotionEventActions.Cancel:
                    type = TouchActionType.Cancelled;
                    break;
                default:
                    return;
            }
            float density = Net.Galvonix.UI.DensityUtils.density;
            // GetX and GetY are in pixels relative to the view, so at density 2.0 a touch at 300
            // px becomes 150 units.
            Point location = new Point(motionEvent.GetX() / density, motionEvent.GetY() / density);
            formsEffect.OnTouchAction(Element, new TouchActionEventArgs(type, location));
            // Marking the touch handled keeps Android sending the rest of the gesture to this
            // view.
            args.Handled = true;
        }
    }
}
