// The launcher's part of Android: it starts Zalvito as Android would, turns typed commands into
// touches on the top page, and prints what the screen shows. Program.Main and the tests use it.
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using CarouselView.FormsPlugin.Abstractions;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using StandIn;
using Xamarin.Forms;

namespace Zalvito.Launcher
{
    public class Session
    {
        /// <summary>The last exception thrown on the main loop or by the app during a command.</summary>
        public Exception Error { get; private set; }

        /// <summary>True once every activity has finished: the app has ended.</summary>
        public bool Finished => Activities.AllFinished;

        /// <summary>The page on top: the last modal page, or the main page.</summary>
        public Page Top => Renderer.TopPage;

        /// <summary>Starts the app as Android does: the main loop, then the launcher activity.
        /// Once per process: Android's and the app's state is static.</summary>
        public static Session Start()
        {
            var session = new Session();
            Host.OnError = e =>
            {
                session.Error = e;
                Console.Error.WriteLine(e);
            };
            Host.StartLoop();
            Host.Run(() => Activities.Launch(typeof(Zalvito.Droid.SplashScreen)));
            Settle();
            return session;
        }

        /// <summary>Runs one typed command and returns the screen after it.</summary>
        public string Do(string line)
        {
            string error = null;
            try
            {
                Run(line.Trim());
            }
            catch (Exception e)
            {
                if (e is InvalidOperationException && e.InnerException != null)
                    e = e.InnerException;
                if (e is CommandException || e is IOException)
                    error = e.Message;
                else
                {
                    // The app itself threw while handling the input.
                    Error = e;
                    Console.Error.WriteLine(e);
                    error = e.GetType().Name + ": " + e.Message;
                }
            }
            Settle();
            return (error == null ? "" : "error: " + error.Split('\n')[0] + "\n") + Screen();
        }

        /// <summary>The top page's type, the texts it shows, new toasts, open dialogs, a turned
        /// screen and the tone that plays.</summary>
        public string Screen()
        {
            if (Finished)
                return "app finished\n";
            var sb = new StringBuilder();
            Host.Run(() =>
            {
                Page top = Renderer.TopPage;
                sb.Append("== ").Append(top == null ? "(no page)" : top.GetType().Name).Append('\n');
                if (top == null)
                    return;
                List<Element> shown = Shown(top);
                var names = new Dictionary<Element, string>();
                foreach (var pair in Names(shown))
                    names.TryAdd(pair.Value, pair.Key);
                foreach (Element e in shown)
                {
                    string text = Describe(e, names)?.Trim();
                    if (!string.IsNullOrEmpty(text))
                        sb.Append("  ").Append(text.Replace("\n", "\n    ")).Append('\n');
                }
            });
            foreach (string toast in Host.TakeToasts())
                sb.Append("toast: ").Append(toast).Append('\n');
            foreach (Dialog d in Host.Dialogs)
            {
                sb.Append("dialog: ");
                sb.Append(string.Join(" / ", new[] { d.Title, d.Message }.Where(t => !string.IsNullOrEmpty(t))));
                foreach (string choice in d.Choices)
                    sb.Append(" [").Append(choice).Append(']');
                sb.Append('\n');
            }
            if (Host.Landscape)
                sb.Append("screen: landscape\n");
            // What the user would hear: the tone that plays and its volume.
            string sound = Audio.Playing;
            if (sound != null)
                sb.Append("sound: ").Append(sound).Append(" volume ").Append(Audio.Volume.Left.ToString("0.######", CultureInfo.InvariantCulture)).Append('\n');
            return sb.ToString();
        }

        void Run(string line)
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = w.Length > 1 ? line.Substring(w[0].Length).Trim() : "";
            string command = w.Length == 0 ? "screen" : w[0];
            string Arg(int i) => i < w.Length ? w[i] : throw new CommandException("missing argument");
            // An open dialog covers the page, as on Android: only it takes input then.
            if ((command == "tap" || command == "touch" || command == "slide" || command == "swipe") && Host.Dialogs.Count > 0)
                throw new CommandException("a dialog is open: answer it (or back) first");
            switch (command)
            {
                case "tap":
                    Host.Run(() => Tap(rest));
                    break;
                case "touch":
                    Touch(w);
                    break;
                case "slide":
                    Host.Run(() => Need<Slider>(Arg(1)).Value = Number(Arg(2)));
                    break;
                case "swipe":
                    Host.Run(() => Swipe(Need<CarouselViewControl>(Arg(1)), (int)Number(Arg(2))));
                    break;
                case "back":
                    // As on Android, back cancels an open dialog (its last button); a loading one ignores it.
                    Dialog open = Host.Dialogs.LastOrDefault();
                    if (open == null)
                        Host.Run(() => Activities.Current.OnBackPressed());
                    else if (open.Choices.Length > 0)
                        Host.Answer(open, open.Choices.Length - 1);
                    break;
                case "answer":
                    Answer(rest);
                    break;
                case "headset":
                    Headset headset = Arg(1) == "zalvito" ? Devices.Zalvito : Arg(1) == "space2" ? Devices.Space2
                        : throw new CommandException("headset is zalvito or space2");
                    Devices.SetHeadsetOn(headset, OnOff(Arg(2)));
                    break;
                case "bluetooth":
                    Devices.SetBluetoothOn(OnOff(Arg(1)));
                    break;
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(Number(Arg(1))));
                    break;
                case "screen":
                    break;
                case "save":
                    string file = string.Join(" ", w.Skip(2));
                    if (file.Length == 0)
                        throw new CommandException("save takes a canvas's x:Name and a file");
                    SKImage frame = OnMain(() => Need<SKCanvasView>(Arg(1)).LastFrame)
                        ?? throw new CommandException(Arg(1) + " has drawn nothing yet");
                    using (SKData data = frame.Encode(SKEncodedImageFormat.Png, 100))
                        File.WriteAllBytes(file, data.ToArray());
                    break;
                default:
                    throw new CommandException("unknown command " + w[0]
                        + " (tap, touch, slide, swipe, back, answer, headset, bluetooth, wait, screen, save, quit)");
            }
        }

        /// <summary>Taps what is shown by x:Name, text or image file: a button's click, else the
        /// tap gesture of the element or its nearest ancestor that has one.</summary>
        static void Tap(string x)
        {
            if (x.Length == 0)
                throw new CommandException("tap needs an x:Name, a shown text or an image file");
            List<Element> shown = Shown(Renderer.TopPage);
            Element e = Names(shown).FirstOrDefault(p => p.Key == x).Value
                ?? shown.FirstOrDefault(s => TextOf(s)?.Trim() == x)
                ?? shown.FirstOrDefault(s => ImageFile(s) == x)
                ?? shown.FirstOrDefault(s => TextOf(s)?.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0)
                ?? throw new CommandException("nothing shown is called " + x);
            if (e is IButtonController button)
            {
                if (!((VisualElement)e).IsEnabled)
                    throw new CommandException(x + " is disabled");
                // The order of Forms' Android button: pressed on down, released on up, then the click.
                button.SendPressed();
                button.SendReleased();
                button.SendClicked();
                return;
            }
            for (Element p = e; p != null; p = p.Parent)
            {
                var taps = p is View v ? v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList() : null;
                if (taps == null || taps.Count == 0)
                    continue;
                if (!((View)p).IsEnabled)
                    throw new CommandException(x + " is disabled");
                MethodInfo send = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                foreach (var tap in taps)
                    send.Invoke(tap, BindingFlags.DoNotWrapExceptions, null, new object[] { p }, null);
                return;
            }
            throw new CommandException(x + " does not respond to a tap");
        }

        /// <summary>Presses at the first point, moves through the middle ones and lifts at the
        /// last, in Forms units relative to the element, as Android's motion events.</summary>
        static void Touch(string[] w)
        {
            int points = (w.Length - 2) / 2;
            if (points < 1 || w.Length % 2 != 0)
                throw new CommandException("touch takes a name and x y pairs");
            Android.Views.View view = OnMain(() => Renderer.NativeView(Need<VisualElement>(w[1])))
                ?? throw new CommandException(w[1] + " takes no touches");
            int events = Math.Max(points, 2);
            long downTime = Environment.TickCount64;
            for (int i = 0; i < events; i++)
            {
                int p = Math.Min(i, points - 1);
                var action = i == 0 ? Android.Views.MotionEventActions.Down
                    : i == events - 1 ? Android.Views.MotionEventActions.Up : Android.Views.MotionEventActions.Move;
                float x = (float)Number(w[2 + 2 * p]) * Host.Density;
                float y = (float)Number(w[3 + 2 * p]) * Host.Density;
                Host.Run(() => view.DispatchTouchEvent(Android.Views.MotionEvent.Obtain(downTime, Environment.TickCount64, action, x, y, Android.Views.MetaState.None)));
                Host.WaitIdle();
            }
        }

        static void Swipe(CarouselViewControl carousel, int position)
        {
            if (position < 0 || position >= Count(carousel.ItemsSource))
                throw new CommandException("the carousel has no item " + position);
            carousel.Position = position;
        }

        static void Answer(string choice)
        {
            Dialog d = Host.Dialogs.LastOrDefault() ?? throw new CommandException("no dialog is open");
            int i = Array.FindIndex(d.Choices, c => string.Equals(c, choice, StringComparison.OrdinalIgnoreCase));
            if (i < 0 && !int.TryParse(choice, out i) || i < 0 || i >= d.Choices.Length)
                throw new CommandException("the dialog has no choice " + choice);
            Host.Answer(d, i);
        }

        /// <summary>Waits until the main loop is idle, twice 50 ms apart, so chains of posts end.</summary>
        static void Settle()
        {
            Host.WaitIdle();
            Thread.Sleep(50);
            Host.WaitIdle();
        }

        /// <summary>The elements that show, in tree order: nothing hidden, nothing under a
        /// hidden parent, nothing fully transparent.</summary>
        static List<Element> Shown(Element root)
        {
            var list = new List<Element>();
            if (root != null)
                Walk(root, list);
            return list;
        }

        static void Walk(Element e, List<Element> list)
        {
            if (e is VisualElement v && (!v.IsVisible || v.Opacity <= 0))
                return;
            list.Add(e);
            foreach (Element child in ((IElementController)e).LogicalChildren)
                Walk(child, list);
        }

        /// <summary>x:Name to element, read off the fields that XAML generates in the app's own
        /// classes, then the fields of pages built in code (SettingsPage), for the shown elements only.</summary>
        static IEnumerable<KeyValuePair<string, Element>> Names(List<Element> shown)
        {
            Assembly app = typeof(Zalvito.App).Assembly;
            foreach (bool generated in new[] { true, false })
                foreach (Element owner in shown)
                    for (Type t = owner.GetType(); t != null && t.Assembly == app; t = t.BaseType)
                        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (f.IsDefined(typeof(GeneratedCodeAttribute)) == generated && f.GetValue(owner) is Element e && shown.Contains(e))
                                yield return new KeyValuePair<string, Element>(f.Name, e);
        }

        static T Need<T>(string name) where T : class
        {
            // An element with no x:Name is called by its type (e.g. "Slider"): the first shown one.
            List<Element> shown = Shown(Renderer.TopPage);
            return Names(shown).FirstOrDefault(p => p.Key == name).Value as T
                ?? (name == typeof(T).Name ? shown.OfType<T>().FirstOrDefault() : null)
                ?? throw new CommandException("no " + typeof(T).Name + " called " + name + " is shown");
        }

        static string TextOf(Element e)
        {
            if (e is Label l)
                return l.FormattedText != null ? l.FormattedText.ToString() : l.Text;
            return (e as Button)?.Text;
        }

        static string ImageFile(Element e)
        {
            ImageSource source = e is Image i ? i.Source : e is Button b ? b.ImageSource : (e as ImageButton)?.Source;
            return (source as FileImageSource)?.File;
        }

        /// <summary>One line of the screen for an element, null if it shows no text.</summary>
        static string Describe(Element e, Dictionary<Element, string> names)
        {
            names.TryGetValue(e, out string name);
            switch (e)
            {
                case Label l:
                    return TextOf(l);
                case Button b:
                    return "[" + (string.IsNullOrEmpty(b.Text) ? ImageFile(b) : b.Text) + "]";
                case ImageButton ib:
                    return "[" + ImageFile(ib) + "]";
                case Image i when TakesTaps(i):
                    return "(" + ImageFile(i) + ")";
                case Entry entry:
                    return "entry " + name + ": " + entry.Text;
                case Slider s:
                    return "slider " + (name ?? "Slider") + ": " + s.Value.ToString("0.###", CultureInfo.InvariantCulture);
                case CarouselViewControl c:
                    return "carousel " + name + ": " + c.Position + " of " + Count(c.ItemsSource);
                case SKCanvasView:
                    return "canvas " + name;
            }
            return null;
        }

        /// <summary>An image shows when a tap on it does something: it or a parent takes taps
        /// (a switch's on/off icon inside a tappable row shows its state).</summary>
        static bool TakesTaps(Element e)
        {
            for (; e != null; e = e.Parent)
                if (e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
                    return true;
            return false;
        }

        static int Count(IEnumerable items)
        {
            return items == null ? 0 : items.Cast<object>().Count();
        }

        static double Number(string s)
        {
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d
                : throw new CommandException("not a number: " + s);
        }

        static bool OnOff(string s)
        {
            return s == "on" ? true : s == "off" ? false : throw new CommandException("on or off, not " + s);
        }

        /// <summary>A mistake in the typed command, as opposed to an exception of the app.</summary>
        class CommandException : Exception
        {
            public CommandException(string message) : base(message)
            {
            }
        }

        static T OnMain<T>(Func<T> f)
        {
            T result = default;
            Host.Run(() => result = f());
            return result;
        }
    }
}
