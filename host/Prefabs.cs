using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Thea2.Client;
using Thea2.Common;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// The prefabs a scene would reference (screens, list items, tooltips, markers), built in
    /// their plainest form from host/screens.txt (embedded) and the classes' fields:
    /// <list type="bullet">
    /// <item>The root is a UI object named as the prefab, carrying its class (a screen: the
    /// ScreenBase subclass named as the UIManager.Screen member, or the one its [screen] section
    /// names).</item>
    /// <item>The table adds the objects the class's code finds by name (GetSelectable,
    /// FindByName..., the names its ButtonClick compares) with their components: the [class]
    /// sections of the class and its bases, then the prefab's own section.</item>
    /// <item>Every serialised field of the class (public or [SerializeField], declared in the
    /// game's classes) whose type is GameObject, Transform or a component is linked to the object
    /// of the field's name (made as a child of the root when the table has none), carrying that
    /// component, as the scene would have set it.</item>
    /// <item>A Toggle right under an object carrying a ToggleGroup joins that group.</item>
    /// <item>Each GridItemManager gets an itemPrefab: the [item] its line or its section names,
    /// else [item default].</item>
    /// </list>
    /// Templates live under an inactive object, so they never wake; the game instantiates them.
    /// The table syntax is described at the top of screens.txt.
    /// </summary>
    public static class Prefabs
    {
        public sealed class Entry
        {
            public string path;
            public List<string> types = new List<string>();
            public bool inactive;
            public bool linked;
            public string item;
            /// <summary>Fields of the prefab's class linked to this object instead of one of their own name (field=btNext).</summary>
            public List<string> fields = new List<string>();
            public List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
        }

        public sealed class Section
        {
            public string kind;
            public string name;
            public string className;
            public string defaultItem;
            public List<Entry> entries = new List<Entry>();
        }

        private static readonly Dictionary<string, Section> sections = new Dictionary<string, Section>();
        private static readonly Dictionary<string, GameObject> built = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, List<Type>> typesByName = new Dictionary<string, List<Type>>();
        private static GameObject holder;

        /// <summary>Reads the table (the embedded host/screens.txt).</summary>
        public static void Load()
        {
            using (Stream s = typeof(Prefabs).Assembly.GetManifestResourceStream("screens.txt"))
            using (StreamReader reader = new StreamReader(s))
            {
                Parse(reader);
            }
        }

        public static void Parse(TextReader reader)
        {
            Section current = null;
            string line;
            int number = 0;
            while ((line = reader.ReadLine()) != null)
            {
                number++;
                int hash = line.IndexOf('#');
                if (hash >= 0)
                {
                    line = line.Substring(0, hash);
                }
                line = line.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (line.StartsWith("["))
                {
                    string head = line.Trim('[', ']').Trim();
                    string cls = null;
                    int colon = head.IndexOf(':');
                    if (colon >= 0)
                    {
                        cls = head.Substring(colon + 1).Trim();
                        head = head.Substring(0, colon).Trim();
                    }
                    string[] parts = head.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 2)
                    {
                        throw new FormatException("screens.txt line " + number + ": bad section " + line);
                    }
                    current = new Section { kind = parts[0], name = parts[1].Trim(), className = cls };
                    sections[current.kind + " " + current.name] = current;
                    continue;
                }
                if (current == null)
                {
                    throw new FormatException("screens.txt line " + number + ": object outside a section");
                }
                if (line.StartsWith("item="))
                {
                    current.defaultItem = line.Substring(5).Trim();
                    continue;
                }
                Entry e = new Entry();
                string rest = line;
                int sep = line.IndexOf(':');
                if (sep >= 0)
                {
                    e.path = line.Substring(0, sep).Trim();
                    rest = line.Substring(sep + 1);
                }
                else
                {
                    string[] words = line.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    e.path = words[0];
                    rest = words.Length > 1 ? words[1] : string.Empty;
                }
                foreach (string word in rest.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (word == "inactive")
                    {
                        e.inactive = true;
                    }
                    else if (word == "linked")
                    {
                        e.linked = true;
                    }
                    else if (word.StartsWith("item="))
                    {
                        e.item = word.Substring(5);
                    }
                    else if (word.StartsWith("field="))
                    {
                        e.fields.Add(word.Substring(6));
                    }
                    else if (word.IndexOf('=') > 0)
                    {
                        int eq = word.IndexOf('=');
                        e.values.Add(new KeyValuePair<string, string>(word.Substring(0, eq), word.Substring(eq + 1)));
                    }
                    else
                    {
                        e.types.Add(word);
                    }
                }
                current.entries.Add(e);
            }
        }

        /// <summary>The [screen] sections, in table order.</summary>
        public static List<Section> Screens()
        {
            List<Section> list = new List<Section>();
            foreach (Section s in sections.Values)
            {
                if (s.kind == "screen")
                {
                    list.Add(s);
                }
            }
            return list;
        }

        /// <summary>
        /// UIManager's screen list: one prefab per UIManager.Screen member that has a class (the
        /// ScreenBase subclass named as the member, or the class its table section names).
        /// </summary>
        public static List<GameObject> BuildScreens()
        {
            List<GameObject> list = new List<GameObject>();
            foreach (UIManager.Screen member in Enum.GetValues(typeof(UIManager.Screen)))
            {
                if (member == UIManager.Screen.MAX)
                {
                    continue;
                }
                string name = member.ToString();
                Section section;
                sections.TryGetValue("screen " + name, out section);
                Type cls = ResolveType(section != null && section.className != null ? section.className : name);
                if (cls == null || !typeof(ScreenBase).IsAssignableFrom(cls))
                {
                    if (section != null)
                    {
                        Debug.LogWarning("Host: screen " + name + " has no ScreenBase class " + (section.className ?? name));
                    }
                    continue;
                }
                list.Add(Build("screen", name, cls, section));
            }
            return list;
        }

        /// <summary>A list item prefab ([item Name]).</summary>
        public static GameObject Item(string name)
        {
            return Get("item", name, null);
        }

        /// <summary>
        /// A prefab for a scene reference: the [prefab Name] section if there is one, else a
        /// plain UI object named name carrying defaultClass (when not null).
        /// </summary>
        public static GameObject Prefab(string name, Type defaultClass = null, string template = null)
        {
            return Get("prefab", name, defaultClass, template);
        }

        /// <summary>The template, built on first use; template names the section to use when there is none of the name (e.g. one for all markers).</summary>
        private static GameObject Get(string kind, string name, Type defaultClass, string template = null)
        {
            GameObject go;
            if (built.TryGetValue(kind + " " + name, out go))
            {
                return go;
            }
            Section section;
            if (!sections.TryGetValue(kind + " " + name, out section) && template != null)
            {
                sections.TryGetValue(kind + " " + template, out section);
            }
            if (section == null && kind == "item")
            {
                Debug.LogWarning("Host: no [item " + name + "] in screens.txt; the default item is used");
                return name == "default" ? null : Item("default");
            }
            Type cls = defaultClass;
            if (section != null && section.className != null)
            {
                cls = ResolveType(section.className);
                if (cls == null)
                {
                    Debug.LogWarning("Host: unknown class " + section.className + " for " + kind + " " + name);
                }
            }
            return Build(kind, name, cls, section);
        }

        /// <summary>The inactive object under which the templates live.</summary>
        private static Transform Holder()
        {
            if (holder == null)
            {
                holder = new GameObject("Prefabs");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            return holder.transform;
        }

        private static GameObject Build(string kind, string name, Type cls, Section section)
        {
            GameObject root = NewObject(name, Holder());
            built[kind + " " + name] = root;

            List<GameObject> inactive = new List<GameObject>();
            Dictionary<GameObject, string> items = new Dictionary<GameObject, string>();
            Dictionary<string, GameObject> fieldObjects = new Dictionary<string, GameObject>();
            string defaultItem = "default";
            foreach (Section s in Applied(cls, section))
            {
                AddEntries(root, s.entries, inactive, items);
                foreach (Entry e in s.entries)
                {
                    foreach (string field in e.fields)
                    {
                        fieldObjects[field] = Ensure(root, e.path);
                    }
                }
                if (s.defaultItem != null)
                {
                    defaultItem = s.defaultItem;
                }
            }
            if (cls != null)
            {
                Component main = root.GetComponent(cls) ?? root.AddComponent(cls);
                FillFields(root, main, fieldObjects);
            }
            foreach (Section s in Applied(cls, section))
            {
                FillLinked(root, s.entries);
            }
            ApplyComponentSections(root);
            // a toggle right under an object carrying a ToggleGroup is one of its choices, as the
            // prefab links it
            foreach (Toggle toggle in root.GetComponentsInChildren<Toggle>(true))
            {
                ToggleGroup group = toggle.group == null && toggle.transform.parent != null ? toggle.transform.parent.GetComponent<ToggleGroup>() : null;
                if (group != null)
                {
                    toggle.group = group;
                }
            }

            foreach (GridItemManager grid in root.GetComponentsInChildren<GridItemManager>(true))
            {
                if (grid.itemPrefab == null)
                {
                    string item;
                    if (!items.TryGetValue(grid.gameObject, out item))
                    {
                        item = defaultItem;
                    }
                    if (!(kind == "item" && item == name))
                    {
                        grid.itemPrefab = Item(item);
                    }
                }
            }
            foreach (GameObject go in inactive)
            {
                go.SetActive(false);
            }
            return root;
        }

        /// <summary>The [class] sections of cls and its base classes (bases first), then the prefab's own section.</summary>
        private static List<Section> Applied(Type cls, Section own)
        {
            List<Section> list = new List<Section>();
            for (Type t = cls; t != null && t != typeof(object); t = t.BaseType)
            {
                Section s;
                if (sections.TryGetValue("class " + t.Name, out s))
                {
                    list.Insert(0, s);
                }
            }
            if (own != null)
            {
                list.Add(own);
            }
            return list;
        }

        private static void AddEntries(GameObject root, List<Entry> entries, List<GameObject> inactive, Dictionary<GameObject, string> items)
        {
            foreach (Entry e in entries)
            {
                GameObject go = Ensure(root, e.path);
                foreach (string typeName in e.types)
                {
                    Type t = ResolveType(typeName);
                    if (t == null || !typeof(Component).IsAssignableFrom(t))
                    {
                        Debug.LogWarning("Host: unknown component " + typeName + " in screens.txt (" + root.name + "/" + e.path + ")");
                        continue;
                    }
                    AddIfMissing(go, t);
                }
                foreach (KeyValuePair<string, string> v in e.values)
                {
                    SetValue(go, v.Key, v.Value);
                }
                if (e.inactive && inactive != null)
                {
                    inactive.Add(go);
                }
                if (e.item != null && items != null)
                {
                    items[go] = e.item;
                }
            }
        }

        /// <summary>
        /// The "linked" entries: the game's own components they list get their fields filled as
        /// the screen's class does (an object within an item that is itself a list item, as a
        /// card slot's card).
        /// </summary>
        private static void FillLinked(GameObject root, List<Entry> entries)
        {
            foreach (Entry e in entries)
            {
                if (!e.linked)
                {
                    continue;
                }
                GameObject go = Ensure(root, e.path);
                foreach (string typeName in e.types)
                {
                    Type t = ResolveType(typeName);
                    Component c = t != null ? go.GetComponent(t) : null;
                    if (c != null && IsOwnType(t))
                    {
                        FillFields(go, c);
                    }
                }
            }
        }

        /// <summary>Sets a property or field of that name on the first component of go that has one (a value the scene set, as a slider's maxValue).</summary>
        private static void SetValue(GameObject go, string member, string text)
        {
            foreach (Component c in go.GetComponents<Component>())
            {
                PropertyInfo p = c.GetType().GetProperty(member, BindingFlags.Instance | BindingFlags.Public);
                FieldInfo f = p == null ? c.GetType().GetField(member, BindingFlags.Instance | BindingFlags.Public) : null;
                Type t = p != null && p.CanWrite ? p.PropertyType : f != null ? f.FieldType : null;
                if (t == null)
                {
                    continue;
                }
                object value = t.IsEnum ? Enum.Parse(t, text) : t == typeof(Vector3) || t == typeof(Vector2) ? ParseVector(text, t) : Convert.ChangeType(text, t, System.Globalization.CultureInfo.InvariantCulture);
                if (p != null)
                {
                    p.SetValue(c, value, null);
                }
                else
                {
                    f.SetValue(c, value);
                }
                return;
            }
            Debug.LogWarning("Host: " + go.name + " has no member " + member + " to set from screens.txt");
        }

        /// <summary>A Vector3 or Vector2 written "x;y;z" (a position the scene set, as localPosition=0;1080;0).</summary>
        private static object ParseVector(string text, Type t)
        {
            string[] parts = text.Split(';');
            float[] v = new float[3];
            for (int i = 0; i < parts.Length && i < 3; i++)
            {
                v[i] = float.Parse(parts[i], System.Globalization.CultureInfo.InvariantCulture);
            }
            return t == typeof(Vector2) ? (object)new Vector2(v[0], v[1]) : new Vector3(v[0], v[1], v[2]);
        }

        /// <summary>The object at path under root, made (with every missing object on the way) when absent.</summary>
        private static GameObject Ensure(GameObject root, string path)
        {
            if (path == "." || path.Length == 0)
            {
                return root;
            }
            Transform t = root.transform;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                for (int i = 0; i < t.childCount; i++)
                {
                    if (t.GetChild(i).name == part)
                    {
                        next = t.GetChild(i);
                        break;
                    }
                }
                if (next == null)
                {
                    next = NewObject(part, t).transform;
                }
                t = next;
            }
            return t.gameObject;
        }

        /// <summary>
        /// Gives each serialised GameObject, Transform or component field of main the object the
        /// scene would have linked: the one the table names for it (field=Name), else the one of
        /// the field's name under root (made at the root when there is none), with the field's
        /// component added where missing; a Material or Texture2D field gets a plain material or
        /// a blank texture. An array of a
        /// serialisable class of the game (as MPOverlay.players) gets one element per child of
        /// the object named as the field, its fields linked below that child.
        /// </summary>
        private static void FillFields(GameObject root, object main, Dictionary<string, GameObject> fieldObjects = null)
        {
            for (Type t = main.GetType(); t != null && IsOwnType(t); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialised(f) || f.GetValue(main) as UnityEngine.Object != null)
                    {
                        continue;
                    }
                    Type ft = f.FieldType;
                    // the assets a prefab links (as HUD.minimapMaterial): a material, a blank texture
                    if (ft == typeof(Material))
                    {
                        f.SetValue(main, new Material(Shader.Find("Standard")) { name = f.Name });
                        continue;
                    }
                    if (ft == typeof(Texture2D))
                    {
                        f.SetValue(main, new Texture2D(4, 4) { name = f.Name });
                        continue;
                    }
                    if (ft.IsArray && f.GetValue(main) == null && IsSerialisableClass(ft.GetElementType()))
                    {
                        GameObject elements = FindBelow(root, f.Name);
                        if (elements != null)
                        {
                            Array array = Array.CreateInstance(ft.GetElementType(), elements.transform.childCount);
                            for (int i = 0; i < array.Length; i++)
                            {
                                object element = Activator.CreateInstance(ft.GetElementType());
                                FillFields(elements.transform.GetChild(i).gameObject, element);
                                array.SetValue(element, i);
                            }
                            f.SetValue(main, array);
                        }
                        continue;
                    }
                    // an array of components (as GroupInfo.bonusGridArray) or of objects (as
                    // SeasonInfo.nonEasyEffects): the children of the object named as the field, in
                    // order, each with that component
                    if (ft.IsArray && f.GetValue(main) == null && (typeof(Component).IsAssignableFrom(ft.GetElementType()) || ft.GetElementType() == typeof(GameObject)))
                    {
                        GameObject elements = FindBelow(root, f.Name);
                        if (elements != null)
                        {
                            Array array = Array.CreateInstance(ft.GetElementType(), elements.transform.childCount);
                            for (int i = 0; i < array.Length; i++)
                            {
                                GameObject child = elements.transform.GetChild(i).gameObject;
                                if (ft.GetElementType() == typeof(GameObject))
                                {
                                    array.SetValue(child, i);
                                    continue;
                                }
                                array.SetValue(child.GetComponent(ft.GetElementType()) ?? child.AddComponent(ft.GetElementType()), i);
                            }
                            f.SetValue(main, array);
                        }
                        continue;
                    }
                    bool isObject = ft == typeof(GameObject);
                    if (!isObject && (!typeof(Component).IsAssignableFrom(ft) || Skipped(ft)))
                    {
                        continue;
                    }
                    GameObject target;
                    if (fieldObjects == null || !fieldObjects.TryGetValue(f.Name, out target))
                    {
                        target = FindBelow(root, f.Name) ?? NewObject(f.Name, root.transform);
                    }
                    object value;
                    if (isObject)
                    {
                        value = target;
                    }
                    else if (typeof(Transform).IsAssignableFrom(ft))
                    {
                        if (ft == typeof(RectTransform) && !(target.transform is RectTransform))
                        {
                            target.AddComponent<RectTransform>();
                        }
                        value = target.transform;
                    }
                    else
                    {
                        Type concrete = Concrete(ft);
                        if (concrete == null)
                        {
                            continue;
                        }
                        value = target.GetComponent(ft) ?? AddIfMissing(target, concrete);
                    }
                    f.SetValue(main, value);
                }
            }
        }

        /// <summary>A plain [Serializable] class of the game (not a Unity object), which a scene stores inside a component.</summary>
        private static bool IsSerialisableClass(Type t)
        {
            return t.IsClass && !typeof(UnityEngine.Object).IsAssignableFrom(t) && t.IsDefined(typeof(SerializableAttribute), false)
                && IsOwnType(t) && t.GetConstructor(Type.EmptyTypes) != null;
        }

        /// <summary>A class of the game (not ScreenBase, State or the engine's), whose fields a scene sets.</summary>
        private static bool IsOwnType(Type t)
        {
            return t != typeof(ScreenBase) && t != typeof(State) && t != typeof(StateMachine)
                && t.Assembly != typeof(GameObject).Assembly && t.Assembly != typeof(object).Assembly;
        }

        private static bool IsSerialised(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsDefined(typeof(HideInInspector), false))
            {
                return false;
            }
            return f.IsPublic || f.IsDefined(typeof(SerializeField), false);
        }

        /// <summary>Fields a scene leaves to the code: states (screens set them at run time), cameras and FSMs.</summary>
        private static bool Skipped(Type t)
        {
            return typeof(State).IsAssignableFrom(t) || typeof(Camera).IsAssignableFrom(t) || typeof(PlayMakerFSM).IsAssignableFrom(t);
        }

        /// <summary>The component to add for a field of type t: t itself, or the plain kind of an abstract UI type.</summary>
        private static Type Concrete(Type t)
        {
            if (!t.IsAbstract)
            {
                return t;
            }
            if (t.IsAssignableFrom(typeof(TMPro.TextMeshProUGUI)))
            {
                return typeof(TMPro.TextMeshProUGUI);
            }
            if (t.IsAssignableFrom(typeof(Image)))
            {
                return typeof(Image);
            }
            Debug.LogWarning("Host: no plain component for the abstract field type " + t);
            return null;
        }

        /// <summary>Children listed by [component Type] sections, added to every object carrying that type.</summary>
        private static void ApplyComponentSections(GameObject root)
        {
            foreach (Section s in sections.Values)
            {
                if (s.kind != "component")
                {
                    continue;
                }
                Type t = ResolveType(s.name);
                if (t == null)
                {
                    continue;
                }
                foreach (Component c in root.GetComponentsInChildren<Component>(true))
                {
                    if (t.IsInstanceOfType(c))
                    {
                        AddEntries(c.gameObject, s.entries, null, null);
                    }
                }
            }
        }

        /// <summary>The first object named name below root (breadth first, as GameObjectUtils.FindByName), or null.</summary>
        private static GameObject FindBelow(GameObject root, string name)
        {
            Queue<Transform> open = new Queue<Transform>();
            open.Enqueue(root.transform);
            while (open.Count > 0)
            {
                Transform t = open.Dequeue();
                for (int i = 0; i < t.childCount; i++)
                {
                    Transform child = t.GetChild(i);
                    if (child.name == name)
                    {
                        return child.gameObject;
                    }
                    open.Enqueue(child);
                }
            }
            return null;
        }

        /// <summary>A UI object (with a RectTransform) under parent.</summary>
        public static GameObject NewObject(string name, Transform parent)
        {
            GameObject go = new GameObject(name);
            if (parent != null)
            {
                go.transform.SetParent(parent, false);
            }
            go.AddComponent<RectTransform>();
            return go;
        }

        private static Component AddIfMissing(GameObject go, Type t)
        {
            Component c = go.GetComponent(t);
            return c != null ? c : go.AddComponent(t);
        }

        /// <summary>
        /// A type by full or simple name from the game, the stand-ins and the host. Of several with the same
        /// simple name, components win, then UnityEngine.UI, TMPro, UnityEngine, Thea2.Client.
        /// </summary>
        public static Type ResolveType(string name)
        {
            if (typesByName.Count == 0)
            {
                foreach (Assembly a in new[] { typeof(GameObject).Assembly, typeof(UIManager).Assembly, typeof(Prefabs).Assembly })
                {
                    Type[] types;
                    try
                    {
                        types = a.GetTypes();
                    }
                    catch (ReflectionTypeLoadException e)
                    {
                        types = Array.FindAll(e.Types, x => x != null);
                    }
                    foreach (Type t in types)
                    {
                        foreach (string key in new[] { t.FullName, t.Name })
                        {
                            List<Type> list;
                            if (!typesByName.TryGetValue(key, out list))
                            {
                                list = new List<Type>();
                                typesByName[key] = list;
                            }
                            if (!list.Contains(t))
                            {
                                list.Add(t);
                            }
                        }
                    }
                }
            }
            List<Type> found;
            if (!typesByName.TryGetValue(name, out found) || found.Count == 0)
            {
                return null;
            }
            Type best = null;
            int bestRank = int.MaxValue;
            foreach (Type t in found)
            {
                int rank = Rank(t);
                if (rank < bestRank)
                {
                    best = t;
                    bestRank = rank;
                }
            }
            return best;
        }

        private static int Rank(Type t)
        {
            int rank = typeof(Component).IsAssignableFrom(t) ? 0 : 100;
            switch (t.Namespace)
            {
                case "UnityEngine.UI": return rank + 1;
                case "TMPro": return rank + 2;
                case "UnityEngine": return rank + 3;
                case "Thea2.Client": return rank + 4;
                default: return rank + 10;
            }
        }
    }
}
