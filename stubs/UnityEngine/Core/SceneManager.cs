// Stands in for UnityEngine.SceneManagement (SceneManager, Scene, LoadSceneMode): scenes are code builders registered by name.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    /// <summary>Bookkeeping of one scene (internal).</summary>
    internal sealed class SceneData
    {
        internal readonly int handle;
        internal readonly string name;
        internal bool loaded;
        internal bool unloading;

        internal SceneData(int handle, string name)
        {
            this.handle = handle;
            this.name = name;
        }
    }

    /// <summary>A loaded scene, or an invalid one (isLoaded false) when none matched.</summary>
    public struct Scene
    {
        private readonly SceneData m_Data;

        internal Scene(SceneData data) { m_Data = data; }

        public string name { get { return m_Data != null ? m_Data.name : null; } }

        public bool isLoaded { get { return m_Data != null && m_Data.loaded; } }

        public int handle { get { return m_Data != null ? m_Data.handle : 0; } }

        public bool IsValid() { return m_Data != null; }

        /// <summary>The scene's live root GameObjects.</summary>
        public GameObject[] GetRootGameObjects()
        {
            List<GameObject> roots = new List<GameObject>();
            if (m_Data == null) return roots.ToArray();
            foreach (GameObject go in Registry.GameObjectsSnapshot())
                if (go.m_Transform.m_Parent == null && go.m_Scene == m_Data) roots.Add(go);
            return roots.ToArray();
        }

        public override bool Equals(object other) { return other is Scene && ((Scene)other).m_Data == m_Data; }

        public override int GetHashCode() { return m_Data != null ? m_Data.handle : 0; }

        public static bool operator ==(Scene lhs, Scene rhs) { return lhs.m_Data == rhs.m_Data; }

        public static bool operator !=(Scene lhs, Scene rhs) { return lhs.m_Data != rhs.m_Data; }
    }

    /// <summary>
    /// Stand-in API: a scene is a builder registered with RegisterScene(name, build). Loading the
    /// scene runs the builder; the root GameObjects it creates belong to the scene, and their
    /// Awake/OnEnable run when the builder has returned (as Unity wakes a scene only once it is
    /// deserialised), so the builder can set fields first. Unloading destroys the scene's root
    /// objects, except those passed to DontDestroyOnLoad. LoadScene loads at once; LoadSceneAsync
    /// and UnloadSceneAsync happen at the start of the next EngineLoop.Tick. Before any scene is
    /// loaded, objects go to an unnamed start scene ("").
    /// </summary>
    public class SceneManager
    {
        private static readonly object s_Lock = new object();
        private static readonly Dictionary<string, Action> s_Builders = new Dictionary<string, Action>();
        private static readonly List<SceneData> s_Loaded = new List<SceneData>();
        private static readonly List<KeyValuePair<AsyncOperation, Action>> s_Pending = new List<KeyValuePair<AsyncOperation, Action>>();
        private static readonly Stack<SceneData> s_Building = new Stack<SceneData>();
        private static readonly SceneData s_DontDestroy = new SceneData(-1, "DontDestroyOnLoad");
        private static int s_NextHandle = 1;
        private static SceneData s_Active;

        static SceneManager()
        {
            ResetScenes();
        }

        /// <summary>Stand-in API: makes a scene loadable by name. The builder creates the scene's objects.</summary>
        public static void RegisterScene(string name, Action build)
        {
            if (name == null) throw new ArgumentNullException("name");
            lock (s_Lock) s_Builders[name] = build;
        }

        public static int sceneCount { get { lock (s_Lock) return s_Loaded.Count; } }

        public static Scene GetActiveScene() { lock (s_Lock) return new Scene(s_Active); }

        /// <summary>A loaded scene with that name, or an invalid Scene.</summary>
        public static Scene GetSceneByName(string name)
        {
            lock (s_Lock)
            {
                foreach (SceneData s in s_Loaded)
                    if (s.name == name) return new Scene(s);
            }
            return new Scene(null);
        }

        public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }

        /// <summary>Loads the scene now (Unity finishes it by the next frame).</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            Action build;
            if (!TryGetBuilder(sceneName, out build)) return;
            DoLoad(sceneName, mode, build);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) { return LoadSceneAsync(sceneName, LoadSceneMode.Single); }

        /// <summary>Loads the scene at the start of the next frame, or later while allowSceneActivation is false.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            Action build;
            if (!TryGetBuilder(sceneName, out build)) return null;
            AsyncOperation op = new AsyncOperation();
            lock (s_Lock) s_Pending.Add(new KeyValuePair<AsyncOperation, Action>(op, () => DoLoad(sceneName, mode, build)));
            return op;
        }

        /// <summary>Destroys the scene's root objects at the start of the next frame.</summary>
        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            SceneData scene = null;
            lock (s_Lock)
            {
                foreach (SceneData s in s_Loaded)
                    if (s.name == sceneName && !s.unloading) { scene = s; break; }
                if (scene != null) scene.unloading = true;
            }
            if (scene == null)
            {
                Debug.LogError("Scene to unload is invalid: " + sceneName);
                return null;
            }
            AsyncOperation op = new AsyncOperation();
            lock (s_Lock) s_Pending.Add(new KeyValuePair<AsyncOperation, Action>(op, () => Unload(scene, true)));
            return op;
        }

        // ---- internals used by the core ----------------------------------------------------------

        internal static SceneData SceneForNewObject()
        {
            lock (s_Lock) return s_Building.Count > 0 ? s_Building.Peek() : s_Active;
        }

        internal static void MarkDontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if (go == null && target is Component) go = ((Component)target).m_GameObject;
            if (go == null || go.IsDestroyed) return;
            if (go.m_Transform.m_Parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.m_Scene = s_DontDestroy;
        }

        /// <summary>Runs the scene operations asked for before this frame (called by EngineLoop.Tick).</summary>
        internal static void ProcessPending()
        {
            List<KeyValuePair<AsyncOperation, Action>> due = new List<KeyValuePair<AsyncOperation, Action>>();
            lock (s_Lock)
            {
                // operations keep their order; a held scene activation holds back the ones after it
                int i = 0;
                for (; i < s_Pending.Count; i++)
                {
                    if (!s_Pending[i].Key.allowSceneActivation)
                    {
                        s_Pending[i].Key.SetProgress(0.9f);
                        break;
                    }
                    due.Add(s_Pending[i]);
                }
                s_Pending.RemoveRange(0, i);
            }
            foreach (KeyValuePair<AsyncOperation, Action> p in due)
            {
                try
                {
                    p.Value();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                p.Key.Complete();
            }
        }

        internal static void ResetScenes()
        {
            lock (s_Lock)
            {
                s_Loaded.Clear();
                s_Pending.Clear();
                s_Building.Clear();
                s_Active = new SceneData(s_NextHandle++, string.Empty);
                s_Active.loaded = true;
                s_Loaded.Add(s_Active);
            }
        }

        private static bool TryGetBuilder(string sceneName, out Action build)
        {
            lock (s_Lock)
            {
                if (sceneName != null && s_Builders.TryGetValue(sceneName, out build)) return true;
            }
            build = null;
            Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.\n"
                + "To add a scene to the build settings use the menu File->Build Settings...");
            return false;
        }

        private static void DoLoad(string sceneName, LoadSceneMode mode, Action build)
        {
            if (mode == LoadSceneMode.Single)
            {
                List<SceneData> old;
                lock (s_Lock) old = new List<SceneData>(s_Loaded);
                foreach (SceneData s in old) Unload(s, false);
            }
            SceneData scene;
            lock (s_Lock)
            {
                scene = new SceneData(s_NextHandle++, sceneName);
                s_Loaded.Add(scene);
                s_Building.Push(scene);
                if (mode == LoadSceneMode.Single) s_Active = scene;
            }
            Lifetime.Hold();
            try
            {
                if (build != null) build();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                lock (s_Lock) s_Building.Pop();
                scene.loaded = true;
                if (mode == LoadSceneMode.Single) Time.levelLoadTime = Time.time;
                Lifetime.Release();
            }
        }

        private static void Unload(SceneData scene, bool keepOneActive)
        {
            foreach (GameObject go in Registry.GameObjectsSnapshot())
            {
                if (go.m_Transform.m_Parent == null && go.m_Scene == scene) Lifetime.DestroyNow(go);
            }
            lock (s_Lock)
            {
                s_Loaded.Remove(scene);
                scene.loaded = false;
                if (s_Active == scene)
                {
                    // as in Unity, another loaded scene becomes active; with none left, a fresh empty one
                    if (s_Loaded.Count > 0) s_Active = s_Loaded[0];
                    else if (keepOneActive)
                    {
                        s_Active = new SceneData(s_NextHandle++, string.Empty);
                        s_Active.loaded = true;
                        s_Loaded.Add(s_Active);
                    }
                }
            }
        }
    }
}
