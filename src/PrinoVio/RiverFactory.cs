using System.Collections.Generic;
using UnityEngine;

namespace PrinoVio
{
    /// <summary>
    /// Rivers of a biome, made on the biome creation thread (TaskBiomeCreation).
    /// A river runs along hex edges, from corner vertex to corner vertex (DataVertex), downhill
    /// from an inland cell until it touches the sea or joins an earlier river. CreateRiver plans it
    /// after the cell types are known and before the cells are triangulated: it gives its corners
    /// the river's index (riverIndex, which raises the mesh density along the river), marks the
    /// crossed edges in DataCell.viaRiver (per CellDir) and the cells beside it as nextToRiver,
    /// and adds the corner list to biome.rivers. RiverMeshProcess then carves the river bed into
    /// the vertex heights once they are set.
    /// </summary>
    public static class RiverFactory
    {
        /// <summary>
        /// Corners a river needs at least, the source included.
        /// </summary>
        private const int MIN_RIVER_LENGTH = 4;
        private const int MAX_RIVER_LENGTH = 120;

        /// <summary>
        /// Half the width of the carved bed in world units (hex edges are 2 long).
        /// </summary>
        private const float RIVER_HALF_WIDTH = 0.8f;
        /// <summary>
        /// World units along the river per repeat of the depth profile (uv.y).
        /// </summary>
        private const float RIVER_UV_LENGTH = 4f;

        /// <summary>
        /// Tries to start a river at one of the cell's corners. Fails, changing nothing, when the
        /// cell is sea, every corner already carries a river, the way down ends in a hollow or is
        /// too long, or the river would be shorter than MIN_RIVER_LENGTH corners.
        /// </summary>
        public static bool CreateRiver(MHRandom random, Biome biome, DataCell start)
        {
            if (start == null || start.dataCellTerrainInfo == null || start.dataCellTerrainInfo.sea || start.corners == null)
            {
                return false;
            }

            int firstCorner = random.GetInt(0, 6);
            DataVertex current = null;
            for (int i = 0; i < 6; i++)
            {
                DataVertex c = start.corners[(firstCorner + i) % 6];
                if (c != null && !c.IsRiver)
                {
                    current = c;
                    break;
                }
            }
            if (current == null)
            {
                return false;
            }

            Dictionary<DataCell, float> heightCache = new Dictionary<DataCell, float>();
            List<DataVertex> path = new List<DataVertex>();
            HashSet<DataVertex> visited = new HashSet<DataVertex>();
            path.Add(current);
            visited.Add(current);
            float currentHeight = CornerHeight(biome, current, heightCache);

            bool finished = false;
            while (path.Count <= MAX_RIVER_LENGTH)
            {
                // The mouth: the corner touches the sea or the edge of the biome. A corner taken
                // from an earlier river joins it.
                if (TouchesSea(current) || (path.Count > 1 && current.IsRiver))
                {
                    finished = true;
                    break;
                }

                // Downhill, or level across a plateau; never uphill.
                DataVertex next = null;
                float nextHeight = float.MaxValue;
                foreach (DataVertex candidate in current.neighbourCorners)
                {
                    if (candidate == null || visited.Contains(candidate))
                    {
                        continue;
                    }
                    float h = CornerHeight(biome, candidate, heightCache);
                    if (h < nextHeight)
                    {
                        next = candidate;
                        nextHeight = h;
                    }
                }
                if (next == null || nextHeight > currentHeight)
                {
                    break;
                }
                path.Add(next);
                visited.Add(next);
                current = next;
                currentHeight = nextHeight;
            }

            if (!finished || path.Count < MIN_RIVER_LENGTH)
            {
                return false;
            }

            int riverIndex = biome.rivers.Count;
            foreach (DataVertex v in path)
            {
                // A joined river keeps its own index at the meeting corner.
                if (!v.IsRiver)
                {
                    v.riverIndex = riverIndex;
                }
                foreach (DataCell cell in v.parentCells)
                {
                    if (cell != null && cell.dataCellTerrainInfo != null)
                    {
                        cell.dataCellTerrainInfo.nextToRiver = true;
                    }
                }
            }
            for (int i = 1; i < path.Count; i++)
            {
                MarkEdge(path[i - 1], path[i]);
            }
            biome.rivers.Add(path);
            return true;
        }

        /// <summary>
        /// Carves every river into the vertices around it: a vertex within RIVER_HALF_WIDTH of the
        /// river line gets uv (x across the river, 0.5 on the line; y along it) and is lowered by
        /// the depth profile sampled at that uv (DataVertex.HeightByRiver: 0 deepest, 1 none),
        /// easing back to its own height towards the banks. Without a profile texture the bed is
        /// V-shaped. Needs the vertex heights (DataCell.SetVertexHeight) and the cells' build data.
        /// </summary>
        public static void RiverMeshProcess(List<List<DataVertex>> rivers, HeightTexture heightTexture)
        {
            if (rivers == null)
            {
                return;
            }
            foreach (List<DataVertex> river in rivers)
            {
                if (river == null || river.Count < 2)
                {
                    continue;
                }

                Biome biome = null;
                HashSet<DataVertex> around = new HashSet<DataVertex>();
                foreach (DataVertex v in river)
                {
                    foreach (DataCell cell in v.parentCells)
                    {
                        if (cell == null || cell.cellVertices == null)
                        {
                            continue;
                        }
                        if (biome == null)
                        {
                            biome = cell.biome;
                        }
                        around.UnionWith(cell.cellVertices);
                    }
                }
                if (biome == null)
                {
                    continue;
                }
                // The bed's deepest point lies biome.riverDepth below the water line (height 0).
                float worldHeightScale = 2f * biome.riverDepth;

                Vector2[] line = new Vector2[river.Count];
                for (int i = 0; i < river.Count; i++)
                {
                    line[i] = river[i].GetBasePosition();
                }

                foreach (DataVertex v in around)
                {
                    float across;
                    float along;
                    if (!DistanceToLine(line, v.GetBasePosition(), out across, out along) || Mathf.Abs(across) > RIVER_HALF_WIDTH)
                    {
                        continue;
                    }
                    Vector2 uv = new Vector2(0.5f + 0.5f * across / RIVER_HALF_WIDTH, along / RIVER_UV_LENGTH);
                    float depth;
                    if (heightTexture != null)
                    {
                        depth = heightTexture.SampleTexture(uv);
                    }
                    else
                    {
                        depth = Mathf.Abs(uv.x - 0.5f) * 2f;
                    }
                    // Where two rivers meet, the deeper bed wins.
                    if (depth < v.riverDepth)
                    {
                        v.uv = uv;
                        v.HeightByRiver(depth, worldHeightScale, depth);
                    }
                }
            }
        }

        /// <summary>
        /// Signed distance from p to the polyline (positive on the left of the flow) and the
        /// distance along the line to the nearest point. False when p lies beyond either end.
        /// </summary>
        private static bool DistanceToLine(Vector2[] line, Vector2 p, out float across, out float along)
        {
            across = 0f;
            along = 0f;
            float best = float.MaxValue;
            float walked = 0f;
            bool found = false;
            for (int i = 1; i < line.Length; i++)
            {
                Vector2 a = line[i - 1];
                Vector2 b = line[i];
                Vector2 ab = b - a;
                float length = ab.magnitude;
                if (length <= 0f)
                {
                    continue;
                }
                Vector2 dir = ab / length;
                Vector2 ap = p - a;
                float t = ap.x * dir.x + ap.y * dir.y;
                bool firstSegment = i == 1;
                bool lastSegment = i == line.Length - 1;
                // Points past the ends of the river are not part of its bed.
                if ((t < 0f && firstSegment) || (t > length && lastSegment))
                {
                    walked += length;
                    continue;
                }
                float clamped = Mathf.Clamp(t, 0f, length);
                Vector2 closest = a + dir * clamped;
                float distance = (p - closest).magnitude;
                if (distance < best)
                {
                    best = distance;
                    float side = dir.x * ap.y - dir.y * ap.x;
                    across = side >= 0f ? distance : -distance;
                    along = walked + clamped;
                    found = true;
                }
                walked += length;
            }
            return found;
        }

        private static bool TouchesSea(DataVertex v)
        {
            foreach (DataCell cell in v.parentCells)
            {
                if (cell == null || cell.dataCellTerrainInfo == null || cell.dataCellTerrainInfo.sea)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Mean terrain height of the cells around the corner; a missing cell (outside the biome)
        /// counts as the sea floor, 0.
        /// </summary>
        private static float CornerHeight(Biome biome, DataVertex v, Dictionary<DataCell, float> cache)
        {
            float sum = 0f;
            foreach (DataCell cell in v.parentCells)
            {
                if (cell == null)
                {
                    continue;
                }
                float h;
                if (!cache.TryGetValue(cell, out h))
                {
                    int x = cell.position.x - biome.hexMapOffset.x;
                    int y = cell.position.y - biome.hexMapOffset.y;
                    Vector3i grid = new Vector3i(x, y, -x - y);
                    h = biome.GetTerrainHeight(grid, biome.GetTerrainPos(grid), biome.xyCellMapSize.x);
                    cache[cell] = h;
                }
                sum += h;
            }
            return sum / 3f;
        }

        /// <summary>
        /// Marks the edge between two neighbouring corners in both cells that share it.
        /// </summary>
        private static void MarkEdge(DataVertex a, DataVertex b)
        {
            foreach (DataCell cell in a.parentCells)
            {
                if (cell == null || cell.corners == null)
                {
                    continue;
                }
                int ia = System.Array.IndexOf(cell.corners, a);
                int ib = System.Array.IndexOf(cell.corners, b);
                if (ia < 0 || ib < 0)
                {
                    continue;
                }
                // The edge towards direction d runs from corner d - 1 to corner d.
                int direction;
                if (ib == (ia + 1) % 6)
                {
                    direction = ib;
                }
                else if (ia == (ib + 1) % 6)
                {
                    direction = ia;
                }
                else
                {
                    continue;
                }
                if (cell.viaRiver == null)
                {
                    cell.viaRiver = new bool[(int)DataCell.CellDir.MAX];
                }
                cell.viaRiver[direction] = true;
            }
        }
    }
}
