/*
 * Tracks a nested running state as a counter and can block until its worker thread has ended.
 */
using UnityEngine;

namespace PrinoVio
{
    public class MHThread
    {
        private int runningIndex;
        private MHRandom random;

        private System.Threading.Thread thread;
        private Biome biome;

        private PerlinMap perlinMap;
        private HeightTexture riverHTexture;

        public MHThread()
        {

        }

        /// <summary>
        /// Each true increments and each false decrements, so after two trues and one false it
        /// still reads as running.
        /// </summary>
        public bool isRunning
        {
            set
            {
                if (value)
                {
                    runningIndex += 1;
                }
                else
                {
                    runningIndex -= 1;
                }
            }

            get { return runningIndex > 0; }
        }

        public void Disable()
        {
            if (thread != null)
            {
                // Join blocks the caller until the thread finishes.
                thread.Join();
            }
            thread = null;
        }
    }
}
