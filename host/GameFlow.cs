using System;
using HutongGames.PlayMaker;
using Thea2.Client;
using Thea2.Common;

namespace Host
{
    /// <summary>
    /// The two PlayMaker FSMs the scene asset held, rebuilt in code from the project's own FSM*
    /// actions: the main game flow (boot, menus, connecting, god selection, the game, clearing up)
    /// and the client turn manager, which runs only while a game is on (InGame and Tutorial
    /// start it once the HUD is open). Every event name comes from the game's code; the
    /// transitions follow how the screens and actions raise them (ref/jobs.md 1.6).
    /// </summary>
    public static class GameFlow
    {
        public const string Startup = "Startup";
        public const string MainMenu = "MainMenu";
        public const string InGame = "InGame";

        /// <summary>States the main FSM passes through on its own (loading, connecting, clearing up).</summary>
        public static readonly string[] WorkingStates =
        {
            Startup, "ProfileSync", "SP", "LoopRoom", "LoadIntercept", "HostPlayer", "JoinPlayer",
            "CreateRoom", "JoinRoom", "MPLoadIntercept", "Clearup"
        };

        /// <summary>Turn-manager states that wait for the game itself (the server's turn, the client catching up).</summary>
        public static readonly string[] WorkingTurnStates = { "InitTurn", "EndTurnPressed", "Cancelling", "EnemyTurn" };

        public static void BuildMain(Fsm fsm, PlayMakerFSM turnManager)
        {
            fsm.Name = "Game";
            // Both stores hold the variable from the start, so readers see NONE rather than an
            // untyped enum.
            fsm.Variables.GetFsmEnum(ConnectionModeSwitch.Variable).Value = PhotonManager.ConnectionMode.NONE;
            FsmVariables.GlobalVariables.GetFsmEnum(ConnectionModeSwitch.Variable).Value = PhotonManager.ConnectionMode.NONE;

            fsm.AddState(Startup, new FSMGameStartup());
            fsm.AddState("ProfileSync", new FSMProfileSync());
            fsm.AddState(MainMenu,
                new FSMCloseScreen { screen = UIManager.Screen.Lobby, close = FSMCloseScreen.Close.WhenEnter },
                new FSMMainMenu(),
                new FSMStartNetworking(),
                Open(UIManager.Screen.MainMenu),
                new ConnectionModeSwitch { resetOnEnter = true });
            fsm.AddState("Settings", Open(UIManager.Screen.Settings));
            fsm.AddState("LoadSave", Open(UIManager.Screen.LoadSave), new ConnectionModeSwitch());

            // single player
            fsm.AddState("SP", new FSMSinglePlayer());
            fsm.AddState("LoopRoom", new FSMLoopRoom());
            fsm.AddState("LoadIntercept", new FSMLoadIntercept());
            fsm.AddState("SelectGod", Open(UIManager.Screen.SelectGod));
            fsm.AddState("Difficulty", Open(UIManager.Screen.Difficulty));
            fsm.AddState("AssignGodPoints", Open(UIManager.Screen.AssignGodPoints));
            fsm.AddState("GodsChosen", Open(UIManager.Screen.GodsChosen), new FSMExitSPLobby());

            // multiplayer
            fsm.AddState("Host", Open(UIManager.Screen.Host));
            fsm.AddState("Join", Open(UIManager.Screen.Join));
            fsm.AddState("HostPlayer", new FSMMPHostPlayer());
            fsm.AddState("JoinPlayer", new FSMMPJoinPlayer());
            fsm.AddState("CreateRoom", new FSMMPCreateRoom());
            fsm.AddState("JoinRoom", new FSMMPJoinRoom());
            fsm.AddState("MPLoadIntercept", new FSMMPLoadIntercept());
            // The lobby stays open under the god selection screens and is closed on the way out.
            fsm.AddState("Lobby", Open(UIManager.Screen.Lobby, false));
            fsm.AddState("MPSelectGod", Open(UIManager.Screen.SelectGod));
            fsm.AddState("MPAssignGodPoints", Open(UIManager.Screen.AssignGodPoints));
            fsm.AddState("MPGodsChosen", Open(UIManager.Screen.GodsChosen));

            // the game
            fsm.AddState(InGame,
                new FSMCloseScreen { screen = UIManager.Screen.Lobby, close = FSMCloseScreen.Close.WhenEnter },
                new FSMCoreGame(),
                new FSMClientCardGameConnector(),
                new StartTurnManager { target = turnManager });
            // FSMTutorial last: the event it starts reaches the client at once (single player),
            // and FSMCoreGame must be there to take it.
            fsm.AddState("Tutorial",
                new FSMCoreGame(),
                new FSMClientCardGameConnector(),
                new FSMTutorial(),
                new StartTurnManager { target = turnManager });
            fsm.AddState("Clearup", new FSMGameClearup());

            fsm.AddTransition(Startup, FsmEvent.Finished.Name, "ProfileSync");
            fsm.AddTransition("ProfileSync", FsmEvent.Finished.Name, MainMenu);

            fsm.AddTransition(MainMenu, "GoToSettings", "Settings");
            fsm.AddTransition("Settings", "Back", MainMenu);
            fsm.AddTransition(MainMenu, "GoToLoadSave", "LoadSave");
            fsm.AddTransition("LoadSave", "Back", MainMenu);
            foreach (string from in new[] { MainMenu, "LoadSave" })
            {
                fsm.AddTransition(from, PhotonManager.ConnectionMode.SinglePlayer.ToString(), "SP");
                fsm.AddTransition(from, PhotonManager.ConnectionMode.Server.ToString(), "Host");
            }
            fsm.AddTransition(MainMenu, PhotonManager.ConnectionMode.Client.ToString(), "Join");

            fsm.AddTransition("SP", "Connected", "LoopRoom");
            fsm.AddTransition("LoopRoom", "RoomJoined", "LoadIntercept");
            fsm.AddTransition("LoadIntercept", "NewGame", "SelectGod");
            fsm.AddTransition("LoadIntercept", "StartTutorial", "Tutorial");
            fsm.AddTransition("LoadIntercept", "LoadGame", InGame);
            fsm.AddTransition("SelectGod", "DifficultySettings", "Difficulty");
            fsm.AddTransition("Difficulty", "Back", "SelectGod");
            fsm.AddTransition("Difficulty", "Advance", "SelectGod");
            fsm.AddTransition("SelectGod", "Advance", "AssignGodPoints");
            fsm.AddTransition("SelectGod", "Back", MainMenu);
            fsm.AddTransition("AssignGodPoints", "Advance", "GodsChosen");
            fsm.AddTransition("AssignGodPoints", "Back", "SelectGod");
            fsm.AddTransition("GodsChosen", "Advance", InGame);
            fsm.AddTransition("GodsChosen", "Back", "AssignGodPoints");

            fsm.AddTransition("Host", "Advance", "HostPlayer");
            fsm.AddTransition("Host", "Back", MainMenu);
            fsm.AddTransition("Join", "Advance", "JoinPlayer");
            fsm.AddTransition("Join", "Back", MainMenu);
            fsm.AddTransition("HostPlayer", "Connected", "CreateRoom");
            fsm.AddTransition("JoinPlayer", "Connected", "JoinRoom");
            fsm.AddTransition("CreateRoom", "RoomJoined", "Lobby");
            fsm.AddTransition("JoinRoom", "RoomJoined", "Lobby");
            foreach (string from in new[] { "HostPlayer", "JoinPlayer", "CreateRoom", "JoinRoom" })
            {
                fsm.AddTransition(from, "Back", MainMenu);
            }
            fsm.AddTransition("Lobby", "SelectGod", "MPSelectGod");
            // A hosted load goes on once the lobby holds the saved players (SaveBlock.ApplySettings
            // matches them by index); its "LoadGame" then finds the game started.
            fsm.AddTransition("Lobby", "Advance", "MPLoadIntercept");
            fsm.AddTransition("MPLoadIntercept", FsmEvent.Finished.Name, InGame);
            fsm.AddTransition("Lobby", "Back", MainMenu);
            fsm.AddTransition("MPSelectGod", "Advance", "MPAssignGodPoints");
            fsm.AddTransition("MPSelectGod", "Back", "Lobby");
            fsm.AddTransition("MPAssignGodPoints", "Advance", "MPGodsChosen");
            fsm.AddTransition("MPAssignGodPoints", "Back", "MPSelectGod");
            fsm.AddTransition("MPGodsChosen", "Advance", "Lobby");
            fsm.AddTransition("MPGodsChosen", "Back", "MPAssignGodPoints");

            fsm.AddTransition(InGame, "ExitToMM", "Clearup");
            fsm.AddTransition("Tutorial", "ExitToMM", "Clearup");
            fsm.AddTransition("Clearup", FsmEvent.Finished.Name, MainMenu);
            // A load from inside a game: the main menu state picks up the ConnectionMode that
            // SaveManager.Load sets next.
            fsm.AddTransition("Clearup", "LoadGame", MainMenu);
        }

        public static void BuildTurnManager(Fsm fsm)
        {
            fsm.Name = "ClientTurn";
            fsm.AddState("InitTurn", new FSMInitializeClientTurn());
            fsm.AddState("PlayerTurn", new FSMPlayerTurn());
            fsm.AddState("EndTurnPressed", new FSMEndTurnPressed());
            fsm.AddState("Cancelling", new FSMCancelling());
            fsm.AddState("EnemyTurn", new FSMEnemyTurn());

            fsm.AddTransition("InitTurn", FsmEvent.Finished.Name, "PlayerTurn");
            fsm.AddTransition("PlayerTurn", "EndTurn", "EndTurnPressed");
            fsm.AddTransition("EndTurnPressed", "EnemyTurnStart", "EnemyTurn");
            fsm.AddTransition("EndTurnPressed", "Cancel", "Cancelling");
            fsm.AddTransition("Cancelling", "CancelConfirmed", "PlayerTurn");
            fsm.AddTransition("Cancelling", "EnemyTurnStart", "EnemyTurn");
            fsm.AddTransition("EnemyTurn", "PlayerTurnStart", "PlayerTurn");
        }

        private static FSMOpenScreen Open(UIManager.Screen screen, bool closeWhenExit = true)
        {
            return new FSMOpenScreen { screen = screen, layer = UIManager.Layer.Standard, closeWhenExit = closeWhenExit };
        }
    }

    /// <summary>
    /// The FSM glue the scene asset held for the main menu's connection buttons: they only set
    /// the ConnectionMode variable (PhotonManager.InitializeX writes the FSM's own variable). Each
    /// frame this copies it to the PlayMaker global of the same name (which SelectGod reads) and,
    /// when it is not NONE, sends the event named as the mode (SinglePlayer, Server, Client).
    /// With resetOnEnter the state starts from NONE (both copies), so coming back to the main
    /// menu does not start the last mode again.
    /// </summary>
    public class ConnectionModeSwitch : FsmStateAction
    {
        public const string Variable = "ConnectionMode";

        public bool resetOnEnter;

        public override void OnEnter()
        {
            if (resetOnEnter)
            {
                Fsm.Variables.GetFsmEnum(Variable).Value = PhotonManager.ConnectionMode.NONE;
            }
            Check();
        }

        public override void OnUpdate()
        {
            Check();
        }

        private void Check()
        {
            Enum value = Fsm.Variables.GetFsmEnum(Variable).Value;
            PhotonManager.ConnectionMode mode = value is PhotonManager.ConnectionMode ? (PhotonManager.ConnectionMode)value : PhotonManager.ConnectionMode.NONE;
            FsmEnum global = FsmVariables.GlobalVariables.GetFsmEnum(Variable);
            if (!(global.Value is PhotonManager.ConnectionMode) || (PhotonManager.ConnectionMode)global.Value != mode)
            {
                global.Value = mode;
            }
            if (mode != PhotonManager.ConnectionMode.NONE)
            {
                Fsm.Event(mode.ToString());
            }
        }
    }

    /// <summary>
    /// Runs the client turn manager during a game: PlayMaker's "Enable FSM", started once the
    /// game's HUD is open (the turn actions drive the HUD's end-turn buttons; it opens when the
    /// world is ready). Leaving the state stops the FSM (OnExit of its state) and disables it, so
    /// it receives no broadcasts outside a game.
    /// </summary>
    public class StartTurnManager : FsmStateAction
    {
        public PlayMakerFSM target;

        public override void OnEnter()
        {
            OnUpdate();
        }

        public override void OnUpdate()
        {
            if (HUD.Get() == null)
            {
                return;
            }
            target.enabled = true;
            target.Fsm.Start();
            Finish();
        }

        public override void OnExit()
        {
            target.Fsm.Stop();
            target.enabled = false;
        }
    }
}
