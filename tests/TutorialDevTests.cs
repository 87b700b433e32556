using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HutongGames.PlayMaker;
using PrinoVio;
using Thea2.Client;
using Thea2.Common;
using Thea2.General;
using Thea2.Server;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Group = Thea2.Server.Group;

// The main menu's challenge tutorials, the dev menu and demo mode's end, on the shipped data: the
// server runs in the program (PUN offline), the screens are opened through UIManager from plain
// prefabs holding what their code finds by name and their serialised fields.
[Collection("Engine")]
public class TutorialDevTests
{
    // ---------------------------------------------------------------------------------------
    // Tutorial challenges

    // ButtonTut3 sets the tutorial number and connects as a single player: the Tutorial state
    // makes the dwarf's group and starts event 3 of ChallengeTutorials with it. Its screen opens
    // with the event popup; answered, the event ends, and closing its screen leaves the game.
    [Fact]
    public void ATutorialRunsItsChallengeEventAndClosingItsScreenLeavesTheGame()
    {
        using (GameData data = GameData.Load())
        try
        {
            Fsm fsm = StartTutorial(data, 3);

            ResolveEvent screen = Running<ResolveEvent>();
            AdventureManager manager = ServerManager.Get().GetComponent<AdventureManager>();
            Assert.Equal("ChallengeTutorials", manager.data.GetEvent().module.name);
            Assert.Equal(3, manager.data.GetEvent().uniqueID);
            Group group = manager.data.GetMainPlayerGroup(false);
            Assert.Equal("GROUP-TUT_DWARF", group.sourceGroup);
            Assert.Equal(1, group.ownerID);
            Assert.Single(group.characters);
            Assert.Equal(new[] { "ChallengeTutorials" }, FSMCoreGame.GetAdventuresWaiting().Select(s => s.moduleName));

            // the popup explaining events, marked as seen on the profile as it opens
            TutorialEvent popup = Running<TutorialEvent>();
            Assert.True(PlayerProfile.TutorialState(PlayerProfile.TutorialScreens.tutorialEvent));
            Click(popup, popup.close);
            Assert.True(EngineLoop.RunUntil(() => !UIManager.IsOpen(popup), 20));

            Button close = screen.btClose;
            Assert.False(close.gameObject.activeSelf);
            Button answer = screen.storyLayoutRoot.GetComponentsInChildren<Button>().Single(); // the event's one answer
            Click(screen, answer);
            Assert.True(GameData.RunUntil(() => AdventureManager.eventOwners.Count == 0 && close.gameObject.activeSelf, 10), data.Tail());

            Click(screen, close);
            Assert.True(EngineLoop.RunUntil(() => fsm.ActiveStateName == "Left", 20), fsm.ActiveStateName);
            Assert.True(data.Problems.Count == 0, data.Tail());
        }
        finally
        {
            RootNetworkManager.DestroyInstance();
            PlayerProfile.selectedProfile = null;
        }
    }

    // ---------------------------------------------------------------------------------------
    // Scene, prefabs and clicks

    internal static GameObject holder;

    /// <summary>
    /// The main FSM down the main menu's tutorial branch (ButtonTut1..3: the tutorial number, then
    /// the single-player connection), to the Tutorial state; ExitToMM leads to the state "Left".
    /// </summary>
    private static Fsm StartTutorial(GameData data, int tutorial)
    {
        ForgetEarlierGames();
        BuildScene();
        EngineLoop.Tick(); // the Start methods register the managers
        PlayerProfile.selectedProfile = PlayerProfile.CreateProfile("Tester");
        Globals.SetDynamicData("Tutorial", tutorial);

        GameObject fsmObject = new GameObject("GameFSM");
        PlayMakerFSM main = fsmObject.AddComponent<PlayMakerFSM>();
        fsmObject.AddComponent<GameFSM>().gameMainFSM = main;
        Fsm fsm = main.Fsm;
        fsm.AddState("MainMenu", new FSMMainMenu(), new FSMStartNetworking());
        fsm.AddState("SP", new FSMSinglePlayer());
        fsm.AddState("LoopRoom", new FSMLoopRoom());
        fsm.AddState("LoadIntercept", new FSMLoadIntercept());
        fsm.AddState("Tutorial", new FSMCoreGame(), new FSMClientCardGameConnector(), new FSMTutorial());
        fsm.AddState("Left");
        fsm.AddTransition("MainMenu", "SinglePlayer", "SP");
        fsm.AddTransition("SP", "Connected", "LoopRoom");
        fsm.AddTransition("LoopRoom", "RoomJoined", "LoadIntercept");
        fsm.AddTransition("LoadIntercept", "StartTutorial", "Tutorial");
        fsm.AddTransition("Tutorial", "ExitToMM", "Left");
        EngineLoop.Tick();
        fsm.Event("SinglePlayer");
        Assert.True(GameData.RunUntil(() => fsm.ActiveStateName == "Tutorial" && AdventureManager.eventOwners.Count == 1, 10), data.Tail());
        return fsm;
    }

    /// <summary>What an earlier game in this test process left in static state: its map selection, its events.</summary>
    internal static void ForgetEarlierGames()
    {
        GroupSelectionManager.Clear();
        AdventureManager.eventOwners.Clear();
        AdventureManager.invitationBusy = false;
    }

    /// <summary>The server's and client's scene objects, and UIManager with the screens the jobs open.</summary>
    private static void BuildScene()
    {
        new GameObject("EventSystem").AddComponent<EventSystem>();
        new GameObject("SaveManager").AddComponent<SaveManager>();
        new GameObject("PhotonManager").AddComponent<PhotonManager>();
        new GameObject("AudioLibrary").AddComponent<AudioLibrary>();
        new GameObject("World").AddComponent<World>(); // the map's object, not generated in a tutorial
        holder = new GameObject("Prefabs");
        holder.SetActive(false);
        GameObject root = UI("UIRoot", null);
        root.SetActive(false);
        UIManager ui = root.AddComponent<UIManager>();
        ui.layerSource = UI("Layer", root.transform);

        ui.screens.Add(Prefab(typeof(ResolveEvent), "ResolveEvent", "invite/Grid:Grid", "Templates",
            "Templates/p_eventTextFirst/TextMeshPro Text:TMP", "Templates/p_eventText/TextMeshPro Text:TMP",
            "Templates/p_eventAnswer:Button", "Templates/p_eventAnswer/TextMeshPro Text:TMP", "Story:Scroll", "Story/storyLayoutRoot"));
        GameObject resolve = holder.FindByName("ResolveEvent");
        resolve.FindByName("Templates").SetActive(false);
        foreach (GridItemManager grid in resolve.GetComponentsInChildren<GridItemManager>(true))
        {
            grid.itemPrefab = Prefab(null, "Row", ".:Toggle");
        }
        ui.screens.Add(Prefab(typeof(TutorialEvent), "TutorialEvent"));
        // screens the event's narration waits for, never opened here
        ui.screens.Add(Prefab(null, "CardGameUI"));
        ui.screens.Add(Prefab(null, "ViewGroups"));
        ui.screens.Add(Prefab(typeof(PopupGeneral), "PopupGeneral", "HeadingLabel:TMP", "PopupText:TMP",
            "Button1:Button", "Button1/Label:TMP", "Button2:Button", "Button2/Label:TMP", "Button3:Button", "Button3/Label:TMP"));
        root.SetActive(true);
    }

    /// <summary>
    /// A prefab: the objects listed as "path:Component,Component" ("." the root), then cls with
    /// each serialised GameObject or component field linked to the object of the field's name
    /// (made at the root where there is none), carrying that component.
    /// </summary>
    internal static GameObject Prefab(Type cls, string name, params string[] objects)
    {
        GameObject root = UI(name, holder.transform);
        foreach (string line in objects)
        {
            string[] parts = line.Split(':');
            GameObject go = root;
            if (parts[0] != ".")
            {
                foreach (string part in parts[0].Split('/'))
                {
                    Transform child = null;
                    for (int i = 0; i < go.transform.childCount; i++)
                    {
                        if (go.transform.GetChild(i).name == part)
                        {
                            child = go.transform.GetChild(i);
                        }
                    }
                    go = child != null ? child.gameObject : UI(part, go.transform);
                }
            }
            if (parts.Length > 1)
            {
                foreach (string type in parts[1].Split(','))
                {
                    Type t = ComponentType(type);
                    if (go.GetComponent(t) == null)
                    {
                        go.AddComponent(t);
                    }
                }
            }
        }
        if (cls == null)
        {
            return root;
        }
        Component main = root.AddComponent(cls);
        for (Type t = cls; t != typeof(ScreenBase) && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                Type ft = f.FieldType;
                if (ft != typeof(GameObject) && !typeof(Component).IsAssignableFrom(ft))
                {
                    continue;
                }
                GameObject target = Below(root, f.Name) ?? UI(f.Name, root.transform);
                if (ft == typeof(GameObject))
                {
                    f.SetValue(main, target);
                    continue;
                }
                if (typeof(Transform).IsAssignableFrom(ft))
                {
                    f.SetValue(main, target.transform);
                    continue;
                }
                Type concrete = ft.IsAbstract ? typeof(TextMeshProUGUI) : ft;
                f.SetValue(main, target.GetComponent(ft) ?? target.AddComponent(concrete));
            }
        }
        return root;
    }

    internal static GameObject Below(GameObject root, string name)
    {
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
        {
            if (t.name == name && t != root.transform)
            {
                return t.gameObject;
            }
        }
        return null;
    }

    internal static Type ComponentType(string name)
    {
        switch (name)
        {
            case "TMP": return typeof(TextMeshProUGUI);
            case "Button": return typeof(Button);
            case "Toggle": return typeof(Toggle);
            case "Grid": return typeof(GridItemManager);
            case "Input": return typeof(TMP_InputField);
            case "Dropdown": return typeof(DropDownFilters);
            case "Scroll": return typeof(ScrollRect);
            case "Slider": return typeof(Slider);
            case "Image": return typeof(Image);
            case "RawImage": return typeof(RawImage);
        }
        throw new ArgumentException(name);
    }

    internal static GameObject UI(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        if (parent != null)
        {
            go.transform.SetParent(parent, false);
        }
        return go;
    }

    /// <summary>The open screen of that class, once it runs.</summary>
    internal static T Running<T>() where T : ScreenBase
    {
        T screen = null;
        Assert.True(EngineLoop.RunUntil(() =>
        {
            screen = UIManager.GetScreenByClass<T>();
            return screen != null && screen.stateStatus == State.StateStatus.Running;
        }, 20), typeof(T).Name + " did not open");
        return screen;
    }

    internal static void Click(ScreenBase screen, Selectable s)
    {
        Assert.True(s.interactable && s.gameObject.activeInHierarchy, s.name + " cannot be clicked on " + screen.name);
        UIManager.ClickFromScript(s);
        EngineLoop.RunFrames(3);
    }
}

/// <summary>
/// One single-player game started from the shipped data for the dev menu's tests (a new game takes
/// seconds), with HoneyDebug's world seed set as in the scene's inspector: the server and its
/// local client in PUN's offline mode, at the first player turn with its opening event answered.
/// The scene has no HUD, so the client's handling of server orders is off while the server
/// starts a turn (as GroupJobsTests does) and while an event other than the screen's own runs.
/// </summary>
public sealed class DevGame : IDisposable
{
    public const int Seed = 424242;
    internal readonly GameData Data;
    public readonly SPlayer Player;

    public DevGame()
    {
        Data = GameData.Load();
        try
        {
            TutorialDevTests.ForgetEarlierGames();
            BuildScene();
            HoneyDebug.Get().worldSeed = Seed;
            EngineLoop.Tick(); // the Start methods register the managers
            PlayerProfile profile = PlayerProfile.CreateProfile("Tester");
            PlayerProfile.selectedProfile = profile;
            profile.SetPrefferedGod(profile.GetPrefferedGod());
            profile.SetPrefferedTraits(new List<DBReference<DBDef.Trait>> { (DBDef.Trait)"TRAIT_CARD-ADD_CHARACTER_WARRIOR" });
            profile.chosenSubrace = "SUBRACE-HUM_WARRIOR";
            profile.chosenSex = "TAG-GENDER_FEMALE";
            profile.chosenImage = "hum_warrior_f1";
            profile.chosenName = "Vesna";
            Globals.SetDynamicData("Tutorial", 0);

            Fsm fsm = new GameObject("GameFSM").AddComponent<PlayMakerFSM>().Fsm;
            fsm.AddState("MainMenu", new FSMMainMenu(), new FSMStartNetworking());
            fsm.AddState("SP", new FSMSinglePlayer());
            fsm.AddState("LoopRoom", new FSMLoopRoom());
            fsm.AddState("LoadIntercept", new FSMLoadIntercept());
            fsm.AddState("GodsChosen", new FSMExitSPLobby());
            fsm.AddState("InGame", new FSMCoreGame(), new FSMClientCardGameConnector());
            fsm.AddTransition("MainMenu", "SinglePlayer", "SP");
            fsm.AddTransition("SP", "Connected", "LoopRoom");
            fsm.AddTransition("LoopRoom", "RoomJoined", "LoadIntercept");
            fsm.AddTransition("LoadIntercept", "NewGame", "GodsChosen");
            fsm.AddTransition("GodsChosen", "Advance", "InGame");
            EngineLoop.Tick();
            fsm.Event("SinglePlayer");
            Assert.True(GameData.RunUntil(() => fsm.ActiveStateName == "GodsChosen", 10), Data.Tail());
            Player = GameInstance.Get().GetPlayers().Single();
            PhotonManager.SendToServer(NOCSChosenGodPerks.GetLocalChoices());
            fsm.Event("Advance");
            SMTM turns = ServerManager.GetTurnManager();
            GameData.RunUntil(() => turns.GetState<SMTM_PlayerTurn>() != null || Data.Problems.Count > 0, 120);
            Assert.True(Data.Problems.Count == 0, Data.Tail());
            Client(false);
            Assert.True(GameData.RunUntil(() => turns.GetState<SMTM_PlayerTurn>().stateStatus == State.StateStatus.Running, 30), Data.Tail());
            // the opening event of the first turn, answered as its screen does
            PhotonManager.SendToServer(new NOCSAdventureAction { selectedOption = 0, fromNode = 2, toNode = 3 });
            Assert.True(GameData.RunUntil(() => AdventureManager.eventOwners.Count == 0, 10), Data.Tail());
            Client(true);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public Group MainGroup
    {
        get { return GameInstance.Get().GetPlayerGroups().First(g => g.ownerID == Player.ID && g.characters.Count > 0); }
    }

    /// <summary>The local client's handling of server orders on or off.</summary>
    public static void Client(bool on)
    {
        var field = typeof(ClientManager).GetField("clientMessageProcessor", BindingFlags.NonPublic | BindingFlags.Instance);
        field.SetValue(ClientManager.Get(), on ? new ClientMessageProcessor() : null);
    }

    public void Dispose()
    {
        RootNetworkManager.DestroyInstance();
        NOGameDifficultySettings.Clear();
        GroupSelectionManager.Clear();
        PlayerProfile.selectedProfile = null;
        Data.Dispose();
    }

    /// <summary>The objects of the game's scenes a new game's server and its local client reach, and the dev menu.</summary>
    private static void BuildScene()
    {
        new GameObject("EventSystem").AddComponent<EventSystem>();
        new GameObject("SaveManager").AddComponent<SaveManager>();

        GameObject worldGo = new GameObject("World");
        World world = worldGo.AddComponent<World>();
        worldGo.AddComponent<ForegroundFactory>();
        worldGo.AddComponent<TerrainMarkers>();
        TutorialDevTests.UI("Foreground", worldGo.transform);
        world.actorsRoot = TutorialDevTests.UI("ActorsRoot", worldGo.transform).transform;
        world.material = new Material((Shader)null);
        world.foregroundMaterial = new Material((Shader)null);
        world.riverDepth = new Texture2D(4, 4);
        world.worldSize = 30;
        new GameObject("IMG").AddComponent<RawImage>();

        // the camera with the water (it receives the map markers) and the fog of war
        GameObject rig = new GameObject("CameraRig");
        rig.AddComponent<Animator>();
        Camera camera = TutorialDevTests.UI("Main Camera", rig.transform).AddComponent<Camera>();
        TutorialDevTests.UI("Water", rig.transform).AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
        GameObject fow = TutorialDevTests.UI("FOW", rig.transform);
        fow.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
        fow.AddComponent<FOVShaderParams>().mainCamera = camera;
        rig.AddComponent<CameraControler>();

        // the screens: the loading screens NOCreatWorld opens by the player's god, the dev menu
        TutorialDevTests.holder = new GameObject("Prefabs");
        TutorialDevTests.holder.SetActive(false);
        GameObject uiRoot = TutorialDevTests.UI("UIRoot", null);
        uiRoot.SetActive(false);
        UIManager ui = uiRoot.AddComponent<UIManager>();
        ui.layerSource = TutorialDevTests.UI("Layer", uiRoot.transform);
        ui.layerSource.AddComponent<CanvasGroup>();
        foreach (string name in Enum.GetNames(typeof(UIManager.Screen)).Where(n => n.StartsWith("Loading")))
        {
            ui.screens.Add(TutorialDevTests.Prefab(typeof(Load), name, "ProgressBarHorizontal:Slider", "Loaded:TMP"));
        }
        ui.screens.Add(TutorialDevTests.Prefab(typeof(DevMenu), "DevMenu", "moduleDropdown:Dropdown", "eventDropdown:Dropdown",
            "scriptDropdown:Dropdown", "parameter2Dropdown:Dropdown", "parameter1:Input"));
        uiRoot.SetActive(true);

        // the map markers of groups, settlements and resources, one plain marker for every kind
        WorldUIMarkerManager markers = new GameObject("WorldUIMarkerManager").AddComponent<WorldUIMarkerManager>();
        GameObject marker = TutorialDevTests.Prefab(null, "Marker", "FactionIcon:RawImage", "Icon:RawImage", "Remaining:Image",
            "Difficulty:TMP", "SettlementName:TMP", "GroupCountBg/GroupCount:TMP", "GroupCountBg/ButtonPrevGroup:Button",
            "GroupCountBg/ButtonNextGroup:Button");
        foreach (FieldInfo field in typeof(WorldUIMarkerManager).GetFields().Where(f => f.FieldType == typeof(GameObject)))
        {
            field.SetValue(markers, marker);
        }

        new GameObject("PhotonManager").AddComponent<PhotonManager>();
    }
}

// HoneyDebug's flags and the dev menu (HUD F2) in a single-player game.
[Collection("Engine")]
public class DevMenuTests : IClassFixture<DevGame>
{
    private readonly DevGame game;

    public DevMenuTests(DevGame game)
    {
        this.game = game;
    }

    // HoneyDebug's world seed replaces the random one: the server sends it with the world's
    // creation and the map is generated from it.
    [Fact]
    public void HoneyDebugsWorldSeedIsTheGamesSeed()
    {
        Assert.Equal(DevGame.Seed, World.gameSeed);
    }

    // The dev menu lists the debug scripts of SCRIPT_PACK-DEBUG_SCRIPTS and the usable modules. It
    // starts the chosen event on the group selected on the map, for the group's owner, marked as
    // started from the menu; its script runs with the parameter's text: the item cargo's items go
    // to the selected group.
    [Fact]
    public void TheDevMenuStartsAnEventOnTheSelectedGroupAndRunsADebugScript()
    {
        int known = game.Data.Problems.Count;
        Group group = game.MainGroup;
        // the selection a click on the group's map marker makes (the scene has no HUD)
        PhotonManager.SendToServer(new NOCSRequestGroupDetails { group = group.ID, addEntityInfo = true });
        Assert.True(GameData.RunUntil(() => ClientGroupData.GetFor(group.ID) != null, 10), game.Data.Tail());
        typeof(GroupSelectionManager).GetField("selectedGroup", BindingFlags.NonPublic | BindingFlags.Instance)
            .SetValue(GroupSelectionManager.Get(), ClientGroupData.GetFor(group.ID));

        DevMenu menu = UIManager.GetOrOpen<DevMenu>(UIManager.Layer.Standard); // as HUD does on F2
        menu = TutorialDevTests.Running<DevMenu>();
        Assert.Equal(new[] { "Spawn items (item cargo name)" }, menu.scriptDropdown.GetOptionLabels());
        List<string> modules = menu.moduleDropdown.GetOptionLabels();
        Assert.Contains("mSample", modules);
        Assert.Contains("ChallengeTutorials", modules);
        menu.moduleDropdown.Choose(modules.IndexOf("mSample"));
        Assert.Equal(new[] { "Sample[-/-/-/-]" }, menu.eventDropdown.GetOptionLabels());

        DevGame.Client(false); // the event's screen needs the HUD
        try
        {
            TutorialDevTests.Click(menu, menu.triggerEvent);
            AdventureManager manager = ServerManager.Get().GetComponent<AdventureManager>();
            Assert.True(manager != null, game.Data.Tail());
            Assert.True(manager.devMode);
            Assert.Equal("mSample", manager.data.GetEvent().module.name);
            Assert.Same(group, manager.data.GetMainPlayerGroup(false));
            Assert.Equal(game.Player.ID, AdventureManager.eventOwners[manager]);
            Assert.True(EngineLoop.RunUntil(() => !UIManager.IsOpen(menu), 20));
            UnityEngine.Object.Destroy(manager);
            EngineLoop.Tick();
        }
        finally
        {
            DevGame.Client(true);
        }

        int before = group.items.Sum(i => i.count);
        menu = UIManager.GetOrOpen<DevMenu>(UIManager.Layer.Standard);
        menu = TutorialDevTests.Running<DevMenu>();
        menu.parameter1.text = "ITEM_CARGO-BASIC_FEW_RANDOM_ITEMS";
        TutorialDevTests.Click(menu, menu.triggerScript);
        Assert.InRange(group.items.Sum(i => i.count) - before, 1, 3);
        Assert.True(EngineLoop.RunUntil(() => !UIManager.IsOpen(menu), 20));
        // the messages the client left out while it was off are logged as such
        Assert.Empty(game.Data.Problems.Skip(known).Where(p => !p.Contains("ClientMessageProcessor is NULL")));
    }
}
