using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DBDef;
using HutongGames.PlayMaker;
using PrinoVio;
using Thea2.Client;
using Thea2.Common;
using Thea2.General;
using Thea2.Server;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Group = Thea2.Server.Group;

/// <summary>
/// One single-player game from the shipped data for all tests of the class (a new game takes
/// seconds): the server and its local client in PUN's offline mode, the main FSM in its game
/// state and the client turn FSM beside it, as the start builds them. The scene has the HUD, the
/// event screen and the popup as bare screens (an object per field), so the client's handling of
/// the turn orders runs as in the game: in single player the server waits on it (an order to the
/// own client is handled inside the server's send) and reads the turn it recorded.
/// </summary>
public sealed class MapGame : IDisposable
{
    internal readonly GameData Data;
    public readonly SPlayer Player;
    public readonly Fsm Main;
    public readonly Fsm Turn;
    /// <summary>The orders the local client received, in order.</summary>
    public readonly List<NOrder> Received = new List<NOrder>();

    public MapGame()
    {
        Data = GameData.Load();
        try
        {
            // frames of a sixtieth of a second, as the game runs them (the camera glides, waits
            // take their time)
            EngineLoop.fixedFrameTime = 1f / 60f;
            BuildScene();
            // one world for every run: the tests look for shores and far cells around the group
            HoneyDebug.Get().worldSeed = 2024;
            EngineLoop.Tick();
            PlayerProfile profile = PlayerProfile.CreateProfile("Tester");
            PlayerProfile.selectedProfile = profile;
            profile.SetPrefferedGod(profile.GetPrefferedGod());
            // two warriors: a group that can be split
            profile.SetPrefferedTraits(new List<DBReference<Trait>> { (Trait)"TRAIT_CARD-ADD_CHARACTER_WARRIOR", (Trait)"TRAIT_CARD-ADD_CHARACTER_WARRIOR" });
            profile.chosenSubrace = "SUBRACE-HUM_WARRIOR";
            profile.chosenSex = "TAG-GENDER_FEMALE";
            profile.chosenImage = "hum_warrior_f1";
            profile.chosenName = "Vesna";
            profile.tutorialTrigerred = Enumerable.Repeat(true, (int)PlayerProfile.TutorialScreens.MAX).ToArray();
            Globals.SetDynamicData("Tutorial", 0);
            // the bare screens log errors; the game shows the first error in a popup, which
            // would hold the client busy (as shown)
            TLog.Get().shownFirstLog = true;

            // the main FSM down its single-player branch (the god screens left out) and the turn FSM
            GameObject fsmGo = new GameObject("GameFSM");
            GameFSM gameFsm = fsmGo.AddComponent<GameFSM>();
            PlayMakerFSM main = fsmGo.AddComponent<PlayMakerFSM>();
            PlayMakerFSM turn = fsmGo.AddComponent<PlayMakerFSM>();
            turn.enabled = false;
            gameFsm.gameMainFSM = main;
            Main = main.Fsm;
            Main.AddState("MainMenu", new FSMMainMenu(), new FSMStartNetworking());
            Main.AddState("SP", new FSMSinglePlayer());
            Main.AddState("LoopRoom", new FSMLoopRoom());
            Main.AddState("LoadIntercept", new FSMLoadIntercept());
            Main.AddState("GodsChosen", new FSMExitSPLobby());
            Main.AddState("InGame", new FSMCoreGame(), new FSMClientCardGameConnector());
            Main.AddTransition("MainMenu", "SinglePlayer", "SP");
            Main.AddTransition("SP", "Connected", "LoopRoom");
            Main.AddTransition("LoopRoom", "RoomJoined", "LoadIntercept");
            Main.AddTransition("LoadIntercept", "NewGame", "GodsChosen");
            Main.AddTransition("GodsChosen", "Advance", "InGame");
            // leaving the game: the gameplay singletons are cleared (FSMGameClearup)
            Main.AddState("Clearup", new FSMGameClearup());
            Main.AddState("Left");
            Main.AddTransition("InGame", "ExitToMM", "Clearup");
            Main.AddTransition("Clearup", FsmEvent.Finished.Name, "Left");
            Turn = turn.Fsm;
            Turn.AddState("InitTurn", new FSMInitializeClientTurn());
            Turn.AddState("PlayerTurn", new FSMPlayerTurn());
            Turn.AddState("EndTurnPressed", new FSMEndTurnPressed());
            Turn.AddState("Cancelling", new FSMCancelling());
            Turn.AddState("EnemyTurn", new FSMEnemyTurn());
            Turn.AddTransition("InitTurn", FsmEvent.Finished.Name, "PlayerTurn");
            Turn.AddTransition("PlayerTurn", "EndTurn", "EndTurnPressed");
            Turn.AddTransition("EndTurnPressed", "EnemyTurnStart", "EnemyTurn");
            Turn.AddTransition("EndTurnPressed", "Cancel", "Cancelling");
            Turn.AddTransition("Cancelling", "CancelConfirmed", "PlayerTurn");
            Turn.AddTransition("Cancelling", "EnemyTurnStart", "EnemyTurn");
            Turn.AddTransition("EnemyTurn", "PlayerTurnStart", "PlayerTurn");
            EngineLoop.Tick();

            Main.Event("SinglePlayer");
            Assert.True(GameData.RunUntil(() => Main.ActiveStateName == "GodsChosen", 10), Data.Tail());
            Player = GameInstance.Get().GetPlayers().Single();
            PhotonManager.SendToServer(NOCSChosenGodPerks.GetLocalChoices());
            MHEventSystem.RegisterListener<NOrder>((sender, e) => { lock (Received) Received.Add((NOrder)sender); }, this);
            Main.Event("Advance");

            // the loading screen opens the HUD once the world is made; the turn FSM starts with it
            Assert.True(GameData.RunUntil(() => HUD.Get() != null || ServerProblems().Any(), 120), Data.Tail());
            turn.enabled = true;
            Turn.Start();
            Assert.True(GameData.RunUntil(() => PlayerTurnRunning() || ServerProblems().Any(), 60), Data.Tail());
            AnswerAdventures(); // the opening event of the first turn
            // Every faction likes the player (loyalty 100): its expeditions stay where they are in
            // the enemy turns (SMTM_EnemyTurn.MoveExpeditions), so no encounter breaks into the
            // tests; their own moves go round every other group.
            foreach (PrinoVio.Biome biome in World.worldBiomes.Where(b => b.factions != null))
            {
                foreach (EntityReference<Thea2.Server.Faction> faction in biome.factions)
                {
                    GameInstance.Get().sharedAttributes.SetBaseTo(faction.Get().source.Get().loyaltyTag, new FInt(100), true);
                }
            }
            Assert.True(GameData.RunUntil(() => Turn.ActiveStateName == "PlayerTurn", 10), "turn FSM in " + Turn.ActiveStateName + ", busy " + ClientManager.BusyFlags());
            Assert.Empty(ServerProblems());
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public SMTM Turns
    {
        get { return ServerManager.GetTurnManager(); }
    }

    /// <summary>The player's group holding the chosen character.</summary>
    public Group MainGroup
    {
        get { return GameInstance.Get().GetPlayerGroups().First(g => g.ownerID == Player.ID && g.characters.Any(c => c.Get().attributes.Contains(TAG.CHOSEN))); }
    }

    /// <summary>
    /// Errors from the server's side. The bare HUD and event screens log theirs (no list items,
    /// minimap or animations), which the game catches and goes on; a client error inside an order
    /// the server sends stops the server's step and shows here, as the server's state names it.
    /// </summary>
    public List<string> ServerProblems()
    {
        lock (Data.Problems)
        {
            return Data.Problems.Where(p => p.Contains("Thea2.Server") || p.Contains("SMTM") || p.Contains("AdventureManager")).Distinct().ToList();
        }
    }

    public bool PlayerTurnRunning()
    {
        SMTM_PlayerTurn turn = Turns.GetState<SMTM_PlayerTurn>();
        return turn != null && turn.stateStatus == State.StateStatus.Running && Turns.GetState<SMTM_EnemyTurn>() == null;
    }

    /// <summary>Sends an order as the local client does and runs a frame.</summary>
    public void Send(NOrder order)
    {
        PhotonManager.SendToServer(order);
        EngineLoop.Tick();
    }

    /// <summary>An order as the server receives it from the given player.</summary>
    public void Send(NOrder order, int sender)
    {
        ServerManager.Get().HandleMessage(new NONetworkOrder { sender = sender, data = order });
        EngineLoop.Tick();
    }

    /// <summary>The main group on land, not camping, with its points of a new turn.</summary>
    public Group FreshMainGroup()
    {
        Group group = MainGroup;
        group.stepPointsUntilNextEvent = int.MaxValue; // no random interrupt on the way
        if (group.camping)
        {
            Send(new NOCSGroupAction { group = group.ID, action = NOCSGroupAction.Action.BreakCamp });
        }
        if (!World.IsLand(group.position))
        {
            if (group.currentMp <= 0)
            {
                EndTurn();
            }
            Vector3i land = HexNeighbors.neighbours.Select(n => group.position + n).First(World.IsLand);
            Send(new NOCSEmbarkRequest { group = group.ID, position = land });
        }
        if (group.currentMp.ToInt() < group.GetCurentMaxMP())
        {
            EndTurn();
        }
        return group;
    }

    /// <summary>The main group moved (over turns if need be) to the nearest land cell beside the sea, with its points.</summary>
    public Group GroupOnTheShore()
    {
        Group group = FreshMainGroup();
        for (int i = 0; i < 10 && !IsShore(group.position); i++)
        {
            HashSet<Vector3i> obstacles = Occupied();
            Vector3i shore = Searcher.FindArea(new SearcherData(group.position, 200) { invalidLocations = obstacles }).First(IsShore);
            Send(new NOCSRequestMove { group = group.ID, path = Searcher.FindPath(new SearcherData(group.position, shore) { invalidLocations = obstacles }) });
            group = FreshMainGroup();
        }
        Assert.True(IsShore(group.position));
        return group;
    }

    /// <summary>The cells of every group that is not the player's, seen or not (paths go round them: a step onto one is an encounter).</summary>
    public HashSet<Vector3i> Occupied()
    {
        return new HashSet<Vector3i>(GameInstance.Get().GetEnemyGroups().Select(g => g.position));
    }

    public static bool IsShore(Vector3i cell)
    {
        return World.IsLand(cell) && World.GetHex(SeaBeside(cell)) != null;
    }

    /// <summary>A sea cell next to the cell, or a cell off the map if there is none.</summary>
    public static Vector3i SeaBeside(Vector3i cell)
    {
        return HexNeighbors.neighbours.Select(n => cell + n).Where(c => World.GetHex(c) != null && !World.IsLand(c)).DefaultIfEmpty(new Vector3i(short.MaxValue, 0, -short.MaxValue)).First();
    }

    public List<T> ReceivedSince<T>(int mark) where T : NOrder
    {
        lock (Received) return Received.Skip(mark).OfType<T>().ToList();
    }

    public int Mark
    {
        get { lock (Received) return Received.Count; }
    }

    /// <summary>
    /// Plays the events waiting on the client as a player does on the event screen: each node's
    /// first answer (the option and the nodes its output links), and the close button once the
    /// event has come to its end node; until none waits and the player is not busy with any.
    /// </summary>
    public void AnswerAdventures()
    {
        var answered = new HashSet<string>();
        Assert.True(GameData.RunUntil(() =>
        {
            List<NOAdventureStatus> waiting = FSMCoreGame.GetAdventuresWaiting();
            if (waiting.Count == 0)
            {
                return !AdventureManager.IsPlayerBusyByEvent(Player.ID);
            }
            NOAdventureStatus status = waiting[0];
            // the answers the screen offers: the available outputs of the story node visited last
            AdvEvent evt = AdventureLibrary.GetEvent(status.moduleName, status.advIndex);
            AdvNode node = status.visitedNodes == null || status.visitedNodes.Count == 0 ? null : evt.nodes.First(n => n.ID == status.visitedNodes.Last());
            int option = !(node is NodeAdventure) || status.availableOptions == null ? -1 : Enumerable.Range(0, node.outputs.Count).Where(k => status.availableOptions.Contains(k)).DefaultIfEmpty(-1).First();
            if (option >= 0)
            {
                if (answered.Add(status.identifierID + ":" + status.visitedNodes.Count))
                {
                    AdvOutput o = node.outputs[option];
                    PhotonManager.SendToServer(new NOCSAdventureAction { selectedOption = option, toNode = o.targetID, fromNode = o.ownerID });
                }
            }
            else if (node is NodeAdventureEnd)
            {
                ResolveEvent screen = UIManager.GetScreenByClass<ResolveEvent>();
                if (screen != null && screen.stateStatus == State.StateStatus.Running)
                {
                    UIManager.Close(screen);
                }
            }
            return false;
        }, 20), "busy " + AdventureManager.IsPlayerBusyByEvent(Player.ID) + " flags " + ClientManager.BusyFlags() + " screen " + (UIManager.GetScreenByClass<ResolveEvent>() == null ? "none" : UIManager.GetScreenByClass<ResolveEvent>().stateStatus.ToString()) + " waiting " + string.Join(",", FSMCoreGame.GetAdventuresWaiting().Select(w => w.moduleName + "#" + w.advIndex + " opts " + (w.availableOptions == null ? "null" : string.Join("/", w.availableOptions)) + " visited " + (w.visitedNodes == null ? "null" : string.Join("/", w.visitedNodes)))) + "\n" + string.Join("\n", Data.Log.Where(l => l.Contains("adventure") || l.Contains("Event") || l.Contains("event")).Reverse().Take(25).Reverse()));
    }

    /// <summary>
    /// Ends the turn as the HUD's end-turn toggle does and runs until the next player turn has
    /// started and the client turn FSM is back in PlayerTurn; events on the way are answered.
    /// Returns the turn FSM's states seen on the way, frame by frame.
    /// </summary>
    public List<string> EndTurn()
    {
        int turn = Turns.tunrIndex;
        var states = new List<string>();
        HUD.Get().tgEndTurn.isOn = true;
        Click(HUD.Get().tgEndTurn.gameObject);
        states.Add(Turn.ActiveStateName);
        Assert.True(GameData.RunUntil(() =>
        {
            states.Add(Turn.ActiveStateName);
            if (AdventureManager.IsPlayerBusyByEvent(Player.ID) || FSMCoreGame.GetAdventuresWaiting().Count > 0)
            {
                AnswerAdventures();
                states.Add(Turn.ActiveStateName);
            }
            return Turns.tunrIndex == turn + 1 && PlayerTurnRunning() && Turn.ActiveStateName == "PlayerTurn" || ServerProblems().Any();
        }, 30), "turn " + Turns.tunrIndex + " fsm " + Turn.ActiveStateName + " busy flags " + ClientManager.BusyFlags() + "\n" + Data.Tail(60));
        Assert.Empty(ServerProblems());
        return states;
    }

    /// <summary>
    /// A click on a map cell as a player makes it: the map scrolled to the cell (the camera
    /// centred on it and at rest), the mouse where the camera sees the cell's centre, the button
    /// pressed for a frame (down, then up), and the frames after it.
    /// </summary>
    public static void ClickCell(Vector3i cell, int button)
    {
        CameraControler.CenterAt(cell);
        Camera camera = Camera.main;
        Vector3 last = new Vector3(float.NaN, 0f, 0f);
        for (int i = 0; i < 600 && camera.transform.position != last; i++)
        {
            last = camera.transform.position;
            EngineLoop.Tick();
        }
        Vector3 viewport = camera.WorldToViewportPoint(cell.HexToWorld3D());
        Input.SetMousePosition(new Vector3(viewport.x * UnityEngine.Screen.width, viewport.y * UnityEngine.Screen.height, 0f));
        Input.PressMouseButton(button);
        EngineLoop.RunFrames(4);
    }

    public static string OpenScreens()
    {
        var layers = (System.Collections.IDictionary)typeof(UIManager).GetField("openScreensByLayer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(UIManager.Get());
        return string.Join(",", layers.Values.Cast<System.Collections.IEnumerable>().Where(l => l != null).SelectMany(l => l.Cast<object>()).Select(o => o.GetType().Name));
    }

    /// <summary>A click on a control (its handlers run at once; no frame is run).</summary>
    public static void Click(GameObject control)
    {
        UnityEngine.EventSystems.ExecuteEvents.Execute(control, new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current), UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler);
    }

    public void Dispose()
    {
        try
        {
            // as the pause menu's exit: the turn FSM stops with the game state, the game clears up
            if (Turn != null)
            {
                Turn.Stop();
            }
            if (Main != null && Main.ActiveStateName == "InGame")
            {
                GameFSM.SendEvent("ExitToMM");
                GameData.RunUntil(() => Main.ActiveStateName == "Left", 10);
            }
        }
        catch (Exception e)
        {
            Data.Problems.Add("clearing up: " + e);
        }
        MHEventSystem.UnRegisterListenersLinkedToObject(this);
        TLog.Get().shownFirstLog = false;
        EngineLoop.fixedFrameTime = 0f;
        RootNetworkManager.DestroyInstance();
        NOGameDifficultySettings.Clear();
        PlayerProfile.selectedProfile = null;
        Data.Dispose();
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    /// <summary>A screen prefab of the class: an object of each component or object field, as the prefab links them.</summary>
    private static GameObject Screen(GameObject assets, Type cls, params string[] animated)
    {
        GameObject screen = Child(assets, cls.Name);
        Component main = screen.AddComponent(cls);
        foreach (FieldInfo f in cls.GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            if (f.FieldType == typeof(GameObject))
            {
                f.SetValue(main, Child(screen, f.Name));
            }
            else if (typeof(Component).IsAssignableFrom(f.FieldType) && !f.FieldType.IsAbstract)
            {
                f.SetValue(main, Child(screen, f.Name).AddComponent(f.FieldType));
            }
            else if (f.FieldType == typeof(Material))
            {
                f.SetValue(main, new Material((Shader)null));
            }
        }
        foreach (string name in animated)
        {
            Child(screen, name).AddComponent<Animator>();
        }
        return screen;
    }

    /// <summary>The objects of the game's scenes that a new game's server and its local client reach.</summary>
    private static void BuildScene()
    {
        new GameObject("SaveManager").AddComponent<SaveManager>();
        new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
        new GameObject("AudioLibrary").AddComponent<AudioLibrary>();

        GameObject worldGo = new GameObject("World");
        World world = worldGo.AddComponent<World>();
        worldGo.AddComponent<ForegroundFactory>();
        worldGo.AddComponent<TerrainMarkers>();
        worldGo.AddComponent<MinimapTextures>().minimapColors = new Color[18];
        Child(worldGo, "Foreground");
        world.actorsRoot = Child(worldGo, "ActorsRoot").transform;
        world.material = new Material((Shader)null);
        world.foregroundMaterial = new Material((Shader)null);
        world.riverDepth = new Texture2D(4, 4);
        world.worldSize = 30;
        new GameObject("IMG").AddComponent<RawImage>();
        ImageLibrary images = ImageLibrary.Get();
        images.groupSelectionMarker = images.eventStartedEffect = images.secondaryTargetEffect = new GameObject("Marker");

        GameObject rig = new GameObject("CameraRig");
        rig.AddComponent<Animator>();
        GameObject cameraGo = Child(rig, "Main Camera");
        // looking down on the map, as the camera controller keeps it
        cameraGo.transform.localPosition = new Vector3(0f, 8f, -6f);
        cameraGo.transform.localRotation = Quaternion.Euler(50f, 0f, 0f);
        Camera camera = cameraGo.AddComponent<Camera>();
        Child(rig, "Water").AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
        GameObject fow = Child(rig, "FOW");
        fow.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
        fow.AddComponent<FOVShaderParams>().mainCamera = camera;
        rig.AddComponent<CameraControler>();

        GameObject uiRoot = new GameObject("UIRoot");
        uiRoot.SetActive(false);
        UIManager ui = uiRoot.AddComponent<UIManager>();
        ui.layerSource = Child(uiRoot, "Layer");
        ui.layerSource.AddComponent<CanvasGroup>();
        GameObject assets = new GameObject("Assets");
        assets.SetActive(false);
        foreach (string name in Enum.GetNames(typeof(UIManager.Screen)).Where(n => n.StartsWith("Loading")))
        {
            GameObject screen = Child(assets, name);
            screen.AddComponent<Load>();
            Child(screen, "ProgressBarHorizontal").AddComponent<Slider>();
            Child(screen, "Loaded").AddComponent<TMPro.TextMeshProUGUI>();
            ui.screens.Add(screen);
        }
        GameObject hud = Screen(assets, typeof(HUD), "RadialMenu", "QuestTracker");
        // the day cycle's dots, one per part of the day, named from 1
        GameObject dots = Child(hud.GetComponent<HUD>().dayTimeIconAnimator.gameObject, "RadialLayout");
        for (int i = 1; i <= (int)Thea2.GameplayUtils.DayCycle.MAX; i++)
        {
            Child(dots, i.ToString()).AddComponent<Animator>();
        }
        ui.screens.Add(hud);
        ui.screens.Add(Screen(assets, typeof(ResolveEvent)));
        ui.screens.Add(Screen(assets, typeof(PopupGeneral)));
        uiRoot.SetActive(true);

        WorldUIMarkerManager markers = new GameObject("WorldUIMarkerManager").AddComponent<WorldUIMarkerManager>();
        GameObject marker = Child(assets, "Marker");
        Child(marker, "FactionIcon").AddComponent<RawImage>();
        Child(marker, "Icon").AddComponent<RawImage>();
        Child(marker, "Remaining").AddComponent<Image>();
        Child(marker, "Difficulty").AddComponent<TMPro.TextMeshProUGUI>();
        Child(marker, "SettlementName").AddComponent<TMPro.TextMeshProUGUI>();
        GameObject count = Child(marker, "GroupCountBg");
        Child(count, "GroupCount").AddComponent<TMPro.TextMeshProUGUI>();
        Child(count, "ButtonPrevGroup").AddComponent<Button>();
        Child(count, "ButtonNextGroup").AddComponent<Button>();
        foreach (FieldInfo field in typeof(WorldUIMarkerManager).GetFields().Where(f => f.FieldType == typeof(GameObject)))
        {
            field.SetValue(markers, marker);
        }

        new GameObject("PhotonManager").AddComponent<PhotonManager>();
    }
}

// The jobs on the world map of a started single-player game, played through the orders the client
// sends and the server's ServerManager handles (ref/jobs.md 3.3): moving, embarking, camping,
// splitting and joining groups, and ending turns.
[Collection("Engine")]
public class MapJobsTests : IClassFixture<MapGame>
{
    private readonly MapGame game;

    public MapJobsTests(MapGame game)
    {
        this.game = game;
    }

    // The player selects the group (a left click on its cell) and right-clicks a cell beyond what
    // its points reach: FSMCoreGame plans the path (Searcher), cuts it where the move area ends
    // and sends it (NOCSRequestMove); the server walks it, paying each hex's cost
    // (Group.TravelPath), and the client moves its group (NOMove) and sees around it (fog of war).
    [Fact]
    public void AGroupGoesTowardsTheClickedCellAsFarAsItsMoveAreaReaches()
    {
        Group group = game.FreshMainGroup();
        Vector3i start = group.position;
        int points = group.currentMp.ToInt();
        ClientGroupData seen = ClientGroupData.GetFor(group.ID);
        Assert.Equal(start, seen.GetPos());
        Assert.Equal(points, (int)seen.Get().Mp);

        // a cell a few hexes past the move area whose way (as FSMCoreGame plans it) meets no
        // other group, and the part of that way inside the move area
        HashSet<Vector3i> occupied = game.Occupied();
        List<Vector3i> area = Searcher.FindArea(new SearcherData(start, points));
        List<Vector3i> way = null;
        Vector3i target = start;
        foreach (Vector3i cell in Searcher.FindArea(new SearcherData(start, points + 8) { invalidLocations = occupied }).AsEnumerable().Reverse())
        {
            target = cell;
            way = Searcher.FindPath(new SearcherData(start, cell) { invalidLocations = FSMCoreGame.Get().GetVisibleObstacles(start, cell) });
            if (way != null && !way.Any(occupied.Contains) && way.TakeWhile(area.Contains).Count() > 1 && !area.Contains(cell))
            {
                break;
            }
        }
        // FSMCoreGame sends the way up to the first cell outside the move area; the server walks
        // it while the points pay the next hex (the area is searched without the other groups in
        // the way, so a detour round them can cost more than the area allowed)
        List<Vector3i> sent = way.TakeWhile(area.Contains).ToList();
        Assert.True(sent.Count > 1 && sent.Count < way.Count, "no cell past the move area from " + start);
        List<Vector3i> walked = sent.Take(1).ToList();
        int cost = 0;
        for (int i = 1; i < sent.Count && cost + SearcherData.GetMovementCost(sent[i - 1], sent[i]) <= points; i++)
        {
            cost += SearcherData.GetMovementCost(sent[i - 1], sent[i]);
            walked.Add(sent[i]);
        }

        int mark = game.Mark;
        MapGame.ClickCell(start, 0);
        Assert.Same(seen, GroupSelectionManager.Get().GetSelectedGroup());
        MapGame.ClickCell(target, 1);

        Assert.Equal(walked.Last(), group.position);
        NOMove move = game.ReceivedSince<NOMove>(mark).Single(m => m.group == group.ID);
        Assert.Equal(walked, move.path);
        Assert.Equal(points - cost, group.currentMp.ToInt());
        Assert.Equal(walked.Last(), seen.GetPos());
        Assert.Equal(points - cost, (int)seen.Get().Mp);
        Assert.True(FOVShaderParams.GetInstance().GetClientFoW().GetValueAt(walked.Last()));
        Assert.Empty(game.ServerProblems());
    }

    // A move order with a path longer than the points pay is walked until the next hex costs more
    // than what is left; one that crosses the coast stops on the shore (the sea is reached by
    // embarking).
    [Fact]
    public void AMoveOrderStopsWhereThePointsRunOutOrTheLandEnds()
    {
        Group group = game.FreshMainGroup();
        Vector3i start = group.position;
        int points = group.currentMp.ToInt();
        HashSet<Vector3i> obstacles = game.Occupied();
        Vector3i far = Searcher.FindArea(new SearcherData(start, points + 4) { invalidLocations = obstacles }).Last();
        List<Vector3i> path = Searcher.FindPath(new SearcherData(start, far) { invalidLocations = obstacles });
        int paid = 0;
        int stop = 0;
        while (stop + 1 < path.Count && paid + SearcherData.GetMovementCost(path[stop], path[stop + 1]) <= points)
        {
            paid += SearcherData.GetMovementCost(path[stop], path[stop + 1]);
            stop++;
        }
        Assert.True(stop > 0 && stop < path.Count - 1);

        game.Send(new NOCSRequestMove { group = group.ID, path = path });
        Assert.Equal(path[stop], group.position);
        Assert.Equal(points - paid, group.currentMp.ToInt());

        // over the coast: from a shore cell the points reach, one step on to the sea
        group = game.FreshMainGroup();
        start = group.position;
        Vector3i shore = Searcher.FindArea(new SearcherData(start, group.currentMp.ToInt()) { invalidLocations = obstacles }).First(MapGame.IsShore);
        List<Vector3i> overTheCoast = Searcher.FindPath(new SearcherData(start, shore) { invalidLocations = obstacles });
        overTheCoast.Add(MapGame.SeaBeside(shore));
        game.Send(new NOCSRequestMove { group = group.ID, path = overTheCoast });
        Assert.Equal(shore, group.position);
        Assert.True(World.IsLand(group.position));
        Assert.Empty(game.ServerProblems());
    }

    // On the shore the group boards onto the sea beside it (NOCSEmbarkRequest): it is moved there
    // with its points spent, and the client sees it afloat. Next turn it has its sea points and
    // lands the same way. A request to a cell of its own kind (land from land) does nothing.
    [Fact]
    public void AGroupEmbarksOntoTheSeaAndLandsAgain()
    {
        Group group = game.GroupOnTheShore();
        Vector3i shore = group.position;
        Vector3i sea = MapGame.SeaBeside(shore);

        Vector3i inland = HexNeighbors.neighbours.Select(n => shore + n).FirstOrDefault(c => World.IsLand(c) && SearcherData.GetMovementCost(shore, c) > 0);
        if (World.GetHex(inland) != null)
        {
            game.Send(new NOCSEmbarkRequest { group = group.ID, position = inland });
            Assert.Equal(shore, group.position);
            Assert.True(group.currentMp > 0);
        }

        int mark = game.Mark;
        game.Send(new NOCSEmbarkRequest { group = group.ID, position = sea });
        Assert.Equal(sea, group.position);
        Assert.Equal(0, group.currentMp.ToInt());
        NOMove move = game.ReceivedSince<NOMove>(mark).Single(m => m.group == group.ID);
        Assert.Equal(new List<Vector3i> { shore, sea }, move.path);
        Assert.Equal(sea, ClientGroupData.GetFor(group.ID).GetPos());

        game.EndTurn();
        Assert.False(World.IsLand(group.position));
        Assert.Equal(group.GetCurentMaxMP(), group.mp.ToInt());
        game.Send(new NOCSEmbarkRequest { group = group.ID, position = shore });
        Assert.Equal(shore, group.position);
        Assert.True(World.IsLand(group.position));
        Assert.Equal(0, group.currentMp.ToInt());
        Assert.Empty(game.ServerProblems());
    }

    // The HUD's camp button sets up camp (NOCSGroupAction SetupCamp): the group camps and the
    // client is told to open its gathering; breaking camp ends it. A camp is set up once.
    [Fact]
    public void AGroupSetsUpCampAndBreaksIt()
    {
        Group group = game.FreshMainGroup();
        Assert.False(group.camping);
        int mark = game.Mark;
        game.Send(new NOCSGroupAction { group = group.ID, action = NOCSGroupAction.Action.SetupCamp });
        Assert.True(group.camping);
        NOVisibleMapGroups update = game.ReceivedSince<NOVisibleMapGroups>(mark).Single();
        Assert.Equal(group.ID, update.openGatheringForGroup);
        Assert.True(ClientGroupData.GetFor(group.ID).Get().Camping);

        mark = game.Mark;
        game.Send(new NOCSGroupAction { group = group.ID, action = NOCSGroupAction.Action.SetupCamp });
        Assert.Empty(game.ReceivedSince<NOVisibleMapGroups>(mark));

        game.Send(new NOCSGroupAction { group = group.ID, action = NOCSGroupAction.Action.BreakCamp });
        Assert.False(group.camping);
        Assert.False(ClientGroupData.GetFor(group.ID).Get().Camping);
        Assert.Empty(game.ServerProblems());
    }

    // A character is moved into a new group on the same cell (the inventory's transfer,
    // NOCSTransferItemsBulk to a group the client made up), and the two groups join again
    // (NOCSJoinGroups): the characters go to one group and the other is removed. Groups on
    // different cells, or a join asked by another player, stay apart.
    [Fact]
    public void ACharacterSplitOffIntoANewGroupJoinsTheFirstAgain()
    {
        Group group = game.FreshMainGroup();
        Character other = group.GetCharactersAsList().First(c => !c.attributes.Contains(TAG.CHOSEN));
        int before = GameInstance.Get().GetPlayerGroups().Count;
        int virtualGroup = int.MaxValue - 5;
        game.Send(new NOCSTransferItemsBulk
        {
            transferData = new List<Multitype<int, int, int>> { new Multitype<int, int, int>(virtualGroup, other.ID, 1) },
            pos = group.position,
        });
        Group split = other.GetGroup();
        Assert.NotSame(group, split);
        Assert.Equal(before + 1, GameInstance.Get().GetPlayerGroups().Count);
        Assert.Equal(group.position, split.position);
        Assert.Equal(game.Player.ID, split.ownerID);
        Assert.Single(group.characters);
        Assert.NotNull(ClientGroupData.GetFor(split.ID));

        // asked by a player who does not own them
        game.Send(new NOCSJoinGroups { group1 = split.ID, group2 = group.ID }, game.Player.ID + 1);
        Assert.Same(split, other.GetGroup());

        // on different cells
        Vector3i home = split.position;
        split.stepPointsUntilNextEvent = int.MaxValue;
        HashSet<Vector3i> occupied = game.Occupied();
        Vector3i step = HexNeighbors.neighbours.Select(n => home + n).First(c => !occupied.Contains(c) && SearcherData.GetMovementCost(home, c) > 0 && SearcherData.GetMovementCost(home, c) + SearcherData.GetMovementCost(c, home) <= split.currentMp.ToInt());
        game.Send(new NOCSRequestMove { group = split.ID, path = new List<Vector3i> { home, step } });
        Assert.True(step == split.position, "mp " + split.mp + " cur " + split.currentMp + " max " + split.GetCurentMaxMP() + " cost " + SearcherData.GetMovementCost(home, step) + "\n" + game.Data.Tail(20));
        game.Send(new NOCSJoinGroups { group1 = split.ID, group2 = group.ID });
        Assert.Same(split, other.GetGroup());

        game.Send(new NOCSRequestMove { group = split.ID, path = new List<Vector3i> { step, home } });
        Assert.True(home == split.position, "mp " + split.mp + " cur " + split.currentMp + " costs " + SearcherData.GetMovementCost(home, step) + "," + SearcherData.GetMovementCost(step, home) + "\n" + game.Data.Tail(15));
        int mark = game.Mark;
        int splitID = split.ID;
        game.Send(new NOCSJoinGroups { group1 = split.ID, group2 = group.ID });
        Assert.Same(group, other.GetGroup());
        Assert.Equal(2, group.characters.Count);
        Assert.Equal(before, GameInstance.Get().GetPlayerGroups().Count);
        Assert.DoesNotContain(split, GameInstance.Get().GetPlayerGroups());
        Assert.Contains(game.ReceivedSince<NOGroupDetails>(mark), d => d.Group == splitID && d.Removed);
        Assert.Null(ClientGroupData.GetFor(splitID));
        Assert.Empty(game.ServerProblems());
    }

    // The HUD's next and previous group buttons with no group selected (the selected one went
    // out of sight or was removed) select one of the player's groups.
    [Fact]
    public void TheGroupButtonsSelectAGroupWhenNoneIsSelected()
    {
        game.FreshMainGroup();
        GroupSelectionManager.Get().Unselect();
        MapGame.Click(HUD.Get().btNextGroup.gameObject);
        Assert.Equal(game.Player.ID, GroupSelectionManager.Get().GetSelectedGroup()?.GetOwnerID());

        GroupSelectionManager.Get().Unselect();
        MapGame.Click(HUD.Get().btPrevGroup.gameObject);
        Assert.Equal(game.Player.ID, GroupSelectionManager.Get().GetSelectedGroup()?.GetOwnerID());
    }

    // The HUD's end-turn toggle (NOCSClientMessage EndTurnOn): the client turn FSM goes through
    // EndTurnPressed and EnemyTurn, the server runs the enemy turn (SMTM_EnemyTurn) and starts the
    // next player turn (SMTM_PlayerTurn): the group eats, its points are back, the turn counter
    // moves on and the client gets the new turn (NONewTurn) and its summary (NOTurnSummary).
    [Fact]
    public void EndingTheTurnRunsTheEnemyTurnAndStartsTheNext()
    {
        Group group = game.FreshMainGroup();
        group.currentMp = FInt.ZERO;
        ItemResource meat = ItemBase.resourceToItem[(Resource)"RES-MEAT"];
        group.AddItem(meat.Clone<ItemResource>(true), 3, true);
        int food = group.items.Where(i => i.GetItem().attributes.Contains(TAG.FOOD)).Sum(i => i.count);
        int turn = game.Turns.tunrIndex;
        int mark = game.Mark;

        List<string> states = game.EndTurn();

        Assert.True(new[] { "EndTurnPressed", "EnemyTurn", "PlayerTurn" }.SequenceEqual(states.Distinct()), string.Join(",", states));
        Assert.Equal(turn + 1, game.Turns.tunrIndex);
        Assert.Equal(turn + 1, game.ReceivedSince<NONewTurn>(mark).Single().turnNumber);
        Assert.Equal(turn + 1, FSMCoreGame.GetTurnData().turnNumber);
        Assert.Single(game.ReceivedSince<NOTurnSummary>(mark));
        Assert.Equal(group.GetCurentMaxMP(), group.currentMp.ToInt());
        Assert.Equal(group.GetCurentMaxMP(), (int)ClientGroupData.GetFor(group.ID).Get().Mp);
        Assert.Equal(food - group.characters.Count, group.items.Where(i => i.GetItem().attributes.Contains(TAG.FOOD)).Sum(i => i.count));
        Assert.All(group.GetCharactersAsList(), c => Assert.Equal(1, c.foodQuality));
        Assert.True(GameInstance.Get().sharedAttributes.GetBase(Thea2.GameplayUtils.CalculateIsDay(turn + 1) ? TAG.DAY : TAG.NIGHT) > 0);
        Assert.True(GameInstance.Get().sharedAttributes.GetBase(Thea2.GameplayUtils.CalculateSeason(turn + 1)) > 0);
    }

    // With another player still playing, a player who ended the turn takes it back (the HUD's
    // cancel: the turn FSM's Cancel, NOCSClientMessage EndTurnOff): the enemy turn does not come,
    // and the turn FSM is back in PlayerTurn (FSMCancelling's CancelConfirmed).
    [Fact]
    public void EndingTheTurnIsTakenBackWhileAnotherPlayerPlays()
    {
        game.FreshMainGroup();
        SPlayer other = new SPlayer(new PhotonPlayer(false, game.Player.ID + 1, "Other"));
        GameInstance.Get().players.Add(other);
        try
        {
            int turn = game.Turns.tunrIndex;
            SMTM_PlayerTurn playerTurn = game.Turns.GetState<SMTM_PlayerTurn>();
            HUD.Get().tgEndTurn.isOn = true;
            MapGame.Click(HUD.Get().tgEndTurn.gameObject);
            EngineLoop.RunFrames(3);
            Assert.Equal("EndTurnPressed", game.Turn.ActiveStateName);
            Assert.Contains(game.Player.ID, playerTurn.playersWhoEndTurn);
            Assert.True(HUD.Get().btCancelEndTurn.gameObject.activeSelf);

            MapGame.Click(HUD.Get().btCancelEndTurn.gameObject);
            EngineLoop.RunFrames(3);
            Assert.True("PlayerTurn" == game.Turn.ActiveStateName, game.Turn.ActiveStateName + " busy " + ClientManager.BusyFlags() + " screens " + MapGame.OpenScreens() + "\n" + game.Data.Tail(25));
            Assert.Empty(playerTurn.playersWhoEndTurn);
            Assert.Same(playerTurn, game.Turns.GetState<SMTM_PlayerTurn>());
            Assert.Null(game.Turns.GetState<SMTM_EnemyTurn>());
            Assert.Equal(turn, game.Turns.tunrIndex);
            Assert.False(ClientManager.BusyByFlag(ClientManager.EBusy.EndingTurn));
        }
        finally
        {
            GameInstance.Get().players.Remove(other);
        }
        Assert.Empty(game.ServerProblems());
    }
}
