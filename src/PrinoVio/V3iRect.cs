namespace PrinoVio
{
    /// <summary>
    /// An axis-aligned box of hex coordinates, read on x and y only (the axial coordinates that
    /// index the map textures); both corners are inclusive. The world keeps its playable area in
    /// one, grown point by point through the fields.
    /// </summary>
    public struct V3iRect
    {
        public Vector3i min;
        public Vector3i max;

        public V3iRect(Vector3i min, Vector3i max)
        {
            this.min = min;
            this.max = max;
        }

        public override string ToString()
        {
            return "V3iRect(" + min + ", " + max + ")";
        }
    }
}
