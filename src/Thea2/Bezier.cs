/*
 * Evaluates quadratic (three-point) or cubic (four-point) Bézier curves and uses them to resample
 * a polyline into a smoother sequence of points. InterpolateWithBezier fits quadratic curves over
 * overlapping windows of three control points and, within each segment, blends the curve of the
 * previous window into the curve of the next. Neighbouring segments then share direction instead
 * of meeting at corners. Two-point input falls back to straight interpolation.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Thea2
{
    public class Bezier
    {
        enum Mode
        {
            Triangle,
            Quad
        }

        Mode mode;

        Vector3 p0, p1, p2, p3;
        Vector3 b0, b1, b2, b3;
        //constructor quad
        public Bezier(Vector3 v0, Vector3 v1, Vector3 v2, Vector3 v3)
        {
            p0 = v0;
            p1 = v1;
            p2 = v2;
            p3 = v3;
            mode = Mode.Quad;
        }

        //constructor triangle
        public Bezier(Vector3 v0, Vector3 v1, Vector3 v2)
        {
            // p3 is left at its default here; Triangle mode never reads it.
            p0 = v0;
            p1 = v1;
            p2 = v2;
            mode = Mode.Triangle;
        }

        //return a value in the coord specify in t
        //t value need to be between 0 and 1
        public Vector3 GetValueAt(float t)
        {
            float mt = 1 - t;
            float tSquare = t * t;
            float mtSquare = mt * mt;

            if (mode == Mode.Triangle)
            {
                // Quadratic Bernstein form; at t = 0.5 it gives 0.25·p0 + 0.5·p1 + 0.25·p2.
                var ret = mtSquare * p0 + 2f * mt * t * p1 + tSquare * p2;
                return ret;
            }
            else
            {
                float mtCube = mtSquare * mt;
                float tCube = tSquare * t;
                var ret = mtCube * p0 + 3f * mtSquare * t * p1 + 3f * mt * tSquare * p2 + tCube * p3;
                return ret;
            }
        }

        //just interpolate between points
        private static List<Vector3> InterpolateSimple(List<Vector3> controlPoints, int interpolation)
        {
            List<Vector3> ret = new List<Vector3>(1 + controlPoints.Count * interpolation);
            ret.Add(controlPoints[0]);
            for (int i = 0; i < controlPoints.Count - 1; i++)
            {
                for (int j = 1; j < interpolation; j++)
                {
                    // With two points and interpolation 3, j runs 1..2 at fractions 0.25 and 0.5,
                    // giving [p0, 25%, 50%, p1].
                    ret.Add(Vector3.Lerp(controlPoints[i], controlPoints[i + 1], j / (interpolation + 1.0f)));
                }
            }
            ret.Add(controlPoints[controlPoints.Count - 1]);
            return ret;
        }

        //interpolation with 3 control points per segment. prevent hard angles
        public static List<Vector3> InterpolateWithBezier(List<Vector3> controlPoints, int interpolation)
        {
            if (controlPoints.Count == 2) //in this case we can doit in the simpler way
            {
                return InterpolateSimple(controlPoints, interpolation);
            }

            if (controlPoints.Count == 3)
            {
                // Three-point input gets its last point repeated, which adds an element to the
                // caller's list and allows the window logic below to run.
                controlPoints.Add(controlPoints[controlPoints.Count - 1]);
            }

            List<Vector3> ret = new List<Vector3>();

            Bezier b, c;
            int maxi = controlPoints.Count - 3;
            // One pass per segment between consecutive points, each adding interpolation samples,
            // plus the final point. For example, 4 points with interpolation 4 give 3·4 + 1 = 13
            // points.
            for (int i = 0; i <= controlPoints.Count - 2; i++)
            {
                int a = i - 1;
                float f = 0.5f;
                int l = i;
                float r = 0f;
                // The first segment uses the same window for b and c, both sampled on their first
                // half, so it follows one curve. The last segment (i above maxi) uses the previous
                // window for both, sampled on its second half, so l + 2 never passes the end.
                if (i == 0)
                {
                    a = 0;
                    f = 0;
                }
                else if (i > maxi)
                {
                    l = i - 1;
                    r = 0.5f;
                }
                b = new Bezier(controlPoints[a], controlPoints[(a + 1)], controlPoints[(a + 2)]);
                c = new Bezier(controlPoints[l], controlPoints[(l + 1)], controlPoints[(l + 2)]);
                for (int j = 0; j < interpolation; j++)
                {
                    // t runs from 0 up to just under 1 and is halved, so each curve is sampled
                    // over one half of its range; the blend weight t moves the result from b
                    // toward c.
                    float t = (float)j / (float)(interpolation + 1);
                    var vb = b.GetValueAt(t * 0.5f + f);
                    var vc = c.GetValueAt(t * 0.5f + r);
                    ret.Add(Vector3.Lerp(vb, vc, t));
                }
            }
            ret.Add(controlPoints[controlPoints.Count - 1]);
            return ret;
        }
    }
}
