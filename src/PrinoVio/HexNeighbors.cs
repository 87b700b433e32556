using System.Collections.Generic;
using JalveRa;

namespace PrinoVio
{
    /// <summary>
    /// Neighbourhoods on the hex grid (see HexCoordinates for the layout).
    /// neighbours[i] is the step towards direction i in the order of DataCell.CellDir: N, NE, SE,
    /// S, SW, NW, going clockwise seen from above. neighbours[i] + neighbours[(i + 2) % 6] equals
    /// neighbours[(i + 1) % 6], so corner i of a hex lies between directions i and i + 1.
    /// Areas are listed ring by ring from the centre outwards; each ring starts at its south-west
    /// hex and runs clockwise.
    /// </summary>
    public static class HexNeighbors
    {
        public static readonly Vector3i[] neighbours = new Vector3i[]
        {
            new Vector3i(0, 1, -1),   // N
            new Vector3i(1, 0, -1),   // NE
            new Vector3i(1, -1, 0),   // SE
            new Vector3i(0, -1, 1),   // S
            new Vector3i(-1, 0, 1),   // SW
            new Vector3i(-1, 1, 0),   // NW
        };

        /// <summary>
        /// Radius covered by InitializeCircleCenteredRings when nothing larger was asked for.
        /// </summary>
        const int DEFAULT_RING_RADIUS = 10;

        static readonly object ringLock = new object();
        /// <summary>
        /// Offsets from a centre, ring by ring: the centre, then 6 for ring 1, 12 for ring 2, ...
        /// Replaced as a whole when it grows, so readers on other threads always see a complete
        /// table.
        /// </summary>
        static Vector3i[] ringOffsets;
        static int ringRadius = -1;

        /// <summary>
        /// Builds the shared table of ring offsets used by GetRangeFromCenter. Calling it again
        /// does no harm; GetRangeFromCenter also builds or grows it when needed.
        /// </summary>
        public static void InitializeCircleCenteredRings()
        {
            EnsureRings(DEFAULT_RING_RADIUS);
        }

        /// <summary>
        /// Every hex whose distance from c lies in minRange..range, both included, ring by ring
        /// from the inside. GetRange(c, r, r) is the ring at r alone, GetRange(c, 0) is c itself.
        /// </summary>
        public static List<Vector3i> GetRange(Vector3i c, int range, int minRange = 0)
        {
            List<Vector3i> result = new List<Vector3i>();
            if (minRange < 0)
            {
                minRange = 0;
            }
            for (int r = minRange; r <= range; r++)
            {
                AddRing(result, c, r);
            }
            return result;
        }

        /// <summary>
        /// Appends the hexes within range of center to buffer (centre first, then ring by ring) and
        /// returns how many were appended. Hexes that do not fit in the buffer are left out, as
        /// MHJList.Add drops them. Safe to call from worker threads.
        /// </summary>
        public static int GetRangeFromCenter(ref MHJList<Vector3i> buffer, Vector3i center, int range)
        {
            if (range < 0)
            {
                return 0;
            }
            Vector3i[] offsets = EnsureRings(range);
            int total = 1 + 3 * range * (range + 1);
            int before = buffer.Count;
            for (int i = 0; i < total; i++)
            {
                buffer.Add(center + offsets[i]);
            }
            return buffer.Count - before;
        }

        static Vector3i[] EnsureRings(int radius)
        {
            lock (ringLock)
            {
                if (ringRadius < radius)
                {
                    List<Vector3i> offsets = new List<Vector3i>(1 + 3 * radius * (radius + 1));
                    for (int r = 0; r <= radius; r++)
                    {
                        AddRing(offsets, Vector3i.zero, r);
                    }
                    ringOffsets = offsets.ToArray();
                    ringRadius = radius;
                }
                return ringOffsets;
            }
        }

        static void AddRing(List<Vector3i> list, Vector3i c, int r)
        {
            if (r == 0)
            {
                list.Add(c);
                return;
            }
            // Start r steps to the south-west and walk r steps in each direction from N round to
            // NW, which traces the ring clockwise back to the start.
            Vector3i pos = new Vector3i(c.x + neighbours[4].x * r, c.y + neighbours[4].y * r, c.z + neighbours[4].z * r);
            for (int side = 0; side < 6; side++)
            {
                for (int step = 0; step < r; step++)
                {
                    list.Add(pos);
                    pos = pos + neighbours[side];
                }
            }
        }
    }
}
