// Stands in for UnityEngine.Debug and LogType: a thread-safe log with a capturable sink.
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    /// <summary>
    /// Every message goes to logSink (stand-in API), or to Console.Error when logSink is null.
    /// Calls are serialised by a lock, so worker threads may log. filterLogType drops the less
    /// severe messages as Unity's logger does: Log lets everything through, Warning drops Log,
    /// Error keeps only errors and exceptions; exceptions always pass.
    /// </summary>
    public class Debug
    {
        private static readonly object s_Lock = new object();

        /// <summary>Stand-in API: receives each message that passes filterLogType. Null writes to Console.Error.</summary>
        public static Action<LogType, string> logSink;

        /// <summary>Stand-in API: the least severe type that is still logged.</summary>
        public static LogType filterLogType = LogType.Log;

        /// <summary>False, as in a release player; a host may set it.</summary>
        public static bool isDebugBuild { get; set; }

        public static void Log(object message) { Write(LogType.Log, message); }

        public static void LogWarning(object message) { Write(LogType.Warning, message); }

        public static void LogError(object message) { Write(LogType.Error, message); }

        public static void LogException(Exception exception) { Write(LogType.Exception, exception); }

        private static void Write(LogType type, object message)
        {
            if (type != LogType.Exception && (int)type > (int)filterLogType) return;
            string text = message == null ? "Null" : message.ToString();
            lock (s_Lock)
            {
                Action<LogType, string> sink = logSink;
                if (sink != null)
                {
                    sink(type, text);
                    return;
                }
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
    }
}
