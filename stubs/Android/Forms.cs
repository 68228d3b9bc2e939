// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android): Forms.Init with
// its platform services on the host's main loop, FormsAppCompatActivity, PlatformEffect and the
// color conversion. The page hosting itself is StandIn.Renderer.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using StandIn;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static Context Context { get; private set; }

        /// <summary>Sets the context and platform services and registers the app's exports.</summary>
        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            Host.StartLoop();
            // This stub always reports Phone. Forms on Android picks Tablet when the smallest
            // screen width is 600 dp or more.
            Device.SetIdiom(TargetIdiom.Phone);
            Device.PlatformServices = new PlatformServices();
            Device.Info = new ScreenInfo();
            DependencyService.Register<ResourcesProvider>();
            Registrar.ExtraAssemblies = new[] { activity.GetType().Assembly };
            Registrar.RegisterAll(new Type[0]);
        }

        /// <summary>The system resources Application's constructor asks for.</summary>
        class ResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources()
            {
                return new ResourceDictionary();
            }
        }

        /// <summary>The screen as Forms sees it; landscape while the activity asks for it.</summary>
        class ScreenInfo : DeviceInfo
        {
            public override Size PixelScreenSize => Host.Landscape
                ? new Size(Host.HeightPixels, Host.WidthPixels) : new Size(Host.WidthPixels, Host.HeightPixels);

            public override Size ScaledScreenSize => new Size(PixelScreenSize.Width / Host.Density, PixelScreenSize.Height / Host.Density);

            public override double ScalingFactor => Host.Density;
        }

        /// <summary>Animation frames every 16 ms on the main loop while animations run.</summary>
        class LoopTicker : Ticker
        {
            bool running;

            protected override void EnableTimer()
            {
                running = true;
                // In this stub the frames come from a fixed 16 ms timer on the host loop. Forms on
                // Android ticks with the display's animation frames, so frame timing can differ.
                Host.StartTimer(TimeSpan.FromMilliseconds(16), () =>
                {
                    if (running)
                        SendSignals();
                    return running;
                });
            }

            protected override void DisableTimer()
            {
                running = false;
            }
        }

        class PlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired => !Host.IsMainThread;

            public string RuntimePlatform => Device.Android;

            /// <summary>
            /// This stub always reports Light. Forms on Android follows the device's night mode.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public void BeginInvokeOnMainThread(Action action)
            {
                Host.Post(action);
            }

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Host.StartTimer(interval, callback);
            }

            public Ticker CreateTicker()
            {
                return new LoopTicker();
            }

            public Assembly[] GetAssemblies()
            {
                // The app's own load context, so a second copy of the app in the same process
                // (as the tests load it) registers its own types.
                return System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(typeof(Forms).Assembly).Assemblies.ToArray();
            }

            public string GetHash(string input)
            {
                return GetMD5Hash(input);
            }

            public string GetMD5Hash(string input)
            {
                return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
            }

            /// <summary>Android's font sizes in dp.</summary>
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro:
                        return 10;
                    case NamedSize.Medium:
                        return 18;
                    case NamedSize.Large:
                        return 22;
                    case NamedSize.Body:
                    case NamedSize.Subtitle:
                        return 16;
                    case NamedSize.Caption:
                        return 12;
                    case NamedSize.Header:
                        return 96;
                    case NamedSize.Title:
                        return 24;
                    default:
                        return 14;
                }
            }

            public Color GetNamedColor(string name)
            {
                return Color.Default;
            }

            public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
            {
                var client = new HttpClient();
                return await client.GetStreamAsync(uri, cancellationToken);
            }

            public IIsolatedStorageFile GetUserStoreForApplication()
            {
                // This stub throws here. Forms on Android returns the application's isolated
                // store.
                throw new NotSupportedException("No isolated storage on the stand-in.");
            }

            /// <summary>Android would open the browser: a system screen over the app.</summary>
            public void OpenUriAction(Uri uri)
            {
                Activities.ShowSystemScreen("Browser: " + uri);
            }

            public void QuitApplication()
            {
                Activities.Current?.Finish();
            }

            /// <summary>What an Android view would measure: text by font size, images by their file.</summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
            {
                Size size;
                switch (view)
                {
                    case Label label:
                        size = MeasureText(label.FormattedText?.ToString() ?? label.Text, label.FontSize, widthConstraint);
                        break;
                    case Button button:
                        size = MeasureText(button.Text, button.FontSize, widthConstraint - 32);
                        size = new Size(Math.Max(88, size.Width + 32), Math.Max(48, size.Height + 20));
                        break;
                    case Entry entry:
                        size = MeasureText(string.IsNullOrEmpty(entry.Text) ? entry.Placeholder : entry.Text, entry.FontSize, double.PositiveInfinity);
                        size = new Size(size.Width + 8, size.Height + 26);
                        break;
                    case Image image:
                        size = ImageSize(image.Source);
                        break;
                    case ImageButton imageButton:
                        size = ImageSize(imageButton.Source);
                        break;
                    default:
                        size = new Size(40, 40);
                        break;
                }
                // This stub estimates sizes from text length and PNG headers, while Forms on
                // Android measures the native view. A line that wraps takes the whole constraint
                // width: 30 Latin characters at 16 give 264, and under a 200 constraint that
                // becomes 2 lines, 200 wide and ceil(2 × 16 × 1.2) = 39 tall.
                return new SizeRequest(size, new Size(Math.Min(size.Width, 40), Math.Min(size.Height, 40)));
            }

            /// <summary>About 0.55 em per Latin character and 1 em per CJK one, wrapped at the width.</summary>
            static Size MeasureText(string text, double fontSize, double widthConstraint)
            {
                if (fontSize <= 0)
                    fontSize = 14;
                string[] lines = (text ?? "").Split('\n');
                double width = 0;
                int count = 0;
                foreach (string line in lines)
                {
                    double lineWidth = line.Sum(c => c >= 0x2e80 ? 1.0 : 0.55) * fontSize;
                    int wraps = widthConstraint > 0 && lineWidth > widthConstraint && !double.IsInfinity(widthConstraint)
                        ? (int)Math.Ceiling(lineWidth / widthConstraint) : 1;
                    width = Math.Max(width, wraps > 1 ? widthConstraint : lineWidth);
                    count += wraps;
                }
                return new Size(Math.Ceiling(width), Math.Ceiling(count * fontSize * 1.2));
            }

            /// <summary>A drawable file's size: its PNG header's pixels, in dp as drawable/ (mdpi) is.</summary>
            static Size ImageSize(ImageSource source)
            {
                string file = (source as FileImageSource)?.File;
                if (string.IsNullOrEmpty(file))
                    return Size.Zero;
                if (!Path.HasExtension(file))
                    file += ".png";
                string path = Path.Combine(AppContext.BaseDirectory, "drawable", file);
                if (!File.Exists(path))
                    return Size.Zero;
                var header = new byte[24];
                using (var stream = File.OpenRead(path))
                {
                    if (stream.Read(header, 0, 24) < 24 || header[1] != 'P' || header[2] != 'N' || header[3] != 'G')
                        return Size.Zero;
                }
                int Big(int i) => (header[i] << 24) | (header[i + 1] << 16) | (header[i + 2] << 8) | header[i + 3];
                return new Size(Big(16), Big(20));
            }
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        Application application;

        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        /// <summary>Shows the application's pages; Forms then starts it, as Android's OnStart does.</summary>
        protected void LoadApplication(Application application)
        {
            this.application = application;
            Application.Current = application;
            Renderer.Start(application);
            Host.Post(application.SendStart);
        }

        /// <summary>Back pops the top modal page (unless the page handles it); else the activity finishes.</summary>
        public override void OnBackPressed()
        {
            if (!Renderer.BackPressed())
                base.OnBackPressed();
        }

        protected internal override void OnStop()
        {
            base.OnStop();
            application?.SendSleep();
        }

        protected internal override void OnRestart()
        {
            base.OnRestart();
            application?.SendResume();
        }
    }

    /// <summary>An effect on a native Android view: Control is the view, Container its parent.</summary>
    public abstract class PlatformEffect : PlatformEffect<global::Android.Views.ViewGroup, global::Android.Views.View>
    {
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color self)
        {
            return new global::Android.Graphics.Color((byte)(byte.MaxValue * self.R), (byte)(byte.MaxValue * self.G),
                (byte)(byte.MaxValue * self.B), (byte)(byte.MaxValue * self.A));
        }
    }
}
