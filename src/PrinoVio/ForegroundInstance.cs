/*
 * Serializable mesh data for one foreground object, stored with protobuf-net. The vector arrays
 * carry no ProtoMember and are written through the flat float properties fvertices, fuv and fuv2
 * (members 2 to 4), next to name and indices (members 1 and 5). Each getter flattens its array
 * into a new float array and each setter rebuilds the vector array, passing null through as null.
 */
using UnityEngine;
using ProtoBuf;

namespace PrinoVio
{
    [ProtoContract()]
    public struct ForegroundInstance
    {
        [ProtoMember(1)] public string name;
        /// <summary>
        /// Triangle indices into vertices, stored directly as member 5.
        /// </summary>
        [ProtoMember(5)] public int[] indices;
        public Vector3[] vertices;
        public Vector2[] uv;
        public Vector2[] uv2;

        /// <summary>
        /// Interleaves x, y and z for each vertex, so two vertices become six floats.
        /// </summary>
        [ProtoMember(2)]
        public float[] fvertices { 
            get {
                if (vertices != null)
                {
                    float[] floats = new float[vertices.Length * 3];
                    for (int i = 0; i < vertices.Length; i++)
                    {
                        floats[i * 3] = vertices[i].x;
                        floats[i * 3 + 1] = vertices[i].y;
                        floats[i * 3 + 2] = vertices[i].z;
                    }

                    return floats;
                }
                return null;
            }
            set
            {
                if (value != null)
                {
                    // Integer division drops trailing floats that do not make a full vertex: seven
                    // floats give two vertices.
                    int count = value.Length / 3;
                    vertices = new Vector3[count];
                    for (int i = 0; i < count; i++)
                    {
                        vertices[i] = new Vector3(value[i * 3], value[i * 3 + 1], value[i * 3 + 2]);
                    }
                }
                else
                {
                    vertices = null;
                }
            }
        }
        /// <summary>
        /// Same scheme with x, y pairs for uv; an odd length loses its last float.
        /// </summary>
        [ProtoMember(3)]
        public float[] fuv
        {
            get
            {
                if (uv != null)
                {
                    float[] floats = new float[uv.Length * 2];
                    for (int i = 0; i < uv.Length; i++)
                    {
                        floats[i * 2] = uv[i].x;
                        floats[i * 2 + 1] = uv[i].y;
                    }

                    return floats;
                }
                return null;
            }
            set
            {
                if (value != null)
                {
                    int count = value.Length / 2;
                    uv = new Vector2[count];
                    for (int i = 0; i < count; i++)
                    {
                        uv[i] = new Vector2(value[i * 2], value[i * 2 + 1]);

                    }
                }
                else
                {
                    uv = null;
                }
            }
        }
        /// <summary>
        /// Same pair layout for the second UV set.
        /// </summary>
        [ProtoMember(4)]
        public float[] fuv2
        {
            get
            {
                if (uv2 != null)
                {
                    float[] floats = new float[uv2.Length * 2];
                    for (int i = 0; i < uv2.Length; i++)
                    {
                        floats[i * 2] = uv2[i].x;
                        floats[i * 2 + 1] = uv2[i].y;
                    }

                    return floats;
                }
                return null;
            }
            set
            {
                if (value != null)
                {
                    int count = value.Length / 2;
                    uv2 = new Vector2[count];
                    for (int i = 0; i < count; i++)
                    {
                        uv2[i] = new Vector2(value[i * 2], value[i * 2 + 1]);
                    }
                }
                else
                {
                    uv2 = null;
                }
            }
        }
    }
}
