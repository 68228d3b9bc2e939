// Stand-in for Android's activity manager and permission store: starts activities on the main
// thread, knows which still run, and remembers the permissions the user allowed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;

namespace StandIn
{
    public static class Activities
    {
        static readonly object gate = new object();
        static readonly List<Activity> launched = new List<Activity>();
        static int pending;

        /// <summary>Creates the activity on the main thread and calls its OnCreate(null).</summary>
        public static void Launch(Type activityType)
        {
            Host.StartLoop();
            Host.Run(() => Create(activityType));
        }

        /// <summary>The newest activity that has not finished.</summary>
        public static Activity Current
        {
            get { lock (gate) return launched.LastOrDefault(a => !a.IsFinishing); }
        }

        /// <summary>True once every launched activity has finished and none is about to start.</summary>
        public static bool AllFinished
        {
            get { lock (gate) return pending == 0 && launched.Count > 0 && launched.All(a => a.IsFinishing); }
        }

        /// <summary>Another screen covers the app (e.g. Home): the activity stops.</summary>
        public static void Stop()
        {
            Host.Run(() => Current?.OnStop());
        }

        /// <summary>The app shows again after Stop.</summary>
        public static void Restart()
        {
            Host.Run(() => Current?.OnRestart());
        }

        /// <summary>StartActivity: the new activity is created once the current call returns.</summary>
        internal static void Start(Type activityType)
        {
            lock (gate) pending++;
            Host.Post(() =>
            {
                try
                {
                    Create(activityType);
                }
                finally
                {
                    lock (gate) pending--;
                }
            });
        }

        /// <summary>A system screen (e.g. app info) covers the app until the user goes back.</summary>
        internal static void ShowSystemScreen(string title)
        {
            Stop();
            Host.ShowDialog(new Dialog { Title = title, Choices = new[] { "Back" }, OnAnswer = i => Restart() });
        }

        static void Create(Type activityType)
        {
            var activity = (Activity)Activator.CreateInstance(activityType);
            lock (gate) launched.Add(activity);
            activity.OnCreate(null);
        }
    }

    /// <summary>The runtime permissions the user allowed, kept in DataDir like Android keeps them.</summary>
    internal static class Permissions
    {
        static string FilePath => Path.Combine(Host.DataDir, "permissions.txt");

        public static bool IsGranted(string permission)
        {
            lock (typeof(Permissions))
                return File.Exists(FilePath) && File.ReadAllLines(FilePath).Contains(permission);
        }

        public static void Grant(string permission)
        {
            lock (typeof(Permissions))
                if (!IsGranted(permission))
                    File.AppendAllLines(FilePath, new[] { permission });
        }

        public static string Question(string permission)
        {
            switch (permission)
            {
                case Android.Manifest.Permission.AccessCoarseLocation:
                    return "Allow Zalvito to access this device's location?";
                case Android.Manifest.Permission.RecordAudio:
                    return "Allow Zalvito to record audio?";
                default:
                    return "Allow Zalvito to use " + permission + "?";
            }
        }
    }
}
