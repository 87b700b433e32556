using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ProtoBuf;
using UnityEngine;

namespace PrinoVio
{
    /// <summary>
    /// Builds the world's foreground (trees, grass) and places terrain effect models. Sits beside
    /// World on the "World" object.
    /// PrepareFromCache loads the foreground models once: a protobuf list of ForegroundInstance
    /// (one mesh per model, named as the Tree "path" of the foliage definitions) in
    /// StreamingAssets/Foregrounds/foreground.cache. ProduceForegroundMeshes, run on the biome
    /// creation thread, then merges one copy of a model per planned tree into ForegroundMeshPlans
    /// that Biome.CreateForegroundMesh turns into meshes. Trees whose model is not in the cache are
    /// left out (a missing cache leaves the foreground empty), which is logged once per model.
    /// </summary>
    public class ForegroundFactory : MonoBehaviour
    {
        public const string CACHE_FILE = "Foregrounds/foreground.cache";
        /// <summary>
        /// Vertices per plan; Unity meshes index with 16 bits by default.
        /// </summary>
        private const int MAX_VERTICES_PER_MESH = 65000;
        private const float MIN_SCALE = 0.85f;
        private const float MAX_SCALE = 1.15f;

        private static ForegroundFactory instance;

        private static readonly object logLock = new object();
        private static readonly HashSet<string> reportedMissing = new HashSet<string>();

        /// <summary>
        /// Models by name. Replaced as a whole by PrepareFromCache and only read afterwards, so
        /// creation threads can share it.
        /// </summary>
        private Dictionary<string, ForegroundInstance> models = new Dictionary<string, ForegroundInstance>();

        void Awake()
        {
            instance = this;
        }

        public IEnumerator PrepareFromCache()
        {
            instance = this;
            string path = Path.Combine(Application.streamingAssetsPath, CACHE_FILE);
            models = LoadCache(path);
            Debug.Log("Foreground cache: " + models.Count + " models from " + path);
            yield return null;
        }

        private static Dictionary<string, ForegroundInstance> LoadCache(string path)
        {
            Dictionary<string, ForegroundInstance> result = new Dictionary<string, ForegroundInstance>();
            if (!File.Exists(path))
            {
                Debug.LogWarning("[WARNING]Foreground cache missing: " + path);
                return result;
            }
            try
            {
                List<ForegroundInstance> list;
                using (FileStream fs = File.OpenRead(path))
                {
                    list = Serializer.Deserialize<List<ForegroundInstance>>(fs);
                }
                if (list != null)
                {
                    foreach (ForegroundInstance fi in list)
                    {
                        if (!string.IsNullOrEmpty(fi.name))
                        {
                            result[fi.name] = fi;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[ERROR]Reading foreground cache " + path + " failed: " + e);
            }
            return result;
        }

        /// <summary>
        /// One model copy per entry (t0 position on the terrain, t1 the tree, t2 true for forest
        /// and false for grass), turned by a random angle, scaled by 0.85..1.15 and tinted with
        /// the tree's colours (mesh colours). Draws four numbers from random per placed copy (two
        /// for Tree.ProduceColor, then angle and scale). Safe on worker threads.
        /// </summary>
        public static List<ForegroundMeshPlan> ProduceForegroundMeshes(MHRandom random, List<Multitype<Vector3, PrinoVio.Foliage.Tree, bool>> treeData)
        {
            List<ForegroundMeshPlan> plans = new List<ForegroundMeshPlan>();
            if (treeData == null || treeData.Count == 0)
            {
                return plans;
            }
            Dictionary<string, ForegroundInstance> cache = instance != null ? instance.models : null;

            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<Vector2> uv2 = new List<Vector2>();
            List<Color> colors = new List<Color>();
            List<int> indices = new List<int>();

            foreach (Multitype<Vector3, PrinoVio.Foliage.Tree, bool> entry in treeData)
            {
                if (entry == null || entry.t1 == null)
                {
                    continue;
                }
                ForegroundInstance model;
                if (cache == null || entry.t1.name == null || !cache.TryGetValue(entry.t1.name, out model) || model.vertices == null || model.indices == null)
                {
                    ReportMissing(entry.t1.name);
                    continue;
                }
                int count = model.vertices.Length;
                if (count == 0 || count > MAX_VERTICES_PER_MESH)
                {
                    continue;
                }
                if (vertices.Count + count > MAX_VERTICES_PER_MESH)
                {
                    plans.Add(MakePlan(vertices, uv, uv2, colors, indices));
                    vertices.Clear();
                    uv.Clear();
                    uv2.Clear();
                    colors.Clear();
                    indices.Clear();
                }

                Color color = entry.t1.ProduceColor(random);
                Quaternion rotation = Quaternion.Euler(0f, random.GetFloat(0f, 360f), 0f);
                float scale = random.GetFloat(MIN_SCALE, MAX_SCALE);

                int baseIndex = vertices.Count;
                for (int i = 0; i < count; i++)
                {
                    vertices.Add(entry.t0 + rotation * (model.vertices[i] * scale));
                    uv.Add(model.uv != null && i < model.uv.Length ? model.uv[i] : Vector2.zero);
                    uv2.Add(model.uv2 != null && i < model.uv2.Length ? model.uv2[i] : Vector2.zero);
                    colors.Add(color);
                }
                foreach (int index in model.indices)
                {
                    indices.Add(baseIndex + index);
                }
            }
            if (vertices.Count > 0)
            {
                plans.Add(MakePlan(vertices, uv, uv2, colors, indices));
            }
            return plans;
        }

        private static ForegroundMeshPlan MakePlan(List<Vector3> vertices, List<Vector2> uv, List<Vector2> uv2, List<Color> colors, List<int> indices)
        {
            ForegroundMeshPlan plan = new ForegroundMeshPlan();
            plan.vertices = vertices.ToArray();
            plan.uv = uv.ToArray();
            plan.uv2 = uv2.ToArray();
            plan.colors = colors.ToArray();
            plan.indices = indices.ToArray();
            return plan;
        }

        private static void ReportMissing(string name)
        {
            lock (logLock)
            {
                if (reportedMissing.Add(name ?? string.Empty))
                {
                    Debug.LogWarning("[WARNING]Foreground model missing from the cache: " + name);
                }
            }
        }

        /// <summary>
        /// Places the terrain effect (World.terrainEffects, else the terrain effect bundle) on the
        /// hex, under root and on the terrain surface, and names the object dbName, by which
        /// callers recognise it. An empty or unknown effect gives an empty object so the hex still
        /// has its marker object. When root already holds an object of that name on the hex, that
        /// one is returned instead of a second copy.
        /// </summary>
        public static GameObject InstantiateEffectModels(GameObject root, string effect, string dbName, Vector3i position)
        {
            Vector3 worldPosition = HexCoordinates.HexToWorld3D(position);
            if (root != null)
            {
                foreach (Transform child in root.transform)
                {
                    if (child.name == dbName && HexCoordinates.GetHexCoordAt(child.position) == position)
                    {
                        return child.gameObject;
                    }
                }
            }

            GameObject prefab = null;
            if (!string.IsNullOrEmpty(effect))
            {
                World world = World.GetInstance();
                if (world != null && world.terrainEffectsDictionary != null)
                {
                    world.terrainEffectsDictionary.TryGetValue(effect, out prefab);
                }
                if (prefab == null)
                {
                    prefab = AssetManager.GetTerrainEffect(effect);
                }
                if (prefab == null)
                {
                    Debug.LogError("[ERROR]Missing terrain effect " + effect + " for " + dbName);
                }
            }

            GameObject go = prefab != null ? UnityEngine.Object.Instantiate(prefab) : new GameObject();
            go.name = dbName;
            if (root != null)
            {
                go.transform.SetParent(root.transform, false);
            }
            DataCell cell = World.GetInstance() != null ? World.GetInstance().GetHexAt(position) : null;
            if (cell != null && cell.biome != null)
            {
                worldPosition.y = Mathf.Max(World.waterLevel, cell.biome.CalculateHeightFromBiomePos(worldPosition));
            }
            go.transform.position = worldPosition;
            go.layer = World.GetActorsLayer();
            return go;
        }
    }
}
