using System;

namespace UnityEngine
{
    /// <summary>
    /// One global xorshift128 generator behind a lock: deterministic for a seed given to InitState, safe to call
    /// from several threads. Before any InitState it is seeded from the clock (as Unity seeds at startup).
    /// </summary>
    public static class Random
    {
        private static readonly object s_Lock = new object();
        private static uint s_X, s_Y, s_Z, s_W;

        static Random()
        {
            Seed(Environment.TickCount ^ (int)DateTime.UtcNow.Ticks);
        }

        /// <summary>Re-seeds the generator; the same seed always gives the same sequence.</summary>
        public static void InitState(int seed)
        {
            lock (s_Lock) Seed(seed);
        }

        private static void Seed(int seed)
        {
            s_X = (uint)seed;
            s_Y = s_X * 1812433253U + 1U;
            s_Z = s_Y * 1812433253U + 1U;
            s_W = s_Z * 1812433253U + 1U;
            if ((s_X | s_Y | s_Z | s_W) == 0) s_W = 1U; // xorshift must not be all zero
        }

        private static uint NextUInt()
        {
            uint t = s_X ^ (s_X << 11);
            s_X = s_Y;
            s_Y = s_Z;
            s_Z = s_W;
            s_W = s_W ^ (s_W >> 19) ^ t ^ (t >> 8);
            return s_W;
        }

        // 23 random bits mapped onto [0, 1] inclusive
        private static float NextFloat01()
        {
            return (NextUInt() & 0x007FFFFF) * (1.0F / 8388607.0F);
        }

        /// <summary>A float in [0, 1], both ends inclusive.</summary>
        public static float value
        {
            get { lock (s_Lock) return NextFloat01(); }
        }

        /// <summary>An int in [min, max): max is exclusive. If min &gt; max the range is (max, min]; if equal, min.</summary>
        public static int Range(int min, int max)
        {
            if (min == max) return min;
            uint r;
            lock (s_Lock) r = NextUInt();
            if (min < max)
            {
                uint range = (uint)((long)max - min);
                return (int)(min + (long)(r % range));
            }
            else
            {
                uint range = (uint)((long)min - max);
                return (int)(min - (long)(r % range));
            }
        }

        /// <summary>A float in [min, max], both ends inclusive.</summary>
        public static float Range(float min, float max)
        {
            float t;
            lock (s_Lock) t = NextFloat01();
            return min + (max - min) * t;
        }
    }
}
