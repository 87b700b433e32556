namespace PrinoVio
{
    /// <summary>
    /// The hexes within radius hex steps of center (a hexagon on the grid), edge included.
    /// </summary>
    public struct V3iCircle
    {
        public Vector3i center;
        public int radius;

        public V3iCircle(Vector3i center, int radius)
        {
            this.center = center;
            this.radius = radius;
        }

        public bool IsWithin(Vector3i pos)
        {
            return HexCoordinates.HexDistance(pos, center) <= radius;
        }
    }
}
