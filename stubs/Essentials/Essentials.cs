// Stand-in for Xamarin.Essentials (early 1.x names): Preferences kept in a file in the data
// folder, DeviceDisplay.ScreenMetrics from the host's display, ScreenLock and Platform.Init.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Android.App;
using Android.OS;

namespace Xamarin.Essentials
{
    /// <summary>Key/value settings that survive restarts: one escaped "key TAB value" line each in DataDir/preferences.txt.</summary>
    public static class Preferences
    {
        static readonly object fileLock = new object();

        static string FilePath => Path.Combine(StandIn.Host.DataDir, "preferences.txt");

        public static bool ContainsKey(string key)
        {
            lock (fileLock)
                return Load().ContainsKey(key);
        }

        public static string Get(string key, string defaultValue)
        {
            lock (fileLock)
                return Load().TryGetValue(key, out string value) ? value : defaultValue;
        }

        public static int Get(string key, int defaultValue)
        {
            string text = Get(key, (string)null);
            return text != null && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : defaultValue;
        }

        public static void Set(string key, string value)
        {
            lock (fileLock)
            {
                var values = Load();
                // Android's SharedPreferences removes a key that is set to null.
                if (value == null)
                    values.Remove(key);
                else
                    values[key] = value;
                var lines = new List<string>();
                foreach (var pair in values)
                    lines.Add(Escape(pair.Key) + "\t" + Escape(pair.Value));
                File.WriteAllLines(FilePath, lines);
            }
        }

        public static void Set(string key, int value)
        {
            Set(key, value.ToString(CultureInfo.InvariantCulture));
        }

        static Dictionary<string, string> Load()
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(FilePath))
                return values;
            foreach (string line in File.ReadAllLines(FilePath))
            {
                int tab = line.IndexOf('\t');
                if (tab >= 0)
                    values[Unescape(line.Substring(0, tab))] = Unescape(line.Substring(tab + 1));
            }
            return values;
        }

        static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        static string Unescape(string text)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    c = text[++i];
                    c = c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }

    /// <summary>The screen's size in pixels and its density, as Essentials 0.x named them.</summary>
    public struct ScreenMetrics
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public double Density { get; set; }
    }

    public static class DeviceDisplay
    {
        /// <summary>Read from the host each time, so a turn to landscape swaps width and height.</summary>
        public static ScreenMetrics ScreenMetrics
        {
            get
            {
                bool landscape = StandIn.Host.Landscape;
                return new ScreenMetrics
                {
                    Width = landscape ? StandIn.Host.HeightPixels : StandIn.Host.WidthPixels,
                    Height = landscape ? StandIn.Host.WidthPixels : StandIn.Host.HeightPixels,
                    Density = StandIn.Host.Density
                };
            }
        }
    }

    /// <summary>Keeps the screen on while requested (Android's FLAG_KEEP_SCREEN_ON).</summary>
    public static class ScreenLock
    {
        public static bool IsActive { get; private set; }

        public static void RequestActive()
        {
            IsActive = true;
        }

        public static void RequestRelease()
        {
            IsActive = false;
        }
    }

    public static class Platform
    {
        /// <summary>The activity given to Init, as Essentials keeps it.</summary>
        public static Activity CurrentActivity { get; private set; }

        public static void Init(Activity activity, Bundle bundle)
        {
            CurrentActivity = activity;
        }
    }
}
