// Stand-in for the smaller Android namespaces the app names: the manifest and resource constants,
// Android.Runtime's binding helpers, Android.OS, Android.Util, Android.Net, Android.Provider and
// the support library's ContextCompat.
using System;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string RecordAudio = "android.permission.RECORD_AUDIO";
        }
    }

    public static class Resource
    {
        public static class Attribute
        {
            public const int StateFocused = 16842908;
            public const int StateEnabled = 16842910;
            public const int StatePressed = 16842919;
        }
    }
}

namespace Android.Runtime
{
    /// <summary>A Java object reachable from .NET.</summary>
    public interface IJavaObject
    {
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public static class Extensions
    {
        /// <summary>Views a Java object through another of its interfaces.</summary>
        public static T JavaCast<T>(this IJavaObject instance) where T : class, IJavaObject
        {
            if (instance == null)
                return null;
            if (instance is T result)
                return result;
            throw new InvalidCastException(instance.GetType() + " is not a " + typeof(T));
        }
    }

    public static class ResourceIdManager
    {
        /// <summary>Merges library resource ids into the app's; no library brings any here.</summary>
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android.OS
{
    /// <summary>Saved instance state; the stand-in never saves any, so OnCreate gets null.</summary>
    public sealed class Bundle : Java.Lang.Object
    {
    }

    public enum BuildVersionCodes
    {
        M = 23,
        P = 28,
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>Android 9, so runtime permissions apply.</summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
        }
    }
}

namespace Android.Util
{
    public sealed class DisplayMetrics : Java.Lang.Object
    {
        public float Density;
        public float ScaledDensity;
        public int WidthPixels;
        public int HeightPixels;
    }
}

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        readonly string text;

        Uri(string text)
        {
            this.text = text;
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        /// <summary>What follows the scheme, e.g. the package of "package:com.zalvito.app".</summary>
        public string SchemeSpecificPart
        {
            get
            {
                int colon = text.IndexOf(':');
                return colon < 0 ? text : text.Substring(colon + 1);
            }
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionApplicationDetailsSettings = "android.settings.APPLICATION_DETAILS_SETTINGS";
    }
}

namespace Android.Support.V4.App
{
    /// <summary>Only named by a using in the app; its helpers are not called.</summary>
    public static class ActivityCompat
    {
    }
}

namespace Android.Support.V4.Content
{
    public static class ContextCompat
    {
        /// <summary>Granted (0) once the user allowed the permission, else Denied (-1).</summary>
        public static int CheckSelfPermission(Android.Content.Context context, string permission)
        {
            return (int)(StandIn.Permissions.IsGranted(permission)
                ? Android.Content.PM.Permission.Granted
                : Android.Content.PM.Permission.Denied);
        }
    }
}
