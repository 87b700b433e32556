// Stands in for Vectrosity (VectorLine, LineType, Joins): a line keeps its points, width, colours and texture on a UI GameObject; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

namespace Vectrosity
{
    public enum LineType
    {
        Continuous = 0,
        Discrete = 1,
        Points = 2
    }

    public enum Joins
    {
        Fill = 0,
        Weld = 1,
        None = 2
    }

    public class VectorLine
    {
        private readonly GameObject m_go;
        private readonly RectTransform m_rectTransform;
        private readonly List<Vector2> m_points2;
        private readonly LineType m_lineType;
        private readonly Joins m_joins;
        private float m_lineWidth;
        private Color m_color = Color.white;
        private Color32[] m_segmentColors;
        private Texture m_texture;
        private bool m_collider;
        private bool m_useViewportCoords;

        /// <summary>
        /// Makes the line's GameObject (named as the line, with a RectTransform). The list is kept,
        /// not copied, as Vectrosity does, so later changes to it are part of the line.
        /// </summary>
        public VectorLine(string name, List<Vector2> points, float width, LineType lineType, Joins joins)
        {
            m_points2 = points ?? new List<Vector2>();
            m_lineWidth = width;
            m_lineType = lineType;
            m_joins = joins;
            m_go = new GameObject(name, typeof(RectTransform));
            m_rectTransform = m_go.GetComponent<RectTransform>();
            m_segmentColors = new Color32[0];
            SetColor(m_color);
        }

        public List<Vector2> points2 { get { return m_points2; } }

        public float lineWidth { get { return m_lineWidth; } }

        public RectTransform rectTransform { get { return m_rectTransform; } }

        /// <summary>The line colour; setting it colours every segment.</summary>
        public Color color
        {
            get { return m_color; }
            set
            {
                m_color = value;
                SetColor(value);
            }
        }

        public Texture texture
        {
            get { return m_texture; }
            set { m_texture = value; }
        }

        public bool collider
        {
            get { return m_collider; }
            set { m_collider = value; }
        }

        public bool useViewportCoords
        {
            get { return m_useViewportCoords; }
            set { m_useViewportCoords = value; }
        }

        /// <summary>Continuous lines have one segment per pair of neighbouring points, discrete lines one per two points.</summary>
        private int segmentCount
        {
            get
            {
                if (m_lineType == LineType.Continuous)
                {
                    return m_points2.Count > 1 ? m_points2.Count - 1 : 0;
                }
                if (m_lineType == LineType.Discrete)
                {
                    return m_points2.Count / 2;
                }
                return m_points2.Count;
            }
        }

        private void SetColor(Color c)
        {
            m_segmentColors = new Color32[segmentCount];
            for (int i = 0; i < m_segmentColors.Length; i++)
            {
                m_segmentColors[i] = c;
            }
        }

        /// <summary>One colour per segment; a list of another length is refused with an error, as in Vectrosity.</summary>
        public void SetColors(List<Color32> lineColors)
        {
            if (lineColors == null)
            {
                Debug.LogError("VectorLine.SetColors: lineColors list is null");
                return;
            }
            if (lineColors.Count != segmentCount)
            {
                Debug.LogError("VectorLine.SetColors: Length of lineColors list for \"" + m_go.name + "\" must be " + segmentCount);
                return;
            }
            m_segmentColors = lineColors.ToArray();
        }

        /// <summary>The colour of one segment.</summary>
        public Color32 GetColor(int index)
        {
            return m_segmentColors[index];
        }

        public void SetWidth(float width)
        {
            m_lineWidth = width;
        }

        /// <summary>Puts the line's GameObject under the canvas.</summary>
        public void SetCanvas(Canvas canvas)
        {
            if (canvas == null)
            {
                Debug.LogError("VectorLine.SetCanvas: canvas is null");
                return;
            }
            m_rectTransform.SetParent(canvas.transform);
        }

        /// <summary>
        /// Vectrosity builds the line mesh here. With no rendering, this only brings the segment
        /// colours in line with points that were added or removed since, filling new segments
        /// with the line colour.
        /// </summary>
        public void Draw()
        {
            int count = segmentCount;
            if (m_segmentColors.Length == count)
            {
                return;
            }
            Color32[] colors = new Color32[count];
            for (int i = 0; i < count; i++)
            {
                colors[i] = i < m_segmentColors.Length ? m_segmentColors[i] : (Color32)m_color;
            }
            m_segmentColors = colors;
        }

        /// <summary>Destroys the line's GameObject and clears the reference.</summary>
        public static void Destroy(ref VectorLine line)
        {
            if (line == null)
            {
                return;
            }
            Object.Destroy(line.m_go);
            line = null;
        }
    }
}
