/*
 * Writes a message to the console after the local time of day, in the form ==hh:mm:ss.fff==
 * message.
 */
using System;

namespace Net.Galvonix.Utility
{
    public class LogUtility
    {
        public LogUtility()
        {
        }

        public static void WriteLineWithTime(string log)
        {
            Console.WriteLine("=={0}== {1}", DateTime.Now.TimeOfDay.ToString("hh\\:mm\\:ss\\.fff"), log);
        }
    }
}
