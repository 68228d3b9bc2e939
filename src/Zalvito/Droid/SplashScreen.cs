/*
 * Launcher activity shown with the splash theme; it starts MainActivity at once and then finishes
 * itself.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Zalvito.Droid
{
    /// <summary>
    /// NoHistory keeps this activity off the back stack, so pressing Back in MainActivity does not
    /// return to it.
    /// </summary>
    [Activity(Theme = "@style/Theme.Splash", MainLauncher = true, NoHistory = true, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]

    public class SplashScreen : Activity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            var intent = new Intent(this, typeof(MainActivity));
            StartActivity(intent);
            Finish();
        }
    }
}
