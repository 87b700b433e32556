// Stands in for UnityEngine.Transform and RectTransform: the parent/child hierarchy with local and world position, rotation and scale.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        private Vector3 m_LocalPosition = Vector3.zero;
        private Quaternion m_LocalRotation = Quaternion.identity;
        private Vector3 m_LocalScale = Vector3.one;

        // ---- hierarchy ---------------------------------------------------------------------------

        /// <summary>Setting it is SetParent(value, true), as in Unity.</summary>
        public Transform parent
        {
            get { return m_Parent; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_Parent != null) t = t.m_Parent;
                return t;
            }
        }

        public int childCount { get { lock (m_Children) return m_Children.Count; } }

        public Transform GetChild(int index)
        {
            lock (m_Children)
            {
                if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
                return m_Children[index];
            }
        }

        public void SetParent(Transform p) { SetParent(p, true); }

        /// <summary>
        /// Moves this transform under p (null: to the root of its scene), as the last child. With
        /// worldPositionStays the world position, rotation and scale are kept, otherwise the local ones.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, m_Parent)) return;
            if (p != null && (ReferenceEquals(p, this) || p.IsChildOf(this)))
            {
                Debug.LogError("Cannot set the parent of the GameObject '" + name + "' to itself or to one of its children.");
                return;
            }
            Vector3 worldPos = Vector3.zero, worldScale = Vector3.one;
            Quaternion worldRot = Quaternion.identity;
            if (worldPositionStays)
            {
                worldPos = position;
                worldRot = rotation;
                worldScale = lossyScale;
            }
            SceneManagement.SceneData oldScene = m_GameObject != null ? root.m_GameObject.m_Scene : null;
            if (m_Parent != null)
            {
                lock (m_Parent.m_Children) m_Parent.m_Children.Remove(this);
            }
            m_Parent = p;
            if (p != null)
            {
                lock (p.m_Children) p.m_Children.Add(this);
            }
            else if (m_GameObject != null && oldScene != null)
            {
                m_GameObject.m_Scene = oldScene;
            }
            if (worldPositionStays)
            {
                if (p == null)
                {
                    m_LocalPosition = worldPos;
                    m_LocalRotation = worldRot;
                    m_LocalScale = worldScale;
                }
                else
                {
                    m_LocalPosition = p.InverseTransformPoint(worldPos);
                    m_LocalRotation = Quaternion.Inverse(p.rotation) * worldRot;
                    m_LocalScale = Divide(worldScale, p.lossyScale);
                }
            }
            if (m_GameObject != null) Lifetime.RefreshHierarchy(m_GameObject);
        }

        /// <summary>Links this transform under p keeping its local values, with no activation messages (used while cloning).</summary>
        internal void SetParentSilently(Transform p)
        {
            if (m_Parent != null)
            {
                lock (m_Parent.m_Children) m_Parent.m_Children.Remove(this);
            }
            m_Parent = p;
            if (p != null)
            {
                lock (p.m_Children) p.m_Children.Add(this);
            }
        }

        /// <summary>True if this is parent or lies anywhere below it.</summary>
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_Parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        /// <summary>The child with this name (inactive ones too); "a/b" walks down a path.</summary>
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in current.ChildrenSnapshot())
                {
                    if (c.m_GameObject != null && !c.m_GameObject.IsDestroyed && c.m_GameObject.GetNameInternal() == part)
                    {
                        next = c;
                        break;
                    }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        /// <summary>Walks the children by index, as Unity does, so changes during the walk show.</summary>
        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < childCount; i++)
            {
                Transform child;
                lock (m_Children)
                {
                    if (i >= m_Children.Count) yield break;
                    child = m_Children[i];
                }
                yield return child;
            }
        }

        internal Transform[] ChildrenSnapshot()
        {
            lock (m_Children) return m_Children.ToArray();
        }

        // ---- sibling order -----------------------------------------------------------------------

        public int GetSiblingIndex()
        {
            if (m_Parent == null) return Registry.RootIndex(this);
            lock (m_Parent.m_Children) return m_Parent.m_Children.IndexOf(this);
        }

        public void SetSiblingIndex(int index)
        {
            // In this stub a root transform keeps its place and the call does nothing. In Unity,
            // SetSiblingIndex on a root object also reorders it among the scene's root objects.
            if (m_Parent == null) return;
            List<Transform> list = m_Parent.m_Children;
            lock (list)
            {
                list.Remove(this);
                if (index < 0) index = 0;
                if (index > list.Count) index = list.Count;
                list.Insert(index, this);
            }
        }

        public void SetAsFirstSibling() { SetSiblingIndex(0); }

        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

        // ---- local and world values --------------------------------------------------------------

        public Vector3 localPosition { get { return m_LocalPosition; } set { m_LocalPosition = value; } }

        public Quaternion localRotation { get { return m_LocalRotation; } set { m_LocalRotation = value; } }

        public Vector3 localScale { get { return m_LocalScale; } set { m_LocalScale = value; } }

        public Vector3 position
        {
            get { return m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition); }
            set { m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation; }
            set { m_LocalRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
        }

        /// <summary>The world scale, ignoring the skew that rotated, non-uniformly scaled parents give (Unity's is approximate too).</summary>
        public Vector3 lossyScale
        {
            get { return m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale); }
        }

        /// <summary>Local point to world space through the whole chain of parents.</summary>
        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, position);
            return m_Parent == null ? p : m_Parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_Parent == null ? position : m_Parent.InverseTransformPoint(position);
            return Divide(Quaternion.Inverse(m_LocalRotation) * (p - m_LocalPosition), m_LocalScale);
        }

        public Vector3 TransformDirection(Vector3 direction) { return rotation * direction; }

        public Vector3 InverseTransformDirection(Vector3 direction) { return Quaternion.Inverse(rotation) * direction; }

        /// <summary>Moves along the transform's own axes (Space.Self), as Unity's one-argument Translate.</summary>
        public void Translate(Vector3 translation) { position = position + TransformDirection(translation); }

        private static Vector3 Divide(Vector3 a, Vector3 b)
        {
            return new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);
        }

        internal virtual void CopyLocalValuesFrom(Transform source)
        {
            m_LocalPosition = source.m_LocalPosition;
            m_LocalRotation = source.m_LocalRotation;
            m_LocalScale = source.m_LocalScale;
        }
    }

    /// <summary>The transform of a UI element. Its layout values are plain stored values; nothing lays them out.</summary>
    public sealed class RectTransform : Transform
    {
        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchoredPosition = Vector2.zero;
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get { return m_AnchorMin; } set { m_AnchorMin = value; } }

        public Vector2 anchorMax { get { return m_AnchorMax; } set { m_AnchorMax = value; } }

        /// <summary>
        /// Setting it leaves localPosition unchanged. In Unity, anchoredPosition and localPosition
        /// move together.
        /// </summary>
        public Vector2 anchoredPosition { get { return m_AnchoredPosition; } set { m_AnchoredPosition = value; } }

        public Vector2 sizeDelta { get { return m_SizeDelta; } set { m_SizeDelta = value; } }

        public Vector2 pivot { get { return m_Pivot; } set { m_Pivot = value; } }

        /// <summary>The rectangle in local space: sizeDelta plus the parent's size times the anchor spread, placed by the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = m_SizeDelta;
                RectTransform p = m_Parent as RectTransform;
                if (p != null)
                {
                    Rect pr = p.rect;
                    size.x += pr.width * (m_AnchorMax.x - m_AnchorMin.x);
                    size.y += pr.height * (m_AnchorMax.y - m_AnchorMin.y);
                }
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>The lower left corner relative to the lower left anchor.</summary>
        public Vector2 offsetMin
        {
            get { return new Vector2(m_AnchoredPosition.x - m_SizeDelta.x * m_Pivot.x, m_AnchoredPosition.y - m_SizeDelta.y * m_Pivot.y); }
            set
            {
                Vector2 current = offsetMin;
                Vector2 offset = new Vector2(value.x - current.x, value.y - current.y);
                m_SizeDelta = new Vector2(m_SizeDelta.x - offset.x, m_SizeDelta.y - offset.y);
                m_AnchoredPosition = new Vector2(m_AnchoredPosition.x + offset.x * (1f - m_Pivot.x), m_AnchoredPosition.y + offset.y * (1f - m_Pivot.y));
            }
        }

        /// <summary>The upper right corner relative to the upper right anchor.</summary>
        public Vector2 offsetMax
        {
            get { return new Vector2(m_AnchoredPosition.x + m_SizeDelta.x * (1f - m_Pivot.x), m_AnchoredPosition.y + m_SizeDelta.y * (1f - m_Pivot.y)); }
            set
            {
                Vector2 current = offsetMax;
                Vector2 offset = new Vector2(value.x - current.x, value.y - current.y);
                m_SizeDelta = new Vector2(m_SizeDelta.x + offset.x, m_SizeDelta.y + offset.y);
                m_AnchoredPosition = new Vector2(m_AnchoredPosition.x + offset.x * m_Pivot.x, m_AnchoredPosition.y + offset.y * m_Pivot.y);
            }
        }

        internal override void CopyLocalValuesFrom(Transform source)
        {
            base.CopyLocalValuesFrom(source);
            RectTransform r = source as RectTransform;
            if (r == null) return;
            m_AnchorMin = r.m_AnchorMin;
            m_AnchorMax = r.m_AnchorMax;
            m_AnchoredPosition = r.m_AnchoredPosition;
            m_SizeDelta = r.m_SizeDelta;
            m_Pivot = r.m_Pivot;
        }
    }

    /// <summary>Thrown by the engine for misuse (for example a child index out of range).</summary>
    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
        public UnityException(string message, Exception innerException) : base(message, innerException) { }
    }
}
