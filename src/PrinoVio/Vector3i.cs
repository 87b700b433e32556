using ProtoBuf;

namespace PrinoVio
{
    /// <summary>
    /// A hex of the world map in cube coordinates: x + y + z = 0, each a short. x and y are the
    /// axial coordinates (they also index the biome maps and the fog-of-war textures) and z is
    /// their negated sum. Callers that change x or y set z = -x - y again. See HexCoordinates for
    /// the world-space layout and HexNeighbors for the six directions.
    /// Equality and hashing use all three fields, so it serves as a dictionary key. Serialized as
    /// protobuf members 1 to 3.
    /// </summary>
    [ProtoContract]
    public struct Vector3i : System.IEquatable<Vector3i>
    {
        public static readonly Vector3i zero = new Vector3i(0, 0, 0);

        [ProtoMember(1)]
        public short x;
        [ProtoMember(2)]
        public short y;
        [ProtoMember(3)]
        public short z;

        public Vector3i(int x, int y, int z)
        {
            this.x = (short)x;
            this.y = (short)y;
            this.z = (short)z;
        }

        public static Vector3i operator +(Vector3i a, Vector3i b)
        {
            return new Vector3i(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3i operator -(Vector3i a, Vector3i b)
        {
            return new Vector3i(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static bool operator ==(Vector3i a, Vector3i b)
        {
            return a.x == b.x && a.y == b.y && a.z == b.z;
        }

        public static bool operator !=(Vector3i a, Vector3i b)
        {
            return !(a == b);
        }

        public bool Equals(Vector3i other)
        {
            return this == other;
        }

        public override bool Equals(object obj)
        {
            return obj is Vector3i && this == (Vector3i)obj;
        }

        public override int GetHashCode()
        {
            // x and y fix a valid hex; z only matters for coordinates that break the invariant.
            return ((x & 0xFFFF) | (y << 16)) ^ (z * 397);
        }

        public override string ToString()
        {
            return "(" + x + ", " + y + ", " + z + ")";
        }
    }
}
