/*
 * Builds the hex-based game world in a Unity scene and answers queries about it afterwards. The
 * component registers itself as the shared instance in Start. CreateWorld then starts a coroutine
 * that loads terrain themes and creates six biomes. It places biomes 1 to 5 next to earlier ones
 * and generates all biomes through MHThreadingSideLineSystem task batches that are polled once per
 * frame. It merges the resulting cells into the shared hexes and landArea maps, sets marker
 * textures, builds meshes one biome per frame and notifies the server. InitializationProgress and
 * creationState report that progress, and Clear resets it. Static helpers cover difficulty, hex,
 * land and ground-height lookups and the spawning of static actors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Thea2.Common;
using Thea2.Client;
using Thea2.Server;
using DBDef;
using PrinoVio.Foliage;
using PrinoVio.TerrainTypes;

namespace PrinoVio
{
    [Serializable]
    public class World : MonoBehaviour {
        /// <summary>
        /// Layer index of the terrain colliders. The raycasts below use the matching mask 1
        /// &lt;&lt; 9.
        /// </summary>
        public const int TERRAIN_LAYER = 9;

        public static float waterLevel = 0f;
        /// <summary>
        /// Shared by all instances. Null means the theme data has not been loaded yet: Initialize
        /// only runs while this is null, and Clear and OnDestroy set it back to null.
        /// </summary>
        public static List<Biome> worldBiomes;

        /// <summary>
        /// Hex-coordinate bounds of all land, padded by 10 on each side. It is rebuilt in
        /// CreateWorldSequence and also sets the size of the debug map texture.
        /// </summary>
        public V3iRect playableArea ;
        public DynamicArea worldSpaceArea;

        public string prefferedBiome = null;

        public Material material;
        public Material foregroundMaterial;

        public List<GameObject> terrainEffects = new List<GameObject>();
        public List<GameObject> terrainSunControlledEffects = new List<GameObject>();
        /// <summary>
        /// Filled from terrainEffects during Initialize. GetTerrainEffectsNames returns this same
        /// list.
        /// </summary>
        private List<string> terrainEffectsNames = new List<string>();

        public Texture2D riverDepth;
        public Texture2D riverDiffuse;
        
        public Texture2D markersTexture;

        public List<TerrainTheme> terrainData;

        public Transform actorsRoot;

        public Dictionary<string, GameObject> foregroundDictionary = new Dictionary<string, GameObject>();
        public Dictionary<string, GameObject> terrainEffectsDictionary = new Dictionary<string, GameObject>();
        public HeightTexture riverHeightTexture;
        public ForegroundFactory foregroundFactory;
        public ForegroundDefinition foregroundDefinitions;
        GameObject waterGO= null;

        // point in xy plane  
        public Dictionary<Vector3i, DataCell> hexes = new Dictionary<Vector3i, DataCell>();
        /// <summary>
        /// Only the cells that belong to biome islands, so it is a subset of the land that hexes
        /// describes.
        /// </summary>
        public Dictionary<Vector3i, DataCell> landArea = new Dictionary<Vector3i, DataCell>();

        /// <summary>
        /// One stage marker per biome index. CreateBiome moves it from 0 to 4, while
        /// InitializeBiomeCreation only sets 0. Clear resets it to null.
        /// </summary>
        private List<int> biomeStatuses=null;

        public Searcher searcher = null;
        public SearcherData costCalculator = null;

        public MHRandom worldLevelRadnomizer;
        /// <summary>
        /// Set in Start, so GetInstance and every static helper that uses it return null or throw
        /// until Start has run.
        /// </summary>
        private static World instance = null;

        public int worldSize ;

        private float initializationProgress = 0;
        public float InitializationProgress {
            get { return initializationProgress; }
            set { initializationProgress = value; ; }  }
        public Coroutine worldCreation = null;

        public CreationState creationState = CreationState.NotInitialized;

        /// <summary>
        /// Resolved from the "Actors" layer name in Start. GetActorsLayer returns it, and
        /// SpawnStaticActor applies it.
        /// </summary>
        private static int actorsLayerNr = 0;

        /// <summary>
        /// Seed of the most recent CreateWorldSequence run, stored statically so other code can
        /// read it.
        /// </summary>
        public static int gameSeed;
        void Start()
        {
            // Layer lookup, instance registration and searcher creation all happen here rather
            // than in a constructor, because Unity builds MonoBehaviours itself.
            actorsLayerNr = LayerMask.NameToLayer("Actors");
            instance = this;
            searcher = new Searcher();
        }

        void Update() {
            // Debug aid: pressing F12 logs the sizes of the world's collections, skipping any that
            // are null.
            if (Input.GetKeyUp(KeyCode.F12)) {
                string data = string.Empty;
                if (worldBiomes != null) data += " worldBiomes " + worldBiomes.Count;
                if (terrainEffects != null) data += " terrainEffects " + terrainEffects.Count;
                if (terrainSunControlledEffects != null) data += " terrainSunControlledEffects " + terrainSunControlledEffects.Count;
                if (foregroundDictionary != null) data += " foregroundDictionary " + foregroundDictionary.Count;
                if (terrainEffectsDictionary != null) data += " terrainEffectsDictionary " + terrainEffectsDictionary.Count;
                if (hexes != null) data += " hexes " + hexes.Count;
                if (landArea != null) data += " landArea " + landArea.Count;
                UnityEngine.Debug.Log(data);
            }
        }

        /// <summary>
        /// Resets the world so CreateWorld can run again. It does nothing if no instance has
        /// registered yet.
        /// </summary>
        public static void Clear() {
            if (World.GetInstance() == null)
                return;

            string foreground = "Foreground";
            string ActorsRoot = "ActorsRoot";
            List<GameObject> toDestroy = new List<GameObject>();
            foreach (Transform ch in World.GetInstance().transform) {
                // Biome objects are named "Biome " plus an index, so the prefix match finds
                // exactly those. Foreground and ActorsRoot are kept but emptied.
                if (ch.name.StartsWith("Biome ")) {
                    toDestroy.Add(ch.gameObject);
                } else if (ch.name == foreground || ch.name == ActorsRoot)
                    ch.RemoveChildren();
            }
            // Destruction happens after the loop over the transform's children, so the loop never
            // runs while children are being destroyed.
            foreach (GameObject o in toDestroy) {
                GameObject.Destroy(o);
            }
            World.GetInstance().InitializationProgress = 0;
            World.GetInstance().creationState =  World.CreationState.NotInitialized;
            World.GetInstance().biomeStatuses = null;
            // With worldBiomes null, the next Initialize call reloads the theme data instead of
            // returning at once.
            World.worldBiomes = null;
            // The texture is taken before the material slot is cleared, so it can still be
            // destroyed once nothing refers to it.
            Texture currentForegorundTex = World.GetInstance().foregroundMaterial.mainTexture;
            World.GetInstance().foregroundMaterial.mainTexture = null;
            World.GetInstance().hexes.Clear();
            World.GetInstance().landArea.Clear();
            GameObject.Destroy(currentForegorundTex);
        }

        /// <summary>
        /// Looks up the "Water" child of the camera object once and caches it. Unity's null check
        /// also treats a destroyed object as null, which triggers a new lookup.
        /// </summary>
        public GameObject GetWaterGO(){
            if (waterGO == null) {
                waterGO = GameObjectUtils.FindByName(CameraControler.Get().gameObject, "Water");
            }
            return waterGO;
        }

        /// <summary>
        /// Loads the shared terrain data once. It returns at once if worldBiomes already exists.
        /// Otherwise it builds the river height texture, loads the foliage definitions, fills the
        /// effect lookups, waits for the foreground cache, and loads the exported terrain themes
        /// into terrainData.
        /// </summary>
        public IEnumerator Initialize()
        {
            if (worldBiomes!=null)
                yield break;

            // Timing pattern: subtracting the later time from the earlier one gives a negative
            // elapsed value, which the log prints as -time.
            float time = Time.realtimeSinceStartup;

            worldBiomes = new List<Biome>();

            terrainData = new List<TerrainTheme>();

            riverHeightTexture = HeightTexture.Create(riverDepth, 0);
            foregroundDefinitions = ForegroundDefinition.Load(Application.streamingAssetsPath + "/Foregrounds/!foliage.xml");
            UpdateForegroundDictionary();

            foregroundFactory = GetComponent<ForegroundFactory>();
            MHTimer t = new MHTimer();
            // The coroutine pauses here until the foreground factory finishes its cached
            // preparation.
            yield return foregroundFactory.PrepareFromCache();
            Debug.Log("Time " + t.Stop());
            terrainEffects.ForEach(o => terrainEffectsNames.Add(o.name));

            time -= Time.realtimeSinceStartup;
            Debug.Log("(T) World terrain info initialization " + -time);

            time = Time.realtimeSinceStartup;

            TerrainExporter.LoadExportedToDictionary(terrainData);
            time -= Time.realtimeSinceStartup;
            Debug.Log("(T) World terrain Loading Assets " + -time);
        }

        /// <summary>
        /// Uses the same cleanup as OnDestroy. The null check on worldBiomes there keeps a second
        /// call from destroying the biomes twice.
        /// </summary>
        void OnApplicationQuit()
        {
            OnDestroy();
        }
        private void OnDestroy()
        {
            if ( worldBiomes != null) {
                foreach (Biome biome0 in worldBiomes) {
                    biome0.Destroy();
                }
                worldBiomes = null;
            }
            creationState = CreationState.NotInitialized;
        }

        public static World GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// Entry point for world generation. It seeds the world-level random generator, records the
        /// size and starts CreateWorldSequence. The coroutine handle stays in worldCreation until
        /// the marker setup finishes.
        /// </summary>
        public void CreateWorld( int seed, int size)
        {
            creationState = CreationState.Starting;
            worldLevelRadnomizer = new MHRandom(seed);
            Debug.Log("World initialized with seed: " + seed);
            InitializationProgress = 0f;
            worldSize = size;
            worldCreation =StartCoroutine(CreateWorldSequence(seed));
        }

        IEnumerator Test(){
            yield break;
        }

        /// <summary>
        /// Runs the whole generation pipeline over many frames. Progress goes to 0.05 after
        /// loading, 0.1 after themes, 0.1 to about 0.13 during each positioning pass, 0.3 to 0.7
        /// during biome creation, then 1.0, then back to 0.8 and up to 1.0 while meshes are built.
        /// </summary>
        IEnumerator CreateWorldSequence(int seed) {
            float time =Time.realtimeSinceStartup;
            gameSeed = seed;
            yield return Initialize();
            InitializationProgress = 0.05f;
            foreach (TerrainTheme tt in terrainData) {
                if (tt != null) {
                    // Each theme must finish loading before its dictionary, data maps and terrain
                    // settings are built, so this waits one frame at a time.
                    while (!tt.IsLoaded()) {
                        yield return null;
                    }
                   
                    tt.BuildDictionary();
                    tt.ProduceDataMaps();
                    tt.AddTerrainSettings();
                }
            }
            time -=Time.realtimeSinceStartup;
            Debug.Log("Loading theme files  and biome asset initialization took " + -time);
            time =Time.realtimeSinceStartup;
            biomeStatuses = new List<int>();
            InitializationProgress = 0.1f;

            int biomeCount =6;
            // Biome i uses theme type i modulo the number of database types and the seed seed +
            // i*10. Only biome 0 gets the index==0 flag.
            for (int i = 0; i < biomeCount; i++) {
                biomeStatuses.Add(0);
                InitializeBiomeCreation(i, null, seed+ i * 10);
            }
            // Biome 0 keeps its own offset. Each later biome is placed with reference to all
            // biomes before it (GetRange(0, i)).
            for (int i = 1; i < biomeCount; i++) {
                Vector2i startOffset = new Vector2i(
                    worldLevelRadnomizer.GetInt(-worldSize/2,worldSize/2),
                    worldLevelRadnomizer.GetInt(-worldSize/2,worldSize/2)
                    );
                // Integer division spreads later biomes farther out. The factor is 1 for i=1, 2
                // for i=2 and 3, and 3 for i=4 and 5. For example, a start offset of (5,-3) for
                // i=4 becomes (15,-9).
                startOffset *= 1 + i /2 ;

                Debug.Log("Start offset "+i +" " + startOffset +"worldSize " + worldSize +" idx: "+ worldLevelRadnomizer.GetSampleCaount() ); 
                // This is a static field on the task type, so it is shared by all six tasks. It is
                // reset before each biome's batch.
                TaskBiomePositioning.bestOffset = 0;
                var tasks = new List<ITask>();
                // One task per hex direction. Each direction is scaled by 12, giving steps such as
                // (-12,0), (12,0), (0,12), (0,-12), (-12,12) and (12,-12) from the same start
                // offset.
                for (int j = 0; j < 6; j++) {
                    TaskBiomePositioning task = new TaskBiomePositioning();
                    switch (j) {
                        case 0:
                            task.direction = new Vector2i(-1, 0);
                            break;
                        case 1:
                            task.direction = new Vector2i(1, 0);
                            break;
                        case 2:
                            task.direction = new Vector2i(+0, 1);
                            break;
                        case 3:
                            task.direction = new Vector2i(+0, -1);
                            break;
                        case 4:
                            task.direction = new Vector2i(-1, 1);
                            break;
                        default:
                        case 5:
                            task.direction = new Vector2i(1, -1);
                            break;
                    }
                    task.direction.x *= 12;
                    task.direction.y *= 12;
                    task.offset =startOffset;
                    task.thisBiome = World.worldBiomes[i];
                    task.otherBiomes = World.worldBiomes.GetRange(0,i);
                    task.worldSize = worldSize;
                    tasks.Add(task);
                }
                MHThreadingSideLineSystem threads = MHThreadingSideLineSystem.Create(1,tasks);

                while (!threads.IsFinished()) {
                    // The fraction restarts for every biome. For example, half-done tasks give 0.1
                    // + 0.2*0.5/6, about 0.117.
                    float prog= (threads.GetProgress()/(float)threads.GetProgressTotal());
                    InitializationProgress = 0.1f+ 0.2f*prog/(biomeCount);
                    yield return null;
                }

                object[] results = threads.GetResults();
                Vector2i offset = new Vector2i(int.MaxValue,  int.MaxValue);
                bool flip = false;
                
                // Tasks that found nothing report int.MaxValue in x and are skipped. If every task
                // fails, the biome keeps the (int.MaxValue, int.MaxValue) offset.
                for (int j = 0; j < results.Length; j++) {
                    Vector2i res = (Vector2i) results[j];
                    if (res.x != int.MaxValue) {
                        if (offset.x==int.MaxValue) {
                            offset = res;
                            flip = j/6==1;
                        } else {

                            // The score treats (x, y, -x-y) as cube coordinates and favours
                            // offsets near the origin. For example, res (3,-1) gives 4+1+9/2 = 9
                            // with integer division, and it beats (2,2) at 16+4+2 = 22. On equal
                            // scores the earlier result is kept.
                            int rz = -res.x - res.y;
                            int oz = -offset.x - offset.y;
                            int resAbcs = rz*rz + res.y*res.y + res.x*res.x/2;
                            int offAbcs = oz*oz + offset.y*offset.y + offset.x*offset.x/2;
                            if (resAbcs < offAbcs) {
                                offset = res;
                                flip = j/6==1;
                            }
                        }
                    }
                }

                // Each positioning batch is destroyed before the next biome starts its own batch.
                threads.Destroy();
                World.worldBiomes[i].hexMapOffset=offset;
            }

            InitializationProgress = 0.30f;
            var biomeTask = new List<ITask>();
            foreach (Biome biome in worldBiomes) {
                TaskBiomeCreation task = new TaskBiomeCreation();
                task.biome = biome;
                task.worldSize = worldSize;
                biomeTask.Add(task);
            }
            MHThreadingSideLineSystem biomeThreads =  MHThreadingSideLineSystem.Create(1,biomeTask);

            while (!biomeThreads.IsFinished()) {
                // Each creation task counts as 9 progress units. For example, six tasks whose
                // progress values sum to 27 give 27/54 = 0.5, which sets progress to 0.5.
                int Max = 0, curent=0;
                foreach (ITask tsk in biomeThreads.GetThreadTasks()) {
                    Max += 9;
                    curent += (int)((TaskBiomeCreation)tsk).progress;
                }

                float prog= (float)curent/(float)Max;
                InitializationProgress = 0.30f + 0.4f*prog ;
                yield return null;
            }
            biomeThreads.Destroy();

            InitializationProgress = 0.70f;
            // Bounds start at the origin rather than at the first hex, so the playable area always
            // contains (0,0).
            playableArea = new V3iRect(Vector3i.zero, Vector3i.zero);
            worldSpaceArea = new DynamicArea();
            foreach (Biome biome in worldBiomes) {
                biome.DefineBiomeLands();
                biome.area = new DynamicArea();
                foreach (Island island in biome.islands) {
                    foreach (var kvp in island.hexes) {
                        landArea[kvp.Key] = kvp.Value;
                        worldSpaceArea.AddPoint(kvp.Value.position);
                        biome.area.AddPoint(kvp.Value.position);
                        if (playableArea.min.x > kvp.Key.x) playableArea.min.x = kvp.Key.x;
                        if (playableArea.min.y > kvp.Key.y) playableArea.min.y = kvp.Key.y;
                        if (playableArea.max.x < kvp.Key.x) playableArea.max.x = kvp.Key.x;
                        if (playableArea.max.y < kvp.Key.y) playableArea.max.y = kvp.Key.y;
                    }

                    // Copies the island's cells into a list once they are final, for code that
                    // needs them as a list.
                    island.hexList = new List<DataCell>(island.hexes.Values);

                }
                foreach (var kvp in biome.biomeAreaCells) {
                    hexes[kvp.Key] = kvp.Value;
                }
                // Picks the island with the most hexes. Because the comparison is strict, the
                // earliest island wins a tie. A biome needs at least one island here, or
                // islands[0] fails.
                biome.mainIsland = biome.islands[0];
                foreach (Island island in biome.islands) {
                    if (biome.mainIsland.hexes.Count < island.hexes.Count)
                        biome.mainIsland = island;
                }
            }
            playableArea.min.x -= 10;
            playableArea.min.y -= 10;
            playableArea.max.x += 10;
            playableArea.max.y += 10;
            
            InitializationProgress = 1.00f;

            Thea2.Client.TerrainMarkers.GetInstance().Initialize();

            MeshRenderer mr = GetWaterGO().GetComponent<MeshRenderer>();

            // These calls change the shared material, so every renderer that uses the water
            // material receives the marker textures. Each biome material is given the same three
            // values.
            mr.sharedMaterial.SetTexture("_Markers",markersTexture);
            mr.sharedMaterial.SetTexture("_MarkersData", Thea2.Client.TerrainMarkers.GetInstance().dataTexture);
            mr.sharedMaterial.SetVector("_MarkersSettings", Thea2.Client.TerrainMarkers.GetInstance().merkerResolutionTexture);
            foreach (Biome biome in worldBiomes) {
                biome.material.SetTexture("_Markers",markersTexture);
                biome.material.SetTexture("_MarkersData", Thea2.Client.TerrainMarkers.GetInstance().dataTexture);
                biome.material.SetVector("_MarkersSettings", Thea2.Client.TerrainMarkers.GetInstance().merkerResolutionTexture);

            }

            worldCreation = null;



            // Draws a debug map of the world into the RawImage on the scene object named "IMG".
            // Pixels are offset by the padded minimum, so hex (min.x, min.y) lands on pixel (0,0).
            V3iRect ar = playableArea;
            Vector3i sizia = (ar.max - ar.min);
            Debug.Log("Texture size " + sizia);
            Texture2D   tex = new Texture2D((int)sizia.x, (int)sizia.y);
            RawImage ri = GameObject.Find("IMG")
                .GetComponent<RawImage>();
            Dictionary<Biome, Color> biomeColor = new Dictionary<Biome, Color>();
            foreach (Biome b in worldBiomes) {
                // Each biome gets a random red shade between 0.3 and 1. Its hexMap cells equal to
                // 0 are painted at half that shade before the merged cells are painted over them.
                biomeColor[b] = new Color(UnityEngine.Random.Range(0.3f,1f),0,0);
                Color scol = biomeColor[b];
                scol *= 0.5f;

                for (int i = 0; i < worldSize; i++) {
                    for (int j = 0; j < worldSize; j++) {
                        if (b.hexMap[i + j * worldSize] == 0) {
                            tex.SetPixel(i +b.hexMapOffset.x - ar.min.x, j+ b.hexMapOffset.y - ar.min.y, scol);
                        }
                    }
                }
            }

            Color water = new Color(0,0,1, 0.5f);
            
            // Sea cells are drawn half-transparent blue, and land cells are drawn in their biome's
            // colour.
            foreach (var cell in this.hexes) {
                if (cell.Value.dataCellTerrainInfo.sea) {
                    tex.SetPixel(cell.Key.x - ar.min.x, cell.Key.y - ar.min.y, water);
                } else {
                    tex.SetPixel(cell.Key.x - ar.min.x, cell.Key.y - ar.min.y, biomeColor[cell.Value.biome]);
                }
            }
            tex.Apply();
            ri.texture = tex;
            InitializationProgress = 0.80f;

            yield return null;
            int index = 0;
            // One biome's meshes, foreground, splat and cleanup are built per frame. Progress is
            // computed in float, so after the third of six biomes it reads 0.8 + 0.2*3/6 = 0.9.
            foreach (Biome biome in World.worldBiomes) {
                biome.CreateBiomeMeshObjects();
                biome.CreateForegroundMesh();
                biome.UpdateTreeDirtSplat();
                biome.PostBuildCleanup();


                index++;
                InitializationProgress = 0.80f + 0.20f * index/World.worldBiomes.Count;
                yield return null;
            }

            // IsReady becomes true here, before the server is told the world exists.
            creationState = CreationState.Ready;

            // The server message is only sent once the core game state machine exists, so this
            // waits one frame at a time for it.
            while ( Thea2.Client.FSMCoreGame.Get() == null)
                yield return null;

            NOCSWorldCreated m = new NOCSWorldCreated();
            PhotonManager.SendToServer(m);
            InitializationProgress = 1.00f;




        }

        /// <summary>
        /// Creates one biome's object and its initial data without waiting for the biome to finish.
        /// With no theme given, the database type at index modulo type count is used. A named theme
        /// matches dbName, the last match wins, and the theme is replaced by that type's name.
        /// </summary>
        void InitializeBiomeCreation(int index, string theme, int seed) {
            biomeStatuses[index] = 0;
            List<DBDef.Biome> terrainTypes = Globals.GetTypeFromDB<DBDef.Biome>();
            int idx= index % (terrainTypes.Count);
            DBDef.Biome b = null;
            if (string.IsNullOrEmpty(theme)) {
                b = terrainTypes[idx];
                theme = b.name;
            } else {
                foreach (DBDef.Biome ib in terrainTypes) {
                    if (ib.dbName == theme) {
                        b = ib;
                        theme = b.name;
                    }
                }
            }
            TerrainTheme tt = terrainData.Find(o => o.name == theme);
            // A missing theme is only logged. CreateBiomeInitial still receives the null theme.
            if (tt == null) {
                Debug.LogError("theme " + theme + " is missing in List of " + terrainData.Count);
            }
            GameObject go = new GameObject("Biome " + index);
            go.transform.parent = transform;
            Biome biome = Biome.CreateBiomeInitial(tt, go, index==0,  seed);
            worldBiomes.Add(biome);
        }

        /// <summary>
        /// Coroutine form of biome creation. It runs the same setup as InitializeBiomeCreation,
        /// then waits for the biome's thread and builds its meshes. biomeStatuses moves to 1 after
        /// the thread, 2 after the mesh objects, 3 after the foreground mesh and 4 at the end.
        /// </summary>
        IEnumerator CreateBiome(int index, string theme, int seed) {
            biomeStatuses[index] = 0;
            List<DBDef.Biome > terrainTypes = Globals.GetTypeFromDB<DBDef.Biome>();
            int idx= index % (terrainTypes.Count);
            DBDef.Biome b = null;
            if (string.IsNullOrEmpty(theme)) {
                b = terrainTypes[idx];
                theme = b.name;
            } else {
                foreach (DBDef.Biome ib in terrainTypes) {
                    if (ib.dbName == theme) {
                        b = ib;
                        theme = b.name;
                    }
                }
            }
            MHTimer t = new MHTimer();
            TerrainTheme tt = terrainData.Find(o => o.name == theme);
            if (tt == null) {
                Debug.LogError("theme " + theme + " is missing in List of " + terrainData.Count);
            }
            GameObject go = new GameObject("Biome " + index);
            go.transform.parent = transform;
            Biome biome = Biome.CreateBiomeInitial(tt, go, index==0,  seed);
            worldBiomes.Add(biome);
            Debug.Log("Biome " + theme + " Stage0: |Start| " + t.CheckTime());
            while(biome.IsThreadBusy()){
                yield return null;
            }
            Debug.Log("Biome " + theme + " Stage1: |End| " + t.CheckTime());
            biomeStatuses[index] = 1;
             biome.CreateBiomeMeshObjects();
            biomeStatuses[index] = 2;
            biome.FinishThread();
            biome.CreateForegroundMesh();
            biomeStatuses[index] = 3;
            biome.UpdateTreeDirtSplat();
            biome.PostBuildCleanup();

            Debug.Log("Biome " + theme + " total time: " + t.Stop() + " debugInfo: " + biome.debugTimeElapse);
            biomeStatuses[index] = 4;
        }

        /// <summary>
        /// Clears both lookups but fills only the effects lookup, keyed by object name. If two
        /// effects share a name, the later one replaces the earlier.
        /// </summary>
        public void UpdateForegroundDictionary()
        {
            foregroundDictionary.Clear();
            terrainEffectsDictionary.Clear();
            foreach (GameObject item in terrainEffects)
            {
                terrainEffectsDictionary[item.name] = item;
            }
        }

        /// <summary>
        /// True for both Ready and Finished, because the check compares enum order.
        /// </summary>
        public static bool IsReady(){
            return GetInstance().creationState >= CreationState.Ready ? true : false;
        }

        /// <summary>
        /// Passes the world difficulty through the biome of the hex at pos. Positions with no hex
        /// get the plain world difficulty.
        /// </summary>
        public static int GetDifficulty(Vector3i pos) {
            int difficulty = GetWorldDifficulty();
            DataCell h = GetHex(pos);
            if (h!= null) {
                return h.biome.GetDifficulty(difficulty);
            }
            return difficulty;
        }

        /// <summary>
        /// Sets a goal difficulty above the local minimum. For example, score multiplier 150 with 3
        /// players gives range 0.5 + 0.3 = 0.8, which rounds to range2 = 2. At turn 20, target =
        /// world + (int)(2*0.5) = world + 1, clamped to [min, min+2].
        /// </summary>
        public static int GetTargetDifficulty(Vector3i pos)
        {
            float turnIndex = ServerManager.GetTurnManager().tunrIndex;
            float targetWorldDif = Mathf.Clamp01(turnIndex / 40);
            float range = NOGameDifficultySettings.GetCurentScoreMultiplierCached() * 0.01f - 1;
            int A = GameInstance.Get().GetPlayers().Count;
            range += (A - 1) * 0.15f;
            int range2 = Mathf.RoundToInt(range * 2);
            range2 = Mathf.Clamp(range2, 0, 2);
            int target = GetWorldDifficulty() + (int)(range2 * (targetWorldDif));

            int min = GetDifficulty(pos);
            // The origin is treated as having no biome, so its minimum is the world difficulty
            // itself.
            if (pos == Vector3i.zero)
                min = GetWorldDifficulty();
            return Mathf.Clamp(target, min, min + range2);
        }



        /// <summary>
        /// Grows linearly with turns. With UI_WORLD_PROGRESSION at 50, turn 25 gives 1 + 0.5*10 =
        /// 6. From turn 50 on, the value 11 is clamped to 10.
        /// </summary>
        public static int GetWorldDifficulty() {
            float turnIndex = ServerManager.GetTurnManager().tunrIndex;
            float worldProgress = Mathf.Clamp01(turnIndex / NOGameDifficultySettings.GetInt("UI_WORLD_PROGRESSION"));
            return Mathf.Clamp((int)(1 + worldProgress * 10), 1, 10);
        }

        public static DataCell GetHex(Vector3i v)
        {
            return World.GetInstance().GetHexAt(v);
        }

        /// <summary>
        /// Returns null for coordinates outside every biome area rather than throwing.
        /// </summary>
        public DataCell GetHexAt(Vector3i v0)
        {
            if (hexes.ContainsKey(v0))
            {
                return hexes[v0];
            }
            return null;
        }

        /// <summary>
        /// With flat false, a terrain hit within 100 units at or above height 0 is returned first.
        /// Otherwise the ray meets the camera controller's plane, and if that misses too the result
        /// is Vector3.zero.
        /// </summary>
        public static Vector3 GetClickWorldPosition(bool flat = false, bool mousePosition = true) {
            float hitdist = 100;
            Vector2 screenPos;
            if (mousePosition == true)
            {
                screenPos = Input.mousePosition;
            }
            else
            {
                // Screen centre, used when mousePosition is false.
                screenPos = new Vector2(Screen.width / 2, Screen.height / 2);
            }

            Ray cameraRay = CameraControler.GetCameraRay(screenPos);

            if (!flat)
            {
                RaycastHit hit;
                if (Physics.Raycast(cameraRay, out hit, hitdist, 1 << 9))
                {
                    if (hit.point.y >= 0)
                    {
                        return hit.point;
                    }
                }
            }
            // hitdist is reused as the out parameter, so it receives the plane distance instead of
            // the raycast limit.
            if (CameraControler.Get().plane.Raycast(cameraRay, out hitdist))
            {
                return cameraRay.GetPoint(hitdist);
            }
            return Vector3.zero;
        }

        /// <summary>
        /// Casts down from 5 units above pos over 10 units, so only ground within 5 units of pos.y
        /// counts. A terrain hit below 0 returns 0 unless allowUnderwater is set. With
        /// allowUnderwater, a miss returns -1.
        /// </summary>
        public static float GetWorldHeightAt(Vector3 pos, bool allowUnderwater = false) {
            float maxD = 10;
            Ray r =new Ray(pos+Vector3.up * 5,Vector3.down);
            RaycastHit hit;
            if(Physics.Raycast(r, out hit, maxD, 1<<9)){
                if (allowUnderwater||hit.point.y >= 0)
                {
                    return hit.point.y;
                }
            } else if (allowUnderwater) {
                return -1;
            }
            return 0;
        }

        public static bool IsLand(Vector3i pos) {
            return GetIfLand(pos) != null;
        }

        /// <summary>
        /// Returns the cell only when it exists and is not sea, so IsLand is false for both sea and
        /// unknown coordinates.
        /// </summary>
        public static DataCell GetIfLand(Vector3i pos) {
            DataCell cl = GetInstance().GetHexAt( pos);
            if (cl != null && !cl.dataCellTerrainInfo.sea)
                return cl;
            return null;
        }

        public List<string> GetTerrainEffectsNames() {
            return terrainEffectsNames;
        }

        /// <summary>
        /// Instantiates a named model under actorsRoot at a hex centre, then adjusts each child's
        /// height. Only the root's layer is set to the actors layer. A missing model is logged and
        /// null is returned.
        /// </summary>
        public GameObject SpawnStaticActor(Vector3i pos, string objectName) {


            GameObject prefab = AssetManager.GetObjectModel(objectName);
            if (prefab == null) {
                Debug.LogError("[ERROR]Missing " + objectName+" to spawn");
                return null;
            }
            GameObject dummy = GameObjectUtils.Instantiate(prefab, actorsRoot.transform);
            dummy.layer = GetActorsLayer();

            dummy.transform.position =  HexCoordinates.HexToWorld3D(pos);


            DataCell cl = GetHexAt( pos);
            // Children of actors placed on sea or off the map do not sample terrain. Only children
            // with a GroundOffset get a fixed height, and the rest stay where the prefab put them.
            if (cl == null || cl.dataCellTerrainInfo.sea) {
                foreach (Transform child in dummy.transform) {
                    GroundOffset go = child.gameObject.GetComponent<GroundOffset>();
                    if (go != null) {
                        Vector3 pozs = child.position;
                        pozs.y = go.heightOffset;
                        child.position = pozs;
                    }
                }
            } else {
                foreach (Transform child in dummy.transform) {
                    Vector3 poz = child.position;
                    float h = World.GetWorldHeightAt(poz, true);
                    GroundOffset go = child.gameObject.GetComponent<GroundOffset>();
                    // Children are dropped when the terrain below them is under -0.08. This covers
                    // children without GroundOffset, and children whose GroundOffset sets
                    // killUnderWaterAsset. Unity defers Destroy to the end of the frame, so the
                    // loop over children is not disturbed.
                    if (go == null && h <-0.08f) {
                        GameObject.Destroy(child.gameObject);
                    } else {
                        if (go != null) {
                            if (go.killUnderWaterAsset && h < -0.08f) {
                                GameObject.Destroy(child.gameObject);
                                continue;
                            }
                            // Raises the sampled ground height by the child's own offset, so a
                            // child with offset 0.2 over ground at 0.5 ends at 0.7.
                            h += go.heightOffset;
                        }
                        poz.y = h;
                        child.position = poz;
                    }
                }
            }


            return dummy;
        }

        public static int GetActorsLayer() {
            return actorsLayerNr;
        }

        /// <summary>
        /// Ordered stages. IsReady relies on Ready and Finished coming after the earlier states.
        /// </summary>
        public enum CreationState{
            NotInitialized,
            Starting,
            Ready,
            Finished
        }
    }
}
