// Stand-in for Android.Views, Android.Widget and Android.Graphics: native views that keep their
// padding and background and deliver touches, motion events, the window manager's display, and
// the colors and drawables the app's effects build.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Runtime;
using StandIn;

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }
        public Drawable Background { get; private set; }

        public event EventHandler<TouchEventArgs> Touch;

        public void SetPadding(int left, int top, int right, int bottom)
        {
            PaddingLeft = left;
            PaddingTop = top;
            PaddingRight = right;
            PaddingBottom = bottom;
        }

        public void SetBackground(Drawable background)
        {
            Background = background;
        }

        /// <summary>Delivers a touch to the Touch handlers; true when one handled it.</summary>
        public virtual bool DispatchTouchEvent(MotionEvent e)
        {
            // Only the Touch handlers run in this stub. Android's dispatch also falls back to
            // OnTouchEvent, and a ViewGroup routes the event to its children first.
            var handler = Touch;
            if (handler == null)
                return false;
            var args = new TouchEventArgs(true, e);
            handler(this, args);
            return args.Handled;
        }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e)
            {
                Handled = handled;
                Event = e;
            }

            public bool Handled { get; set; }
            public MotionEvent Event { get; }
        }
    }

    public class ViewGroup : View
    {
        public ViewGroup(Context context) : base(context)
        {
        }
    }

    [Flags]
    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3,
        PointerDown = 5,
        PointerUp = 6,
        Mask = 0xff,
    }

    [Flags]
    public enum MetaState
    {
        None = 0,
    }

    /// <summary>A touch with one pointer (id 0) at a point in pixels relative to the view.</summary>
    public sealed class MotionEvent : Java.Lang.Object
    {
        readonly float x;
        readonly float y;

        MotionEvent(long downTime, long eventTime, MotionEventActions action, float x, float y)
        {
            DownTime = downTime;
            EventTime = eventTime;
            Action = action;
            this.x = x;
            this.y = y;
        }

        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, MetaState metaState)
        {
            // This stub drops metaState and keeps a single pointer with no history. Android's
            // MotionEvent keeps the meta state, the pointer count and the batched history.
            return new MotionEvent(downTime, eventTime, action, x, y);
        }

        public long DownTime { get; }
        public long EventTime { get; }
        public MotionEventActions Action { get; }
        public MotionEventActions ActionMasked => Action & MotionEventActions.Mask;
        public float GetX()
        {
            return x;
        }

        public float GetY()
        {
            return y;
        }
    }

    public enum SurfaceOrientation
    {
        Rotation0 = 0,
        Rotation90 = 1,
        Rotation270 = 3,
    }

    public interface IWindowManager : IJavaObject
    {
        Display DefaultDisplay { get; }
    }

    internal sealed class WindowManager : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay => new Display();
    }

    public sealed class Display : Java.Lang.Object
    {
        /// <summary>A portrait phone turned a quarter to the left while landscape is asked for.</summary>
        public SurfaceOrientation Rotation => Host.Landscape ? SurfaceOrientation.Rotation90 : SurfaceOrientation.Rotation0;
    }
}

namespace Android.Widget
{
    public class TextView : Android.Views.View
    {
        public TextView(Context context) : base(context)
        {
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }
    }
}

namespace Android.Graphics
{
    /// <summary>An ARGB color.</summary>
    public struct Color
    {
        readonly int argb;

        public Color(int argb)
        {
            this.argb = argb;
        }

        public Color(byte r, byte g, byte b, byte a)
        {
            argb = (a << 24) | (r << 16) | (g << 8) | b;
        }

        public static explicit operator int(Color color)
        {
            return color.argb;
        }
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable : Java.Lang.Object
    {
    }

    public enum ShapeType
    {
        Rectangle = 0,
    }

    /// <summary>A shape with a fill, a stroke and rounded corners.</summary>
    public class GradientDrawable : Drawable
    {
        public ShapeType Shape { get; private set; }
        public float CornerRadius { get; private set; }
        public int StrokeWidth { get; private set; }
        public Android.Graphics.Color StrokeColor { get; private set; }
        public Android.Graphics.Color Color { get; private set; }

        public void SetShape(ShapeType shape)
        {
            Shape = shape;
        }

        public void SetCornerRadius(float radius)
        {
            CornerRadius = radius;
        }

        public void SetStroke(int width, Android.Graphics.Color color)
        {
            StrokeWidth = width;
            StrokeColor = color;
        }

        public void SetColor(int argb)
        {
            Color = new Android.Graphics.Color(argb);
        }
    }

    /// <summary>Drawables by view state; the first entry whose states all match is drawn.</summary>
    public class StateListDrawable : Drawable
    {
        public List<KeyValuePair<int[], Drawable>> States { get; } = new List<KeyValuePair<int[], Drawable>>();

        public void AddState(int[] stateSet, Drawable drawable)
        {
            States.Add(new KeyValuePair<int[], Drawable>(stateSet, drawable));
        }
    }
}
