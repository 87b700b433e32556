/*
 * Plain holder for one mesh's positions, two UV sets, triangle indices and colours.
 */
using UnityEngine;
using PrinoVio.TerrainTypes;

namespace PrinoVio
{
    public class ForegroundMeshPlan
    {
        public Vector3[] vertices;
        public Vector2[] uv;
        public Vector2[] uv2;
        public int[] indices;
        public Color[] colors;
    }
}
