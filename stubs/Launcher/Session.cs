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
        public Page Top => OnMain(FindTop);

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
                if (e is IndexOutOfRangeException)
                    error = "missing argument";
                else if (e is ArgumentException || e is FormatException)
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

        /// <summary>The top page's type, the texts it shows, new toasts and open dialogs.</summary>
        public string Screen()
        {
            if (Finished)
                return "app finished\n";
            var sb = new StringBuilder();
            Host.Run(() =>
            {
                Page top = FindTop();
                sb.Append("== ").Append(top == null ? "(no page)" : top.GetType().Name).Append('\n');
                if (top == null)
                    return;
                List<Element> shown = Shown(top);
                var names = new Dictionary<Element, string>();
                foreach (var pair in Names(shown))
                    names.TryAdd(pair.Value, pair.Key);
                foreach (Element e in shown)
                {
                    string text = Describe(e, names);
                    if (!string.IsNullOrEmpty(text))
                        sb.Append("  ").Append(text.Replace("\n", "\n    ")).Append('\n');
                }
            });
            foreach (string toast in Host.TakeToasts())
                sb.Append("toast: ").Append(toast).Append('\n');
            foreach (Dialog d in Host.Dialogs)
            {
                sb.Append("dialog: ");
                if (!string.IsNullOrEmpty(d.Title))
                    sb.Append(d.Title).Append(" / ");
                sb.Append(d.Message);
                foreach (string choice in d.Choices)
                    sb.Append(" [").Append(choice).Append(']');
                sb.Append('\n');
            }
            return sb.ToString();
        }

        void Run(string line)
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = w.Length > 1 ? line.Substring(w[0].Length).Trim() : "";
            switch (w.Length == 0 ? "screen" : w[0])
            {
                case "tap":
                    Host.Run(() => Tap(rest));
                    break;
                case "touch":
                    Touch(w);
                    break;
                case "slide":
                    Host.Run(() => Need<Slider>(w[1]).Value = Number(w[2]));
                    break;
                case "swipe":
                    Host.Run(() => Swipe(Need<CarouselViewControl>(w[1]), (int)Number(w[2])));
                    break;
                case "back":
                    Host.Run(() => Activities.Current.OnBackPressed());
                    break;
                case "answer":
                    Answer(rest);
                    break;
                case "headset":
                    Headset headset = w[1] == "zalvito" ? Devices.Zalvito : w[1] == "space2" ? Devices.Space2
                        : throw new ArgumentException("headset is zalvito or space2");
                    Devices.SetHeadsetOn(headset, OnOff(w[2]));
                    break;
                case "bluetooth":
                    Devices.SetBluetoothOn(OnOff(w[1]));
                    break;
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(Number(w[1])));
                    break;
                case "screen":
                    break;
                case "save":
                    SKImage frame = OnMain(() => Need<SKCanvasView>(w[1]).LastFrame)
                        ?? throw new ArgumentException(w[1] + " has drawn nothing yet");
                    using (SKData data = frame.Encode(SKEncodedImageFormat.Png, 100))
                        File.WriteAllBytes(rest.Substring(w[1].Length).Trim(), data.ToArray());
                    break;
                default:
                    throw new ArgumentException("unknown command " + w[0]
                        + " (tap, touch, slide, swipe, back, answer, headset, bluetooth, wait, screen, save, quit)");
            }
        }

        /// <summary>Taps what is shown by x:Name, text or image file: a button's click, else the
        /// tap gesture of the element or its nearest ancestor that has one.</summary>
        static void Tap(string x)
        {
            List<Element> shown = Shown(FindTop());
            Element e = Names(shown).FirstOrDefault(p => p.Key == x).Value
                ?? shown.FirstOrDefault(s => TextOf(s) == x)
                ?? shown.FirstOrDefault(s => ImageFile(s) == x)
                ?? shown.FirstOrDefault(s => TextOf(s)?.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0)
                ?? throw new ArgumentException("nothing shown is called " + x);
            if (e is IButtonController button)
            {
                if (!((VisualElement)e).IsEnabled)
                    throw new ArgumentException(x + " is disabled");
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
                    throw new ArgumentException(x + " is disabled");
                MethodInfo send = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic);
                foreach (var tap in taps)
                    send.Invoke(tap, BindingFlags.DoNotWrapExceptions, null, new object[] { p }, null);
                return;
            }
            throw new ArgumentException(x + " does not respond to a tap");
        }

        /// <summary>Presses at the first point, moves through the middle ones and lifts at the
        /// last, in Forms units relative to the element, as Android's motion events.</summary>
        static void Touch(string[] w)
        {
            Android.Views.View view = OnMain(() => Renderer.NativeView(Need<VisualElement>(w[1])))
                ?? throw new ArgumentException(w[1] + " takes no touches");
            int points = (w.Length - 2) / 2;
            if (points < 1 || w.Length % 2 != 0)
                throw new ArgumentException("touch takes a name and x y pairs");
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
                throw new ArgumentException("the carousel has no item " + position);
            carousel.Position = position;
        }

        static void Answer(string choice)
        {
            Dialog d = Host.Dialogs.LastOrDefault() ?? throw new ArgumentException("no dialog is open");
            int i = Array.FindIndex(d.Choices, c => string.Equals(c, choice, StringComparison.OrdinalIgnoreCase));
            if (i < 0 && !int.TryParse(choice, out i) || i < 0 || i >= d.Choices.Length)
                throw new ArgumentException("the dialog has no choice " + choice);
            Host.Answer(d, i);
        }

        /// <summary>Waits until the main loop is idle, twice 50 ms apart, so chains of posts end.</summary>
        static void Settle()
        {
            Host.WaitIdle();
            Thread.Sleep(50);
            Host.WaitIdle();
        }

        static Page FindTop()
        {
            Page main = Application.Current?.MainPage;
            if (main == null)
                return null;
            var modals = main.Navigation.ModalStack;
            return modals.Count > 0 ? modals[modals.Count - 1] : main;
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
        /// classes, for the shown elements only.</summary>
        static IEnumerable<KeyValuePair<string, Element>> Names(List<Element> shown)
        {
            Assembly app = typeof(Zalvito.App).Assembly;
            foreach (Element owner in shown)
                for (Type t = owner.GetType(); t != null && t.Assembly == app; t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.IsDefined(typeof(GeneratedCodeAttribute)) && f.GetValue(owner) is Element e && shown.Contains(e))
                            yield return new KeyValuePair<string, Element>(f.Name, e);
        }

        static T Need<T>(string name) where T : class
        {
            return Names(Shown(FindTop())).FirstOrDefault(p => p.Key == name).Value as T
                ?? throw new ArgumentException("no " + typeof(T).Name + " called " + name + " is shown");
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
                case Image i when i.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
                    return "(" + ImageFile(i) + ")";
                case Entry entry:
                    return "entry " + name + ": " + entry.Text;
                case Slider s:
                    return "slider " + name + ": " + s.Value.ToString("0.###", CultureInfo.InvariantCulture);
                case CarouselViewControl c:
                    return "carousel " + name + ": " + c.Position + " of " + Count(c.ItemsSource);
                case SKCanvasView:
                    return "canvas " + name;
            }
            return null;
        }

        static int Count(IEnumerable items)
        {
            return items == null ? 0 : items.Cast<object>().Count();
        }

        static double Number(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        static bool OnOff(string s)
        {
            return s == "on" ? true : s == "off" ? false : throw new ArgumentException("on or off, not " + s);
        }

        static T OnMain<T>(Func<T> f)
        {
            T result = default;
            Host.Run(() => result = f());
            return result;
        }
    }
}
