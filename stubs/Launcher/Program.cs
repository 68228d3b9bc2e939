// The launcher's entry point: starts Zalvito, prints the screen, then reads one command a line
// from standard input and prints the screen after each, until quit, end of input or the app ends.
using System;

namespace Zalvito.Launcher
{
    public static class Program
    {
        public static int Main()
        {
            Session session = Session.Start();
            Console.Write(session.Screen());
            string line;
            while (!session.Finished && (line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line == "quit")
                    break;
                Console.WriteLine("> " + line);
                Console.Write(session.Do(line));
            }
            Console.Out.Flush();
            // Threads the app left (blocked reads, timers) must not keep the process alive.
            Environment.Exit(0);
            return 0;
        }
    }
}
