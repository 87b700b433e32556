using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using MadGoat_SSAA;
using PrinoVio;
using PrinoVio.TerrainTypes;
using Thea2.Client;
using Thea2.Common;
using Thea2.General;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// The game's scenes, as builders registered with the stand-in SceneManager. Each makes the
    /// objects the scene file held, with the fields the scene set; Awake and Start then run as
    /// in Unity. Thea2Loader is the first scene (Loader); Loader loads Splash, TheGame, UIRoot and
    /// Networking by name.
    /// </summary>
    public static class Scenes
    {
        public const string First = "Thea2Loader";

        /// <summary>The main game FSM (on the GameFSM object of TheGame).</summary>
        public static PlayMakerFSM MainFsm { get; private set; }

        /// <summary>The client turn-manager FSM, enabled by the InGame and Tutorial states.</summary>
        public static PlayMakerFSM TurnFsm { get; private set; }

        /// <summary>"field=value" settings of HoneyDebug's flags (--debug), as set in the scene's inspector.</summary>
        public static readonly List<string> DebugFlags = new List<string>();

        public static void Register()
        {
            Prefabs.Load();
            SceneManager.RegisterScene(First, BuildLoader);
            SceneManager.RegisterScene("Splash", BuildSplash);
            SceneManager.RegisterScene("TheGame", BuildTheGame);
            SceneManager.RegisterScene("UIRoot", BuildUIRoot);
            SceneManager.RegisterScene("Networking", BuildNetworking);
        }

        private static void BuildLoader()
        {
            new GameObject("Loader").AddComponent<Loader>();
        }

        /// <summary>Sets the public field named before '=' to the value after it (a bool, number, text or enum name).</summary>
        private static void SetField(Component c, string setting)
        {
            int eq = setting.IndexOf('=');
            FieldInfo f = eq > 0 ? c.GetType().GetField(setting.Substring(0, eq), BindingFlags.Instance | BindingFlags.Public) : null;
            if (f == null)
            {
                Debug.LogWarning("Host: " + c.GetType().Name + " has no field for " + setting);
                return;
            }
            string text = setting.Substring(eq + 1);
            try
            {
                f.SetValue(c, f.FieldType.IsEnum ? Enum.Parse(f.FieldType, text) : Convert.ChangeType(text, f.FieldType, System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception e)
            {
                Debug.LogWarning("Host: " + setting + " does not fit " + c.GetType().Name + "." + f.Name + ": " + e.Message);
            }
        }

        private static void BuildSplash()
        {
            GameObject go = UI("Splash", null);
            go.AddComponent<Canvas>();
            Splash splash = go.AddComponent<Splash>();
            splash.sliderCurrentlyLoading = UI("sliderCurrentlyLoading", go.transform).AddComponent<Slider>();
            splash.sliderTotalLoaded = UI("sliderTotalLoaded", go.transform).AddComponent<Slider>();
            splash.currentlyLoading = UI("currentlyLoading", go.transform).AddComponent<TextMeshProUGUI>();
            splash.totalLoaded = UI("totalLoaded", go.transform).AddComponent<TextMeshProUGUI>();
        }

        private static void BuildTheGame()
        {
            HoneyDebug honey = new GameObject("HoneyDebug").AddComponent<HoneyDebug>();
            foreach (string flag in DebugFlags)
            {
                SetField(honey, flag);
            }
            new GameObject("SaveManager").AddComponent<SaveManager>();
            new GameObject("AudioLibrary").AddComponent<AudioLibrary>();
            new GameObject("AssetManager").AddComponent<AssetManager>();
            new GameObject("ScriptLoader").AddComponent<ScriptLoader>();

            ImageLibrary images = new GameObject("ImageLibrary").AddComponent<ImageLibrary>();
            images.missingTextureFallback = Blank("missingTexture");
            // One icon per combination of the three challenge types (a bitmask, 0..7).
            images.challengeTypesIcons = new Sprite[8];
            for (int i = 0; i < images.challengeTypesIcons.Length; i++)
            {
                Texture2D t = Blank("challengeType" + i);
                images.challengeTypesIcons[i] = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
            }
            Placeholders(images);
            LoadTerrainTextures(images);
            MountPlaceholderAssets();

            GameObject worldGo = new GameObject("World");
            World world = worldGo.AddComponent<World>();
            worldGo.AddComponent<ForegroundFactory>();
            // Three colours per biome (base, heights, mountains) for the six biomes.
            MinimapTextures minimap = worldGo.AddComponent<MinimapTextures>();
            minimap.minimapColors = new Color[18];
            for (int i = 0; i < minimap.minimapColors.Length; i++)
            {
                minimap.minimapColors[i] = Color.Lerp(Color.black, Color.white, i / 17f);
            }
            minimap.minimapIcons = new Texture2D[0];
            worldGo.AddComponent<TerrainMarkers>();
            new GameObject("Foreground").transform.SetParent(worldGo.transform, false);
            GameObject actors = new GameObject("ActorsRoot");
            actors.transform.SetParent(worldGo.transform, false);
            world.actorsRoot = actors.transform;
            // The scene's size (ServerManager warns below 10; the map's size comes from the difficulty settings).
            world.worldSize = 30;
            Placeholders(world);

            // World generation paints an overview into the RawImage of "IMG".
            UI("IMG", null).AddComponent<RawImage>();

            GameObject rig = new GameObject("CameraRig");
            rig.AddComponent<Animator>();
            GameObject cameraGo = new GameObject("Main Camera");
            cameraGo.transform.SetParent(rig.transform, false);
            // Looking down on the map at the origin, as the camera controller keeps it.
            cameraGo.transform.localPosition = new Vector3(0f, 8f, -6f);
            cameraGo.transform.localRotation = Quaternion.Euler(50f, 0f, 0f);
            Camera camera = cameraGo.AddComponent<Camera>();
            cameraGo.AddComponent<MadGoatSSAA>();
            Type globalWater = typeof(World).Assembly.GetType("PrinoVio.GlobalWater");
            if (globalWater != null)
            {
                cameraGo.AddComponent(globalWater);
            }
            Renderer("Water", rig.transform);
            GameObject fow = Renderer("FOW", rig.transform);
            fow.AddComponent<FOVShaderParams>().mainCamera = camera;
            rig.AddComponent<CameraControler>();

            Placeholders(new GameObject("WorldUIMarkerManager").AddComponent<WorldUIMarkerManager>(), "marker");
            Placeholders(new GameObject("WeatherManager").AddComponent<WeatherManager>());
            new GameObject("MinimapManager").AddComponent<MinimapManager>();
            new GameObject("CharactersLibrary").AddComponent<CharactersLibrary>();
            new GameObject("CardEffectsLibrary").AddComponent<CardEffectsLibrary>();
            new GameObject("SFXLibrary").AddComponent<SFXLibrary>();
            new GameObject("SunControlledEmissions").AddComponent<SunControlledEmissions>();
            Placeholders(new GameObject("CursorsLibrary").AddComponent<CursorsLibrary>());

            new GameObject("GameplayManager").AddComponent<GameplayManager>();

            // The game flow: GameFSM's Start runs before the FSM enters its first state.
            GameObject fsmGo = new GameObject("GameFSM");
            GameFSM gameFsm = fsmGo.AddComponent<GameFSM>();
            PlayMakerFSM main = fsmGo.AddComponent<PlayMakerFSM>();
            PlayMakerFSM turn = fsmGo.AddComponent<PlayMakerFSM>();
            turn.enabled = false;
            GameFlow.BuildMain(main.Fsm, turn);
            GameFlow.BuildTurnManager(turn.Fsm);
            gameFsm.gameMainFSM = main;
            MainFsm = main;
            TurnFsm = turn;
        }

        private static void BuildUIRoot()
        {
            GameObject root = UI("UIRoot", null);
            root.AddComponent<Canvas>();
            // The layer roots are clones of layerSource, under the manager.
            GameObject layer = UI("Layer", root.transform);
            layer.AddComponent<CanvasGroup>();
            root.AddComponent<PickScaler>();
            UIManager ui = root.AddComponent<UIManager>();
            ui.layerSource = layer;
            ui.screens = Prefabs.BuildScreens();
            Placeholders(ui);

            new GameObject("EventSystem").AddComponent<EventSystem>();
            new GameObject("TweanTextManager").AddComponent<TweanTextManager>();
        }

        private static void BuildNetworking()
        {
            new GameObject("PhotonManager").AddComponent<PhotonManager>();
        }

        /// <summary>
        /// What a scene links into a manager's texture, material and prefab fields, in plain
        /// form: a blank texture, a material, or the [prefab] of the field's name (with the class
        /// named as the field, when there is one: characterTooltip -> CharacterTooltip), or else
        /// the [prefab template] section.
        /// </summary>
        private static void Placeholders(Component c, string template = null)
        {
            foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (f.GetValue(c) as UnityEngine.Object != null)
                {
                    continue;
                }
                if (f.FieldType == typeof(Texture2D))
                {
                    f.SetValue(c, Blank(f.Name));
                }
                else if (f.FieldType == typeof(Material))
                {
                    f.SetValue(c, new Material(Shader.Find("Standard")) { name = f.Name });
                }
                else if (f.FieldType == typeof(GameObject))
                {
                    string className = char.ToUpperInvariant(f.Name[0]) + f.Name.Substring(1);
                    Type cls = Prefabs.ResolveType(className);
                    if (cls != null && !typeof(MonoBehaviour).IsAssignableFrom(cls))
                    {
                        cls = null;
                    }
                    f.SetValue(c, Prefabs.Prefab(f.Name, cls, template));
                }
            }
        }

        /// <summary>
        /// The terrain atlases the scene's ImageLibrary holds: "Terrain Sources/[set]_*.png" of
        /// every terrain set (terrains.xml) as the texture named after its file ("[set]_d").
        /// </summary>
        private static void LoadTerrainTextures(ImageLibrary images)
        {
            string sources = Path.Combine(Application.streamingAssetsPath, "Terrain Sources");
            string list = Path.Combine(Application.streamingAssetsPath, "terrains.xml");
            if (!File.Exists(list))
            {
                return;
            }
            foreach (TerrainDefinitionName set in TerrainDefinitionList.Load(list).definitions)
            {
                string setName = TerrainDefinitions.Load(Path.Combine(sources, set.name)).setName;
                foreach (string file in Directory.GetFiles(sources, setName + "_*.png"))
                {
                    Texture2D texture = new Texture2D(2, 2) { name = Path.GetFileNameWithoutExtension(file) };
                    if (texture.LoadImage(File.ReadAllBytes(file)))
                    {
                        images.textureStorage.Add(texture);
                    }
                    else
                    {
                        Debug.LogWarning("Host: " + file + " is not an image");
                    }
                }
            }
        }

        /// <summary>
        /// The shipped asset bundles are placeholders without assets; the 3D models (as empty
        /// objects) and the item pictures are mounted into them before the boot loads them: the
        /// object models the database names (TerrainModel of settlements and resources) and the
        /// code spawns (ClientGroup's GroundCargo, Camp1 and the HumanVillage1 sizes) into
        /// ab_3dobjects, the character models (ICON_TO_MODEL_LIBRARY's IconModelLink ModelName)
        /// into ab_3dcharacters; the item pictures (the IconName of resources, item recipes and
        /// recipe icon links) into ab_items as blank textures of that name. The names are read
        /// from the DATA files database.xml lists.
        /// </summary>
        private static void MountPlaceholderAssets()
        {
            Dictionary<string, UnityEngine.Object> objects = new Dictionary<string, UnityEngine.Object>();
            Dictionary<string, UnityEngine.Object> characters = new Dictionary<string, UnityEngine.Object>();
            Dictionary<string, UnityEngine.Object> items = new Dictionary<string, UnityEngine.Object>();
            foreach (string name in new[] { "GroundCargo", "Camp1", "HumanVillage1_Small", "HumanVillage1_Normal", "HumanVillage1_Big" })
            {
                objects[name] = Model(name);
            }
            string manifest = Path.Combine(Application.streamingAssetsPath, "database.xml");
            if (File.Exists(manifest))
            {
                XmlDocument db = new XmlDocument();
                db.Load(manifest);
                foreach (XmlElement data in db.SelectNodes("//DATA"))
                {
                    string file = Path.Combine(Path.Combine(Application.streamingAssetsPath, "DataBase"), data.GetAttribute("name"));
                    if (!File.Exists(file))
                    {
                        continue;
                    }
                    XmlDocument doc = new XmlDocument();
                    doc.Load(file);
                    foreach (XmlElement model in doc.SelectNodes("//TerrainModel"))
                    {
                        string name = model.GetAttribute("Value");
                        if (name.Length > 0)
                        {
                            objects[name] = Model(name);
                        }
                    }
                    foreach (XmlElement link in doc.SelectNodes("//IconModelLink"))
                    {
                        string name = link.GetAttribute("ModelName");
                        if (name.Length > 0)
                        {
                            characters[name] = Model(name);
                        }
                    }
                    foreach (XmlElement info in doc.SelectNodes("//*[starts-with(name(), 'RES-')]/DescriptionInfo | //*[starts-with(name(), 'ITEM_REC-')]/RecipeBase/DescriptionInfo | //IconResLink/DescriptionInfo"))
                    {
                        string name = info.GetAttribute("IconName");
                        if (name.Length > 0)
                        {
                            items["assets/items/" + name + ".png"] = Blank(name);
                        }
                    }
                }
            }
            string bundles = Path.Combine(Application.streamingAssetsPath, "AssetBundles");
            AssetBundle.Mount(Path.Combine(bundles, "ab_3dobjects"), objects);
            AssetBundle.Mount(Path.Combine(bundles, "ab_3dcharacters"), characters);
            AssetBundle.Mount(Path.Combine(bundles, "ab_items"), items);
        }

        /// <summary>A model template: an inactive object that is instantiated in its place.</summary>
        private static GameObject Model(string name)
        {
            GameObject model = new GameObject(name);
            model.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(model);
            return model;
        }

        private static Texture2D Blank(string name)
        {
            return new Texture2D(4, 4) { name = name };
        }

        private static GameObject UI(string name, Transform parent)
        {
            return Prefabs.NewObject(name, parent);
        }

        private static GameObject Renderer(string name, Transform parent)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
            return go;
        }
    }
}
