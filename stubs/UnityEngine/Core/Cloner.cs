// Stands in for the engine's Instantiate: copies a GameObject hierarchy with its components the way Unity's serializer would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Clones a GameObject hierarchy. Every component is made afresh (so constructors and field
    /// initialisers run), then the fields Unity would serialise are copied: public or
    /// [SerializeField] fields of the game's classes, all fields of the stand-ins' own classes,
    /// as long as the field's type is serialisable (primitives, enums, strings, engine objects,
    /// structs, [Serializable] classes, arrays and List&lt;T&gt; of these). Engine objects that lie
    /// inside the cloned hierarchy are remapped to their clones; other ones are shared.
    /// [Serializable] classes, arrays and lists are copied deeply; delegates are never copied,
    /// so the clone of a button starts with no listeners added from code, as in Unity. Awake
    /// and OnEnable run on the clone once it is assembled.
    /// </summary>
    internal static class Cloner
    {
        private const int MaxDepth = 10;
        private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Instantiate(Object original, Transform parent, bool hasParent, bool worldPositionStays)
        {
            if (ReferenceEquals(original, null) || original.IsDestroyed)
                throw new ArgumentException("The Object you want to instantiate is null.");

            GameObject sourceGo = original as GameObject;
            Component sourceComponent = original as Component;
            if (sourceGo == null && sourceComponent != null) sourceGo = sourceComponent.m_GameObject;
            if (sourceGo == null) return CloneLooseObject(original);

            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceComparer.Instance);
            List<KeyValuePair<Component, Component>> pairs = new List<KeyValuePair<Component, Component>>();

            GameObject clone = CloneGameObject(sourceGo, null, map, pairs);
            clone.name = sourceGo.name + "(Clone)";

            foreach (KeyValuePair<Component, Component> pair in pairs) CopyFields(pair.Key, pair.Value, map, 0);

            // place the clone
            Transform src = sourceGo.m_Transform;
            Transform dst = clone.m_Transform;
            if (hasParent && parent != null)
            {
                dst.SetParentSilently(parent);
                // Only position and rotation are carried over and the local scale is not touched
                // here, unlike Unity, which also keeps the world scale under a scaled parent.
                if (worldPositionStays)
                {
                    dst.position = src.position;
                    dst.rotation = src.rotation;
                }
            }
            else
            {
                dst.localPosition = src.position;
                dst.localRotation = src.rotation;
            }

            if (!Lifetime.IsHolding)
            {
                List<MonoBehaviour> held = new List<MonoBehaviour>();
                foreach (GameObject g in clone.Hierarchy(true))
                    foreach (Component c in g.ComponentsSnapshot())
                        if (c is MonoBehaviour && ((MonoBehaviour)c).m_Holding) held.Add((MonoBehaviour)c);
                Lifetime.ReleaseHeld(held);
            }
            Object result;
            if (sourceComponent != null) map.TryGetValue(sourceComponent, out result);
            else result = clone;
            return result;
        }

        private static GameObject CloneGameObject(GameObject source, Transform parent, Dictionary<Object, Object> map,
            List<KeyValuePair<Component, Component>> pairs)
        {
            GameObject go = new GameObject(source.name);
            go.layer = source.layer;
            go.hideFlags = source.hideFlags;
            if (!source.activeSelf) go.SetActive(false);
            map[source] = go;

            Component[] components = source.ComponentsSnapshot();
            foreach (Component c in components)
            {
                if (c is Transform)
                {
                    if (c is RectTransform) Lifetime.AddComponent(go, typeof(RectTransform), true);
                    go.m_Transform.CopyLocalValuesFrom((Transform)c);
                    map[c] = go.m_Transform;
                    continue;
                }
                Component copy = GetExisting(go, c.GetType(), map);
                if (copy == null) copy = Lifetime.AddComponent(go, c.GetType(), true);
                if (copy == null) continue;
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
                if (c is Behaviour) ((Behaviour)copy).m_Enabled = ((Behaviour)c).m_Enabled;
            }
            if (parent != null) go.m_Transform.SetParentSilently(parent);

            foreach (Transform child in source.m_Transform.ChildrenSnapshot())
            {
                if (child.m_GameObject == null || child.m_GameObject.IsDestroyed) continue;
                CloneGameObject(child.m_GameObject, go.m_Transform, map, pairs);
            }
            return go;
        }

        /// <summary>A component that [RequireComponent] already added to the clone and that no source component has claimed yet.</summary>
        private static Component GetExisting(GameObject go, Type type, Dictionary<Object, Object> map)
        {
            foreach (Component c in go.ComponentsSnapshot())
            {
                if (c.GetType() != type || c is Transform) continue;
                if (!map.ContainsValue(c)) return c;
            }
            return null;
        }

        /// <summary>A copy of an object that is not part of a GameObject (a texture, a material, a ScriptableObject): every field is copied, arrays and lists as new ones.</summary>
        private static Object CloneLooseObject(Object original)
        {
            Type type = original.GetType();
            bool hasDefaultCtor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
            Object copy = hasDefaultCtor
                ? (Object)Activator.CreateInstance(type, true)
                : (Object)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
            if (!hasDefaultCtor)
            {
                copy.AssignNewInstanceId();
                if (copy is ScriptableObject) Registry.AddScriptableObject((ScriptableObject)copy);
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceComparer.Instance);
            map[original] = copy;
            // Private, [NonSerialized] and delegate fields are copied too, and nested class
            // instances stay shared, unlike Unity, which copies a ScriptableObject through its
            // serialiser.
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(original);
                    if (value is Array)
                    {
                        f.SetValue(copy, ((Array)value).Clone());
                    }
                    else if (value != null && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
                    {
                        f.SetValue(copy, Activator.CreateInstance(value.GetType(), value));
                    }
                    else
                    {
                        f.SetValue(copy, value);
                    }
                }
            }
            copy.name = original.name + "(Clone)";
            return copy;
        }

        // ---- field copying ----------------------------------------------------------------------

        private static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo f in FieldsToCopy(source.GetType()))
            {
                object value = f.GetValue(source);
                bool ok;
                object copied = CopyValue(value, f.FieldType, map, depth, out ok);
                if (ok) f.SetValue(target, copied);
            }
        }

        private static object CopyValue(object value, Type declared, Dictionary<Object, Object> map, int depth, out bool ok)
        {
            ok = true;
            // A null field of a [Serializable] class type stays null in the clone, unlike Unity,
            // whose serialiser fills such a field with a new instance.
            if (value == null) return null;
            Type t = value.GetType();
            Object uo = value as Object;
            if (uo != null)
            {
                Object mapped;
                return map.TryGetValue(uo, out mapped) ? mapped : value;
            }
            // Any struct is returned whole with all its fields, so engine objects inside it are
            // not remapped to their clones, unlike Unity, which copies only [Serializable] structs
            // and only their serialisable fields.
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t.IsValueType) return value;
            if (depth >= MaxDepth || !IsSerializableType(t)) { ok = false; return null; }
            if (t.IsArray)
            {
                Array src = (Array)value;
                Array dst = Array.CreateInstance(t.GetElementType(), src.Length);
                for (int i = 0; i < src.Length; i++)
                {
                    bool elementOk;
                    object e = CopyValue(src.GetValue(i), t.GetElementType(), map, depth + 1, out elementOk);
                    if (elementOk) dst.SetValue(e, i);
                }
                return dst;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList src = (IList)value;
                IList dst = (IList)Activator.CreateInstance(t);
                Type et = t.GetGenericArguments()[0];
                foreach (object item in src)
                {
                    bool elementOk;
                    object e = CopyValue(item, et, map, depth + 1, out elementOk);
                    dst.Add(elementOk ? e : null);
                }
                return dst;
            }
            object copy;
            try
            {
                // The copy takes the value's runtime type, so a subclass instance stays a
                // subclass, unlike Unity, which serialises such a field as its declared type.
                copy = Activator.CreateInstance(t, true);
            }
            catch (Exception)
            {
                ok = false;
                return null;
            }
            CopyFields(value, copy, map, depth + 1);
            return copy;
        }

        private static bool IsSerializableType(Type t)
        {
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            // Jagged arrays and arrays of lists pass this check and are copied, unlike Unity,
            // which does not serialise nested collections.
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0]);
            if (t.IsInterface || t.IsAbstract) return false;
            return t.IsSerializable && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
        }

        private static FieldInfo[] FieldsToCopy(Type type)
        {
            lock (s_Fields)
            {
                FieldInfo[] cached;
                if (s_Fields.TryGetValue(type, out cached)) return cached;
                List<FieldInfo> result = new List<FieldInfo>();
                Assembly engine = typeof(Object).Assembly;
                for (Type t = type; t != null && !IsCoreType(t); t = t.BaseType)
                {
                    bool standIn = t.Assembly == engine;
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsNotSerialized || f.IsLiteral) continue;
                        if (!standIn && !f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
                        if (IsSerializableType(f.FieldType)) result.Add(f);
                    }
                }
                cached = result.ToArray();
                s_Fields[type] = cached;
                return cached;
            }
        }

        private static bool IsCoreType(Type t)
        {
            return t == typeof(object) || t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
                || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject) || t == typeof(Transform)
                || t == typeof(RectTransform) || t == typeof(GameObject);
        }
    }

    /// <summary>Compares engine objects by reference, whatever their destroyed state.</summary>
    internal sealed class ReferenceComparer : IEqualityComparer<Object>
    {
        internal static readonly ReferenceComparer Instance = new ReferenceComparer();

        public bool Equals(Object x, Object y) { return ReferenceEquals(x, y); }

        public int GetHashCode(Object obj) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj); }
    }
}
