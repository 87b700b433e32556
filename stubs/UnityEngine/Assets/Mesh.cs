/*
 * CPU-side mesh arrays, shared-versus-instance handling of materials and meshes, and collider
 * holders; nothing in these classes draws or collides.
 */
using System;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3,
    }
}

namespace UnityEngine
{
    /// <summary>
    /// Mesh data kept on the CPU. As in Unity, the array properties hand out and take copies; triangles that
    /// reference missing vertices are refused with an error. RecalculateBounds/RecalculateNormals compute real values.
    /// </summary>
    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector4[] m_Tangents = new Vector4[0];
        private Vector2[] m_Uv = new Vector2[0];
        private Vector2[] m_Uv2 = new Vector2[0];
        private Color[] m_Colors = new Color[0];
        private int[] m_Triangles = new int[0];
        private Bounds m_Bounds;

        public Mesh() { name = string.Empty; }

        internal Mesh Clone()
        {
            Mesh m = new Mesh();
            m.name = name + " Instance";
            m.m_Vertices = (Vector3[])m_Vertices.Clone();
            m.m_Normals = (Vector3[])m_Normals.Clone();
            m.m_Tangents = (Vector4[])m_Tangents.Clone();
            m.m_Uv = (Vector2[])m_Uv.Clone();
            m.m_Uv2 = (Vector2[])m_Uv2.Clone();
            m.m_Colors = (Color[])m_Colors.Clone();
            m.m_Triangles = (int[])m_Triangles.Clone();
            m.m_Bounds = m_Bounds;
            return m;
        }

        private static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }

        public int vertexCount { get { return m_Vertices.Length; } }

        /// <summary>
        /// This stub takes arrays of any length. Unity instead logs an error and refuses a vertex
        /// array with fewer vertices than the triangles reference. It does the same for normals,
        /// tangents, uv or colors whose length differs from vertexCount.
        /// </summary>
        public Vector3[] vertices { get { return Copy(m_Vertices); } set { m_Vertices = Copy(value); } }
        public Vector3[] normals { get { return Copy(m_Normals); } set { m_Normals = Copy(value); } }
        public Vector4[] tangents { get { return Copy(m_Tangents); } set { m_Tangents = Copy(value); } }
        public Vector2[] uv { get { return Copy(m_Uv); } set { m_Uv = Copy(value); } }
        public Vector2[] uv2 { get { return Copy(m_Uv2); } set { m_Uv2 = Copy(value); } }
        public Color[] colors { get { return Copy(m_Colors); } set { m_Colors = Copy(value); } }

        public int[] triangles
        {
            get { return Copy(m_Triangles); }
            set
            {
                int[] t = Copy(value);
                if (t.Length % 3 != 0)
                {
                    Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                    return;
                }
                foreach (int i in t)
                {
                    if (i < 0 || i >= m_Vertices.Length)
                    {
                        Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: "
                            + t.Length + ", VertexCount: " + m_Vertices.Length);
                        return;
                    }
                }
                m_Triangles = t;
                RecalculateBounds();
            }
        }

        public Bounds bounds { get { return m_Bounds; } set { m_Bounds = value; } }

        /// <summary>Axis-aligned box around all vertices (empty mesh: zero box).</summary>
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 mn = m_Vertices[0];
            Vector3 mx = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                mn = new Vector3(Math.Min(mn.x, v.x), Math.Min(mn.y, v.y), Math.Min(mn.z, v.z));
                mx = new Vector3(Math.Max(mx.x, v.x), Math.Max(mx.y, v.y), Math.Max(mx.z, v.z));
            }
            Bounds b = new Bounds();
            b.SetMinMax(mn, mx);
            m_Bounds = b;
        }

        /// <summary>Per-vertex normals: the area-weighted sum of the normals of the triangles using the vertex, normalised.</summary>
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[m_Vertices.Length];
            for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
            {
                int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
                // clockwise winding is the front face in Unity (left-handed)
                Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                n[a] += face;
                n[b] += face;
                n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }
    }

    public class Renderer : Component
    {
        private Material m_SharedMaterial;
        private bool m_MaterialIsInstance;

        public bool enabled { get; set; } = true;

        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get { return m_SharedMaterial; }
            set
            {
                m_SharedMaterial = value;
                m_MaterialIsInstance = false;
            }
        }

        /// <summary>
        /// As Unity: the first read copies the shared material into an instance owned by this renderer, which then
        /// is also what sharedMaterial returns. Assigning sets the material without copying.
        /// </summary>
        public Material material
        {
            get
            {
                if (!m_MaterialIsInstance && !ReferenceEquals(m_SharedMaterial, null))
                {
                    Material inst = new Material(m_SharedMaterial);
                    inst.name = m_SharedMaterial.name + " (Instance)";
                    m_SharedMaterial = inst;
                    m_MaterialIsInstance = true;
                }
                return m_SharedMaterial;
            }
            set
            {
                m_SharedMaterial = value;
                m_MaterialIsInstance = true;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        private Mesh m_SharedMesh;
        private bool m_MeshIsInstance;

        public Mesh sharedMesh
        {
            get { return m_SharedMesh; }
            set
            {
                m_SharedMesh = value;
                m_MeshIsInstance = false;
            }
        }

        /// <summary>As Unity: the first read copies the shared mesh into an instance owned by this filter.</summary>
        public Mesh mesh
        {
            get
            {
                if (!m_MeshIsInstance)
                {
                    m_SharedMesh = ReferenceEquals(m_SharedMesh, null) ? new Mesh() : m_SharedMesh.Clone();
                    m_MeshIsInstance = true;
                }
                return m_SharedMesh;
            }
            set
            {
                m_SharedMesh = value;
                m_MeshIsInstance = true;
            }
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class MeshCollider : Collider
    {
        /// <summary>
        /// This stub only holds the reference, unlike Unity, which builds a collision shape from
        /// the mesh.
        /// </summary>
        public Mesh sharedMesh { get; set; }
    }
}
