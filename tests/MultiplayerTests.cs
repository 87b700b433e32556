using System.Collections.Generic;
using HutongGames.PlayMaker;
using System.IO;
using System.Linq;
using PrinoVio;
using PrinoVio.TerrainTypes;
using Thea2.Client;
using Thea2.Common;
using Thea2.General;
using Thea2.Server;
using Thea2.Server.Save;
using UnityEngine;
using Xunit;

// Multiplayer: the host program runs the game's server and its own client; the other players reach
// it through Photon, where the game's RootNetworkManager sends its packets (protobuf NetworkBase
// messages, numbered per player) as events. Here this process is the host, in a PUN room of its
// own, and the test plays the Photon relay and a second player, Bob (actor 2), on the wire.
[Collection("Engine")]
public class MultiplayerTests
{
    // Host and join, lobby: both players see each other with their game and database versions,
    // choose gods, and the game starts only once both are ready.
    [Fact]
    public void HostAndJoinerMeetInTheLobbyAndStartWhenBothAreReady()
    {
        using (GameData data = GameData.Load())
        {
            using (Wire wire = Wire.Host("Alice"))
            {
                Peer bob = wire.Join("Bob");

                // each lobby sends its versions and asks for the players (Lobby.OnStart)
                NOCSGameContentHash hash = new NOCSGameContentHash();
                hash.Gather();
                PhotonManager.SendToServer(hash);
                PhotonManager.SendToServer(new NOCSGetPlayers());
                NOCSGameContentHash bobHash = new NOCSGameContentHash();
                bobHash.Gather();
                bob.Send(bobHash);
                bob.Send(new NOCSGetPlayers());
                wire.Run(5);

                NOPLayerList seen = bob.Last<NOPLayerList>();
                Assert.Equal(new[] { "Alice", "Bob" }, seen.playerNames);
                Assert.Equal(new[] { 1, 2 }, seen.playerIDs);
                Assert.Equal(1, seen.host);
                Assert.Equal(DBVersionControl.GetDBVersion(), seen.dbHashes[1]);
                Assert.Equal(seen.dbHashes[0], seen.dbHashes[1]);
                Assert.Equal(seen.playerNames, ConnectionManager.GetPlayerList().playerNames);

                // gods, then Bob is ready: the lobby waits for the host
                PhotonManager.SendToServer(NOCSChosenGodPerks.GetLocalChoices());
                bob.Send(new NOCSChosenGodPerks { selectedGod = "GOD-LADA" });
                bob.Send(new NOCSLobbyReadyStatus(true));
                wire.Run(5);
                seen = bob.Last<NOPLayerList>();
                Assert.Equal(new[] { "GOD-SVAROG", "GOD-LADA" }, seen.playerGods);
                Assert.Equal(new[] { false, true }, seen.playersReady);
                Assert.Null(bob.Last<NOLobbyAdvance>());
                Assert.True(data.Problems.Count == 0, data.Tail());

                // the host ready too: both lobbies move on (the world generation it starts needs the
                // map scene, which this test has not)
                bool hostAdvanced = false;
                MHEventSystem.RegisterListener<NOLobbyAdvance>((s, e) => hostAdvanced = true, this);
                PhotonManager.SendToServer(new NOCSLobbyReadyStatus(true));
                wire.Run(5);
                Assert.NotNull(bob.Last<NOLobbyAdvance>());
                Assert.True(hostAdvanced);
                MHEventSystem.UnRegisterListenersLinkedToObject(this);
            }
        }
    }

    // A two-player game hosted from its save (ButtonHostLoad) with the main FSM as the program
    // builds it: the players meet in the lobby as the save lists them, and once both are ready the
    // load takes the session over (each saved player in his place, the saved game's id).
    [Fact]
    public void AHostedSaveGoesOnFromTheLobbyOnceBothSavedPlayersAreReady()
    {
        using (GameData data = GameData.Load())
        {
            using (Wire wire = Wire.Host("Alice"))
            {
                var save = new SaveBlock { gameUniqueID = 77, difficulty = NOGameDifficultySettings.Create(), players = new List<SPlayer>
                    { new SPlayer { ID = 1, Name = "Alice", chosenGod = (DBDef.God)"GOD-SVAROG" }, new SPlayer { ID = 2, Name = "Bob", chosenGod = (DBDef.God)"GOD-LADA" } } };
                string folder = Directory.CreateDirectory(Path.Combine(SaveManager.GetActiveProfileSavePath(true), "Duo")).FullName;
                SaveManager.SaveData(save, "Duo.sav", folder, false);
                UIWithPopup(typeof(Lobby));
                GameObject go = new GameObject("GameFSM");
                PlayMakerFSM main = go.AddComponent<GameFSM>().gameMainFSM = go.AddComponent<PlayMakerFSM>();
                Host.GameFlow.BuildMain(main.Fsm, go.AddComponent<PlayMakerFSM>());
                main.Fsm.StartState = "Lobby"; // where CreateRoom leaves the host
                EngineLoop.Tick();
                Globals.SetDynamicData("LoadSP", false);
                SaveManager.Get().ManagedLoadSaveGame(new SaveBlockMeta { saveName = "Duo", players = new List<string> { "Alice", "Bob" } });

                Peer bob = wire.Join("Bob");
                bob.Send(new NOCSLobbyReadyStatus(true));
                wire.Run(3);
                Assert.Equal(new[] { "GOD-SVAROG", "GOD-LADA" }, bob.Last<NOPLayerList>().playerGods);
                Assert.True(data.Problems.Count == 0, data.Tail());
                UIManager.ClickFromScript(UIManager.GetScreenByClass<Lobby>().GetSelectable<UnityEngine.UI.Button>("ButtonStart"));
                wire.Run(3);

                // the load then waits for the world (which needs the map scene, not built here)
                Assert.Equal("InGame", main.Fsm.ActiveStateName);
                Assert.Equal(77, GameInstance.Get().gameUniqueID);
                Assert.Same(bob.player, GameInstance.Get().GetPlayer(2).GetPhotonPlayer());
                Assert.Equal(SaveManager.Mode.Loading_Connected, SaveManager.Get().mode);
            }
        }
    }

    // A player who leaves the lobby (PUN tells the master) is dropped from the game; the others
    // get the list without him, and the server sends him nothing more.
    [Fact]
    public void APlayerLeavingTheLobbyIsDroppedFromThePlayerList()
    {
        using (GameData data = GameData.Load())
        {
            using (Wire wire = Wire.Host("Alice"))
            {
                Peer bob = wire.Join("Bob");
                Peer carol = wire.Join("Carol");
                Assert.Equal(new[] { "Alice", "Bob", "Carol" }, carol.Last<NOPLayerList>().playerNames);

                PhotonManager.Get().OnPhotonPlayerDisconnected(bob.player);
                int bobHad = bob.received.Count;
                carol.Send(new NOCSGetPlayers());
                wire.Run(3);

                Assert.Equal(new[] { "Alice", "Carol" }, carol.Last<NOPLayerList>().playerNames);
                Assert.Equal(new[] { 1, 3 }, ConnectionManager.GetPlayerList().playerIDs);
                Assert.Equal(new[] { 1, 3 }, GameInstance.Get().GetPlayersIDArray());
                Assert.Equal(bobHad, bob.received.Count);
                Assert.True(data.Problems.Count == 0, data.Tail());
            }
        }
    }

    // Photon may hand over a player's packets out of order: the host keeps each player's orders
    // in the order he numbered them, so his last word stands.
    [Fact]
    public void APlayersOrdersAreHandledInTheOrderHeSentThem()
    {
        using (GameData data = GameData.Load())
        {
            using (Wire wire = Wire.Host("Alice"))
            {
                Peer bob = wire.Join("Bob");
                byte[] ready = bob.Pack(new NOCSLobbyReadyStatus(true));
                byte[] notReady = bob.Pack(new NOCSLobbyReadyStatus(false));
                int lists = bob.received.OfType<NOPLayerList>().Count();
                bob.Deliver(notReady);
                wire.Run(3);
                Assert.Equal(lists, bob.received.OfType<NOPLayerList>().Count()); // waits for the first
                bob.Deliver(ready);
                wire.Run(3);
                Assert.Equal(new[] { false, false }, ConnectionManager.GetPlayerList().playersReady);
                // one list after each order: ready, then not ready
                Assert.Equal(new[] { true, false }, bob.received.OfType<NOPLayerList>().Skip(lists).Select(l => l.playersReady[1]));
                Assert.True(data.Problems.Count == 0, data.Tail());
            }
        }
    }

    // A message that supports deltas (here the fog of war) goes to a player in full the first
    // time and as its changes after that; the player rebuilds the whole from the one before.
    [Fact]
    public void AFogOfWarUpdateTravelsAsItsChangesAndIsRebuilt()
    {
        using (GameData data = GameData.Load())
        {
            using (Wire wire = Wire.Host("Alice"))
            {
                Peer bob = wire.Join("Bob");
                byte[] seen = new byte[64];
                seen[3] = 0x0f;
                PhotonManager.SendToPlayer(Fog(seen), bob.actor);
                seen[40] = 0xff;
                PhotonManager.SendToPlayer(Fog(seen), bob.actor);
                wire.Run(3);

                List<NetworkBase> fog = bob.packets.FindAll(m => ((NONetworkOrder)m).data is NOVisibilityArea);
                Assert.Equal(2, fog.Count);
                Assert.False(fog[0].useDelta);
                Assert.True(fog[1].useDelta);
                ClientFoW change = ((NOVisibilityArea)((NONetworkOrder)fog[1]).data).ClientFoW;
                Assert.Equal(NetType.Change.Add, change.Mode);
                Assert.Equal(new[] { (40 << 8) | 0xff }, change.changeData);
                Assert.Equal(seen, bob.Last<NOVisibilityArea>().ClientFoW.data);
                Assert.True(data.Problems.Count == 0, data.Tail());
            }
        }
    }

    // Co-op trade between two players whose groups share a hex: a request, the answer, the
    // offers; the goods change hands only when both confirm the same offer (a change after one
    // confirmed takes his confirmation back).
    [Fact]
    public void TwoPlayersTradeOnlyWhenBothConfirmTheSameOffer()
    {
        using (GameData data = GameData.Load())
        {
            using (Wire wire = Wire.Host("Alice"))
            {
                Peer bob = wire.Join("Bob");
                Peer carol = wire.Join("Carol");
                Vector3i at = new Vector3i(4, 4, -8);
                LandAt(at);
                Group bobs = PlayerGroup(bob.actor, at);
                Group carols = PlayerGroup(carol.actor, at);
                CountEntityBase goods = bobs.AddItem(ItemBase.SpawnItemForResource((DBDef.Resource)"RES-MEAT"), 5);
                int id = goods.item.Get().ID;

                // a request to a group elsewhere is called off, for the asker alone
            Group carolsAway = PlayerGroup(carol.actor, at + HexNeighbors.neighbours[0]);
            bob.Send(new NOCSTradeRequest { tradePosition = at, tradeGroup = bobs.ID, tradeTargetGroup = carolsAway.ID, status = NOCSTradeRequest.Status.Request });
            wire.Run(3);
            Assert.Equal(NOTradeRequest.Status.Cancelled, bob.Last<NOTradeRequest>().status);
            Assert.Null(carol.Last<NOTradeRequest>());

            // Bob's HUD asks Carol; her answer opens the trade for both
                bob.Send(new NOCSTradeRequest { tradePosition = at, tradeGroup = bobs.ID, tradeTargetGroup = carols.ID, status = NOCSTradeRequest.Status.Request });
                wire.Run(3);
                Assert.True(carol.Last<NOTradeRequest>() != null, data.Tail());
                Assert.Equal(NOTradeRequest.Status.Request_Waiting, carol.Last<NOTradeRequest>().status);
                carol.Send(new NOCSTradeAnswer { tradePosition = at, tradeGroup = bobs.ID, tradeTargetGroup = carols.ID, answer = NOCSTradeAnswer.Answer.Join });
                wire.Run(3);
                Assert.True(carol.Last<NOTradeUpdate>() != null, data.Tail());
                TradeCoopMaster trade = carol.Last<NOTradeUpdate>().tradeStatus;
                Assert.Equal(new[] { bob.actor, carol.actor }, new[] { trade.player1, trade.player2 });

                // Bob offers one, Carol confirms, Bob raises his offer: Carol's confirmation is gone
                bob.Send(Offer(bobs, id, 1));
                wire.Run(2);
                carol.Send(Finish(NOCSTradeUpdate.Finish.Confirm));
                wire.Run(2);
                bob.Send(Offer(bobs, id, goods.count));
                wire.Run(2);
                bob.Send(Finish(NOCSTradeUpdate.Finish.Confirm));
                wire.Run(2);
                trade = carol.Last<NOTradeUpdate>().tradeStatus;
                Assert.Equal(new[] { id }, trade.offeredItems1);
                Assert.Equal(TradeCoopMaster.Status.Confirmed, trade.playerStatus1);
                Assert.Equal(TradeCoopMaster.Status.Trading, trade.playerStatus2);
                Assert.Contains(bobs.items, o => o.item.Get().ID == id);

                // Carol confirms again: the goods go over and the trade ends for both
                int count = goods.count;
                carol.Send(Finish(NOCSTradeUpdate.Finish.Confirm));
                wire.Run(3);
                Assert.DoesNotContain(bobs.items, o => o.item.Get().ID == id);
                Assert.Equal(count, carols.items.Single().count);
                Assert.Null(bob.Last<NOTradeUpdate>().tradeStatus);
                Assert.Null(carol.Last<NOTradeUpdate>().tradeStatus);
                Assert.Empty(GameInstance.Get().GetPlayerTrades());
                Assert.True(data.Problems.Count == 0, data.Tail());
            }
        }
    }

    private static NOVisibilityArea Fog(byte[] data)
    {
        return new NOVisibilityArea { ClientFoW = new ClientFoW { worldDataX = 64, worldDataY = 8, data = (byte[])data.Clone() } };
    }

    /// <summary>The map (the World of the game's scene, which registers itself in Start) with one land hex.</summary>
    private static void LandAt(Vector3i at)
    {
        World world = new GameObject("World").AddComponent<World>();
        world.playableArea = new V3iRect(new Vector3i(0, 0, 0), new Vector3i(10, 10, -20));
        EngineLoop.Tick();
        world.hexes[at] = new DataCell
        {
            position = at,
            dataCellTerrainInfo = new DataCellTerrainInfo { terrainInfo = new TerrainInfo { type = TerrainInfo.Type.normal } },
        };
    }

    /// <summary>A player's group of one character on the hex.</summary>
    private static Group PlayerGroup(int owner, Vector3i at)
    {
        Group group = new Group();
        group.ownerID = owner;
        group.position = at;
        group.Register();
        Character.Instantiate(group, (DBDef.Subrace)"SUBRACE-HUM_WARRIOR", 1, true);
        return group;
    }

    private static NOCSTradeUpdate Offer(Group from, int item, int count)
    {
        return new NOCSTradeUpdate { player1 = 2, player2 = 3, sourceGroup = from.ID, tradeItem = item, tradeCount = count };
    }

    private static NOCSTradeUpdate Finish(NOCSTradeUpdate.Finish finish)
    {
        return new NOCSTradeUpdate { player1 = 2, player2 = 3, finish = finish };
    }

    // The MP overlay shows each other player (never oneself) with what he is doing, from the
    // players' status the server sends: playing, turn finished, in an event or a challenge; in the
    // enemy turn everyone not busy counts as finished.
    [Fact]
    public void TheOverlayShowsWhatTheOtherPlayersAreDoing()
    {
        using (GameData data = GameData.Load())
        {
            using (Wire wire = Wire.Host("Alice"))
            {
                Peer bob = wire.Join("Bob");
                Peer carol = wire.Join("Carol");
                bob.Send(new NOCSChosenGodPerks { selectedGod = "GOD-LADA" });
                carol.Send(new NOCSChosenGodPerks { selectedGod = "GOD-SVAROG" });
                new GameObject("AudioLibrary").AddComponent<AudioLibrary>();
                MPOverlay overlay = OpenOverlay();
                wire.Run(3);

                Status(false, NOGameplayPlayersStatus.Status.Normal, NOGameplayPlayersStatus.Status.EndTurn, NOGameplayPlayersStatus.Status.ResolvingEvent);
                wire.Run(2);
                Assert.Equal(new[] { "Bob", "Carol" }, overlay.players.Select(p => p.name.text));
                Assert.Equal("turnFinished", Shown(overlay.players[0]));
                Assert.Equal("inEvent", Shown(overlay.players[1]));

                Status(false, NOGameplayPlayersStatus.Status.EndTurn, NOGameplayPlayersStatus.Status.Normal, NOGameplayPlayersStatus.Status.Normal);
                wire.Run(2);
                Assert.Equal("playing", Shown(overlay.players[0]));
                Assert.Equal("playing", Shown(overlay.players[1]));

                Status(true, NOGameplayPlayersStatus.Status.Normal, NOGameplayPlayersStatus.Status.Normal, NOGameplayPlayersStatus.Status.ResolvingChallenge);
                wire.Run(2);
                Assert.Equal("turnFinished", Shown(overlay.players[0]));
                Assert.Equal("inChallenge", Shown(overlay.players[1]));
                Assert.True(data.Problems.Count == 0, data.Tail());
            }
        }
    }

    /// <summary>The players' status from the server (its turn states make it; here it is given), to every player.</summary>
    private static void Status(bool enemyTurn, params NOGameplayPlayersStatus.Status[] statuses)
    {
        PhotonManager.SendToAllPlayers(new NOGameplayPlayersStatus { enemyTurn = enemyTurn, playerStatusses = statuses.ToList() });
    }

    /// <summary>The overlay screen with two player slots, as its prefab has them.</summary>
    private static MPOverlay OpenOverlay()
    {
        GameObject prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        GameObject screen = UI("MPOverlay", prefabs.transform);
        var slots = new List<MPOPlayer>();
        for (int i = 0; i < 2; i++)
        {
            GameObject root = UI("Player" + i, screen.transform);
            slots.Add(new MPOPlayer
            {
                root = root,
                animation = root.AddComponent<Animator>(),
                name = UI("Name", root.transform).AddComponent<TMPro.TextMeshProUGUI>(),
                godIcon = UI("GodIcon", root.transform).AddComponent<UnityEngine.UI.RawImage>(),
                playing = UI("playing", root.transform),
                turnFinished = UI("turnFinished", root.transform),
                inEvent = UI("inEvent", root.transform),
                inChallenge = UI("inChallenge", root.transform),
            });
        }
        screen.AddComponent<MPOverlay>().players = slots.ToArray();

        GameObject uiRoot = UI("UIRoot", null);
        uiRoot.SetActive(false);
        UIManager ui = uiRoot.AddComponent<UIManager>();
        ui.layerSource = UI("Layer", uiRoot.transform);
        ui.screens.Add(screen);
        uiRoot.SetActive(true);
        EngineLoop.Tick();
        MPOverlay overlay = UIManager.Open<MPOverlay>(UIManager.Layer.HUD);
        EngineLoop.RunUntil(() => overlay.stateStatus == State.StateStatus.Running, 20);
        return overlay;
    }

    /// <summary>The one state shown on a slot.</summary>
    private static string Shown(MPOPlayer slot)
    {
        Assert.True(slot.root.activeSelf);
        return string.Join(",", new[] { slot.playing, slot.turnFinished, slot.inEvent, slot.inChallenge }.Where(o => o.activeSelf).Select(o => o.name));
    }

    // Joining, through the (local) Photon relay at the address and port typed for a self-hosted
    // server: a room name nobody hosts is refused with the game's warning, and its OK leads back
    // to the main menu.
    [Fact]
    public void JoiningARoomThatDoesNotExistIsRefused()
    {
        using (GameData data = GameData.Load())
        using (RelayServer relay = RelayServer.Start(0))
        {
            LeavePhoton();
            IPunTransport transport = PhotonNetwork.Transport;
            PhotonNetwork.Transport = new RelayTransport();
            Fsm fsm = null;
            try
            {
                PlayerPrefs.SetInt("HostType", 1); // the Join screen's self-hosted server
                PlayerPrefs.SetString("IPJoin", "127.0.0.1:" + relay.Port);
                new GameObject("SaveManager").AddComponent<SaveManager>();
                new GameObject("PhotonManager").AddComponent<PhotonManager>();
                UIWithPopup();
                PlayerProfile.selectedProfile = PlayerProfile.CreateProfile("Bob");
                Globals.SetDynamicData("Server Name", "NoSuchRoom"); // the Join screen's server name

                // the main FSM's join branch
                fsm = new GameObject("GameFSM").AddComponent<PlayMakerFSM>().Fsm;
                fsm.AddState("Join");
                fsm.AddState("JoinPlayer", new FSMMPJoinPlayer());
                fsm.AddState("JoinRoom", new FSMMPJoinRoom());
                fsm.AddState("Lobby");
                fsm.AddState("MainMenu");
                fsm.AddTransition("Join", "Advance", "JoinPlayer");
                fsm.AddTransition("JoinPlayer", "Connected", "JoinRoom");
                fsm.AddTransition("JoinRoom", "RoomJoined", "Lobby");
                fsm.AddTransition("JoinPlayer", "Back", "MainMenu");
                fsm.AddTransition("JoinRoom", "Back", "MainMenu");
                EngineLoop.Tick();
                fsm.Event("Advance"); // the Join screen's Continue

                PopupGeneral popup = null;
                GameData.RunUntil(() => (popup = UIManager.GetScreenByClass<PopupGeneral>()) != null && popup.stateStatus == State.StateStatus.Running, 20);
                Assert.True(popup != null, data.Tail());
                Assert.Equal("JoinRoom", fsm.ActiveStateName);
                Assert.Equal(Localization.Get("UI_ROOM_DOES_NOT_EXIST"), popup.gameObject.FindByName("PopupText").GetComponent<TMPro.TextMeshProUGUI>().text);
                UIManager.ClickFromScript(popup.gameObject.FindByName("Button3").GetComponent<UnityEngine.UI.Button>());
                Assert.Equal("MainMenu", fsm.ActiveStateName);
                Assert.True(data.Problems.Count == 0, data.Tail());
            }
            finally
            {
                fsm?.Stop();
                PhotonManager.Disconnect();
                PhotonNetwork.Transport = transport;
                PlayerProfile.selectedProfile = null;
            }
        }
    }

    /// <summary>PUN as at the program's start: out of any room (another test's offline game), not connected, no game running.</summary>
    private static void LeavePhoton()
    {
        if (PhotonNetwork.inRoom)
        {
            PhotonNetwork.LeaveRoom();
        }
        PhotonNetwork.Disconnect();
        PhotonNetwork.offlineMode = false;
        GameInstance.Clear();
        // a game another test left running (its FSM never left the in-game state)
        typeof(FSMCoreGame).GetField("instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
    }

    /// <summary>UIManager (in its scene) with the general popup and the screens of host/screens.txt given.</summary>
    private static void UIWithPopup(params System.Type[] screens)
    {
        GameObject prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        GameObject popup = UI("PopupGeneral", prefabs.transform);
        UI("HeadingLabel", popup.transform).AddComponent<TMPro.TextMeshProUGUI>();
        UI("PopupText", popup.transform).AddComponent<TMPro.TextMeshProUGUI>();
        foreach (string name in new[] { "Button1", "Button2", "Button3" })
        {
            GameObject button = UI(name, popup.transform);
            button.AddComponent<UnityEngine.UI.Button>();
            UI("Label", button.transform).AddComponent<TMPro.TextMeshProUGUI>();
        }
        popup.AddComponent<PopupGeneral>();

        GameObject root = UI("UIRoot", null);
        root.SetActive(false);
        UIManager ui = root.AddComponent<UIManager>();
        ui.layerSource = UI("Layer", root.transform);
        ui.screens.Add(popup);
        ui.screens.AddRange(screens.Select(t => new ScreenTable(prefabs.transform).Screen(t)));
        root.SetActive(true);
        EngineLoop.Tick();
    }

    private static GameObject UI(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        if (parent != null)
        {
            go.transform.SetParent(parent, false);
        }
        return go;
    }

    // -----------------------------------------------------------------------------------------

    /// <summary>
    /// The Photon relay between this process, the host (actor 1: PUN's offline room, the game's
    /// server and the host's own client), and the players who join (actors 2, 3), played by the
    /// test. The host's RootNetworkManager sends through Send; the host's own events come back to
    /// it on the next Run, as from the relay, and the others' go to their Peer.
    /// </summary>
    private sealed class Wire : System.IDisposable
    {
        private readonly List<KeyValuePair<int, KeyValuePair<byte, byte[]>>> queue = new List<KeyValuePair<int, KeyValuePair<byte, byte[]>>>();
        public readonly List<Peer> peers = new List<Peer>();

        /// <summary>The host program up to its lobby: Host screen's Continue, FSMMPHostPlayer, FSMMPCreateRoom.</summary>
        public static Wire Host(string name)
        {
            LeavePhoton();
            Wire wire = new Wire();
            new GameObject("SaveManager").AddComponent<SaveManager>();
            new GameObject("PhotonManager").AddComponent<PhotonManager>();
            EngineLoop.Tick();
            PlayerProfile profile = PlayerProfile.CreateProfile(name);
            PlayerProfile.selectedProfile = profile;
            profile.SetPrefferedGod("GOD-SVAROG");
            ConnectionManager.Initialize();
            Globals.SetDynamicData("Singleplayer Mode", false);

            PhotonManager.StartServer();
            EngineLoop.Tick();
            // the packets go to this relay (PhotonManager would pass PUN's RaiseEvent once
            // connected), and the room is made at once
            RootNetworkManager.Initialize(true, wire.Send);
            PhotonNetwork.offlineMode = true;
            PhotonManager.Get().StartServerRoom("Room1");
            wire.Run(2);
            return wire;
        }

        /// <summary>A player enters the room (PUN tells the master) and asks for the players' ids, as his RootNetworkManager does.</summary>
        public Peer Join(string name)
        {
            Peer peer = new Peer(peers.Count + 2, name);
            peers.Add(peer);
            PhotonManager.Get().OnPhotonPlayerConnected(peer.player);
            RootNetworkManager.HandleMessage((byte)RootNetworkManager.EMessageType.RequestPlayerList, null, peer.actor);
            Run(3);
            return peer;
        }

        public void Send(int target, byte type, byte[] content, bool reliable)
        {
            queue.Add(new KeyValuePair<int, KeyValuePair<byte, byte[]>>(target, new KeyValuePair<byte, byte[]>(type, content)));
        }

        /// <summary>Frames of the host, delivering what was sent after each.</summary>
        public void Run(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                EngineLoop.Tick();
                var sent = queue.ToList();
                queue.Clear();
                foreach (var packet in sent)
                {
                    if (packet.Key == 1)
                    {
                        RootNetworkManager.HandleMessage(packet.Value.Key, packet.Value.Value, 1);
                    }
                    else
                    {
                        peers.Find(p => p.actor == packet.Key)?.Receive(packet.Value.Key, packet.Value.Value);
                    }
                }
            }
        }

        /// <summary>Back to the main menu (FSMMainMenu): the network, server and client go.</summary>
        public void Dispose()
        {
            RootNetworkManager.DestroyInstance();
            PlayerProfile.selectedProfile = null;
        }
    }

    /// <summary>A joining player's side of the wire: his packets to the host and the orders he received.</summary>
    private sealed class Peer
    {
        public readonly int actor;
        public readonly PhotonPlayer player;
        private int sent;
        public readonly List<NOrder> received = new List<NOrder>();
        /// <summary>The last message of each key as it arrived (a delta repaired from the one before, as the client's RootNetworkManager does).</summary>
        public readonly Dictionary<string, NetworkBase> lastByKey = new Dictionary<string, NetworkBase>();
        public readonly List<NetworkBase> packets = new List<NetworkBase>();

        public Peer(int actor, string name)
        {
            this.actor = actor;
            player = new PhotonPlayer(false, actor, name);
        }

        /// <summary>An order to the server, delivered at once.</summary>
        public void Send(NOrder order)
        {
            Deliver(Pack(order));
        }

        /// <summary>An order to the server, packed as RootNetworkComponent packs it (the next message number for the host).</summary>
        public byte[] Pack(NOrder order)
        {
            NetworkBase message = (NetworkBase)order;
            message.keyID = message.GetKeyID();
            message.sender = actor;
            message.messageID = ++sent;
            using (MemoryStream stream = new MemoryStream())
            {
                ProtoBuf.Serializer.Serialize(stream, message);
                return stream.ToArray();
            }
        }

        /// <summary>A packet reaching the host, as the relay hands it over.</summary>
        public void Deliver(byte[] packet)
        {
            RootNetworkManager.HandleMessage((byte)RootNetworkManager.EMessageType.ClientToServer, packet, actor);
        }

        public void Receive(byte type, byte[] content)
        {
            if ((RootNetworkManager.EMessageType)type != RootNetworkManager.EMessageType.ServerToClient)
            {
                return;
            }
            NetworkBase message;
            using (MemoryStream stream = new MemoryStream(content))
            {
                message = ProtoBuf.Serializer.Deserialize<NetworkBase>(stream);
            }
            packets.Add(message.Clone());
            NetworkBase previous;
            if (message.SupportDelta())
            {
                if (message.useDelta && lastByKey.TryGetValue(message.keyID, out previous))
                {
                    message.RepairFromDelta(previous);
                }
                lastByKey[message.keyID] = message.Clone();
            }
            received.Add(((NONetworkOrder)message).data);
        }

        public T Last<T>() where T : NOrder
        {
            return received.OfType<T>().LastOrDefault();
        }
    }
}
