/*
 * Implements IOrientationHandler for Android and is registered with DependencyService. Two methods
 * lock the current Forms activity to landscape or portrait, and GetOrientation reads the rotation
 * of the default display.
 */
using Zalvito.Droid;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Net.Galvonix.UI;
using Xamarin.Forms;
using Application = Android.App.Application;

[assembly: Dependency(typeof(Zalvito.Droid.DeviceOrientation))]

namespace Zalvito.Droid
{
    public class DeviceOrientation : IOrientationHandler
    {
        /// <summary>
        /// Forms.Context must be an Activity here, or the cast throws.
        /// </summary>
        public void ForceLandscape()
        {
            ((Activity)Forms.Context).RequestedOrientation = ScreenOrientation.Landscape;
        }

        public void ForcePortrait()
        {
            ((Activity)Forms.Context).RequestedOrientation = ScreenOrientation.Portrait;
        }

        public DeviceOrientations GetOrientation()
        {
            var windowManager = Application.Context.GetSystemService(Context.WindowService)
                .JavaCast<IWindowManager>();

            var rotation = windowManager.DefaultDisplay.Rotation;
            // Rotation90 or Rotation270 count as landscape; Rotation0 and Rotation180 fall through
            // to Portrait.
            var isLandscape = rotation == SurfaceOrientation.Rotation90 || rotation == SurfaceOrientation.Rotation270;
            if (!isLandscape) return DeviceOrientations.Portrait;

            return DeviceOrientations.Landscape;

        }
    }
}
