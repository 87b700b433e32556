/*
 * A terrain triangle built from three shared vertices, used both for meshing and for point queries
 * on the ground. The constructor and SetVertex add the triangle to its vertices' triangles lists,
 * which DataVertex averages for its normal, and keep a 2D bounding box of the vertices' base
 * positions. The point queries go from cheap to exact: IsWithinAABB tests the box, WithinTriangle
 * tests the edges, and GetHeightOnTriangleSurface blends the vertex heights at a point. The face
 * normal is cached after its first computation.
 */
using UnityEngine;

namespace PrinoVio
{
    public class DataTriangle
    {
        /// <summary>
        /// Slots may hold null if the constructor got a null vertex; GetNormal handles that, but
        /// WithinTriangle and GetHeightOnTriangleSurface need all three set.
        /// </summary>
        private DataVertex[] vertices = new DataVertex[3];
        /// <summary>
        /// Once set, the cached normal is only refreshed by calling GetNormal with forced true;
        /// moving a vertex or calling SetVertex leaves it as it was.
        /// </summary>
        private bool normalCalculated;
        private Vector3 normal;
        /// <summary>
        /// min and max bound the x and y of the vertices' base positions, not their heights.
        /// </summary>
        public Vector2 min;
        public Vector2 max;

        /// <summary>
        /// Leaves all three slots empty and min and max at zero.
        /// </summary>
        public DataTriangle()
        {
            
        }
        
        public DataTriangle(DataVertex dv1, DataVertex dv2, DataVertex dv3)
        {
            vertices[0] = dv1;
            // Back-link so the vertex's averaged normal includes this triangle.
            if (dv1 != null && dv1.triangles != null)
                dv1.triangles.Add(this);
            vertices[1] = dv2;
            if (dv2 != null && dv2.triangles != null)
                dv2.triangles.Add(this);
            vertices[2] = dv3;
            if (dv3 != null && dv3.triangles != null)
                dv3.triangles.Add(this);

            
            // Start at the opposite extremes so the first non-null vertex sets all four bounds.
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            if (dv1 != null)
            {
                minX = Mathf.Min(minX, dv1.GetBasePosition().x);
                maxX = Mathf.Max(maxX, dv1.GetBasePosition().x);
                minY = Mathf.Min(minY, dv1.GetBasePosition().y);
                maxY = Mathf.Max(maxY, dv1.GetBasePosition().y);
            }
            else
            {
                Debug.LogWarning("Triangle missing one vertex!");
            }
            if (dv2 != null)
            {
                minX = Mathf.Min(minX, dv2.GetBasePosition().x);
                maxX = Mathf.Max(maxX, dv2.GetBasePosition().x);
                minY = Mathf.Min(minY, dv2.GetBasePosition().y);
                maxY = Mathf.Max(maxY, dv2.GetBasePosition().y);
            }
            else
            {
                Debug.LogWarning("Triangle missing one vertex!");
            }
            if (dv3 != null)
            {
                minX = Mathf.Min(minX, dv3.GetBasePosition().x);
                maxX = Mathf.Max(maxX, dv3.GetBasePosition().x);
                minY = Mathf.Min(minY, dv3.GetBasePosition().y);
                maxY = Mathf.Max(maxY, dv3.GetBasePosition().y);
            }
            else
            {
                Debug.LogWarning("Triangle missing one vertex!");
            }

            // With no vertex at all the bounds stay at these extremes, so min exceeds max and
            // IsWithinAABB rejects every ordinary point.
            if (minX == float.MaxValue || minY == float.MaxValue || maxX == float.MinValue || maxY == float.MinValue)
            {
                Debug.LogError("Initialized triangle have no sources");
            }

            min = new Vector2(minX, minY);
            max = new Vector2(maxX, maxY);
        }

        public void SetVertex(DataVertex vertex, int position)
        {
            // Unlink the old vertex first so its normal no longer averages this triangle.
            if (vertices[position] != null)
            {
                vertices[position].triangles.Remove(this);
            }

            vertices[position] = vertex;
            // vertex must not be null here, and position must be 0, 1 or 2.
            vertex.triangles.Add(this);

            // The box is rebuilt from every non-null slot.
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            foreach (DataVertex dv in vertices)
            {
                if (dv == null)
                    continue;
                minX = Mathf.Min(minX, dv.GetBasePosition().x);
                maxX = Mathf.Max(maxX, dv.GetBasePosition().x);
                minY = Mathf.Min(minY, dv.GetBasePosition().y);
                maxY = Mathf.Max(maxY, dv.GetBasePosition().y);
            }

            min = new Vector2(minX, minY);
            max = new Vector2(maxX, maxY);
        }

        public DataVertex[] GetVertices()
        {
            return vertices;
        }

        public Vector3 GetNormal(bool forced)
        {
            if (normalCalculated && !forced)
            {
                return normal;
            }

            // Returns up without caching, so a later call with all vertices set computes the real
            // normal.
            if (vertices[0] == null || vertices[1] == null || vertices[2] == null)
            {
                return Vector3.up;
            }

            Vector3 p1 = vertices[0].GetInBiomePosition();
            Vector3 p2 = vertices[1].GetInBiomePosition();
            Vector3 p3 = vertices[2].GetInBiomePosition();
            Vector3 v1 = p2 - p1;
            Vector3 v2 = p3 - p1;


            // Direction follows winding: p1 = (0,0,0), p2 = (0,0,1), p3 = (1,0,0) give v1 =
            // (0,0,1), v2 = (1,0,0) and a normal of (0,1,0); swapping p2 and p3 points it down.
            normal = Vector3.Cross(v1, v2);
            normal.Normalize();
            normalCalculated = true;

            return normal;
        }

        public bool IsWithinAABB(Vector2 pos)
        {
            // Bounds are inclusive, so a point on the box edge counts.
            if (min.x <= pos.x && max.x >= pos.x && min.y <= pos.y && max.y >= pos.y)
            {
                return true;
            }

            return false;
        }

        public bool WithinTriangle(Vector2 pos)
        {
            Vector2 v1 = vertices[1].GetBasePosition() - vertices[0].GetBasePosition();
            Vector2 v2 = vertices[2].GetBasePosition() - vertices[1].GetBasePosition();
            Vector2 v3 = vertices[0].GetBasePosition() - vertices[2].GetBasePosition();

            
            // Turn each edge 90 degrees to get a perpendicular to it.
            v1 = new Vector2(v1.y, -v1.x);
            v2 = new Vector2(v2.y, -v2.x);
            v3 = new Vector2(v3.y, -v3.x);

            Vector2 pnt1 = pos - vertices[0].GetBasePosition();
            Vector2 pnt2 = pos - vertices[1].GetBasePosition();
            Vector2 pnt3 = pos - vertices[2].GetBasePosition();
            

            float d1 = Vector2.Dot(v1, pnt1);
            float d2 = Vector2.Dot(v2, pnt2);
            float d3 = Vector2.Dot(v3, pnt3);
            
            
            // A point is inside when it lies on the same side of all three edges, so all three dot
            // products share a sign. Accepting both signs makes either winding work, and a zero
            // puts the point on an edge, which counts as inside.
            if ((d1 <= 0 && d2 <= 0 && d3 <= 0) || (d1 >= 0 && d2 >= 0 && d3 >= 0))
            {
                return true;
            }

            return false;
        }

        public float GetHeightOnTriangleSurface(Vector3 pos)
        {
            Vector3 v1 = vertices[1].GetInBiomePosition() - vertices[0].GetInBiomePosition();
            Vector3 v2 = vertices[2].GetInBiomePosition() - vertices[1].GetInBiomePosition();
            Vector3 v3 = vertices[0].GetInBiomePosition() - vertices[2].GetInBiomePosition();

            Vector3 pnt1 = pos - vertices[0].GetInBiomePosition();
            Vector3 pnt2 = pos - vertices[1].GetInBiomePosition();
            Vector3 pnt3 = pos - vertices[2].GetInBiomePosition();

            // Each value is twice the area of the sub-triangle formed by pos and one edge; the
            // area opposite a vertex is that vertex's weight.
            float a1 = Vector3.Cross(v1, pnt1).magnitude;
            float a2 = Vector3.Cross(v2, pnt2).magnitude;
            float a3 = Vector3.Cross(v3, pnt3).magnitude;

            float total = a2 + a3 + a1;
            // Barycentric blend: with pos at vertex 0, pnt1 is zero and pnt3 equals -v3, so a1 =
            // a3 = 0 and the result is vertex 0's height. The areas are taken in 3D, so pos.y also
            // affects them.
            float height = (float) (vertices[0].GetHeight() * a2 / total + vertices[1].GetHeight() * a3 / total +
                                    vertices[2].GetHeight() * a1 / total);
            return height;
        }
    }
}
