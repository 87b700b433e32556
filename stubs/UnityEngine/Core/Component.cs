// Stands in for UnityEngine.Component, Behaviour, MonoBehaviour and ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Something attached to a GameObject. Made by GameObject.AddComponent (or Instantiate), never with new.</summary>
    public class Component : Object
    {
        [ThreadStatic] internal static GameObject s_PendingOwner;

        internal GameObject m_GameObject;

        public Component()
        {
            // AddComponent sets the owner just before it constructs the component, so that the
            // constructors of derived classes can already reach gameObject and transform.
            m_GameObject = s_PendingOwner;
            s_PendingOwner = null;
        }

        internal override string GetNameInternal() { return m_GameObject != null ? m_GameObject.GetNameInternal() : base.GetNameInternal(); }

        internal override void SetNameInternal(string value)
        {
            if (m_GameObject != null) m_GameObject.SetNameInternal(value); else base.SetNameInternal(value);
        }

        public GameObject gameObject { get { return m_GameObject; } }

        public Transform transform { get { return m_GameObject != null ? m_GameObject.m_Transform : null; } }

        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }

        public Component GetComponent(Type type) { return m_GameObject.GetComponent(type); }

        public T[] GetComponents<T>() { return m_GameObject.GetComponents<T>(); }

        public T GetComponentInChildren<T>() { return m_GameObject.GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentInChildren<T>(includeInactive); }

        public T[] GetComponentsInChildren<T>() { return m_GameObject.GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }

        public T GetComponentInParent<T>() { return m_GameObject.GetComponentInParent<T>(); }
    }

    /// <summary>A component that can be switched on and off.</summary>
    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        /// <summary>Switching it runs OnEnable/OnDisable on a MonoBehaviour whose GameObject is active. Coroutines keep running.</summary>
        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                MonoBehaviour mb = this as MonoBehaviour;
                if (mb != null) Lifetime.Refresh(mb);
            }
        }

        public bool isActiveAndEnabled
        {
            get { return m_Enabled && !IsDestroyed && m_GameObject != null && m_GameObject.activeInHierarchy; }
        }
    }

    /// <summary>
    /// Base of the game's scripts. Its messages (Awake, OnEnable, Start, Update, LateUpdate,
    /// OnDisable, OnDestroy, OnApplicationQuit, OnApplicationFocus) are found by name through
    /// reflection, whatever their access, and called by the stand-in player loop (EngineLoop).
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        // lifecycle state, kept by Lifetime and EngineLoop
        internal bool m_Awoken;
        internal bool m_Running;      // OnEnable called and not yet matched by OnDisable
        internal bool m_Started;
        internal bool m_Holding;      // Awake/OnEnable held back while a scene or clone is being assembled
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        /// <summary>
        /// Starts a coroutine: it runs at once up to its first yield, then is resumed by the player
        /// loop. As in Unity it fails (logs an error, returns null) on an inactive GameObject.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                Debug.LogError("StartCoroutine: routine is null");
                return null;
            }
            if (IsDestroyed || m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return CoroutineRunner.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            CoroutineRunner.Stop(routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            if (routine == null) return;
            foreach (Coroutine c in CoroutinesSnapshot())
                if (ReferenceEquals(c.m_Root, routine)) CoroutineRunner.Stop(c);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in CoroutinesSnapshot()) CoroutineRunner.Stop(c);
        }

        public static void print(object message)
        {
            Debug.Log(message);
        }

        internal Coroutine[] CoroutinesSnapshot()
        {
            lock (m_Coroutines) return m_Coroutines.ToArray();
        }
    }

    /// <summary>A data object that lives outside GameObjects.</summary>
    public class ScriptableObject : Object
    {
        public ScriptableObject()
        {
            Registry.AddScriptableObject(this);
        }

        /// <summary>Creates the object and sends it Awake and OnEnable, as Unity does.</summary>
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Send(so, "Awake");
            Messages.Send(so, "OnEnable");
            return so;
        }
    }
}
