namespace PrinoVio
{
    /// <summary>
    /// A pair of ints: map offsets and chunk indices of the world generation, battlefield slots
    /// (column, row), counters. Usable as a dictionary key.
    /// </summary>
    public struct Vector2i : System.IEquatable<Vector2i>
    {
        public int x;
        public int y;

        public Vector2i(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2i operator +(Vector2i a, Vector2i b)
        {
            return new Vector2i(a.x + b.x, a.y + b.y);
        }

        public static Vector2i operator -(Vector2i a, Vector2i b)
        {
            return new Vector2i(a.x - b.x, a.y - b.y);
        }

        public static Vector2i operator *(Vector2i a, int b)
        {
            return new Vector2i(a.x * b, a.y * b);
        }

        public bool Equals(Vector2i other)
        {
            return x == other.x && y == other.y;
        }

        public override bool Equals(object obj)
        {
            return obj is Vector2i && Equals((Vector2i)obj);
        }

        public override int GetHashCode()
        {
            return x * 73856093 ^ y * 19349663;
        }

        public override string ToString()
        {
            return "(" + x + ", " + y + ")";
        }
    }
}
