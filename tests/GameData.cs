using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using PrinoVio;
using PrinoVio.TerrainTypes;
using Thea2.Common;
using Thea2.General;
using Thea2.Server;
using UnityEngine;
using Xunit;

/// <summary>
/// The shipped data folder (data/ of the repository) copied to a temporary StreamingAssets folder
/// and loaded as the boot loads it (FSMGameStartup): mods, the game scripts, the database, the
/// asset bundles (with blank 3D models, see MountPlaceholderModels), the item catalogue and the
/// adventure modules, with the scene objects these stages read (HoneyDebug, ScriptLoader,
/// AssetManager with SunControlledEmissions, ImageLibrary holding the terrain atlases). Errors and
/// exceptions logged from the start on are kept in Problems. Dispose clears the loaded tables, the
/// scene and the folder. Tests using it belong to the "Engine" collection.
/// </summary>
internal sealed class GameData : IDisposable
{
    /// <summary>The temporary Application.dataPath; StreamingAssets below it holds the copied data.</summary>
    public readonly string Root;
    public readonly List<string> Problems = new List<string>();
    /// <summary>Everything logged, for failure messages.</summary>
    public readonly List<string> Log = new List<string>();

    private readonly string previousDataPath;
    private readonly string previousStreamingAssets;
    private readonly Action<LogType, string> previousSink;

    private GameData()
    {
        Root = Path.Combine(Path.GetTempPath(), "tests-gamedata-" + Guid.NewGuid().ToString("N"));
        previousDataPath = Application.dataPath;
        previousStreamingAssets = Application.streamingAssetsPath;
        previousSink = Debug.logSink;
    }

    public static string StreamingAssets
    {
        get { return Application.streamingAssetsPath; }
    }

    /// <summary>Copies data/ and runs the boot's data stages; fails the test if they do not finish.</summary>
    public static GameData Load()
    {
        var data = new GameData();
        EngineLoop.Reset();
        // what an earlier test may have left running: event listeners of FSM states never exited,
        // PUN's offline room
        foreach (string field in new[] { "listeners", "buckets" })
        {
            object table = typeof(MHEventSystem).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            table.GetType().GetMethod("Clear").Invoke(table, null);
        }
        if (PhotonNetwork.connected || PhotonNetwork.offlineMode)
        {
            PhotonNetwork.Disconnect();
        }
        ResetLoadedData();
        PlayerPrefs.DeleteAll();
        TLog.ClearFirstError();

        string streamingAssets = Path.Combine(data.Root, "StreamingAssets");
        CopyFolder(ShippedDataFolder(), streamingAssets);
        Application.dataPath = data.Root;
        Application.streamingAssetsPath = streamingAssets;
        Debug.logSink = (type, text) =>
        {
            lock (data.Log)
            {
                data.Log.Add(type + ": " + text);
            }
            // the tests build no HUD prefab: the loading screen's opening of it is not a fault
            if ((type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
                && !text.StartsWith("[ERROR]Reference looking for panel: HUD "))
            {
                lock (data.Problems)
                {
                    data.Problems.Add(type + ": " + text);
                }
            }
        };

        // the scene objects the boot reads
        new GameObject("HoneyDebug").AddComponent<HoneyDebug>();
        new GameObject("ScriptLoader").AddComponent<ScriptLoader>();
        new GameObject("AssetManager").AddComponent<AssetManager>();
        new GameObject("SunControlledEmissions").AddComponent<SunControlledEmissions>();
        LoadTerrainTextures(new GameObject("ImageLibrary").AddComponent<ImageLibrary>());
        var boot = new GameObject("Boot").AddComponent<Boot>();
        RunUntil(() => boot.done || data.Problems.Count > 0, 60);
        Assert.True(boot.done && data.Problems.Count == 0, "the boot failed:\n" + data.Tail());
        return data;
    }

    /// <summary>
    /// Puts the terrain atlases of the terrain sets (terrains.xml) into the library, as the scene's
    /// ImageLibrary holds them: "Terrain Sources/[set]_d.png" becomes the texture "[set]_d".
    /// </summary>
    public static void LoadTerrainTextures(ImageLibrary library)
    {
        string sources = Path.Combine(StreamingAssets, "Terrain Sources");
        var sets = TerrainDefinitionList.Load(Path.Combine(StreamingAssets, "terrains.xml"));
        foreach (TerrainDefinitionName set in sets.definitions)
        {
            string setName = TerrainDefinitions.Load(Path.Combine(sources, set.name)).setName;
            foreach (string file in Directory.GetFiles(sources, setName + "_*.png"))
            {
                var texture = new Texture2D(2, 2) { name = Path.GetFileNameWithoutExtension(file) };
                Assert.True(texture.LoadImage(File.ReadAllBytes(file)), file);
                library.textureStorage.Add(texture);
            }
        }
    }

    /// <summary>
    /// Runs frames until the condition holds or the seconds have passed. Worker threads (world
    /// generation, the item catalogue, module loading) take real time, which a frame count does
    /// not measure; each frame yields a little of it.
    /// </summary>
    public static bool RunUntil(Func<bool> condition, float seconds)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds)
            {
                return false;
            }
            EngineLoop.Tick();
            System.Threading.Thread.Sleep(1);
        }
        return true;
    }

    /// <summary>For failure messages: the first problems logged, then the last lines of the log.</summary>
    public string Tail(int lines = 30)
    {
        lock (Log)
        {
            return string.Join("\n", Problems.Distinct().Take(10)) + "\n...\n" + string.Join("\n", Log.Skip(Math.Max(0, Log.Count - lines)));
        }
    }

    public void Dispose()
    {
        Debug.logSink = previousSink;
        EngineLoop.Reset();
        ResetLoadedData();
        PlayerPrefs.DeleteAll();
        Application.dataPath = previousDataPath;
        Application.streamingAssetsPath = previousStreamingAssets;
        try
        {
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// The shipped asset bundles are placeholders without assets; the 3D models the database names
    /// (settlements' TerrainModel, ICON_TO_MODEL_LIBRARY-LIBRARY1) are mounted into them as empty
    /// objects, so the map can place them.
    /// </summary>
    private static void MountPlaceholderModels()
    {
        var objects = new Dictionary<string, UnityEngine.Object>();
        foreach (DBDef.Settlement settlement in Globals.GetTypeFromDB<DBDef.Settlement>() ?? new List<DBDef.Settlement>())
        {
            foreach (string model in settlement.terrainModels ?? new string[0])
            {
                objects[model] = Model(model);
            }
        }
        var characters = new Dictionary<string, UnityEngine.Object>();
        var library = Globals.GetInstanceFromDB<DBDef.IconToModelLibrary>(DBDef.ICON_TO_MODEL_LIBRARY.LIBRARY1);
        foreach (DBDef.IconToModel link in library != null ? library.iconModelLink : new DBDef.IconToModel[0])
        {
            characters[link.modelName] = Model(link.modelName);
        }
        string bundles = Path.Combine(StreamingAssets, "AssetBundles");
        AssetBundle.Mount(Path.Combine(bundles, "ab_3dobjects"), objects);
        AssetBundle.Mount(Path.Combine(bundles, "ab_3dcharacters"), characters);
    }

    private static GameObject Model(string name)
    {
        var model = new GameObject(name);
        model.SetActive(false);
        return model;
    }

    /// <summary>The repository's data/ folder, found from this source file's place.</summary>
    private static string ShippedDataFolder([CallerFilePath] string thisFile = "")
    {
        string folder = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(thisFile)), "data");
        Assert.True(File.Exists(Path.Combine(folder, "database.xml")), "no data folder at " + folder);
        return folder;
    }

    private static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from))
        {
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        }
        foreach (string dir in Directory.GetDirectories(from))
        {
            CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }

    /// <summary>
    /// The game loads its data once per run and keeps it in static tables; a test process loads it
    /// again for each test, so every load starts from empty tables: the database, the mods (read
    /// once per process), the type hierarchies built from the database, the item catalogue and the
    /// adventure modules.
    /// </summary>
    private static void ResetLoadedData()
    {
        Globals.CleanUpGlobals();
        typeof(ModManager).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        foreach (Type t in new[] { typeof(DBTypeUtils<DBDef.Resource>), typeof(DBTypeUtils<DBDef.Subrace>), typeof(DBTypeUtils<DBDef.Tag>) })
        {
            ((IDictionary)t.GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        }
        ItemBase.items.Clear();
        ItemBase.itemSkills.Clear();
        ItemBase.resourceToItem.Clear();
        ItemBase.itemCargoItems = null;
        SkillInstance.skillPacks.Clear();
        AdventureLibrary.modules = null;
        AdventureLibrary.listOfEvents.Clear();
    }

    /// <summary>The data stages of FSMGameStartup.Starting, in its order.</summary>
    private class Boot : MonoBehaviour
    {
        public bool done;

        IEnumerator Start()
        {
            ModManager.Get();
            while (ScriptLoader.Get() == null) yield return null;
            yield return ScriptLoader.Get().LoadScripts();

            DataBase db = DataBase.Load("database.xml");
            db.InitializeDataBaseContent();
            yield return ImageLibrary.Get().Initialize();
            MountPlaceholderModels();
            AssetManager.InitializeManager();

            if (HoneyDebug.Get().initializeItemsAndSkills)
            {
                yield return SkillInstance.InitializeItems();
                yield return ItemBase.InitializeItems();
            }

            MHThreadingSideLineSystem modules = AdventureLibrary.InitializeEvents();
            while (modules != null && !modules.IsFinished()) yield return null;
            while (AdventureLibrary.modules == null) yield return null;
            done = true;
        }
    }
}
