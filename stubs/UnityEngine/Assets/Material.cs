/*
 * Shader names and per-material property values are kept only in memory; a Material reads and
 * writes its own dictionaries, and nothing here compiles a shader or draws.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A shader reference by name. Shader.Find returns the same instance for the same name.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        private Shader(string shaderName) { name = shaderName; }

        /// <summary>Any non-empty name is accepted (there are no shader assets here); null or empty gives null.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (s_Shaders)
            {
                Shader s;
                if (!s_Shaders.TryGetValue(name, out s))
                {
                    s = new Shader(name);
                    s_Shaders[name] = s;
                }
                return s;
            }
        }
    }

    /// <summary>
    /// Shader properties kept in dictionaries by name. As in Unity, floats and ints share one store,
    /// colours and vectors share another; a property never set reads as 0 / (0,0,0,0) / null.
    /// color is "_Color", mainTexture is "_MainTex".
    /// </summary>
    public class Material : Object
    {
        private readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();
        private readonly Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Matrix4x4> m_Matrices = new Dictionary<string, Matrix4x4>();
        private readonly Dictionary<string, Vector4[]> m_VectorArrays = new Dictionary<string, Vector4[]>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
        }

        /// <summary>Copies the shader and every property of source.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.m_Floats) m_Floats[kv.Key] = kv.Value;
            foreach (var kv in source.m_Vectors) m_Vectors[kv.Key] = kv.Value;
            foreach (var kv in source.m_Textures) m_Textures[kv.Key] = kv.Value;
            foreach (var kv in source.m_Matrices) m_Matrices[kv.Key] = kv.Value;
            foreach (var kv in source.m_VectorArrays) m_VectorArrays[kv.Key] = (Vector4[])kv.Value.Clone();
        }

        public Shader shader { get; set; }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        /// <summary>
        /// True only for a name passed to one of the Set calls, unlike Unity, which answers from
        /// the properties the shader declares, whether or not they were ever set.
        /// </summary>
        public bool HasProperty(string name)
        {
            return m_Floats.ContainsKey(name) || m_Vectors.ContainsKey(name) || m_Textures.ContainsKey(name)
                || m_Matrices.ContainsKey(name) || m_VectorArrays.ContainsKey(name);
        }

        public void SetFloat(string name, float value) { m_Floats[name] = value; }
        public float GetFloat(string name)
        {
            float v;
            return m_Floats.TryGetValue(name, out v) ? v : 0F;
        }

        public void SetInt(string name, int value) { m_Floats[name] = value; }
        public int GetInt(string name) { return (int)GetFloat(name); }

        public void SetColor(string name, Color value) { m_Vectors[name] = value; }
        public Color GetColor(string name) { return GetVector(name); }

        public void SetVector(string name, Vector4 value) { m_Vectors[name] = value; }
        public Vector4 GetVector(string name)
        {
            Vector4 v;
            return m_Vectors.TryGetValue(name, out v) ? v : Vector4.zero;
        }

        public void SetTexture(string name, Texture value) { m_Textures[name] = value; }
        public Texture GetTexture(string name)
        {
            Texture t;
            return m_Textures.TryGetValue(name, out t) ? t : null;
        }

        public void SetMatrix(string name, Matrix4x4 value) { m_Matrices[name] = value; }
        public Matrix4x4 GetMatrix(string name)
        {
            Matrix4x4 m;
            return m_Matrices.TryGetValue(name, out m) ? m : Matrix4x4.zero;
        }

        /// <summary>Stores a copy of the array.</summary>
        public void SetVectorArray(string name, Vector4[] values) { m_VectorArrays[name] = (Vector4[])values.Clone(); }
        public Vector4[] GetVectorArray(string name)
        {
            Vector4[] v;
            return m_VectorArrays.TryGetValue(name, out v) ? (Vector4[])v.Clone() : null;
        }
    }
}
