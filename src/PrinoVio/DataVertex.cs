/*
 * A terrain mesh vertex that carries its position, its links to nearby cells and corners, and
 * values that shape the ground. The 2D base position and the 3D in-biome position share x and z,
 * with height as the in-biome y, and the setters keep the two in step. SetCellNeighbor and
 * SetNeighbourCorner fill the parentCells and neighbourCorners slots from a 0 to 5 index around a
 * cell, and DataTriangle fills triangles, which GetNormal averages.
 * SetMinimumMountainLevelForVerticesAround spreads a fading mountain value over those links, and
 * HeightByRiver lowers the vertex toward a river bed while remembering its earlier height.
 */
using UnityEngine;
using System.Collections.Generic;

namespace PrinoVio
{
    public class DataVertex
    {
        public int ID;
        /// <summary>
        /// basePosition.x mirrors inBiomePosition.x, and basePosition.y mirrors inBiomePosition.z.
        /// </summary>
        private Vector2 basePosition;
        private Vector3 inBiomePosition;
        public DataCell[] parentCells = new DataCell[3];
        public DataVertex[] neighbourCorners = new DataVertex[3];
        private Vector3 normal;
        public Vector2 uv;
        private bool normalCalculated;
        public float mountain;
        public float water;
        public LocationType locationType;
        public Dictionary<DataVertex,List<DataVertex>> pointsTowardVertex = new Dictionary<DataVertex, List<DataVertex>>();
        public List<DataTriangle> triangles = new List<DataTriangle>();
        public int riverIndex = -1;
        public float riverDepth = 1; //1 non 0 deepest
        /// <summary>
        /// float.MaxValue means the height before any river lowering has not been stored yet;
        /// HeightByRiver sets it on its first lowering.
        /// </summary>
        public float naturalHeight = float.MaxValue;

        public enum LocationType
        {
            Center,
            Corner,
            FromCenterArm,
            CornerToCornerArm,
            Body,
            MAX
        }

        public DataVertex(Vector2 position, float height = 0)
        {
            SetBasePosition(position);
            SetHeight(height);
        }

        /// <summary>
        /// The Vector3's y becomes the height and its z becomes the base y.
        /// </summary>
        public DataVertex(Vector3 position)
        {
            inBiomePosition = position;
            basePosition.x = position.x;
            basePosition.y = position.z;
        }

        /// <summary>
        /// riverIndex starts at -1, so a vertex counts as river once it gets an index of 0 or more.
        /// </summary>
        public bool IsRiver => riverIndex > -1;

        private int GetRandomInt(int min, int max)
        {
            // UnityEngine's integer Random.Range excludes max, so the result lies from min to max
            // - 1.
            return Random.Range(min, max);
        }

        public float GetHeight()
        {
            return inBiomePosition.y;
        }

        public Vector2 GetBasePosition()
        {
            return basePosition;
        }

        public Vector3 GetInBiomePosition()
        {
            return inBiomePosition;
        }

        public void SetHeight(float height)
        {
            inBiomePosition.y = height;
        }


        public void SetBasePosition(Vector2 v)
        {
            basePosition = v;
            inBiomePosition.x = v.x;
            inBiomePosition.z = v.y;
        }

        /// <summary>
        /// Links this vertex and the target both ways, with the index choosing the slots. For
        /// example, index 2 stores the target in this vertex's slot 0 and this vertex in the
        /// target's slot 1. Indices outside 0 to 5 change nothing.
        /// </summary>
        public void SetNeighbourCorner(int thisIndexInCell, DataVertex targetWithPreviousIndex)
        {
            // self names the target vertex, not this one.
            DataVertex self = targetWithPreviousIndex;
            switch (thisIndexInCell)
            {
                case 0:
                    neighbourCorners[2] = self;
                    self.neighbourCorners[0] = this;
                    break;
                case 1:
                    neighbourCorners[2] = self;
                    self.neighbourCorners[1] = this;
                    break;
                case 2:
                    neighbourCorners[0] = self;
                    self.neighbourCorners[1] = this;
                    break;
                case 3:
                    neighbourCorners[0] = self;
                    self.neighbourCorners[2] = this;
                    break;
                case 4:
                    neighbourCorners[1] = self;
                    self.neighbourCorners[2] = this;
                    break;
                case 5:
                    neighbourCorners[1] = self;
                    self.neighbourCorners[0] = this;
                    break;
            }
        }

        public void SetCellNeighbor(DataCell dc, int vertexIndexForCell)
        {
            // Indices pair up by slot: 3 and 4 go to slot 0, 0 and 5 go to slot 1, and 1 and 2 go
            // to slot 2. Any other index is ignored.
            switch (vertexIndexForCell)
            {
                case 0:
                    parentCells[1] = dc;
                    break;
                case 2:
                    parentCells[2] = dc;
                    break;
                case 4:
                    parentCells[0] = dc;
                    break;
                case 1:
                    parentCells[2] = dc;
                    break;
                case 3:
                    parentCells[0] = dc;
                    break;
                case 5:
                    parentCells[1] = dc;
                    break;
            }
        }

        /// <summary>
        /// Raises, never lowers, the mountain value of the three parent cell centres and the three
        /// neighbour corners to at least value; this vertex's own mountain is left alone.
        /// </summary>
        public void SetMinimumMountainLevelForVerticesAround(float value, float spreadCutout, float spreadMultiplier)
        {
            if (parentCells[0] != null && parentCells[0].center.mountain < value)
            {
                parentCells[0].center.mountain = value;
            }

            if (parentCells[1] != null && parentCells[1].center.mountain < value)
            {
                parentCells[1].center.mountain = value;
            }

            if (parentCells[2] != null && parentCells[2].center.mountain < value)
            {
                parentCells[2].center.mountain = value;
            }

            if (neighbourCorners[0] != null && neighbourCorners[0].mountain < value)
            {
                neighbourCorners[0].mountain = value;
            }

            if (neighbourCorners[1] != null && neighbourCorners[1].mountain < value)
            {
                neighbourCorners[1].mountain = value;
            }

            if (neighbourCorners[2] != null && neighbourCorners[2].mountain < value)
            {
                neighbourCorners[2].mountain = value;
            }

            // Spreads further only while value exceeds spreadCutout, scaling it at each step. With
            // value 1, spreadMultiplier 0.5 and spreadCutout 0.2, the waves carry 0.5, 0.25 and
            // 0.125, and 0.125 is applied but spreads no further. The recursion ends only when
            // repeated scaling brings value down to the cutout.
            if (value > spreadCutout)
            {
                if (parentCells[0] != null)
                {
                    parentCells[0].center.SetMinimumMountainLevelForVerticesAround(value * spreadMultiplier,
                        spreadCutout, spreadMultiplier);
                }

                if (parentCells[1] != null)
                {
                    parentCells[1].center.SetMinimumMountainLevelForVerticesAround(value * spreadMultiplier,
                        spreadCutout, spreadMultiplier);
                }

                if (parentCells[2] != null)
                {
                    parentCells[2].center.SetMinimumMountainLevelForVerticesAround(value * spreadMultiplier,
                        spreadCutout, spreadMultiplier);
                }

                if (neighbourCorners[0] != null)
                {
                    neighbourCorners[0].SetMinimumMountainLevelForVerticesAround(value * spreadMultiplier, spreadCutout,
                        spreadMultiplier);
                }

                if (neighbourCorners[1] != null)
                {
                    neighbourCorners[1].SetMinimumMountainLevelForVerticesAround(value * spreadMultiplier, spreadCutout,
                        spreadMultiplier);
                }

                if (neighbourCorners[2] != null)
                {
                    neighbourCorners[2].SetMinimumMountainLevelForVerticesAround(value * spreadMultiplier, spreadCutout,
                        spreadMultiplier);
                }
            }
        }

        public Vector3 GetNormal(bool force)
        {
            if (normalCalculated && !force)
            {
                return normal;
            }

            // With no list the normal defaults to up and is not cached.
            if (triangles == null)
            {
                return Vector3.up;
            }

            // Sums the triangle normals starting from zero, so a forced recompute drops the old sum.
            normal = Vector3.zero;
            foreach (DataTriangle dataTriangle in triangles)
            {
                // Passing force on also refreshes each triangle's cached normal.
                normal += dataTriangle.GetNormal(force);
            }

            // A plain average of unit normals, not renormalised, so it is shorter than 1 where the
            // faces tilt differently.
            normal /= triangles.Count;
            normalCalculated = true;
            return normal;
        }

        public void HeightByRiver(float scale, float worldHeightScale, float originalDepthUsage)
        {
            // Only deepens: riverDepth runs from 1 for none to 0 for deepest, so a scale at or
            // above the current depth changes nothing.
            if (riverDepth <= scale)
            {
                return;
            }

            riverDepth = scale;

            // Stored once, so later calls blend back toward the height before any river lowering
            // rather than toward an already lowered one.
            if (naturalHeight == float.MaxValue)
            {
                naturalHeight = GetHeight();
            }

            float newHeight = (scale - 0.5f) * worldHeightScale;
            // The target never rises above the natural height, then moves back toward it by
            // originalDepthUsage. For example, scale 0.2 and worldHeightScale 10 give -3; with a
            // natural height of 5 and usage 0.25 the result is -3 + (5 - -3) * 0.25 = -1.
            newHeight = Mathf.Lerp(Mathf.Min(newHeight, naturalHeight), naturalHeight, originalDepthUsage);
            SetHeight(newHeight);
        }
    }
}
