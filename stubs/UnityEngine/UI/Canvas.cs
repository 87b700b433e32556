// Stands in for the UI classes of namespace UnityEngine: Canvas, CanvasGroup and RectTransformUtility.
namespace UnityEngine
{
    /// <summary>The root of a UI tree; found with GetComponentInParent and handed to VectorLine.SetCanvas. Nothing is rendered.</summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour { }

    /// <summary>Group settings for the UI below it; Selectable.IsInteractable reads interactable and ignoreParentGroups.</summary>
    public sealed class CanvasGroup : Behaviour
    {
        private float m_Alpha = 1f;
        private bool m_Interactable = true;
        private bool m_BlocksRaycasts = true;
        private bool m_IgnoreParentGroups;

        /// <summary>Kept in [0, 1], as Unity does.</summary>
        public float alpha
        {
            get { return m_Alpha; }
            set { m_Alpha = Mathf.Clamp01(value); }
        }

        public bool interactable
        {
            get { return m_Interactable; }
            set { m_Interactable = value; }
        }

        public bool blocksRaycasts
        {
            get { return m_BlocksRaycasts; }
            set { m_BlocksRaycasts = value; }
        }

        public bool ignoreParentGroups
        {
            get { return m_IgnoreParentGroups; }
            set { m_IgnoreParentGroups = value; }
        }
    }

    public sealed class RectTransformUtility
    {
        /// <summary>
        /// As Unity: a ray from the screen point (100 units in front of z = 0, pointing forward)
        /// meets the plane of rect, and the hit is returned in rect's local space. False when the
        /// ray misses that plane. The stand-in Camera does no projection, so cam is treated as a
        /// screen-space overlay (null) camera.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Vector3 origin = new Vector3(screenPoint.x, screenPoint.y, -100f);
            Ray ray = new Ray(origin, Vector3.forward);
            Plane plane = new Plane(rect.rotation * Vector3.back, rect.position);
            float distance;
            if (!plane.Raycast(ray, out distance))
            {
                return false;
            }
            Vector3 local = rect.InverseTransformPoint(ray.GetPoint(distance));
            localPoint = new Vector2(local.x, local.y);
            return true;
        }
    }
}
