// Stands in for UnityEngine.Object: identity, names, lifetime (Destroy, DontDestroyOnLoad), Instantiate, FindObjectOfType and Unity's "fake null".
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Base of everything the engine owns. As in Unity, an object that has been destroyed compares
    /// equal to null through ==, != and the bool conversion, while the C# reference stays valid.
    /// The destroyed flag is volatile, so worker threads may test objects against null.
    /// </summary>
    public class Object
    {
        private static int s_NextInstanceId;

        private int m_InstanceID;
        private volatile bool m_Destroyed;
        private string m_Name;

        public Object()
        {
            AssignNewInstanceId();
        }

        internal void AssignNewInstanceId()
        {
            // Unity gives objects made at run time negative ids; only uniqueness matters.
            m_InstanceID = -Interlocked.Increment(ref s_NextInstanceId);
        }

        public string name
        {
            get { return GetNameInternal(); }
            set { SetNameInternal(value); }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return m_InstanceID; }

        internal bool IsDestroyed { get { return m_Destroyed; } }

        internal void MarkDestroyed() { m_Destroyed = true; }

        internal virtual string GetNameInternal() { return m_Name ?? string.Empty; }

        internal virtual void SetNameInternal(string value) { m_Name = value; }

        // ---- Unity's null -------------------------------------------------------------------

        private static bool IsNullOrDestroyed(Object o)
        {
            return ReferenceEquals(o, null) || o.m_Destroyed;
        }

        private static bool CompareBaseObjects(Object a, Object b)
        {
            bool aNull = IsNullOrDestroyed(a);
            bool bNull = IsNullOrDestroyed(b);
            if (aNull && bNull) return true;
            if (aNull || bNull) return false;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object x, Object y) { return CompareBaseObjects(x, y); }

        public static bool operator !=(Object x, Object y) { return !CompareBaseObjects(x, y); }

        public static implicit operator bool(Object exists) { return !IsNullOrDestroyed(exists); }

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return CompareBaseObjects(this, (Object)other);
        }

        public override int GetHashCode() { return m_InstanceID; }

        public override string ToString()
        {
            return IsNullOrDestroyed(this) ? "null" : name + " (" + GetType().FullName + ")";
        }

        // ---- lifetime -------------------------------------------------------------------------

        /// <summary>Destroys the object at the end of the current frame (after LateUpdate), as Unity does.</summary>
        public static void Destroy(Object obj)
        {
            Lifetime.RequestDestroy(obj, 0f);
        }

        /// <summary>Destroys the object once t seconds of game time have passed.</summary>
        public static void Destroy(Object obj, float t)
        {
            Lifetime.RequestDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            Lifetime.DestroyNow(obj);
        }

        /// <summary>Keeps the root GameObject (of a GameObject or Component) alive when its scene is unloaded.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            SceneManagement.SceneManager.MarkDontDestroyOnLoad(target);
        }

        // ---- Instantiate ------------------------------------------------------------------------

        public static Object Instantiate(Object original)
        {
            return Cloner.Instantiate(original, null, false, true);
        }

        public static Object Instantiate(Object original, Transform parent)
        {
            return Cloner.Instantiate(original, parent, true, false);
        }

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            return Cloner.Instantiate(original, parent, true, instantiateInWorldSpace);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Instantiate(original, null, false, true);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Cloner.Instantiate(original, parent, true, false);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Cloner.Instantiate(original, parent, true, worldPositionStays);
        }

        // ---- Find -------------------------------------------------------------------------------

        /// <summary>The first live object of the type on an active GameObject (or a live ScriptableObject), or null.</summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            return (T)FindObjectOfType(typeof(T));
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            Object[] found = FindObjectsOfType(typeof(T));
            T[] result = new T[found.Length];
            for (int i = 0; i < found.Length; i++) result[i] = (T)found[i];
            return result;
        }

        public static Object FindObjectOfType(Type type)
        {
            List<Object> found = Registry.FindObjects(type, true);
            return found.Count > 0 ? found[0] : null;
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            return Registry.FindObjects(type, false).ToArray();
        }
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }
}
