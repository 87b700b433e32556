using System.Collections.Generic;
using PrinoVio;
using UnityEngine;

namespace Thea2.Common
{
    /// <summary>
    /// Map helpers for groups.
    /// </summary>
    public static class GroupUtils
    {
        /// <summary>
        /// Sight lines are traced through hex centres nudged by this much (world units), so a line
        /// running exactly along a hex edge always picks the same side.
        /// </summary>
        private static readonly Vector2 lineNudge = new Vector2(0.001f, 0.002f);

        /// <summary>
        /// The hexes a group at pos sees with the given view radius: every hex within the radius
        /// whose sight line is not blocked. A hex between viewer and target blocks when its view
        /// obstruction (hill or mountain 1 each, full forest 1: DataCell.ViewObstruction) is above
        /// the viewer's own view height (hill 1, mountain 2: DataCell.ViewHeight). The hex itself
        /// and its neighbours are therefore always seen, and blocking hexes are seen but hide what
        /// lies behind them. Hexes off the map block nothing. A radius below 0 sees nothing.
        /// </summary>
        public static HashSet<Vector3i> GetVisibilityArea(Vector3i pos, int radius)
        {
            HashSet<Vector3i> result = new HashSet<Vector3i>();
            if (radius < 0)
            {
                return result;
            }
            bool haveWorld = World.GetInstance() != null;
            int eyeHeight = haveWorld ? DataCell.GetViewHeightAt(pos) : 0;
            Vector2 start = HexCoordinates.HexToWorld(pos) + lineNudge;

            foreach (Vector3i target in HexNeighbors.GetRange(pos, radius))
            {
                if (!haveWorld || InSight(pos, start, target, eyeHeight))
                {
                    result.Add(target);
                }
            }
            return result;
        }

        private static bool InSight(Vector3i pos, Vector2 start, Vector3i target, int eyeHeight)
        {
            int distance = HexCoordinates.HexDistance(pos, target);
            if (distance < 2)
            {
                return true;
            }
            Vector2 end = HexCoordinates.HexToWorld(target) + lineNudge;
            for (int i = 1; i < distance; i++)
            {
                Vector3i between = HexCoordinates.GetHexCoordAt(Vector2.Lerp(start, end, (float)i / distance));
                if (DataCell.GetViewObstructionAt(between) > eyeHeight)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
