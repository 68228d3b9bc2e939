/*
 * Wraps Android runtime permissions and two system screens around one Activity stored by Init.
 * Checks and requests need that Activity. Results travel back only when the host calls
 * OnPermissionResult, which raises PermissionGranted or PermissionRejected with the request code.
 * Permission requests use the CrossPermission value as their code, and the Bluetooth request uses
 * EnableBluetoothRequest.
 */
using System;
using Android.App;
using Android.Support.V4.App;
using Android.Content.PM;
using Android.Support.V4.Content;
using Android.OS;
using Android.Widget;
using Android.Content;
using Android.Net;

namespace ZalleNor.Permissions
{
    public class PermissionManager
    {
        static Activity _activity;
        
        public const int EnableBluetoothRequest = 235;
        public const string EnableBluetoothSuccess = "BluetoothEnabled";

        public static event EventHandler<int> PermissionGranted;
        public static event EventHandler<int> PermissionRejected;

        public static void Init(Activity activity)
        {
            _activity = activity;
        }

        /// <summary>
        /// Only Recording and Location map to a manifest permission; any other value throws.
        /// </summary>
        static string GetPermissionId(CrossPermission type)
        {
            string id = null;
            switch (type)
            {
                case CrossPermission.Recording:
                    id = Android.Manifest.Permission.RecordAudio;
                    break;
                case CrossPermission.Location:
                    id = Android.Manifest.Permission.AccessCoarseLocation;
                    break;
                default:
                    throw new Exception("Unsupported permission type");
            }

            return id;
        }

        public static bool CheckPermission(CrossPermission type)
        {
            // Before Android 6.0 (API 23) permissions are granted at install, so this returns true
            // even without Init.
            if (Build.VERSION.SdkInt < BuildVersionCodes.M)
            {
                return true;
            }


            if (_activity == null)
                throw new Exception("Permission manager not initilized!");

            string id = GetPermissionId(type);
            if (ContextCompat.CheckSelfPermission(_activity, id) == (int)Permission.Granted)
            {
                return true;
            }

            return false;
        }

        public static void RequestForPermission(CrossPermission type)
        {
            if (_activity == null)
                throw new Exception("Permission manager not initilized!");
            string id = GetPermissionId(type);
            // Using the enum value as the request code lets the result handler tell which
            // permission answered.
            _activity.RequestPermissions(new String[] { id }, (int)type);
        }

        public static void RequestEnableBluetooth()
        {
            Intent enableBtIntent = new Intent(Android.Bluetooth.BluetoothAdapter.ActionRequestEnable);
            // The user's answer arrives in the activity's result callback with code 235.
            _activity.StartActivityForResult(enableBtIntent, EnableBluetoothRequest);
        }

        public static void ShowSettings()
        {
            // The package: URI opens this app's details page in system settings, where a rejected
            // permission can be granted by hand.
            Android.Net.Uri packageURI = Android.Net.Uri.Parse("package:" + _activity.PackageName);
            Intent intent = new Intent(Android.Provider.Settings.ActionApplicationDetailsSettings, packageURI);
            _activity.StartActivity(intent);
        }

        public static void OnPermissionResult(int request, bool granted)
        {
            if (granted)
                PermissionGranted?.Invoke(null, request);
            else
                PermissionRejected?.Invoke(null, request);
        }
    }
}
