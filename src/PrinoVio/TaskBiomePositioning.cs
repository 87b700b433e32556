/*
 * Searches for a placement of one biome that overlaps none of the others, stepping its offset by a
 * fixed direction until the occupancy maps stop colliding. The Manhattan distance travelled is
 * compared with a static best distance shared by all instances, so a search that has gone further
 * than an earlier success gives up and returns (int.MaxValue, int.MaxValue); a success returns the
 * offset and may lower that best.
 */
using System.Collections.Generic;
using UnityEngine;
using PrinoVio;
using System.Linq;

namespace PrinoVio
{
public class TaskBiomePositioning : ITask
{
    public List<Biome> otherBiomes;
    public Biome thisBiome;
    public Vector2i offset;
    public int worldSize;
    public Vector2i direction;
    /// <summary>
    /// Shared across all instances; 0 means no success recorded yet.
    /// </summary>
    public static int bestOffset = 0;

    public object Execute()
    {
        var orgOffset = offset;
        while (true)
        {

            var delta = offset - orgOffset;
            var distance = Mathf.Abs(delta.x) + Mathf.Abs(delta.y);

            if ((bestOffset != 0) && (distance > bestOffset))
            {
                return new Vector2i(int.MaxValue, int.MaxValue);
            }

            var pass = true;
            foreach (var otherBiome in otherBiomes)
            {
                if(IsColliding(otherBiome.hexMap, otherBiome.hexMapOffset, thisBiome.hexMap, offset))
                {
                    pass = false;
                    break;
                }              
            }
            if (pass)
            {
                if(bestOffset == 0 || bestOffset > distance)
                {
                    bestOffset = distance;
                }

                return offset;
            }

            offset += direction;

        }

        
    }

    /// <summary>
    /// Compares only where the two square maps overlap; with worldSize 10 and delta (3, 0), A's
    /// columns 3 to 9 are checked against B's columns 0 to 6.
    /// </summary>
    bool IsColliding(byte[] A, Vector2i offsetA, byte[] B, Vector2i offsetB)
    {

        //Cal the offset
        var delta = offsetB - offsetA ;



        var xMin = Mathf.Max(0, delta.x);
        var yMin = Mathf.Max(0, delta.y);

        var xMax = Mathf.Min(worldSize, worldSize+ delta.x);
        var yMax = Mathf.Min(worldSize, worldSize + delta.y);

        
        for (int x = xMin; x < xMax; x++)
        {
            for(int y= yMin; y< yMax; y++)
            {
                var inputA = A[x + y * worldSize];
                if (inputA > 0)
                {
                    var inputBx = x - delta.x;
                    var inputBy = y - delta.y;
                    var inputB = B[inputBx + inputBy * worldSize];
                    if(inputB > 0)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

}
}
