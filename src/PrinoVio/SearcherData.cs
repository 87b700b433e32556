using System.Collections.Generic;

namespace PrinoVio
{
    /// <summary>
    /// A request to Searcher: a path from one hex to another (FindPath) or the area reachable from
    /// a hex with some movement points (FindArea), and the hexes the search may not enter.
    /// Movement rules, shared with Group.TravelPath through GetMovementCost: a step goes to a
    /// neighbouring hex of the world, never across the coast (land to sea or back is embarking,
    /// which is a separate order), and costs the movement cost of the hex entered.
    /// </summary>
    public class SearcherData
    {
        public Vector3i from;
        public Vector3i to;
        /// <summary>
        /// Budget for FindArea; -1 when the request was made for a path.
        /// </summary>
        public int movementPoints = -1;
        /// <summary>
        /// Hexes the search never enters (the start is exempt). Null for none.
        /// </summary>
        public HashSet<Vector3i> invalidLocations;
        /// <summary>
        /// When set, the only hexes the search may enter besides the start. Null for the whole
        /// world.
        /// </summary>
        public HashSet<Vector3i> allowedLocations;

        public SearcherData(Vector3i from, Vector3i to) : this(from, to, null, null)
        {
        }

        public SearcherData(Vector3i from, Vector3i to, HashSet<Vector3i> invalidLocations, HashSet<Vector3i> allowedLocations)
        {
            this.from = from;
            this.to = to;
            this.invalidLocations = invalidLocations;
            this.allowedLocations = allowedLocations;
        }

        public SearcherData(Vector3i from, int movementPoints)
        {
            this.from = from;
            this.to = from;
            this.movementPoints = movementPoints;
        }

        /// <summary>
        /// Whether the search may step onto the hex (terrain aside).
        /// </summary>
        public bool MayEnter(Vector3i position)
        {
            if (invalidLocations != null && invalidLocations.Contains(position))
            {
                return false;
            }
            if (allowedLocations != null && !allowedLocations.Contains(position))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Movement points for the single step from one hex to a neighbour: the movement cost of
        /// the hex entered (sea 1, land its database Terrain's movement cost). 0 means the step is
        /// not possible: the hexes are not neighbours, the target is off the map or has no
        /// terrain data, or the step crosses the coast. Only reads the world, so worker threads
        /// may call it.
        /// </summary>
        public static int GetMovementCost(Vector3i from, Vector3i to)
        {
            World world = World.GetInstance();
            if (world == null || HexCoordinates.HexDistance(from, to) != 1)
            {
                return 0;
            }
            DataCell target = world.GetHexAt(to);
            if (target == null || target.dataCellTerrainInfo == null || target.dataCellTerrainInfo.terrainInfo == null)
            {
                return 0;
            }
            bool targetSea = target.dataCellTerrainInfo.sea;
            DataCell source = world.GetHexAt(from);
            if (source != null && source.dataCellTerrainInfo != null && source.dataCellTerrainInfo.terrainInfo != null &&
                source.dataCellTerrainInfo.sea != targetSea)
            {
                return 0;
            }
            if (!targetSea && target.dataCellTerrainInfo.terrainInfo.terrainData == null)
            {
                return 0;
            }
            int cost = target.MovementCost();
            return cost > 0 ? cost : 0;
        }
    }
}
