// Stands in for UnityEngine.GameObject: a named, activatable holder of components with a Transform.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal SceneManagement.SceneData m_Scene;
        private bool m_ActiveSelf = true;
        private string m_GoName;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            m_GoName = name;
            m_Scene = SceneManagement.SceneManager.SceneForNewObject();
            Registry.AddGameObject(this);
            m_Transform = (Transform)Lifetime.CreateComponent(this, typeof(Transform));
            m_Components.Add(m_Transform);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            if (components == null) return;
            foreach (Type t in components) AddComponent(t);
        }

        internal override string GetNameInternal() { return m_GoName ?? string.Empty; }

        internal override void SetNameInternal(string value) { m_GoName = value; }

        public Transform transform { get { return m_Transform; } }

        public GameObject gameObject { get { return this; } }

        /// <summary>
        /// The stub stores any int as the layer, unlike Unity, which accepts only 0 to 31 and logs
        /// an error for other values.
        /// </summary>
        public int layer { get; set; }

        public bool activeSelf { get { return m_ActiveSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                // A destroyed GameObject gives false here, unlike Unity, which throws a
                // MissingReferenceException when a property of a destroyed GameObject is read.
                if (IsDestroyed) return false;
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                {
                    GameObject go = t.m_GameObject;
                    if (go == null || !go.m_ActiveSelf) return false;
                }
                return true;
            }
        }

        /// <summary>Activates or deactivates the object; components below it get Awake/OnEnable or OnDisable as their activeInHierarchy changes.</summary>
        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || IsDestroyed) return;
            m_ActiveSelf = value;
            Lifetime.RefreshHierarchy(this);
        }

        // ---- components ----------------------------------------------------------------------

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>Adds a component (and the ones its [RequireComponent] names); Awake and OnEnable run at once when the object is active.</summary>
        public Component AddComponent(Type componentType)
        {
            return Lifetime.AddComponent(this, componentType, false);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in ComponentsSnapshot())
                if (c is T) return (T)(object)c;
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in ComponentsSnapshot())
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> result = new List<T>();
            foreach (Component c in ComponentsSnapshot())
                if (c is T) result.Add((T)(object)c);
            return result.ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        /// <summary>Depth-first over this object and its children; only active objects unless includeInactive.
        /// The object itself is always searched, as the engine does, even while inactive.</summary>
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return GetComponent<T>();
            foreach (GameObject go in Hierarchy(includeInactive))
            {
                T found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            foreach (GameObject go in Hierarchy(includeInactive))
                foreach (Component c in go.ComponentsSnapshot())
                    if (c is T) result.Add((T)(object)c);
            return result.ToArray();
        }

        /// <summary>This object first, then its parents; only active objects are searched.</summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (go == null || !go.activeInHierarchy) continue;
                T found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        internal int IndexOfComponent(Component c)
        {
            lock (m_Components) return m_Components.IndexOf(c);
        }

        internal Component[] ComponentsSnapshot()
        {
            lock (m_Components) return m_Components.ToArray();
        }

        /// <summary>Pre-order walk: this object, then each child subtree in sibling order.</summary>
        internal List<GameObject> Hierarchy(bool includeInactive)
        {
            List<GameObject> result = new List<GameObject>();
            if (includeInactive || activeInHierarchy) Collect(this, includeInactive, result);
            return result;
        }

        private static void Collect(GameObject go, bool includeInactive, List<GameObject> result)
        {
            result.Add(go);
            foreach (Transform child in go.m_Transform.ChildrenSnapshot())
            {
                GameObject cgo = child.m_GameObject;
                if (cgo == null || cgo.IsDestroyed) continue;
                if (!includeInactive && !cgo.m_ActiveSelf) continue;
                Collect(cgo, includeInactive, result);
            }
        }

        // ---- find ------------------------------------------------------------------------------

        /// <summary>
        /// The first active GameObject with this name, oldest first. A name with '/' is a path
        /// ("a/b/c"; a leading '/' means "a" must be a root object).
        /// </summary>
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.IndexOf('/') < 0)
            {
                foreach (GameObject go in Registry.GameObjectsSnapshot())
                    if (!go.IsDestroyed && go.GetNameInternal() == name && go.activeInHierarchy) return go;
                return null;
            }
            bool rootOnly = name.StartsWith("/", StringComparison.Ordinal);
            string path = rootOnly ? name.Substring(1) : name;
            int slash = path.IndexOf('/');
            string first = slash < 0 ? path : path.Substring(0, slash);
            string rest = slash < 0 ? null : path.Substring(slash + 1);
            foreach (GameObject go in Registry.GameObjectsSnapshot())
            {
                if (go.IsDestroyed || go.GetNameInternal() != first || !go.activeInHierarchy) continue;
                if (rootOnly && go.m_Transform.m_Parent != null) continue;
                if (rest == null) return go;
                Transform t = go.m_Transform.Find(rest);
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }
    }
}
