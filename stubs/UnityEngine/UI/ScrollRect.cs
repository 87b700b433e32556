// Stands in for UnityEngine.UI ScrollRect and LayoutRebuilder: the scroll position is stored, no layout is computed.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// The normalized scroll position (0 = bottom/left, 1 = top/right), starting with the content
    /// at its top-left. Setting a position that differs fires onValueChanged with both
    /// coordinates. There is no content geometry, so the position is not clamped, as Unity allows
    /// elastic overshoot.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        private float m_HorizontalNormalizedPosition;
        private float m_VerticalNormalizedPosition = 1f;
        private ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        public float horizontalNormalizedPosition
        {
            get { return m_HorizontalNormalizedPosition; }
            set
            {
                if (m_HorizontalNormalizedPosition == value)
                {
                    return;
                }
                m_HorizontalNormalizedPosition = value;
                m_OnValueChanged.Invoke(new Vector2(m_HorizontalNormalizedPosition, m_VerticalNormalizedPosition));
            }
        }

        public float verticalNormalizedPosition
        {
            get { return m_VerticalNormalizedPosition; }
            set
            {
                if (m_VerticalNormalizedPosition == value)
                {
                    return;
                }
                m_VerticalNormalizedPosition = value;
                m_OnValueChanged.Invoke(new Vector2(m_HorizontalNormalizedPosition, m_VerticalNormalizedPosition));
            }
        }

        public ScrollRectEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }
    }

    public class LayoutRebuilder
    {
        /// <summary>Nothing is laid out here (no sizes or positions are computed for UI), so there is nothing to rebuild.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
