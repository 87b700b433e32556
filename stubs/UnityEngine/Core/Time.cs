// Stands in for UnityEngine.Time: game time advanced by EngineLoop.Tick, real time from a Stopwatch.
using System.Diagnostics;

namespace UnityEngine
{
    /// <summary>
    /// time, deltaTime and frameCount move only when EngineLoop.Tick runs a frame (by the real time
    /// elapsed since the previous frame, or by EngineLoop.fixedFrameTime when that is set).
    /// realtimeSinceStartup is read from a Stopwatch and is safe on any thread.
    /// </summary>
    public class Time
    {
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        private static float s_TimeScale = 1f;

        public static float realtimeSinceStartup { get { return (float)s_Clock.Elapsed.TotalSeconds; } }

        /// <summary>Game time at the start of this frame, in seconds.</summary>
        public static float time { get; internal set; }

        /// <summary>Seconds from the previous frame to this one, scaled by timeScale.</summary>
        public static float deltaTime { get; internal set; }

        /// <summary>Seconds from the previous frame to this one, not scaled by timeScale.</summary>
        public static float unscaledDeltaTime { get; internal set; }

        public static float timeScale
        {
            get { return s_TimeScale; }
            set { s_TimeScale = value < 0f ? 0f : value; }
        }

        /// <summary>The number of frames run so far.</summary>
        public static int frameCount { get; internal set; }

        /// <summary>Game time since the last scene loaded in Single mode.</summary>
        public static float timeSinceLevelLoad { get { return time - levelLoadTime; } }

        internal static float levelLoadTime;
    }
}
