/*
 * Android entry activity that hosts the Xamarin.Forms app in portrait orientation only. OnCreate
 * initializes the Bluetooth helper and several UI and dialog libraries, loads App, and then
 * listens for Bluetooth adapter and connection broadcasts until OnDestroy. Platform callbacks are
 * passed to shared code as MessagingCenter messages or PermissionManager calls. These include back
 * presses, the Bluetooth enable result, permission results and loss of Bluetooth.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Content;
using Android.Runtime;
using ZalleNor.Permissions;

namespace Zalvito.Droid
{
    [Activity(Label = "Zalvito", Icon = "@mipmap/icon", Theme = "@style/MainTheme", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity, Zalvito.Libs.IActivityUtil
	{
        /// <summary>
        /// Created in OnCreate and unregistered in OnDestroy, so the same instance must be passed
        /// to both calls.
        /// </summary>
        private BluetoothStateReceiver receiver;

		protected override void OnCreate(Bundle savedInstanceState)
		{
            RequestedOrientation = ScreenOrientation.Portrait;

			TabLayoutResource = Resource.Layout.Tabbar;
			ToolbarResource = Resource.Layout.Toolbar;

            Bluetooth.Init(this);
            Net.Galvonix.UI.DensityUtils.Init(Resources.DisplayMetrics.Density, Resources.DisplayMetrics.ScaledDensity);
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            // Forms.Init must run before LoadApplication, and the Forms carousel renderer and the
            // dialog library are set up after it.
            base.OnCreate(savedInstanceState);
			Xamarin.Forms.Forms.Init(this, savedInstanceState);

            Net.Galvonix.UI.ImageUtils.Init(this);

            CarouselView.FormsPlugin.Android.CarouselViewRenderer.Init();
            Acr.UserDialogs.UserDialogs.Init(this);

            PermissionManager.Init(this);

			LoadApplication(new App());

            // This is registered after LoadApplication because MessagingCenter only reaches
            // subscribers that already exist, so the app's pages need to be set up first.
            // OnDestroy unregisters it.
            receiver = new BluetoothStateReceiver(this);
            IntentFilter filter = new IntentFilter(Android.Bluetooth.BluetoothAdapter.ActionConnectionStateChanged);
            filter.AddAction(Android.Bluetooth.BluetoothAdapter.ActionStateChanged);
            RegisterReceiver(receiver, filter);
        }

        protected override void OnDestroy()
        {
            UnregisterReceiver(receiver);
            base.OnDestroy();
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            // Only the Bluetooth enable request is handled. A cancelled request sends nothing.
            if (requestCode == Bluetooth.EnableBluetoothRequest)
            {
                if (resultCode == Result.Ok)
                {
                    // Sent with Activity as the sender type, so a subscriber must subscribe with
                    // that type to receive it.
                    Xamarin.Forms.MessagingCenter.Send<Activity>(this, Bluetooth.EnableBluetoothSuccess);
                }
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            // Only the first result decides. [Granted, Denied] reports true, and an empty array
            // reports false.
            PermissionManager.OnPermissionResult(requestCode, grantResults.Length > 0 && grantResults[0] == Permission.Granted);
        }

        public override void OnBackPressed()
        {
            // When App.isCanBack is false the activity is finished instead of taking the default
            // back step. In both cases the back message is sent afterwards, even after Finish has
            // been called.
            if (App.isCanBack)
            {
                base.OnBackPressed();
            }
            else
            {
                Finish();
            }

            Xamarin.Forms.MessagingCenter.Send<Libs.IActivityUtil>(this, App.AndroidOnBackPressed);
        }

        private class BluetoothStateReceiver : BroadcastReceiver
        {
            /// <summary>
            /// Kept as IActivityUtil so the messages go out with that sender type, which
            /// subscribers must match.
            /// </summary>
            private Zalvito.Libs.IActivityUtil activity;

            public BluetoothStateReceiver(Zalvito.Libs.IActivityUtil activity)
            {
                this.activity = activity;
            }

            public override void OnReceive(Context context, Intent intent)
            {
                if (Android.Bluetooth.BluetoothAdapter.ActionConnectionStateChanged.Equals(intent.Action))
                {
                    // A missing extra reads as Disconnected, so such an intent also sends the
                    // disconnect message.
                    int connectionState = intent.GetIntExtra(Android.Bluetooth.BluetoothAdapter.ExtraConnectionState, (int)Android.Bluetooth.ProfileState.Disconnected);
                    System.Console.WriteLine("=====connectionState=" + connectionState);
                    // Connected and Connecting are ignored, and only Disconnected is forwarded.
                    switch (connectionState)
                    {
                        case (int)Android.Bluetooth.ProfileState.Connected:
                        case (int)Android.Bluetooth.ProfileState.Connecting:
                            break;
                        case (int)Android.Bluetooth.ProfileState.Disconnected:
                            Xamarin.Forms.MessagingCenter.Send<Zalvito.Libs.IActivityUtil>(activity, App.BluetoothDisConnected);
                            break;
                        default:
                            break;
                    }
                }
                else if (Android.Bluetooth.BluetoothAdapter.ActionStateChanged.Equals(intent.Action))
                {
                    int adapterState = intent.GetIntExtra(Android.Bluetooth.BluetoothAdapter.ExtraState, (int)Android.Bluetooth.State.Off);
                    // Only TurningOff is forwarded, not Off, so the message goes out as the
                    // adapter starts shutting down. A missing extra reads as Off and sends
                    // nothing.
                    if (adapterState == (int)Android.Bluetooth.State.TurningOff)
                    {
                        Xamarin.Forms.MessagingCenter.Send<Zalvito.Libs.IActivityUtil>(activity, App.BluetoothDisConnected);
                    }
                }
            }
        }

    }
}
