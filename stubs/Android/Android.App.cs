// Stand-in for Android.App: activities with their lifecycle calls, results, runtime permission
// requests and the Bluetooth-enable request, driven by StandIn.Activities and the host's dialogs.
using System;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using StandIn;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    public enum Result
    {
        Canceled = 0,
        Ok = -1,
    }

    public class Activity : Context
    {
        ScreenOrientation orientation = ScreenOrientation.Unspecified;

        public bool IsFinishing { get; private set; }

        protected internal virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        /// <summary>The activity is hidden by another screen.</summary>
        protected internal virtual void OnStop()
        {
        }

        /// <summary>The activity shows again after OnStop.</summary>
        protected internal virtual void OnRestart()
        {
        }

        protected internal virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        /// <summary>The activity is finishing; its OnDestroy follows once the current call returns.</summary>
        protected internal virtual void OnDestroy()
        {
        }

        public void Finish()
        {
            if (IsFinishing)
                return;
            IsFinishing = true;
            Host.Post(OnDestroy);
        }

        /// <summary>Landscape or Portrait turns the screen and lays the shown page out again.</summary>
        public ScreenOrientation RequestedOrientation
        {
            get { return orientation; }
            set
            {
                orientation = value;
                if (value == ScreenOrientation.Unspecified)
                    return;
                Host.Landscape = value == ScreenOrientation.Landscape;
                Renderer.Layout();
            }
        }

        /// <summary>The Bluetooth-enable request asks the user; other intents start as usual.</summary>
        public void StartActivityForResult(Intent intent, int requestCode)
        {
            if (intent.Action != Android.Bluetooth.BluetoothAdapter.ActionRequestEnable)
            {
                StartActivity(intent);
                return;
            }
            if (Devices.BluetoothOn)
            {
                Host.Post(() => OnActivityResult(requestCode, Result.Ok, null));
                return;
            }
            Host.ShowDialog(new Dialog
            {
                Title = "Zalvito wants to turn on Bluetooth",
                Choices = new[] { "Allow", "Deny" },
                OnAnswer = i =>
                {
                    if (i == 0)
                        Devices.SetBluetoothOn(true);
                    OnActivityResult(requestCode, i == 0 ? Result.Ok : Result.Canceled, null);
                },
            });
        }

        /// <summary>Asks the user unless every permission is granted already; the answer is kept.</summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            if (permissions.All(Permissions.IsGranted))
            {
                Host.Post(() => OnRequestPermissionsResult(requestCode, permissions,
                    permissions.Select(p => Permission.Granted).ToArray()));
                return;
            }
            Host.ShowDialog(new Dialog
            {
                Title = Permissions.Question(permissions[0]),
                Choices = new[] { "Allow", "Deny" },
                OnAnswer = i =>
                {
                    if (i == 0)
                        foreach (string p in permissions)
                            Permissions.Grant(p);
                    OnRequestPermissionsResult(requestCode, permissions,
                        permissions.Select(p => Permissions.IsGranted(p) ? Permission.Granted : Permission.Denied).ToArray());
                },
            });
        }
    }

    public class Application : Context
    {
        /// <summary>The app's context: here the current activity.</summary>
        public static Context Context => Activities.Current;
    }
}
