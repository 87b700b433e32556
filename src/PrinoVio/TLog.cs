using System;
using System.Collections.Generic;
using UnityEngine;

namespace PrinoVio
{
    /// <summary>
    /// Watches the log for the first critical entry of the run (an error, assert or exception).
    /// UIManager shows it once (showFirstLog tells there is one, shownFirstLog that it was shown),
    /// and FSMGameStartup treats the database load as good only while there is none.
    /// It listens as Unity's Application.logMessageReceived would, through the engine's
    /// Debug.logSink: Get() puts its listener in front of whatever sink is set and passes every
    /// message on to it (or to the console when there is none). A sink installed later is taken in
    /// front of again on the next Get(). It also keeps the latest entries for bug reports.
    /// </summary>
    public class TLog
    {
        /// <summary>First line of the first critical entry; empty while there is none.</summary>
        public static string firstCriticalHeader = string.Empty;
        /// <summary>Full text of the first critical entry; empty while there is none.</summary>
        public static string firstCritical = string.Empty;

        /// <summary>A first critical entry is waiting to be shown.</summary>
        public bool showFirstLog;
        /// <summary>The first critical entry was shown; no further one is.</summary>
        public bool shownFirstLog;

        private const int RECENT_ENTRIES = 200;
        private const string EMPTY_MESSAGE = "(empty error message)";

        private static TLog instance;
        private static readonly object sync = new object();

        private readonly Action<LogType, string> listener;
        private Action<LogType, string> next;
        private readonly Queue<string> recent = new Queue<string>();

        /// <summary>Set while this thread is inside the listener, so a sink that calls back in is not looped.</summary>
        [ThreadStatic]
        private static bool inListener;

        private TLog()
        {
            listener = Receive;
        }

        public static TLog Get()
        {
            TLog log = instance;
            if (log == null)
            {
                lock (sync)
                {
                    if (instance == null)
                    {
                        instance = new TLog();
                    }
                    log = instance;
                }
            }
            log.Listen();
            return log;
        }

        /// <summary>
        /// Forgets the first critical entry, so the next one becomes the first. shownFirstLog stays.
        /// </summary>
        public static void ClearFirstError()
        {
            lock (sync)
            {
                firstCritical = string.Empty;
                firstCriticalHeader = string.Empty;
                if (instance != null)
                {
                    instance.showFirstLog = false;
                }
            }
        }

        /// <summary>The latest log entries, oldest first, each as "[Type] text".</summary>
        internal static string[] GetRecentEntries()
        {
            TLog log = instance;
            if (log == null)
            {
                return new string[0];
            }
            lock (log.recent)
            {
                return log.recent.ToArray();
            }
        }

        private void Listen()
        {
            lock (sync)
            {
                Action<LogType, string> current = Debug.logSink;
                if (current != listener)
                {
                    next = current;
                    Debug.logSink = listener;
                }
            }
        }

        private void Receive(LogType type, string text)
        {
            if (inListener)
            {
                return;
            }
            inListener = true;
            try
            {
                lock (recent)
                {
                    if (recent.Count >= RECENT_ENTRIES)
                    {
                        recent.Dequeue();
                    }
                    recent.Enqueue("[" + type + "] " + text);
                }
                if (type == LogType.Error || type == LogType.Assert || type == LogType.Exception)
                {
                    RecordCritical(text);
                }

                Action<LogType, string> forward = next;
                if (forward != null)
                {
                    forward(type, text);
                }
                else
                {
                    try
                    {
                        Console.Error.WriteLine(type == LogType.Log ? text : "[" + type + "] " + text);
                    }
                    catch (Exception)
                    {
                        // the console may be gone while the process shuts down
                    }
                }
            }
            finally
            {
                inListener = false;
            }
        }

        private void RecordCritical(string text)
        {
            lock (sync)
            {
                if (!string.IsNullOrEmpty(firstCritical))
                {
                    return;
                }
                firstCritical = string.IsNullOrEmpty(text) ? EMPTY_MESSAGE : text;
                int end = firstCritical.IndexOfAny(new char[] { '\r', '\n' });
                firstCriticalHeader = (end < 0 ? firstCritical : firstCritical.Substring(0, end)).Trim();
                showFirstLog = true;
            }
        }
    }
}
