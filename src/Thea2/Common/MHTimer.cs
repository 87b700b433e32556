using System.Diagnostics;

namespace Thea2.Common
{
    /// <summary>
    /// Wall-clock stopwatch for timing logs. It starts when created and does not use Unity's Time,
    /// so it also works on worker threads. Both readings are seconds since creation.
    /// </summary>
    public class MHTimer
    {
        private readonly Stopwatch watch;

        public MHTimer()
        {
            watch = Stopwatch.StartNew();
        }

        /// <summary>
        /// Seconds since creation; the timer keeps running.
        /// </summary>
        public float CheckTime()
        {
            return (float)watch.Elapsed.TotalSeconds;
        }

        /// <summary>
        /// Stops the timer and returns the seconds since creation. Later calls return the same
        /// value.
        /// </summary>
        public float Stop()
        {
            watch.Stop();
            return (float)watch.Elapsed.TotalSeconds;
        }
    }
}
