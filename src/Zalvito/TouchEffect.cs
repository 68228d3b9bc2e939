using System;
using Xamarin.Forms;

namespace Zalvito
{
    public class TouchActionEventArgs : EventArgs
    {
        public TouchActionEventArgs(TouchActionType type, Point location)
        {
            Type = type;
            Location = location;
        }

        public TouchActionType Type { get; }

        /// <summary>
        /// In device-independent units, relative to the view that has the effect.
        /// </summary>
        public Point Location { get; }
    }

    /// <summary>
    /// Reports the touches on its view; the platform half raises them.
    /// </summary>
    public class TouchEffect : RoutingEffect
    {
        public event TouchActionEventHandler TouchAction;

        public TouchEffect() : base("ZalleNor.TouchEffect")
        {
        }

        public void OnTouchAction(Element element, TouchActionEventArgs args)
        {
            TouchAction?.Invoke(element, args);
        }
    }
}
