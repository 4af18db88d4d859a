using System;
using System.IO;

namespace HRUpdater
{
    /// <summary>
    /// Writes the updater's trace lines to the console and, while Debug.txt is in the launch
    /// folder, also to HRUpdater.log there.
    /// </summary>
    internal static class Log
    {
        private static readonly object s_lock = new object();

        public static FlagFiles Flags { get; set; }

        public static void Print(string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message;
            lock (s_lock)
            {
                Console.WriteLine(line);
                if (Flags != null && Flags.DebugMode)
                {
                    File.AppendAllText(Path.Combine(Flags.LaunchPath, "HRUpdater.log"), line + Environment.NewLine);
                }
            }
        }
    }
}
