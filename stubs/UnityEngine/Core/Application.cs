// Stands in for UnityEngine.Application: data folders, quitting and the frame rate setting.
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// Stand-in API: the folders have public setters so that a host points them at the shipped
    /// data. By default dataPath is "Data" beside the running program, streamingAssetsPath is
    /// dataPath/StreamingAssets and persistentDataPath is dataPath/Persistent.
    /// Quit() only records the request in quitRequested; EngineLoop.Quit() does the shutdown.
    /// </summary>
    public class Application
    {
        private static string s_DataPath;
        private static string s_StreamingAssetsPath;
        private static string s_PersistentDataPath;

        public static string dataPath
        {
            get { return s_DataPath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data"); }
            set { s_DataPath = value; }
        }

        public static string streamingAssetsPath
        {
            get { return s_StreamingAssetsPath ?? Path.Combine(dataPath, "StreamingAssets"); }
            set { s_StreamingAssetsPath = value; }
        }

        public static string persistentDataPath
        {
            get { return s_PersistentDataPath ?? Path.Combine(dataPath, "Persistent"); }
            set { s_PersistentDataPath = value; }
        }

        /// <summary>Stored only; the stand-in loop does not wait between frames.</summary>
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>Stand-in API: true once the game called Quit().</summary>
        public static bool quitRequested { get; set; }

        /// <summary>Stand-in API: true once EngineLoop.Quit() has started shutting down.</summary>
        public static bool isQuitting { get; internal set; }

        public static void Quit()
        {
            quitRequested = true;
        }
    }
}
