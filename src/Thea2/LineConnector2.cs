using UnityEngine;
using System.Collections.Generic;

namespace Thea2
{
    /// <summary>
    /// LineConnector with the event editor graph's calling convention: the lines go under the
    /// static root (no Initialize call), are never culled, and have their own list for Clear, so
    /// clearing the graph's links leaves other LineConnector lines alone. Drawing, shape and
    /// colouring are LineConnector's.
    /// </summary>
    public class LineConnector2 : LineConnector
    {
        /// <summary>
        /// Parent of the lines; the canvas they are drawn on is the one above it. Must be set
        /// before the first Connect.
        /// </summary>
        public static Transform root;

        /// <summary>
        /// Every connector made by Connect, so Clear can destroy them all.
        /// </summary>
        private static List<LineConnector2> lines = new List<LineConnector2>();

        /// <summary>
        /// Draws a link from v1 to v2 (coordinates in root's space). source is accepted the way
        /// LineConnector.Connect accepts its parent object: the line itself is drawn by
        /// LineConnector.
        /// </summary>
        public static LineConnector2 Connect(Vector2 v1, Vector2 v2, GameObject source)
        {
            // Only logs; the connector is still made, as LineConnector does.
            if (root == null)
            {
                Debug.LogError("[ERROR]LineConnector2.root is not set, links cannot be drawn!");
            }

            LineConnector2 lc = new LineConnector2();
            lc.Update(v1, v2);
            lines.Add(lc);
            return lc;
        }

        /// <summary>
        /// Redraws the link between the new end points.
        /// </summary>
        public void Update(Vector2 v1, Vector2 v2)
        {
            // LineConnector draws on the canvas and parent given to Initialize, which other
            // screens point elsewhere, so they are set again before each draw.
            Initialize(root != null ? root.GetComponentInParent<Canvas>() : null, root);
            // A zero-width area turns culling off.
            Update(v1, v2, new Rect());
        }

        public new void Remove()
        {
            lines.Remove(this);
            base.Remove();
        }

        public new static void Clear()
        {
            foreach (LineConnector2 l in lines)
            {
                l.RemoveLine();
            }
            lines.Clear();
        }

        /// <summary>
        /// Destroys the drawn line only; the caller takes care of the list.
        /// </summary>
        private void RemoveLine()
        {
            base.Remove();
        }
    }
}
