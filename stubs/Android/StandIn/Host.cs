// Stand-in for what Android itself does around an app: the main thread's looper, the display,
// the system's dialogs and toasts, and the data folder. The launcher reads and drives it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace StandIn
{
    /// <summary>A dialog the user sees: a system request, a Forms alert or a UserDialogs confirm.</summary>
    public class Dialog
    {
        public string Title;
        public string Message;
        /// <summary>The buttons, in the order shown; empty for a loading overlay.</summary>
        public string[] Choices = new string[0];
        /// <summary>Runs on the main thread with the index of the chosen button.</summary>
        public Action<int> OnAnswer;
    }

    public static class Host
    {
        // ---- Display (a 1080 x 1920 phone at density 3) ----
        public static int WidthPixels = 1080;
        public static int HeightPixels = 1920;
        public static float Density = 3f;
        public static float ScaledDensity = 3f;
        /// <summary>Set while the activity asks for landscape.</summary>
        public static bool Landscape;

        /// <summary>Where the app's files live; ZALVITO_DATA names it, so a new folder is a first launch.</summary>
        public static string DataDir
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("ZALVITO_DATA");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Path.GetTempPath(), "zalvito-data");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        // ---- System UI ----
        static readonly object uiLock = new object();
        static readonly List<string> toasts = new List<string>();
        static readonly List<Dialog> dialogs = new List<Dialog>();

        public static void Toast(string text)
        {
            lock (uiLock) toasts.Add(text);
        }

        /// <summary>Toasts shown since the last call.</summary>
        public static List<string> TakeToasts()
        {
            lock (uiLock)
            {
                var list = new List<string>(toasts);
                toasts.Clear();
                return list;
            }
        }

        public static void ShowDialog(Dialog dialog)
        {
            lock (uiLock) dialogs.Add(dialog);
        }

        public static void CloseDialog(Dialog dialog)
        {
            lock (uiLock) dialogs.Remove(dialog);
        }

        /// <summary>Open dialogs, the top one last.</summary>
        public static List<Dialog> Dialogs
        {
            get { lock (uiLock) return new List<Dialog>(dialogs); }
        }

        /// <summary>Closes the top dialog and answers it with the button at index on the main thread.</summary>
        public static void Answer(Dialog dialog, int index)
        {
            CloseDialog(dialog);
            Post(() => dialog.OnAnswer?.Invoke(index));
        }

        // ---- Main thread (Android's looper) ----
        class Timer
        {
            public DateTime Due;
            public TimeSpan Interval;
            public Func<bool> Callback;
        }

        static readonly object loopLock = new object();
        static readonly Queue<Action> queue = new Queue<Action>();
        static readonly List<Timer> timers = new List<Timer>();
        static Thread mainThread;
        static bool busy;

        /// <summary>Called when a posted action throws; the launcher prints it.</summary>
        public static Action<Exception> OnError = e => Console.Error.WriteLine(e);

        public static bool IsMainThread => Thread.CurrentThread == mainThread;

        /// <summary>Starts the main thread once.</summary>
        public static void StartLoop()
        {
            lock (loopLock)
            {
                if (mainThread != null)
                    return;
                mainThread = new Thread(Loop) { IsBackground = true, Name = "main" };
                mainThread.Start();
            }
        }

        public static void Post(Action action)
        {
            lock (loopLock)
            {
                queue.Enqueue(action);
                Monitor.PulseAll(loopLock);
            }
        }

        /// <summary>Device.StartTimer: the callback runs on the main thread every interval while it returns true.</summary>
        public static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            lock (loopLock)
            {
                timers.Add(new Timer { Due = DateTime.UtcNow + interval, Interval = interval, Callback = callback });
                Monitor.PulseAll(loopLock);
            }
        }

        /// <summary>Runs the action on the main thread and waits for it.</summary>
        public static void Run(Action action)
        {
            if (IsMainThread)
            {
                action();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try { action(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null)
                throw new InvalidOperationException(error.Message, error);
        }

        /// <summary>Waits until the queue is empty and nothing runs (timers may still be pending).</summary>
        public static void WaitIdle()
        {
            lock (loopLock)
            {
                while (queue.Count > 0 || busy)
                    Monitor.Wait(loopLock, 20);
            }
        }

        /// <summary>Makes awaits on the main thread resume there, as Android's looper does.</summary>
        class LoopContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Host.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => Host.Run(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }

        static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new LoopContext());
            while (true)
            {
                Action action = null;
                Timer timer = null;
                lock (loopLock)
                {
                    while (true)
                    {
                        if (queue.Count > 0)
                        {
                            action = queue.Dequeue();
                            break;
                        }
                        DateTime now = DateTime.UtcNow;
                        Timer next = null;
                        foreach (var t in timers)
                            if (next == null || t.Due < next.Due)
                                next = t;
                        if (next != null && next.Due <= now)
                        {
                            timer = next;
                            break;
                        }
                        TimeSpan wait = next == null ? TimeSpan.FromMilliseconds(200) : next.Due - now;
                        Monitor.Wait(loopLock, wait);
                    }
                    busy = true;
                }
                try
                {
                    if (action != null)
                        action();
                    else if (!timer.Callback())
                        lock (loopLock) timers.Remove(timer);
                    else
                        timer.Due = DateTime.UtcNow + timer.Interval;
                }
                catch (Exception e)
                {
                    if (timer != null)
                        lock (loopLock) timers.Remove(timer);
                    OnError(e);
                }
                finally
                {
                    lock (loopLock)
                    {
                        busy = false;
                        Monitor.PulseAll(loopLock);
                    }
                }
            }
        }
    }
}
