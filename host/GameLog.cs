using System;
using System.IO;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// The game's log (Debug.logSink): every message goes to the log file of the run folder;
    /// errors and exceptions also go to stderr, and with -v every message does. The screen output
    /// (stdout) never carries log lines.
    /// </summary>
    public static class GameLog
    {
        private static readonly object sync = new object();
        private static StreamWriter file;
        private static bool verbose;

        public static void Start(string path, bool printAll)
        {
            lock (sync)
            {
                verbose = printAll;
                file = new StreamWriter(path, false);
                file.AutoFlush = true;
            }
            Debug.logSink = Write;
        }

        public static void Stop()
        {
            lock (sync)
            {
                if (file != null)
                {
                    file.Dispose();
                    file = null;
                }
            }
        }

        private static void Write(LogType type, string text)
        {
            string line = type == LogType.Log ? text : "[" + type + "] " + text;
            lock (sync)
            {
                if (file != null)
                {
                    file.WriteLine(line);
                }
            }
            if (verbose || type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
            {
                try
                {
                    Console.Error.WriteLine(line);
                }
                catch (Exception)
                {
                    // stderr may be gone while the program ends
                }
            }
        }
    }
}
