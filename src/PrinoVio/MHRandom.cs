/*
 * Wraps System.Random to draw ints and floats between two bounds given in either order, counting
 * every draw request in sampleCount.
 */
using System;
using UnityEngine;

namespace PrinoVio
{
    public class MHRandom
    {
        System.Random random;

        private const int day = 86400000;
        private const int hour = 3600000;
        private const int minutes = 60000;
        private const int seconds = 1000;

        private int sampleCount;

        public MHRandom(int seed = 0)
        {
            if (seed == 0)
            {
                // A zero seed is replaced by one built from the current day, hour, minute, second
                // and millisecond, so instances created in the same millisecond share it.
                seed = DateTime.Now.Day * day + DateTime.Now.Hour * hour + DateTime.Now.Minute * minutes + DateTime.Now.Second * seconds + DateTime.Now.Millisecond;
            }
            random = new System.Random(seed);
        }

        public MHRandom(System.Random r)
        {
            // The given generator is stored by reference, so its state is shared with anyone else
            // holding it.
            random = r;
        }

        public static MHRandom FactoryDebugRandom()
        {
            return new MHRandom(new System.Random());
        }

        public int GetInt(int from, int to)
        {
            sampleCount++;
            if (to == from)
            {
                return to;
            }
            // Reversed bounds are swapped; the larger value stays exclusive, so GetInt(5, 2)
            // returns 2, 3 or 4.
            if (to < from)
            {
                return random.Next(to, from);
            }
            return random.Next(from, to);
        }

        public float GetFloat(float from, float to)
        {
            sampleCount++;
            if (to == from)
            {
                return from;
            }

            float range = Mathf.Abs(to - from);

            if (to < from)
            {
                return to + (float)random.NextDouble() * range;
            }
            return from + (float)random.NextDouble() * range;
        }

        public int GetSampleCaount()
        {
            return sampleCount;
        }

    }
}
