/*
 * Draws UI connection lines with Vectrosity on a canvas that is passed once to Initialize. The
 * Connect overload that takes a GameObject builds a tracked LineConnector, whose Update samples a
 * cubic Bezier between two points into a 40-point curve and skips drawing it when outside the
 * visible area. Remove and Clear destroy these tracked lines. The Vector3 overload of Connect
 * instead returns a plain straight VectorLine that is not tracked.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Vectrosity;
using System.Runtime;

namespace Thea2
{
    /// <summary>
    /// Visual connectina class, lines\bezier ribbons must be added to specific places
    /// </summary>
    public class LineConnector
    {
        /// <summary>
        /// Caps the horizontal reach of the Bezier control points, in the same units as the
        /// endpoints.
        /// </summary>
        private const float maxArcLength = 150f;
        /// <summary>
        /// Sets the sample count in Update, and this count minus one is the colour count in
        /// SetColor.
        /// </summary>
        private const int pointsPerCurve = 40; // use even number

        private static Transform root;

        private List<Vector2> points;

        private static Canvas canvas;

        private VectorLine line;

        /// <summary>
        /// Every LineConnector built by the tracked Connect overload, kept so that Clear can
        /// destroy them all.
        /// </summary>
        private static List<LineConnector> lines = new List<LineConnector>();

        public static void Initialize(Canvas _canvas, Transform parent)
        {
            canvas = _canvas;
            root = parent;
        }

        public static void Clear()
        {
            foreach (LineConnector l in lines)
            {
                VectorLine.Destroy(ref l.line);
            }
            lines.Clear();
        }

        public void Remove()
        {
            lines.Remove(this);
            VectorLine.Destroy(ref line);
        }

        /// <summary>
        /// Rebuilds the line from scratch on each call, so any colour set earlier is lost and
        /// SetColor must be called again.
        /// </summary>
        public void Update(Vector2 v1, Vector2 v2, Rect visibleArea)
        {
            if (line != null)
            {
                VectorLine.Destroy(ref line);
            }
            line = null;
            points = new List<Vector2>();
            Rect lineBounds = new Rect(Mathf.Min(v1.x,v2.x), Mathf.Min(v1.y, v2.y), Mathf.Abs(v1.x - v2.x), Mathf.Abs(v1.y - v2.y));

            // A zero-width visibleArea turns culling off. A culled line stays null with no points,
            // and SetColor on it does nothing until a later Update makes it visible.
            if (visibleArea.width != 0 && !visibleArea.Overlaps(lineBounds, true))
            {
                return;
            }

            // The control points sit horizontally off each end, which gives flat tangents. For
            // v1.x = 0 and v2.x = 400, the offset of 400 is capped to 150, so ph1 lies at x 150
            // and ph2 at x 250; for v2.x = -50 the offset stays -50.
            float arcLength = v2.x - v1.x;
            if (Mathf.Abs(arcLength) > maxArcLength)
            {
                if (arcLength > 0)
                {
                    arcLength = maxArcLength;
                }
                else
                {
                    arcLength = -maxArcLength;
                }
            }

            Vector2 p0 = v1;
            Vector2 ph1 = new Vector2(v1.x + arcLength, v1.y);
            Vector2 ph2 = new Vector2(v2.x - arcLength, v2.y);
            Vector2 p1 = v2;

            points.Capacity = pointsPerCurve;
            // Dividing by the count minus one makes t run from 0 at i = 0 to exactly 1 at i = 39.
            float offsetBy = pointsPerCurve - 1;
            for (int i = 0; i < pointsPerCurve; i++)
            {
                Vector2 p = MHMath.Bezier(p0, ph1, ph2, p1, i / offsetBy);// output is 0 to 1;
                points.Add(p);
            }

            line = new VectorLine("Line", points, 2.0f, LineType.Continuous, Joins.Weld);
            line.collider = false;
            line.useViewportCoords = false;
            line.SetCanvas(canvas);
            line.rectTransform.SetParent(root);
            line.SetWidth(3);
            line.Draw();
        }


        /// <summary>
        /// The returned line is not added to lines, so Clear and Remove never destroy it; the
        /// caller owns it.
        /// </summary>
        public static VectorLine Connect(Vector3 v1, Vector3 v2)
        {
            VectorLine l = new VectorLine("Line", new List<Vector2>(new Vector2[] { v1, v2 }),
                                      2.0f, LineType.Continuous, Joins.Weld);

            l.collider = false;
            l.useViewportCoords = false;
            l.SetCanvas(canvas);
            l.rectTransform.SetParent(root);
            l.SetWidth(3);
            l.Draw();
            return l;
        }

        public static LineConnector Connect(GameObject parent, Vector2 v1, Vector2 v2, Rect visibleArea)
        {
            // Only logs when Initialize has not run; the line is still built and tracked.
            if (root == null)
            {
                Debug.LogError("[ERROR]LineConnector.Initialize was not called, lines are not ready for use!");
            }


            LineConnector lc = new LineConnector();

            lc.Update(v1, v2, visibleArea);
            lines.Add(lc);
            return lc;
        }

        public void SetColor(Color c)
        {
            // One colour for each of the 39 segments between the 40 points.
            List<Color32> colors = new List<Color32>(pointsPerCurve-1);
            for (int i = 0; i < pointsPerCurve-1; i++)
            {
                colors.Add(c);
            }
            if (line != null)
            {
                line.SetColors(colors);
            }
        }

    }
}
