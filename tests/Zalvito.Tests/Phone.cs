using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using Xunit;

// One data folder (ZALVITO_DATA) and one main loop per process: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalvito.Tests
{
    /// <summary>
    /// A fresh start of the app through the launcher's Session, in-process. Android's, Forms' and
    /// the app's state is static, so each phone loads the launcher and all it uses into its own
    /// AssemblyLoadContext; the screen is read as the launcher prints it.
    /// </summary>
    public sealed class Phone : IDisposable
    {
        readonly object session;
        readonly Context context = new Context();

        public string DataDir { get; }

        /// <summary>Starts the app; a new data folder unless one is given (a later start).</summary>
        public Phone(string dataDir = null)
        {
            DataDir = dataDir ?? Directory.CreateTempSubdirectory("zalvito-test-").FullName;
            Environment.SetEnvironmentVariable("ZALVITO_DATA", DataDir);
            using (context.EnterContextualReflection())
            {
                Type type = context.LoadFromAssemblyName(new AssemblyName("Zalvito.Launcher")).GetType("Zalvito.Launcher.Session");
                session = type.GetMethod("Start").Invoke(null, null);
            }
        }

        /// <summary>Runs one launcher command and returns the screen after it.</summary>
        public string Do(string line) => (string)session.GetType().GetMethod("Do").Invoke(session, new object[] { line });

        public string Screen() => (string)session.GetType().GetMethod("Screen").Invoke(session, null);

        /// <summary>Lets time pass, half a second a step and 15 s at most, until the page is on
        /// top; returns the last screen.</summary>
        public string WaitFor(string page)
        {
            string s = Screen();
            for (int i = 0; i < 30 && !s.StartsWith("== " + page + "\n"); i++)
                s = Do("wait 0.5");
            return s;
        }

        public bool Finished => (bool)Get("Finished");

        /// <summary>The last exception the app threw, null if none.</summary>
        public Exception Error => (Exception)Get("Error");

        /// <summary>The type name of the page on top.</summary>
        public string Top => Get("Top")?.GetType().Name;

        /// <summary>Parks this phone's main loop for good, so its timers stop while later tests run.</summary>
        public void Dispose()
        {
            Type host = context.LoadFromAssemblyName(new AssemblyName("Mono.Android")).GetType("StandIn.Host");
            Action park = () => Thread.Sleep(Timeout.Infinite);
            host.GetMethod("Post").Invoke(null, new object[] { park });
        }

        object Get(string property) => session.GetType().GetProperty(property).GetValue(session);

        /// <summary>Loads every assembly found beside the tests anew; the framework stays shared.</summary>
        class Context : AssemblyLoadContext
        {
            static readonly string Folder = Path.GetDirectoryName(typeof(Phone).Assembly.Location);

            protected override Assembly Load(AssemblyName name)
            {
                string path = Path.Combine(Folder, name.Name + ".dll");
                return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }
        }
    }
}
