using System.Collections.Generic;
using System.Linq;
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

// A single-player game runs its server in the program: the main menu's New game starts it with PUN
// offline, joins the player to a local room, and the god screens end by asking it to start.
[Collection("Engine")]
public class NewGameTests
{
    // From the shipped data: the server generates the world, places the player's starting group
    // made of the chosen traits' characters on its land and opens the first player turn.
    [Fact]
    public void NewSinglePlayerGameGivesThePlayerAGroupOnTheGeneratedWorld()
    {
        using (GameData data = GameData.Load())
        try
        {
            BuildScene();
            EngineLoop.Tick(); // the scene's Start methods register the managers
            PlayerProfile profile = PlayerProfile.CreateProfile("Tester");
            PlayerProfile.selectedProfile = profile;
            profile.SetPrefferedGod(profile.GetPrefferedGod());
            profile.SetPrefferedTraits(new List<DBReference<Trait>> { (Trait)"TRAIT_CARD-ADD_CHARACTER_WARRIOR" });
            profile.chosenSubrace = "SUBRACE-HUM_WARRIOR";
            profile.chosenSex = "TAG-GENDER_FEMALE";
            profile.chosenImage = "hum_warrior_f1";
            profile.chosenName = "Vesna";
            Globals.SetDynamicData("Tutorial", 0); // as the main menu leaves it

            // the main FSM from the main menu down its single-player branch, the god screens left out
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
            fsm.Event("SinglePlayer"); // New game: ConnectionMode SinglePlayer
            Assert.True(GameData.RunUntil(() => fsm.ActiveStateName == "GodsChosen", 10), data.Tail());
            SPlayer player = GameInstance.Get().GetPlayers().Single();

            // GodsChosen's advance sends the choices; leaving it sends NOCSStartSingleplayer
            PhotonManager.SendToServer(NOCSChosenGodPerks.GetLocalChoices());
            fsm.Event("Advance");
            // Up to the first player turn it is the server's work: the world, the start, the factions.
            // The turn's start then goes on to the client's HUD, which this scene has not.
            SMTM turns = ServerManager.GetTurnManager();
            GameData.RunUntil(() => turns.GetState<SMTM_PlayerTurn>() != null || data.Problems.Count > 0, 120);
            Assert.True(data.Problems.Count == 0, data.Tail());
            Assert.True(GameData.RunUntil(() => IsRunning(turns.GetState<SMTM_PlayerTurn>()), 30), data.Tail());

            Group group = GameInstance.Get().GetPlayerGroups().Single(g => g.ownerID == player.ID);
            Character chosen = group.GetCharactersAsList().Single();
            Assert.Equal("Vesna", chosen.name);
            Assert.Equal("SUBRACE-HUM_WARRIOR", chosen.subrace.Get().dbName);
            Assert.True(World.IsLand(group.position));
            Assert.Equal(6, World.worldBiomes.Count);
            Assert.Same(World.worldBiomes[0], World.GetHex(group.position).biome);
        }
        finally
        {
            // as the main menu does on return: the server, the client and PUN's offline room go
            RootNetworkManager.DestroyInstance();
            NOGameDifficultySettings.Clear();
            PlayerProfile.selectedProfile = null;
        }
    }

    private static bool IsRunning(State s)
    {
        return s != null && s.stateStatus == State.StateStatus.Running;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    /// <summary>The objects of the game's scenes that a new game's server and its local client reach.</summary>
    internal static void BuildScene()
    {
        new GameObject("SaveManager").AddComponent<SaveManager>();

        GameObject worldGo = new GameObject("World");
        World world = worldGo.AddComponent<World>();
        worldGo.AddComponent<ForegroundFactory>();
        worldGo.AddComponent<TerrainMarkers>();
        Child(worldGo, "Foreground");
        world.actorsRoot = Child(worldGo, "ActorsRoot").transform;
        world.material = new Material((Shader)null);
        world.foregroundMaterial = new Material((Shader)null);
        world.riverDepth = new Texture2D(4, 4);
        world.worldSize = 30;
        new GameObject("IMG").AddComponent<RawImage>();

        // the camera with the water (it receives the map markers) and the fog of war
        GameObject rig = new GameObject("CameraRig");
        rig.AddComponent<Animator>();
        Camera camera = Child(rig, "Main Camera").AddComponent<Camera>();
        Child(rig, "Water").AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
        GameObject fow = Child(rig, "FOW");
        fow.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
        fow.AddComponent<FOVShaderParams>().mainCamera = camera;
        rig.AddComponent<CameraControler>();

        // the screens' manager with the loading screens, which NOCreatWorld opens by the player's god
        GameObject uiRoot = new GameObject("UIRoot");
        uiRoot.SetActive(false);
        UIManager ui = uiRoot.AddComponent<UIManager>();
        ui.layerSource = Child(uiRoot, "Layer");
        ui.layerSource.AddComponent<CanvasGroup>();
        GameObject assets = new GameObject("Assets");
        assets.SetActive(false);
        foreach (string name in System.Enum.GetNames(typeof(UIManager.Screen)).Where(n => n.StartsWith("Loading")))
        {
            GameObject screen = Child(assets, name);
            screen.AddComponent<Load>();
            Child(screen, "ProgressBarHorizontal").AddComponent<Slider>();
            Child(screen, "Loaded").AddComponent<TMPro.TextMeshProUGUI>();
            ui.screens.Add(screen);
        }
        uiRoot.SetActive(true);

        // the map markers of groups, settlements and resources, one plain marker for every kind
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
        foreach (var field in typeof(WorldUIMarkerManager).GetFields().Where(f => f.FieldType == typeof(GameObject)))
        {
            field.SetValue(markers, marker);
        }

        new GameObject("PhotonManager").AddComponent<PhotonManager>();
    }
}
