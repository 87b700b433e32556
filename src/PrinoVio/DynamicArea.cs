/*
 * Axis-aligned 2D bounding box in world space that grows point by point. Hex grid points are first
 * converted with HexCoordinates.HexToWorld, and then min and max widen to cover each point.
 */
using UnityEngine;

namespace PrinoVio
{
    //Dynamic area solution - we add items to calculate min and max values creating a deliminted area
    public struct DynamicArea
    {
        public Vector2 min;
        public Vector2 max;
       
        /// <summary>
        /// False in a default struct, so the first point sets both corners to itself; until then
        /// min and max are zero.
        /// </summary>
        public bool initialized;

        public void AddPoint(Vector3i point)
        {
        Vector2 hex=HexCoordinates.HexToWorld(point);     
       AddPoint(hex);
        }

        public void AddPoint(Vector2 point)
        {
            if (initialized == false)
            {
                min = point;
                max = point;
                initialized = true;
            }
            else
            {
                if (min.x > point.x)
                    min.x = point.x;
                if (min.y > point.y)
                    min.y = point.y;
                if (max.x < point.x)
                    max.x = point.x;
                if (max.y < point.y)
                    max.y = point.y;
            }
        }

        /// <summary>
        /// Bounds are inclusive: a point lying exactly on an edge counts as inside.
        /// </summary>
        public bool InArea(Vector2 point)
        {
            if (min.x > point.x || min.y > point.y || max.x < point.x || max.y < point.y)
                return false;

            return true;
        }



        public Vector2 GetCenter()
        {

            return (min + max) / 2f;
        }

        public override string ToString()
        {
            return "Dynamic Area(" + min + "," + max + ")";
        }
    }
}
