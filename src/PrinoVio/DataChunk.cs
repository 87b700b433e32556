/*
 * Gathers the cells of one square region of the map, turns them into one triangle list and bakes
 * that into a Unity mesh object. Cells are added to childCells from outside. Triangulate then
 * subdivides each kept cell and pools its vertices and triangles into dataVertices and
 * dataTriangles, skipping open-sea cells whose neighbours are all open sea as well.
 * ProduceMeshObject must come after Triangulate: it calls PrepareVertices to give each pooled
 * vertex an array slot in indices, then writes every triangle as three slot numbers.
 */
using System.Collections.Generic;
using Thea2.General;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;

namespace PrinoVio
{
    public class DataChunk
    {
        /// <summary>
        /// Side length, in cells, of a chunk; GetChunkForCell divides cell coordinates by it.
        /// </summary>
        private const int WIDTH = 12;
        public Vector2i position;
        /// <summary>
        /// Rebuilt by PrepareVertices and maps each pooled vertex to its slot in the mesh arrays,
        /// so every triangle vertex must also be in dataVertices or the lookup in ProduceMeshObject
        /// throws.
        /// </summary>
        public Dictionary<DataVertex, int> indices = new Dictionary<DataVertex, int>();
        public List<DataCell> childCells = new List<DataCell>();
        public Biome ownerBiome;
        private List<DataTriangle> dataTriangles = new List<DataTriangle>();
        public HashSet<DataVertex> dataVertices = new HashSet<DataVertex>();
        private Vector3[] vertices;
        private Vector3[] normals;
        private Vector4[] tangent;
        private Color[] colors;
        public GameObject gameObject;

        public DataChunk(Vector2i position, Biome ownerBiome)
        {
            this.ownerBiome = ownerBiome;
            this.position = position;
        }

        public static Vector2i GetChunkForCell(Vector3i position)
        {
            // Floors rather than truncates, so negative cells land in the right chunk: x = 13
            // gives 1, while x = -1 gives -1/12 = -0.08, floored to -1. The z coordinate is not
            // used.
            Vector2i result = new Vector2i(Mathf.FloorToInt(position.x / (float) WIDTH), Mathf.FloorToInt(position.y / (float) WIDTH));
            return result;
        }

        public void Triangulate()
        {
            foreach (DataCell dataCell in childCells)
            {
                // A cell that is sea, not a sea or deep-sea border and not heights is dropped when
                // it has no neighbour array, or when every non-null neighbour is also plain sea.
                if (!dataCell.seaBorder && !dataCell.deepSeaBorder && dataCell.dataCellTerrainInfo.sea &&
                    !dataCell.dataCellTerrainInfo.hights)
                {
                    if (dataCell.neighbours != null)
                    {
                        bool allOthersAreSea = true;
                        foreach (DataCell c in dataCell.neighbours)
                        {
                            if (c != null)
                            {
                                if (c.seaBorder || !c.dataCellTerrainInfo.sea || c.dataCellTerrainInfo.hights ||
                                    dataCell.deepSeaBorder)
                                {
                                    allOthersAreSea = false;
                                    break;
                                }
                            }
                        }

                        if (allOthersAreSea) continue;
                    }
                    else
                    {
                        continue;
                    }
                }

                // Cells that reach here are subdivided and their vertices pooled; the HashSet
                // stores a vertex shared by several cells once, so it gets a single mesh slot.
                dataCell.SubdivideCell();
                foreach (DataVertex dataVertex in dataCell.cellVertices)
                {
                    dataVertices.Add(dataVertex);
                }

                // Triangles are appended as they are, with no duplicate check.
                dataTriangles.AddRange(dataCell.cellTriangles);
            }
        }

        public GameObject ProduceMeshObject()
        {
            GameObject ob = new GameObject();
            // Must run before the index lookups below, since it fills indices.
            PrepareVertices();
            List<int> inds = new List<int>();
            foreach (DataTriangle t in GetDataTriangles())
            {
                DataVertex dv = t.GetVertices()[0];
                inds.Add(indices[dv]);
                dv = t.GetVertices()[1];
                inds.Add(indices[dv]);
                dv = t.GetVertices()[2];
                inds.Add(indices[dv]);
            }

            MeshFilter filter = ob.AddComponent<MeshFilter>();
            MeshRenderer meshRenderer = ob.AddComponent<MeshRenderer>();
            Mesh mesh = new Mesh();
            filter.mesh = mesh;
            mesh.vertices = vertices;
            mesh.triangles = inds.ToArray();
            mesh.colors = colors;
            mesh.normals = normals;
            mesh.tangents = tangent;
            mesh.RecalculateBounds();

            // Needs a scene object named World to parent the mesh under; if none exists, world is
            // null and the next line throws.
            GameObject world = GameObject.Find("World");
            ob.transform.parent = world.transform;
            meshRenderer.sharedMaterial = ownerBiome.material;
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            MemoryManager.Register(mesh);
            MemoryManager.Register(ob);
            gameObject = ob;
            return ob;
        }

        public List<DataTriangle> GetDataTriangles()
        {
            return dataTriangles;
        }

        public void PrepareVertices()
        {
            // Slots follow the HashSet's enumeration order; indices is rewritten on each call, so
            // it always matches the arrays built here.
            DataVertex[] dataVerticesArray = new DataVertex[dataVertices.Count];
            dataVertices.CopyTo(dataVerticesArray);
            vertices = new Vector3[dataVerticesArray.Length];
            normals = new Vector3[dataVerticesArray.Length];
            colors = new Color[dataVerticesArray.Length];
            tangent = new Vector4[dataVerticesArray.Length];

            for (int i = 0; i < dataVerticesArray.Length; i++)
            {
                indices[dataVerticesArray[i]] = i;
                // Mesh positions are the vertex's in-biome position shifted by the biome's
                // position.
                vertices[i] = dataVerticesArray[i].GetInBiomePosition() + ownerBiome.position;
                float x = dataVerticesArray[i].uv.x - 0.5f;
                // Folds uv.x into a peak at the middle: uv.x = 0.5 gives 1, 0 or 1 give 0, and
                // 0.25 gives 1 - |(0.25 - 0.5) * 2| = 0.5.
                x = 1 - Mathf.Abs(x * 2);
                // Red carries that folded value, green carries uv.y, blue carries riverDepth, and
                // alpha is 0.
                colors[i] = new Color(x, dataVerticesArray[i].uv.y, dataVerticesArray[i].riverDepth, 0f);
                Vector3 normal = dataVerticesArray[i].GetNormal(false);
                normals[i] = normal;
                // The tangent lies across the normal and the forward axis, with w = -1: an upward
                // normal (0, 1, 0) gives (1, 0, 0, -1).
                Vector4 cross = Vector3.Cross(normal, Vector3.forward);
                cross.w = -1;
                tangent[i] = cross;
            }
        }

        public void SetVertexHeight()
        {
            // Guard for a null cell list; each cell sets its own vertex heights.
            if (childCells != null)
                foreach (DataCell childCell in childCells)
                {
                    childCell.SetVertexHeight();
                }
        }
    }
}
