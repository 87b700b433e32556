/*
 * Picks where one group moves on a hex grid and leaves the chosen path in bufferArea. Execute
 * gathers the tiles within viewRadius of unitPos. If a player stands within huntPlayersRange, it
 * paths to that player. Otherwise it paths toward one of two random tiles chosen by distance to
 * owner, then cuts the path before any player tile.
 */
using JalveRa;
using PrinoVio;
using Thea2.Common;
using UnityEngine;

namespace Thea2.Server
{
    public class MovementJob
    {
        /// <summary>
        /// MovementJobSystem.MoveGroup sizes each job's buffer from this radius.
        /// </summary>
        public static int viewRadius = 4;

        public Vector3i unitPos;
        public Vector3i owner;
        public int huntPlayersRange;
        public bool moveIfNoPlayers;
        public MHJList<Vector3i> playerPositions;
        public MHJList<Vector3i> bufferArea;
        public MHRandom random;
        
        public void Execute()
        {
            if (!bufferArea.IsCreated)
                return;
            bufferArea.SetCountTo(0);
            int bufferCount = HexNeighbors.GetRangeFromCenter(ref bufferArea, unitPos, viewRadius);
            var bufferSlice = bufferArea.GetSlice(0, bufferCount);

            Vector3i moveTarget = Vector3i.zero;

            bool targetFound = false;

            if (huntPlayersRange > 0)
            {
                if (playerPositions.IsCreated)
                {
                    foreach (var tile in bufferSlice)
                    {
                        // The scan ends at the first tile farther than huntPlayersRange, and later
                        // tiles are not checked.
                        if (HexCoordinates.HexDistance(tile, unitPos) > huntPlayersRange)
                            break;

                        foreach (var player in playerPositions)
                        {
                            // Each match overwrites moveTarget, so with several players in range
                            // the last match in scan order is chased.
                            if(tile == player)
                            {
                                moveTarget = player;
                                targetFound = true;
                            }    
                        }
                    }
                }
                

                if (targetFound)
                {
                    SearcherData data = new SearcherData(unitPos, moveTarget, null, null);
                    Searcher.FindPath(data, ref bufferArea);
                    return;
                }
            }
            if (moveIfNoPlayers)
            {
                int randomIndex1 = random.GetInt(0, bufferArea.Count);
                int randomIndex2 = random.GetInt(0, bufferArea.Count);

                Vector3i randomTile1 = bufferArea[randomIndex1];
                Vector3i randomTile2 = bufferArea[randomIndex2];

                int distanceToOwner1 = HexCoordinates.HexDistance(randomTile1, owner);
                int distanceToOwner2 = HexCoordinates.HexDistance(randomTile2, owner);

                // && binds tighter than ||, so tile 1 wins when its owner distance is 2 to 7 or
                // when it is closer than tile 2. For example, distances 9 and 12 pick tile 1, 9
                // and 5 pick tile 2, and 3 and 1 pick tile 1.
                if(distanceToOwner1 > 1 && distanceToOwner1 < 8 || distanceToOwner1 < distanceToOwner2)
                    moveTarget = randomTile1;
                else
                    moveTarget = randomTile2;

                SearcherData data = new SearcherData(unitPos, moveTarget, null, null);
                Searcher.FindPath(data, ref bufferArea);

                //Intersect with player positions
                for(int i=0; i < bufferArea.Count; i++)
                {

                    for (int j = 0; j < playerPositions.Count; j++)
                    {
                        if (bufferArea[i] == playerPositions[j])
                        {
                            // Truncating to i drops the player's tile and everything after it, so
                            // the group stops short of a player met on the random route.
                            bufferArea.SetCountTo(i);
                            return;
                        }
                    }
                }
            }
            else
                bufferArea.SetCountTo(0);
        }

    }
}
