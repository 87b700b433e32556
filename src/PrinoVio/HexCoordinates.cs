using UnityEngine;

namespace PrinoVio
{
    /// <summary>
    /// Hex grid maths between cube coordinates (Vector3i) and the world.
    /// Layout: flat-topped hexes with a circumradius of HEX_RADIUS (sqrt(3)) world units, lying on
    /// the world's x-z plane (y is up): DataCell weighs heights by 1 - d / sqrt(3) for a distance d
    /// inside the hex, and maps a hex 2 * sqrt(3) across onto one texture tile. Hex (0, 0, 0) is
    /// centred on the world origin; a step of +1 in x moves 1.5 * sqrt(3) along world x and 1.5
    /// along world z, a step of +1 in y moves 3 along world z (north). So neighbouring centres are
    /// 3 units apart, and the inner radius of a hex is 1.5.
    /// The 2D positions (Vector2) are the world x and z; HexToWorld3D returns them at height 0.
    /// </summary>
    public static class HexCoordinates
    {
        public const float HEX_RADIUS = 1.7320508f;

        const float SQRT3 = 1.7320508f;
        const float STEP_X = 1.5f * HEX_RADIUS;
        const float STEP_Z = SQRT3 * HEX_RADIUS;

        /// <summary>
        /// Number of hex steps between a and b: 0 for the same hex, 1 for neighbours. Only x and y
        /// are read, so a z that was not kept in step does not matter.
        /// </summary>
        public static int HexDistance(Vector3i a, Vector3i b)
        {
            int dx = a.x - b.x;
            int dy = a.y - b.y;
            int dz = -dx - dy;
            return (Mathf.Abs(dx) + Mathf.Abs(dy) + Mathf.Abs(dz)) / 2;
        }

        /// <summary>
        /// Centre of the hex on the world's x-z plane, as (x, z).
        /// </summary>
        public static Vector2 HexToWorld(Vector3i hex)
        {
            return new Vector2(STEP_X * hex.x, STEP_Z * (hex.y + hex.x * 0.5f));
        }

        /// <summary>
        /// Centre of the hex in the world at height 0. Also callable as hex.HexToWorld3D().
        /// </summary>
        public static Vector3 HexToWorld3D(this Vector3i hex)
        {
            Vector2 p = HexToWorld(hex);
            return new Vector3(p.x, 0f, p.y);
        }

        /// <summary>
        /// The hex containing a world position; its height (y) is ignored.
        /// </summary>
        public static Vector3i GetHexCoordAt(Vector3 worldPosition)
        {
            return GetHexCoordAt(new Vector2(worldPosition.x, worldPosition.z));
        }

        /// <summary>
        /// The hex containing a point of the world's x-z plane given as (x, z).
        /// </summary>
        public static Vector3i GetHexCoordAt(Vector2 planePosition)
        {
            float fx = planePosition.x / STEP_X;
            float fy = planePosition.y / STEP_Z - fx * 0.5f;
            float fz = -fx - fy;

            int rx = Mathf.RoundToInt(fx);
            int ry = Mathf.RoundToInt(fy);
            int rz = Mathf.RoundToInt(fz);

            // Rounding each axis alone can break x + y + z = 0; the axis that moved most is then
            // recomputed from the other two.
            float dx = Mathf.Abs(rx - fx);
            float dy = Mathf.Abs(ry - fy);
            float dz = Mathf.Abs(rz - fz);
            if (dx > dy && dx > dz)
            {
                rx = -ry - rz;
            }
            else if (dy > dz)
            {
                ry = -rx - rz;
            }
            else
            {
                rz = -rx - ry;
            }
            return new Vector3i(rx, ry, rz);
        }
    }
}
