// Stands in for the engine's native object bookkeeping: the registry of live objects, message dispatch by reflection, component creation, activation and destruction.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The live GameObjects, MonoBehaviours and ScriptableObjects, in creation order.</summary>
    internal static class Registry
    {
        private static readonly object s_Lock = new object();
        private static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<ScriptableObject> s_ScriptableObjects = new List<ScriptableObject>();
        private static int s_Removed;

        /// <summary>The components of GameObjects by their class, in creation order, so that finding one type walks only its own.</summary>
        private static readonly Dictionary<Type, List<Component>> s_ComponentsByClass = new Dictionary<Type, List<Component>>();

        /// <summary>For a type asked for, the lists of s_ComponentsByClass whose class is that type or derives from it (forgotten when a new class appears).</summary>
        private static readonly Dictionary<Type, List<List<Component>>> s_ListsFor = new Dictionary<Type, List<List<Component>>>();

        internal static void AddGameObject(GameObject go) { lock (s_Lock) s_GameObjects.Add(go); }

        internal static void AddBehaviour(MonoBehaviour mb) { lock (s_Lock) s_Behaviours.Add(mb); }

        internal static void AddScriptableObject(ScriptableObject so) { lock (s_Lock) s_ScriptableObjects.Add(so); }

        internal static void AddComponent(Component c)
        {
            lock (s_Lock)
            {
                List<Component> list;
                if (!s_ComponentsByClass.TryGetValue(c.GetType(), out list))
                {
                    list = new List<Component>();
                    s_ComponentsByClass[c.GetType()] = list;
                    s_ListsFor.Clear();
                }
                list.Add(c);
            }
        }

        /// <summary>Called after an object was marked destroyed; the lists are compacted now and then.</summary>
        internal static void NoteRemoved()
        {
            lock (s_Lock)
            {
                s_Removed++;
                if (s_Removed < 256) return;
                s_GameObjects.RemoveAll(o => o.IsDestroyed);
                s_Behaviours.RemoveAll(o => o.IsDestroyed);
                s_ScriptableObjects.RemoveAll(o => o.IsDestroyed);
                foreach (List<Component> list in s_ComponentsByClass.Values) list.RemoveAll(o => o.IsDestroyed);
                s_Removed = 0;
            }
        }

        internal static List<GameObject> GameObjectsSnapshot()
        {
            lock (s_Lock) return s_GameObjects.FindAll(o => !o.IsDestroyed);
        }

        internal static List<MonoBehaviour> BehavioursSnapshot()
        {
            lock (s_Lock) return s_Behaviours.FindAll(o => !o.IsDestroyed);
        }

        /// <summary>BehavioursSnapshot into a list the caller keeps, so that the player loop allocates nothing per frame.</summary>
        internal static void BehavioursSnapshot(List<MonoBehaviour> into)
        {
            into.Clear();
            lock (s_Lock)
                foreach (MonoBehaviour mb in s_Behaviours)
                    if (!mb.IsDestroyed) into.Add(mb);
        }

        internal static List<Object> FindObjects(Type type, bool firstOnly)
        {
            List<Object> result = new List<Object>();
            if (type == null) return result;
            if (typeof(Component).IsAssignableFrom(type)) return FindComponents(type, firstOnly);
            foreach (GameObject go in GameObjectsSnapshot())
            {
                if (!go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go))
                {
                    result.Add(go);
                }
                else
                {
                    foreach (Component c in go.ComponentsSnapshot())
                    {
                        if (!c.IsDestroyed && type.IsInstanceOfType(c)) result.Add(c);
                    }
                }
                if (firstOnly && result.Count > 0) return result;
            }
            List<ScriptableObject> sos;
            lock (s_Lock) sos = s_ScriptableObjects.FindAll(o => !o.IsDestroyed);
            foreach (ScriptableObject so in sos)
            {
                if (type.IsInstanceOfType(so)) result.Add(so);
                if (firstOnly && result.Count > 0) return result;
            }
            return result;
        }

        /// <summary>FindObjects for a component type: the live ones of its classes on active GameObjects, in the order of their GameObjects' creation, then their place on the GameObject.</summary>
        private static List<Object> FindComponents(Type type, bool firstOnly)
        {
            List<Component> found = new List<Component>();
            lock (s_Lock)
            {
                List<List<Component>> lists;
                if (!s_ListsFor.TryGetValue(type, out lists))
                {
                    lists = new List<List<Component>>();
                    foreach (KeyValuePair<Type, List<Component>> p in s_ComponentsByClass)
                        if (type.IsAssignableFrom(p.Key)) lists.Add(p.Value);
                    s_ListsFor[type] = lists;
                }
                foreach (List<Component> list in lists)
                    foreach (Component c in list)
                        if (!c.IsDestroyed) found.Add(c);
            }
            found.RemoveAll(c => c.m_GameObject == null || !c.m_GameObject.activeInHierarchy);
            // instance ids count down as objects are made
            if (found.Count > 1) found.Sort((a, b) => ReferenceEquals(a.m_GameObject, b.m_GameObject)
                ? a.m_GameObject.IndexOfComponent(a).CompareTo(a.m_GameObject.IndexOfComponent(b))
                : b.m_GameObject.GetInstanceID().CompareTo(a.m_GameObject.GetInstanceID()));
            if (firstOnly && found.Count > 1) found.RemoveRange(1, found.Count - 1);
            return found.ConvertAll(c => (Object)c);
        }

        internal static int RootIndex(Transform t)
        {
            int index = 0;
            SceneManagement.SceneData scene = t.m_GameObject != null ? t.m_GameObject.m_Scene : null;
            foreach (GameObject go in GameObjectsSnapshot())
            {
                if (go.m_Transform.m_Parent != null || go.m_Scene != scene) continue;
                if (ReferenceEquals(go.m_Transform, t)) return index;
                index++;
            }
            return index;
        }

        internal static void Clear()
        {
            lock (s_Lock)
            {
                s_GameObjects.Clear();
                s_Behaviours.Clear();
                s_ScriptableObjects.Clear();
                s_ComponentsByClass.Clear();
                s_ListsFor.Clear();
                s_Removed = 0;
            }
        }
    }

    /// <summary>Finds Unity messages (Awake, Start, Update, ...) by name on the script's class or its bases, whatever their access.</summary>
    internal static class Messages
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_Cache = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        internal static MethodInfo Find(Type type, string name, int argCount)
        {
            Dictionary<string, MethodInfo> perType;
            lock (s_Cache)
            {
                if (!s_Cache.TryGetValue(type, out perType))
                {
                    perType = new Dictionary<string, MethodInfo>();
                    s_Cache[type] = perType;
                }
                MethodInfo cached;
                string key = argCount == 0 ? name : name + "/" + argCount;
                if (perType.TryGetValue(key, out cached)) return cached;
                MethodInfo found = null;
                for (Type t = type; t != null && !IsEngineBase(t); t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(Flags))
                    {
                        // Only the parameter count is matched, not the parameter types. Unity also
                        // checks a message's parameter type and ignores the method, with an error,
                        // when the type is wrong.
                        if (m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length == argCount)
                        {
                            found = m;
                            break;
                        }
                    }
                    if (found != null) break;
                }
                perType[key] = found;
                return found;
            }
        }

        private static bool IsEngineBase(Type t)
        {
            return t == typeof(object) || t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
                || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject);
        }

        internal static bool Has(Object target, string name)
        {
            return Find(target.GetType(), name, 0) != null;
        }

        /// <summary>Calls the message if the object has it; an exception is logged and swallowed, as Unity does.</summary>
        internal static object Send(Object target, string name, params object[] args)
        {
            MethodInfo m = Find(target.GetType(), name, args == null ? 0 : args.Length);
            if (m == null) return null;
            try
            {
                return m.Invoke(target, args == null || args.Length == 0 ? null : args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            return null;
        }
    }

    /// <summary>Creation, activation and destruction of GameObjects and components.</summary>
    internal static class Lifetime
    {
        private static int s_HoldDepth;
        private static readonly List<MonoBehaviour> s_Held = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<Object, float>> s_PendingDestroy = new List<KeyValuePair<Object, float>>();

        // ---- creation ----------------------------------------------------------------------------

        internal static Component CreateComponent(GameObject owner, Type type)
        {
            Component.s_PendingOwner = owner;
            try
            {
                Component c = (Component)Activator.CreateInstance(type, true);
                c.m_GameObject = owner;
                Registry.AddComponent(c);
                return c;
            }
            finally
            {
                Component.s_PendingOwner = null;
            }
        }

        internal static Component AddComponent(GameObject go, Type type, bool hold)
        {
            if (ReferenceEquals(go, null) || go.IsDestroyed)
            {
                Debug.LogError("AddComponent on a destroyed GameObject");
                return null;
            }
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.IsGenericTypeDefinition)
            {
                Debug.LogError("AddComponent asking for invalid type " + (type == null ? "null" : type.FullName));
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(go.m_Transform is RectTransform)) return ReplaceTransform(go);
                return type.IsInstanceOfType(go.m_Transform) ? go.m_Transform : null;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type needed in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                {
                    if (needed != null && !needed.IsAbstract && go.GetComponent(needed) == null) AddComponent(go, needed, hold);
                }
            }
            Component c;
            try
            {
                c = CreateComponent(go, type);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
            catch (MissingMethodException e)
            {
                Debug.LogException(e);
                return null;
            }
            lock (go.m_Components) go.m_Components.Add(c);
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null)
            {
                Registry.AddBehaviour(mb);
                if (hold || s_HoldDepth > 0)
                {
                    mb.m_Holding = true;
                    lock (s_Held) s_Held.Add(mb);
                }
                else
                {
                    Refresh(mb);
                }
            }
            return c;
        }

        /// <summary>Adding a RectTransform to a GameObject replaces its Transform, keeping its place in the hierarchy.</summary>
        private static RectTransform ReplaceTransform(GameObject go)
        {
            Transform old = go.m_Transform;
            RectTransform rt = (RectTransform)CreateComponent(go, typeof(RectTransform));
            rt.CopyLocalValuesFrom(old);
            Transform parent = old.m_Parent;
            if (parent != null)
            {
                lock (parent.m_Children)
                {
                    int i = parent.m_Children.IndexOf(old);
                    if (i >= 0) parent.m_Children[i] = rt; else parent.m_Children.Add(rt);
                }
            }
            rt.m_Parent = parent;
            foreach (Transform child in old.ChildrenSnapshot())
            {
                child.m_Parent = rt;
                lock (rt.m_Children) rt.m_Children.Add(child);
            }
            lock (old.m_Children) old.m_Children.Clear();
            old.m_Parent = null;
            lock (go.m_Components)
            {
                int i = go.m_Components.IndexOf(old);
                if (i >= 0) go.m_Components[i] = rt; else go.m_Components.Insert(0, rt);
            }
            go.m_Transform = rt;
            old.MarkDestroyed();
            return rt;
        }

        /// <summary>While held, new MonoBehaviours wait for Awake/OnEnable until Release (a scene load or clone is assembled first).</summary>
        internal static void Hold() { lock (s_Held) s_HoldDepth++; }

        internal static bool IsHolding { get { lock (s_Held) return s_HoldDepth > 0; } }

        internal static void Release()
        {
            List<MonoBehaviour> held;
            lock (s_Held)
            {
                if (--s_HoldDepth > 0) return;
                held = new List<MonoBehaviour>(s_Held);
                s_Held.Clear();
            }
            foreach (MonoBehaviour mb in held) mb.m_Holding = false;
            foreach (MonoBehaviour mb in held) Refresh(mb);
        }

        internal static void ReleaseHeld(IEnumerable<MonoBehaviour> behaviours)
        {
            List<MonoBehaviour> list = new List<MonoBehaviour>(behaviours);
            lock (s_Held) foreach (MonoBehaviour mb in list) s_Held.Remove(mb);
            foreach (MonoBehaviour mb in list) mb.m_Holding = false;
            foreach (MonoBehaviour mb in list) Refresh(mb);
        }

        // ---- activation --------------------------------------------------------------------------

        /// <summary>
        /// Brings a script in line with its GameObject's activeInHierarchy and its enabled flag:
        /// Awake the first time the object is active, then OnEnable/OnDisable on each change.
        /// Deactivating the GameObject stops the script's coroutines.
        /// </summary>
        internal static void Refresh(MonoBehaviour mb)
        {
            if (mb.m_Holding || mb.IsDestroyed) return;
            GameObject go = mb.m_GameObject;
            bool active = go != null && go.activeInHierarchy;
            if (active && !mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Messages.Send(mb, "Awake");
                if (mb.IsDestroyed) return;
                active = go.activeInHierarchy;
            }
            bool shouldRun = active && mb.m_Enabled;
            if (shouldRun && !mb.m_Running)
            {
                mb.m_Running = true;
                Messages.Send(mb, "OnEnable");
            }
            else if (!shouldRun && mb.m_Running)
            {
                mb.m_Running = false;
                Messages.Send(mb, "OnDisable");
            }
            if (!mb.IsDestroyed && (go == null || !go.activeInHierarchy)) mb.StopAllCoroutines();
        }

        internal static void RefreshHierarchy(GameObject root)
        {
            foreach (GameObject go in root.Hierarchy(true))
            {
                foreach (Component c in go.ComponentsSnapshot())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb != null) Refresh(mb);
                }
            }
        }

        // ---- destruction -------------------------------------------------------------------------

        internal static void RequestDestroy(Object obj, float delay)
        {
            if (ReferenceEquals(obj, null) || obj.IsDestroyed) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed (on '" + obj.name + "'); destroy the GameObject instead.");
                return;
            }
            lock (s_PendingDestroy)
            {
                foreach (KeyValuePair<Object, float> p in s_PendingDestroy)
                    if (ReferenceEquals(p.Key, obj) && delay <= 0f) return;
                s_PendingDestroy.Add(new KeyValuePair<Object, float>(obj, delay <= 0f ? float.NegativeInfinity : Time.time + delay));
            }
        }

        /// <summary>Destroys what Destroy asked for and is due; called at the end of each frame.</summary>
        internal static void ProcessPendingDestroys()
        {
            for (int round = 0; round < 16; round++)
            {
                List<Object> due = new List<Object>();
                float now = Time.time;
                lock (s_PendingDestroy)
                {
                    for (int i = 0; i < s_PendingDestroy.Count; i++)
                    {
                        if (s_PendingDestroy[i].Value <= now)
                        {
                            due.Add(s_PendingDestroy[i].Key);
                            s_PendingDestroy.RemoveAt(i);
                            i--;
                        }
                    }
                }
                if (due.Count == 0) return;
                foreach (Object o in due) DestroyNow(o);
            }
        }

        internal static void ClearPending()
        {
            lock (s_PendingDestroy) s_PendingDestroy.Clear();
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.IsDestroyed) return;
            GameObject go = obj as GameObject;
            if (go != null)
            {
                DestroyGameObject(go);
                return;
            }
            if (obj is Transform)
            {
                if (((Transform)obj).m_GameObject == null) obj.MarkDestroyed();
                else Debug.LogError("Destroying the transform component is not allowed (on '" + obj.name + "'); destroy the GameObject instead.");
                return;
            }
            Component c = obj as Component;
            if (c != null)
            {
                DestroyComponent(c);
                return;
            }
            if (obj is ScriptableObject)
            {
                Messages.Send(obj, "OnDisable");
                Messages.Send(obj, "OnDestroy");
            }
            obj.MarkDestroyed();
            Registry.NoteRemoved();
        }

        private static readonly HashSet<Object> s_Dying = new HashSet<Object>(ReferenceComparer.Instance);

        private static bool BeginDying(Object o)
        {
            lock (s_Dying) return s_Dying.Add(o);
        }

        private static void EndDying(Object o)
        {
            lock (s_Dying) s_Dying.Remove(o);
        }

        private static void DestroyGameObject(GameObject root)
        {
            if (!BeginDying(root)) return;
            try
            {
                List<GameObject> all = root.Hierarchy(true);
                foreach (GameObject go in all)
                {
                    foreach (Component c in go.ComponentsSnapshot())
                    {
                        MonoBehaviour mb = c as MonoBehaviour;
                        if (mb != null && mb.m_Running)
                        {
                            mb.m_Running = false;
                            Messages.Send(mb, "OnDisable");
                        }
                    }
                }
                foreach (GameObject go in all)
                {
                    foreach (Component c in go.ComponentsSnapshot())
                    {
                        MonoBehaviour mb = c as MonoBehaviour;
                        if (mb == null || mb.IsDestroyed) continue;
                        mb.StopAllCoroutines();
                        if (mb.m_Awoken) Messages.Send(mb, "OnDestroy");
                    }
                }
                Transform rt = root.m_Transform;
                Transform parent = rt.m_Parent;
                if (parent != null)
                {
                    lock (parent.m_Children) parent.m_Children.Remove(rt);
                    rt.m_Parent = null;
                }
                foreach (GameObject go in all)
                {
                    foreach (Component c in go.ComponentsSnapshot())
                    {
                        MonoBehaviour mb = c as MonoBehaviour;
                        if (mb != null)
                        {
                            mb.StopAllCoroutines();
                            lock (s_Held) s_Held.Remove(mb);
                        }
                        c.MarkDestroyed();
                    }
                    go.MarkDestroyed();
                    Registry.NoteRemoved();
                }
            }
            finally
            {
                EndDying(root);
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (!BeginDying(c)) return;
            try
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb != null)
                {
                    if (mb.m_Running)
                    {
                        mb.m_Running = false;
                        Messages.Send(mb, "OnDisable");
                    }
                    mb.StopAllCoroutines();
                    if (mb.m_Awoken) Messages.Send(mb, "OnDestroy");
                    mb.StopAllCoroutines();
                    lock (s_Held) s_Held.Remove(mb);
                }
                // No [RequireComponent] check happens here, so the component is removed even when
                // another component on the GameObject requires it. Unity refuses that removal and
                // logs an error.
                GameObject go = c.m_GameObject;
                if (go != null)
                {
                    lock (go.m_Components) go.m_Components.Remove(c);
                }
                c.MarkDestroyed();
                Registry.NoteRemoved();
            }
            finally
            {
                EndDying(c);
            }
        }
    }
}
