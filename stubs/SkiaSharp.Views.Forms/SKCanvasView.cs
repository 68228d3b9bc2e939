// Stand-in for SkiaSharp.Views.Forms' SKCanvasView: a Forms view that paints on a real SKSurface
// of its laid-out size in pixels and keeps the last frame for the host.
using System;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }
        public SKImageInfo Info { get; }
    }

    public class SKCanvasView : View
    {
        public static readonly BindableProperty EnableTouchEventsProperty = BindableProperty.Create(
            nameof(EnableTouchEvents), typeof(bool), typeof(SKCanvasView), false);

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        public bool EnableTouchEvents
        {
            get { return (bool)GetValue(EnableTouchEventsProperty); }
            set { SetValue(EnableTouchEventsProperty, value); }
        }

        /// <summary>The canvas size in pixels: the laid-out size times the density, rounded as Android does.</summary>
        public SKSize CanvasSize
        {
            get { return new SKSize(ToPixels(Width), ToPixels(Height)); }
        }

        /// <summary>A snapshot of the last painted frame (null before the first paint).</summary>
        public SKImage LastFrame { get; private set; }

        /// <summary>Paints now on the calling thread; with no size there is nothing to paint.</summary>
        public void InvalidateSurface()
        {
            SKSize size = CanvasSize;
            var info = new SKImageInfo((int)size.Width, (int)size.Height);
            if (info.Width <= 0 || info.Height <= 0)
                return;
            using (SKSurface surface = SKSurface.Create(info))
            {
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
                surface.Canvas.Flush();
                LastFrame = surface.Snapshot();
            }
        }

        /// <summary>A new size repaints, as a resized Android view redraws.</summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            SKSize size = CanvasSize;
            bool sameSize = LastFrame != null && LastFrame.Width == (int)size.Width && LastFrame.Height == (int)size.Height;
            if (!sameSize)
                InvalidateSurface();
        }

        static float ToPixels(double units)
        {
            return units > 0 ? (float)Math.Round(units * StandIn.Host.Density) : 0f;
        }
    }
}
