// Stand-in for Android.Content: contexts, intents and broadcasts, the package-manager enums, and
// the app's resources and assets, read from the files the app build copies beside the program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content.Res;
using StandIn;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string AudioService = "audio";
        public const string WindowService = "window";

        class Registration
        {
            public BroadcastReceiver Receiver;
            public IntentFilter Filter;
            public Context Context;
        }

        static readonly List<Registration> receivers = new List<Registration>();

        public string PackageName => "com.zalvito.app";

        public Resources Resources => new Resources();

        public AssetManager Assets => new AssetManager();

        /// <summary>"window" gives the window manager, "audio" the audio manager, others null.</summary>
        public Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case WindowService:
                    return new Android.Views.WindowManager();
                case AudioService:
                    return Android.Media.AudioManager.Instance;
                default:
                    return null;
            }
        }

        /// <summary>An explicit intent starts that activity; others open the system screen they name.</summary>
        public virtual void StartActivity(Intent intent)
        {
            if (intent.Component != null)
                Activities.Start(intent.Component);
            else if (intent.Action == Android.Provider.Settings.ActionApplicationDetailsSettings)
                Activities.ShowSystemScreen("App info: " + intent.Data?.SchemeSpecificPart);
            else
                Activities.ShowSystemScreen(intent.Action);
        }

        /// <summary>Keeps the receiver; no sticky broadcast exists, so it returns null.</summary>
        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (receivers)
                receivers.Add(new Registration { Receiver = receiver, Filter = filter, Context = this });
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (receivers)
                receivers.RemoveAll(r => r.Receiver == receiver);
        }

        /// <summary>Delivers the intent to each receiver whose filter has its action, on the main thread.</summary>
        internal static void Broadcast(Intent intent)
        {
            List<Registration> targets;
            lock (receivers)
                targets = receivers.Where(r => r.Filter.HasAction(intent.Action)).ToList();
            foreach (var r in targets)
                Host.Post(() => r.Receiver.OnReceive(r.Context, intent));
        }
    }

    public class Intent : Java.Lang.Object
    {
        readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent(Context packageContext, Type type)
        {
            Component = type;
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }

        /// <summary>The activity type of an explicit intent.</summary>
        internal Type Component { get; }

        public Intent PutExtra(string name, int value)
        {
            extras[name] = value;
            return this;
        }

        public Intent PutExtra(string name, Java.Lang.Object value)
        {
            extras[name] = value;
            return this;
        }

        public int GetIntExtra(string name, int defaultValue)
        {
            return extras.TryGetValue(name, out object value) && value is int i ? i : defaultValue;
        }

        public Java.Lang.Object GetParcelableExtra(string name)
        {
            return extras.TryGetValue(name, out object value) ? value as Java.Lang.Object : null;
        }
    }

    public class IntentFilter : Java.Lang.Object
    {
        readonly List<string> actions = new List<string>();

        public IntentFilter()
        {
        }

        public IntentFilter(string action)
        {
            actions.Add(action);
        }

        public void AddAction(string action)
        {
            actions.Add(action);
        }

        public bool HasAction(string action)
        {
            return actions.Contains(action);
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400,
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1,
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }
}

namespace Android.Content.Res
{
    public sealed class Resources : Java.Lang.Object
    {
        // Ids handed out by GetIdentifier: the index in this list above the app's id range.
        static readonly List<string> files = new List<string>();
        const int FirstId = 0x7f020000;

        public Android.Util.DisplayMetrics DisplayMetrics
        {
            get
            {
                bool swap = Host.Landscape;
                return new Android.Util.DisplayMetrics
                {
                    Density = Host.Density,
                    ScaledDensity = Host.ScaledDensity,
                    WidthPixels = swap ? Host.HeightPixels : Host.WidthPixels,
                    HeightPixels = swap ? Host.WidthPixels : Host.HeightPixels,
                };
            }
        }

        /// <summary>The id of a resource file such as drawable/name.png, or 0 if there is none.</summary>
        public int GetIdentifier(string name, string defType, string defPackage)
        {
            // defPackage is ignored, and ids are numbered in the order names are first looked up,
            // so a name can get another id in another run. Android returns the fixed id compiled
            // for the package.
            string dir = Path.Combine(AppContext.BaseDirectory, defType);
            string file = Directory.Exists(dir) ? Directory.GetFiles(dir, name + ".*").FirstOrDefault() : null;
            if (file == null)
                return 0;
            lock (files)
            {
                int index = files.IndexOf(file);
                if (index < 0)
                {
                    files.Add(file);
                    index = files.Count - 1;
                }
                return FirstId + index;
            }
        }

        public Stream OpenRawResource(int id)
        {
            string file;
            lock (files)
                file = id >= FirstId && id - FirstId < files.Count ? files[id - FirstId] : null;
            if (file == null)
                throw new NotFoundException("Resource ID #0x" + id.ToString("x"));
            return File.OpenRead(file);
        }

        public class NotFoundException : System.Exception
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }
    }

    /// <summary>The app's assets: the files copied to the output folder as Assets/name.</summary>
    public sealed class AssetManager : Java.Lang.Object
    {
        public AssetFileDescriptor OpenFd(string fileName)
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", fileName);
            if (!File.Exists(path))
                throw new Java.IO.FileNotFoundException(fileName);
            // StartOffset is always 0 and Length covers the whole file here. On Android the
            // descriptor usually points into the package file, so both values are needed to find
            // the asset's bytes.
            return new AssetFileDescriptor(new Java.IO.FileDescriptor(path), 0, new FileInfo(path).Length);
        }
    }

    public sealed class AssetFileDescriptor : Java.Lang.Object
    {
        internal AssetFileDescriptor(Java.IO.FileDescriptor fileDescriptor, long startOffset, long length)
        {
            FileDescriptor = fileDescriptor;
            StartOffset = startOffset;
            Length = length;
        }

        public Java.IO.FileDescriptor FileDescriptor { get; }
        public long StartOffset { get; }
        public long Length { get; }

        /// <summary>The stand-in holds a path, not an open descriptor, so nothing is left to free.</summary>
        public void Close()
        {
        }
    }
}
