using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DBDef;
using HutongGames.PlayMaker;
using PrinoVio;
using Thea2;
using Thea2.Client;
using Thea2.Common;
using Thea2.General;
using Thea2.Server;
using Thea2.Server.Save;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Group = Thea2.Server.Group;

// Saving, loading and leaving a single-player game, as its player does it from the game's
// screens: the server and the local client run in the program (PUN offline), the main FSM goes
// through the states the scene's FSM has for it, and the screens are the plain prefabs of
// host/screens.txt.
[Collection("Engine")]
public class SaveJobsTests
{
    // The Save screen writes the game and its listing; the turn that becomes turn 2 (and every
    // fourth after it) is saved on its own as the autosave.
    [Fact]
    public void TheSaveScreenWritesTheGameAndTurnTwoIsAutosaved()
    {
        using (SaveGame game = SaveGame.New())
        {
            Assert.Empty(SaveManager.GetSaveDatas(true));
            game.EndTurn(2);
            SaveBlockMeta autosave = SaveManager.GetSaveDatas(true).Single().t1;
            Assert.Equal(new object[] { "Autosave", 2, "Tester" }, new object[] { autosave.saveName, autosave.turn, autosave.players.Single() });
            game.EndTurn(3);
            Assert.Single(SaveManager.GetSaveDatas(true)); // turn 3 is not saved on its own

            Save save = game.Open<Save>(game.OpenPause(), "btSave");
            save.inputSaveName.text = "Turn 3";
            game.Click(save, "btSave");
            Assert.Contains(Localization.Get("UI_SAVE_SUCCESSFUL", true), game.PopupTexts());

            string folder = Path.Combine(SaveManager.GetActiveProfileSavePath(), "Turn 3");
            SaveBlockMeta meta = SaveManager.LoadXMLData<SaveBlockMeta>(Path.Combine(folder, "Turn 3.sav.txt"));
            Assert.Equal(new object[] { 3, World.gameSeed, GameInstance.Get().gameUniqueID, DataBase.databaseHash.storage },
                new object[] { meta.turn, meta.seed, meta.gameID, meta.databaseHash });
            MHHash hash;
            SaveBlock block = SaveManager.LoadData<SaveBlock>("Turn 3.sav", folder, false, out hash);
            Assert.Equal(new object[] { 3, "Tester", GameInstance.Get().turnsTillNextEvent }, new object[] { block.turn, block.players.Single().Name, block.turnsTillNextEvent });
            // newest first
            Assert.Equal(new[] { "Turn 3", "Autosave" }, SaveManager.GetSaveDatas(true).Select(m => m.t1.saveName));
            game.AssertNoProblems();
        }
    }

    // Loading from the game's pause menu leaves the game for the main menu, starts the game again
    // from the save's seed and puts back its turn and groups; the game then goes on from there.
    [Fact]
    public void LoadingASaveInTheGameGoesBackToItsTurnAndGroups()
    {
        using (SaveGame game = SaveGame.New())
        {
            game.EndTurn(2); // autosaved
            Group group = game.MainGroup;
            Vector3i saved = group.position;
            game.Move(group);
            game.EndTurn(3);
            Assert.NotEqual(saved, game.MainGroup.position);

            LoadSave load = game.Open<LoadSave>(game.OpenPause(), "btLoad");
            game.Select(load.savesGrid, 0);
            game.Click(load, "btLoad");
            game.ReachPlayerTurn();

            Assert.Equal("InGame", game.Fsm.ActiveStateName);
            Assert.Equal(2, ServerManager.GetTurnManager().tunrIndex);
            Assert.Equal(SaveManager.Mode.None, SaveManager.Get().mode);
            Assert.Equal(saved, game.MainGroup.position);
            Assert.Equal(group.ID, game.MainGroup.ID);
            Assert.Equal("Vesna", game.MainGroup.GetCharactersAsList().Single().name);
            game.EndTurn(3);
            game.AssertNoProblems();
        }
    }

    // Quitting to the main menu saves the game first (the master does) and clears it; Continue in
    // the main menu then loads the newest save, and the game goes on from it.
    [Fact]
    public void QuittingSavesAndClearsTheGameAndContinueLoadsIt()
    {
        using (SaveGame game = SaveGame.New())
        {
            Vector3i position = game.MainGroup.position;
            int gameID = GameInstance.Get().gameUniqueID;
            PauseMenu pause = game.OpenPause();
            game.Click(pause, "btQuitToMenu");
            Assert.True(GameData.RunUntil(() => game.Fsm.ActiveStateName == "MainMenu" && UIManager.GetScreenByClass<MainMenu>() != null, 10), game.Data.Tail());
            Assert.Null(ServerManager.Get());
            Assert.Empty(GameInstance.Get().GetPlayers());
            Assert.Null(World.worldBiomes);
            Assert.Null(HUD.Get());
            Assert.Equal("SaveOnQuit", SaveManager.GetSaveDatas(true).Single().t1.saveName);

            MainMenu menu = UIManager.GetScreenByClass<MainMenu>();
            game.Click(menu, "ButtonSinglePlayer1");
            game.Click(menu, "ButtonContinueSP");
            game.ReachPlayerTurn();

            Assert.Equal(1, ServerManager.GetTurnManager().tunrIndex);
            Assert.Equal(gameID, GameInstance.Get().gameUniqueID);
            Assert.Equal(position, game.MainGroup.position);
            game.EndTurn(2);
            game.AssertNoProblems();
        }
    }

    // The saves list of the main menu refuses a save of an older game version, asks before
    // loading one made with another database, and shows the results a save holds: the player
    // claims them for the profile, which takes the save off the list.
    [Fact]
    public void TheSavesListRefusesOldVersionsWarnsOfAnotherDatabaseAndClaimsResults()
    {
        using (SaveGame game = SaveGame.Menu())
        {
            long hash = DataBase.databaseHash.storage;
            game.WriteListing("Old version", DBVersionControl.GetGameVersionID() - 1, hash, 3600, "Tester");
            game.WriteListing("Other database", DBVersionControl.GetGameVersionID(), hash + 1, 60, "Tester");
            game.WriteListing("Two players", DBVersionControl.GetGameVersionID(), hash, 30, "Tester", "Guest");
            // a save's results: the end of that game as it stood (NOEndGame) and its difficulty
            var results = new NOEndGame { gameID = 7, mainQuestBonus = 200, turnsSurvived = 40, maxEventNodes = 10, totalPlayerCount = 1, godPointBonus = 3 };
            SaveBlockMeta finished = game.WriteListing("Finished", DBVersionControl.GetGameVersionID(), hash, 10, "Tester");
            finished.results = ProtobufTools.CreateProtobufAsBase64(results);
            finished.diffSettings = ProtobufTools.CreateProtobufAsBase64(NOGameDifficultySettings.Create());
            game.WriteListing(finished, 10);
            int points = PlayerProfile.selectedProfile.godPoints;

            MainMenu menu = UIManager.GetScreenByClass<MainMenu>();
            game.Click(menu, "ButtonSinglePlayer1");
            LoadSave load = game.Open<LoadSave>(menu, "ButtonLoadSP");
            // the single-player saves of the profile, newest first
            Assert.Equal(new[] { "Finished", "Other database", "Old version" }, game.Rows(load.savesGrid, "SaveName"));
            Assert.False(load.btSeeResults.gameObject.activeSelf);

            game.Select(load.savesGrid, 0);
            EndGame end = game.Open<EndGame>(load, "btSeeResults");
            Assert.False(end.btKeepPlaying.gameObject.activeSelf || end.btEndGame.gameObject.activeSelf);
            Assert.Equal(new[] { "200", "3", "3" }, new[] { end.mainQuestScore.text, end.godPointsAwarded.text, end.godPointsAdded.text });
            Assert.Equal(points + 3, SaveManager.Get().LoadProfile(PlayerProfile.selectedProfile.id.ToString()).godPoints);
            game.Click(end, "btClaim");
            Assert.False(Directory.Exists(Path.Combine(SaveManager.GetActiveProfileSavePath(), "Finished")));
            Assert.Equal(new[] { "Other database", "Old version" }, game.Rows(load.savesGrid, "SaveName"));

            game.Select(load.savesGrid, 1);
            game.Click(load, "btLoad");
            Assert.Contains(Localization.Get("UI_SAVE_GAME_VER_INCOMPATIBLE", true), game.PopupTexts());
            game.ClosePopups();

            game.Select(load.savesGrid, 0);
            game.Click(load, "btLoad");
            Assert.True(game.PopupTexts().Count == 1, string.Join(" | ", game.PopupTexts()));
            string warning = game.PopupTexts().Single();
            Assert.StartsWith(Localization.Get("UI_SAVE_INCOMPATIBLE", true) + " " + (hash + 1), warning);
            Assert.EndsWith(" " + hash, warning);
            PopupGeneral popup = game.Popups().Single();
            Assert.Equal(Localization.Get("UI_LOAD_ANYWAY", true), popup.gameObject.FindByName("Button3").FindByNameGetComponent<TMPro.TextMeshProUGUI>("Label").text);
            game.Click(popup, "Button1"); // cancel
            Assert.Equal(SaveManager.Mode.None, SaveManager.Get().mode);
            // loaded anyway, the listing has no game file: the load ends and the menu stays
            game.Click(load, "btLoad");
            game.Click(game.Popups().Single(), "Button3");
            Assert.True(GameData.RunUntil(() => SaveManager.Get().mode == SaveManager.Mode.None, 5), game.Data.Tail());

            game.Click(load, "btCancel");
            Assert.True(GameData.RunUntil(() => game.Fsm.ActiveStateName == "MainMenu", 5));
            game.AssertNoProblems();
        }
    }

    // The Logbook's stories are one choice: the chosen story clicked again stays chosen with its
    // page, and choosing another moves the choice. The filters, with a story chosen, show the
    // stories they let through (one that empties the list too) and the chosen story's page stays.
    [Fact]
    public void TheLogbookKeepsOneStoryChosen()
    {
        using (SaveGame game = SaveGame.New())
        {
            // a second story, finished
            GameInstance.Get().adventreHistory.RecordEvent(DBDef.TAG.QUEST_RANK_MAINQUEST, new NOAdventureStatus(), new NodeAdventureEnd { logBookName = "QUEST_CHAPTER1_45_LOG", endOfQuest = true });
            Logbook logbook = game.Open<Logbook>(HUD.Get(), "btOpenQuestLog");
            System.Func<IEnumerable<string>> stories = () => logbook.questsGrid.itemInstances.Where(go => go.activeSelf)
                .Select(go => go.GetComponent<LogbookEntryListItem>().questName.text);
            Assert.Equal(new[] { "Chosen by the gods" }, stories());
            game.Select(logbook.questsGrid, 0);
            Toggle chosen = logbook.questsGrid.itemInstances[0].GetComponent<Toggle>();
            UIManager.ClickFromScript(chosen);
            EngineLoop.RunFrames(1);
            Assert.True(chosen.isOn);
            Assert.NotEqual(0, logbook.layoutRoot.childCount);

            logbook.activeQuests.isOn = false;
            Assert.Empty(stories());
            logbook.finishedQuests.isOn = true;
            Assert.Single(stories());
            logbook.activeQuests.isOn = true;
            Assert.Equal(2, stories().Count());
            UIManager.ClickFromScript(logbook.questsGrid.itemInstances.Where(go => go.activeSelf).ElementAt(1).GetComponent<Toggle>());
            EngineLoop.RunFrames(1);
            Assert.Equal(new[] { false, true }, logbook.questsGrid.itemInstances.Where(go => go.activeSelf).Select(go => go.GetComponent<Toggle>().isOn));
            Assert.NotEqual(0, logbook.layoutRoot.childCount);
            game.AssertNoProblems();
        }
    }

    // The turn's end checks: the main quest done ends the game once and lets the player go on;
    // the END tag ends it for good. Each end's screen records the result in the profile, paid
    // once per game (the best result), and the pause menu's summary shows it too.
    [Fact]
    public void TheEndOfTheGameIsRecordedInTheProfileOnce()
    {
        using (SaveGame game = SaveGame.New())
        {
            int points = SaveManager.Get().LoadProfile(PlayerProfile.selectedProfile.id.ToString()).godPoints;
            int gameID = GameInstance.Get().gameUniqueID;
            // the story's last chapter sets CHONEEND2: the main quest is done
            GameInstance.Get().sharedAttributes.SetBaseTo(DBDef.TAG.CHONEEND2, FInt.ONE, true);
            game.EndTurn(2);
            Assert.True(GameData.RunUntil(() => SaveGame.Running(UIManager.GetScreenByClass<EndGame>()), 5), game.Data.Tail());
            EndGame end = UIManager.GetScreenByClass<EndGame>();
            Assert.True(end.btKeepPlaying.interactable);
            int bonus = int.Parse(end.godPointsAwarded.text);
            Assert.Equal("200", end.mainQuestScore.text);
            Assert.True(bonus > 0);
            Assert.True(end.nyiaUnlocked.activeSelf);
            PlayerProfile saved = SaveManager.Get().LoadProfile(PlayerProfile.selectedProfile.id.ToString());
            Assert.Equal(points + bonus, saved.godPoints);
            Assert.Equal(gameID, saved.uniqueGameIDsFinished.Single().gameID);
            Assert.Contains(saved.unlocks, u => u.dbID == "GOD-NYIA");

            game.Click(end, "btKeepPlaying");
            game.EndTurn(3);
            Assert.Null(UIManager.GetScreenByClass<EndGame>()); // the main quest ends the game once

            // the pause menu's summary: the same game's result again, paid only above the first
            game.Click(game.OpenPause(), "viewSummary");
            Assert.True(GameData.RunUntil(() => SaveGame.Running(UIManager.GetScreenByClass<EndGame>()), 5), game.Data.Tail());
            end = UIManager.GetScreenByClass<EndGame>();
            int again = int.Parse(end.godPointsAwarded.text);
            Assert.Equal((System.Math.Max(0, again - bonus)).ToString(), end.godPointsAdded.text);
            saved = SaveManager.Get().LoadProfile(PlayerProfile.selectedProfile.id.ToString());
            Assert.Equal(points + System.Math.Max(bonus, again), saved.godPoints);
            Assert.Single(saved.uniqueGameIDsFinished);
            game.Click(end, "btKeepPlaying");

            // the END tag (the world's story ending it): no playing on
            GameInstance.Get().sharedAttributes.SetBaseTo(DBDef.TAG.END, FInt.ONE, true);
            game.EndTurn(4);
            Assert.True(GameData.RunUntil(() => SaveGame.Running(UIManager.GetScreenByClass<EndGame>()), 5), game.Data.Tail());
            end = UIManager.GetScreenByClass<EndGame>();
            Assert.False(end.btKeepPlaying.interactable);
            Assert.Single(SaveManager.Get().LoadProfile(PlayerProfile.selectedProfile.id.ToString()).uniqueGameIDsFinished);
            game.Click(end, "btEndGame");
            Assert.True(GameData.RunUntil(() => game.Fsm.ActiveStateName == "MainMenu" && UIManager.GetScreenByClass<MainMenu>() != null, 10), game.Data.Tail());
            game.AssertNoProblems();
        }
    }
}

/// <summary>
/// A single-player game in the program: the shipped data loaded as the boot does, the scene's
/// managers, a profile, and the main FSM with the states of the scene's FSM for starting,
/// leaving and loading a game. New() starts a new game from the main menu to its first turn.
/// </summary>
internal sealed class SaveGame : System.IDisposable
{
    public readonly GameData Data;
    public Fsm Fsm;

    private SaveGame()
    {
        Data = GameData.Load();
        ClearGame(); // what an earlier test's game left in the client (its selection, its groups)
    }

    /// <summary>The main menu with the profile selected.</summary>
    public static SaveGame Menu()
    {
        SaveGame game = new SaveGame();
        try
        {
            game.BuildScene();
            EngineLoop.Tick();
            PlayerProfile profile = PlayerProfile.CreateProfile("Tester");
            PlayerProfile.selectedProfile = profile;
            profile.SetPrefferedGod(profile.GetPrefferedGod());
            profile.SetPrefferedTraits(new List<DBReference<Trait>> { (Trait)"TRAIT_CARD-ADD_CHARACTER_WARRIOR" });
            profile.chosenSubrace = "SUBRACE-HUM_WARRIOR";
            profile.chosenSex = "TAG-GENDER_FEMALE";
            profile.chosenImage = "hum_warrior_f1";
            profile.chosenName = "Vesna";
            foreach (PlayerProfile.TutorialScreens t in System.Enum.GetValues(typeof(PlayerProfile.TutorialScreens)))
            {
                if (t != PlayerProfile.TutorialScreens.MAX)
                {
                    PlayerProfile.TutorialDone(t); // a player who has seen the tutorials' hints
                }
            }
            PlayerProfile.Save();
            PlayerPrefs.SetInt(SaveManager.PLAYER_PROFILE_ID_VAR_NAME, profile.id);

            game.BuildFsm();
            Assert.True(GameData.RunUntil(() => Running(UIManager.GetScreenByClass<MainMenu>()), 5), game.Data.Tail());
            return game;
        }
        catch
        {
            game.Dispose();
            throw;
        }
    }

    public static SaveGame New()
    {
        SaveGame game = Menu();
        try
        {
            // New game: the god screens are left out, their choices are the profile's
            PhotonManager.InitializeSinglePlayer();
            Assert.True(GameData.RunUntil(() => game.Fsm.ActiveStateName == "GodsChosen", 10), game.Data.Tail());
            PhotonManager.SendToServer(NOCSChosenGodPerks.GetLocalChoices());
            game.Fsm.Event("Advance");
            game.ReachPlayerTurn();
            // the opening of the first turn (mChapter 1, event 45)
            Assert.True(game.Run(() => AdventureManager.eventOwners.Count == 0, 10), game.Data.Tail());
            return game;
        }
        catch
        {
            game.Dispose();
            throw;
        }
    }

    public Group MainGroup
    {
        get { return GameInstance.Get().GetPlayerGroups().Single(g => g.ownerID == RootNetworkManager.GetMyPlayerID() && g.characters != null && g.characters.Count > 0); }
    }

    /// <summary>From the world's creation (a new game's or a load's) to the player's turn, the HUD open.</summary>
    public void ReachPlayerTurn()
    {
        Assert.True(Run(() => Running(HUD.Get()) && ServerManager.Get() != null && Running(ServerManager.GetTurnManager().GetState<SMTM_PlayerTurn>())
            && SaveManager.Get().mode == SaveManager.Mode.None || Problems().Any(), 120), Data.Tail());
        AssertNoProblems();
    }

    /// <summary>The HUD's end-turn, then the server's turns until the player's turn number expected.</summary>
    public void EndTurn(int expected)
    {
        SMTM turns = ServerManager.GetTurnManager();
        PhotonManager.SendToServer(new NOCSClientMessage(NOCSClientMessage.Message.EndTurnOn));
        Assert.True(Run(() => turns.tunrIndex == expected && Running(turns.GetState<SMTM_PlayerTurn>()) || Problems().Any(), 30), Data.Tail());
        AssertNoProblems();
    }

    /// <summary>Frames until the condition holds, the player answering the events the server opens for him.</summary>
    public bool Run(System.Func<bool> condition, float seconds)
    {
        return GameData.RunUntil(() => { AnswerEvents(); return condition(); }, seconds);
    }

    /// <summary>
    /// The player's answers to the events that wait for him (the opening of the first turn,
    /// encounters on the map): each time the event screen offers answers, the first one, which in
    /// the shipped modules leads away from danger; the server goes through the other nodes itself.
    /// </summary>
    private void AnswerEvents()
    {
        if (FSMCoreGame.Get() == null)
        {
            return;
        }
        foreach (NOAdventureStatus status in FSMCoreGame.GetAdventuresWaiting().ToList())
        {
            if (status.availableOptions == null || status.availableOptions.Count == 0 || status.visitedNodes == null || status.visitedNodes.Count == 0
                || !answered.Add(status.identifierID + ":" + status.visitedNodes.Count))
            {
                continue;
            }
            // the node the screen shows: a story node (its answers), not the end
            AdvEvent adventure = AdventureLibrary.modules.First(m => m.name == status.moduleName).events.First(e => e.uniqueID == status.advIndex);
            AdvNode node = adventure.nodes.First(n => n.ID == status.visitedNodes.Last());
            if (!(node is NodeAdventure))
            {
                continue;
            }
            int option = status.availableOptions[0];
            PhotonManager.SendToServer(new NOCSAdventureAction { selectedOption = option, fromNode = node.ID, toNode = node.outputs[option].targetID });
        }
    }

    private readonly HashSet<string> answered = new HashSet<string>();

    /// <summary>A step to a neighbouring land cell, as the map's right click orders it.</summary>
    public void Move(Group group)
    {
        Vector3i to = HexNeighbors.neighbours.Select(n => group.position + n).First(c => World.IsLand(c) && GameInstance.ValidForGroupSpawn(null, c, false));
        group.stepPointsUntilNextEvent = int.MaxValue; // no random interrupt on the way
        PhotonManager.SendToServer(new NOCSRequestMove { group = group.ID, path = new List<Vector3i> { group.position, to } });
        Assert.Equal(to, group.position);
        // the client walks the group's figures there
        Assert.True(GameData.RunUntil(() => Object.FindObjectsOfType<CharacterActor>().All(a => !a.IsAnimating()), 10), Data.Tail());
    }

    /// <summary>The HUD's pause button.</summary>
    public PauseMenu OpenPause()
    {
        PauseMenu pause = UIManager.Open<PauseMenu>(UIManager.Layer.Popup);
        Assert.True(GameData.RunUntil(() => Running(pause), 5), Data.Tail());
        return pause;
    }

    /// <summary>A screen the button of another opens.</summary>
    public T Open<T>(ScreenBase from, string button) where T : ScreenBase
    {
        Click(from, button);
        Assert.True(GameData.RunUntil(() => Running(UIManager.GetScreenByClass<T>()), 5), typeof(T).Name + " is not open\n" + Data.Tail());
        return UIManager.GetScreenByClass<T>();
    }

    public void Click(ScreenBase screen, string name)
    {
        Selectable s = screen.GetSelectable<Selectable>(name);
        Assert.True(s != null && s.interactable && s.gameObject.activeInHierarchy, name + " is not there to click on " + screen.name);
        UIManager.ClickFromScript(s);
        EngineLoop.RunFrames(2);
    }

    /// <summary>A save's listing (its .sav.txt, as SaveGame writes it) made seconds ago.</summary>
    public SaveBlockMeta WriteListing(string name, int gameVersion, long databaseHash, int secondsAgo, params string[] players)
    {
        var meta = new SaveBlockMeta { saveName = name, saveDate = "01/01/2020", turn = 3, gameID = 7, gameVersionID = gameVersion, databaseHash = databaseHash, players = players.ToList() };
        WriteListing(meta, secondsAgo);
        return meta;
    }

    public void WriteListing(SaveBlockMeta meta, int secondsAgo)
    {
        string folder = Path.Combine(SaveManager.GetActiveProfileSavePath(true), meta.saveName);
        Directory.CreateDirectory(folder);
        SaveManager.SaveXMLData(meta, meta.saveName + ".sav.txt", folder);
        File.SetLastWriteTime(Path.Combine(folder, meta.saveName + ".sav.txt"), System.DateTime.Now.AddSeconds(-secondsAgo));
    }

    /// <summary>The text of the named field in each row a list shows.</summary>
    public List<string> Rows(GridItemManager grid, string field)
    {
        return grid.GetComponentsInChildren<Toggle>().Where(t => t.gameObject.activeInHierarchy)
            .Select(t => t.gameObject.FindByNameGetComponent<TMPro.TextMeshProUGUI>(field).text).ToList();
    }

    /// <summary>The general popups open (not closing).</summary>
    public List<PopupGeneral> Popups()
    {
        return Object.FindObjectsOfType<PopupGeneral>().Where(p => p.gameObject.activeInHierarchy && p.stateStatus <= State.StateStatus.Running).ToList();
    }

    /// <summary>Closes the general popups with their always shown button (Button3: OK, or a confirmation).</summary>
    public void ClosePopups()
    {
        Assert.True(GameData.RunUntil(() => Popups().All(Running), 5), Data.Tail());
        foreach (PopupGeneral popup in Popups())
        {
            Click(popup, "Button3");
        }
        Assert.True(GameData.RunUntil(() => !Popups().Any(), 5));
    }

    /// <summary>Selects the row of a list (a click, twice where the row shows on but another was picked last).</summary>
    public void Select(GridItemManager grid, int row)
    {
        Toggle toggle = grid.GetComponentsInChildren<Toggle>().Where(t => t.gameObject.activeInHierarchy).ElementAt(row);
        toggle.isOn = false;
        toggle.isOn = true;
        EngineLoop.RunFrames(1);
    }

    /// <summary>The texts of the general popups open, as their localisation keys where they have no entry.</summary>
    public List<string> PopupTexts()
    {
        Assert.True(GameData.RunUntil(() => Popups().All(Running), 5), Data.Tail());
        return Popups().Select(p => p.gameObject.FindByName("PopupText").GetComponent<TMPro.TextMeshProUGUI>().text).ToList();
    }

    /// <summary>
    /// The problems logged, but for the drawing of the HUD and of the event screen, which stay
    /// in their own listeners and coroutines and do not reach the game: the HUD's group warnings
    /// (a row used before its Start), its radial menu (the first turn's selection opens it while
    /// the HUD, opened by the loading screen in the same frame, has not started yet), the event
    /// screen's story (a node without its pieces in these plain prefabs).
    /// </summary>
    public List<string> Problems()
    {
        lock (Data.Problems)
        {
            return Data.Problems.Where(p => !(p.Contains("Listener of") && p.Contains("at Thea2.Client.HUD"))
                && !p.Contains("at Thea2.Client.HUD+<OpeningRadialMenu>") && !p.Contains("of state ResolveEvent failed")).ToList();
        }
    }

    public void AssertNoProblems()
    {
        Assert.True(!Problems().Any(), string.Join("\n", Problems().Take(5)) + "\n...\n" + Data.Tail());
    }

    /// <summary>
    /// The game and its client cleared as leaving it does (FSMMainMenu, FSMGameClearup), then the
    /// data and the scene; once more after the scene is gone, whose objects' OnDestroy still speak
    /// to the client (an event ending sends the visible groups).
    /// </summary>
    public void Dispose()
    {
        if (Fsm != null)
        {
            Fsm.Stop(); // the active state's exit (FSMCoreGame forgets the game)
        }
        RootNetworkManager.DestroyInstance();
        ClearGame();
        Data.Dispose();
        ClearGame();
    }

    private static void ClearGame()
    {
        NOGameDifficultySettings.Clear();
        GroupSelectionManager.Clear();
        ClientGroupData.Cleanup();
        World.Clear();
        World.worldBiomes = null;
        GameInstance.Clear();
        EntityManager.Clear();
        ClientTurnSummaryData.StopCollectingData();
        PlayerProfile.selectedProfile = null;
    }

    public static bool Running(State s)
    {
        return s != null && s.stateStatus == State.StateStatus.Running;
    }

    /// <summary>
    /// The main FSM's states for these jobs, as the scene's FSM has them (ref/jobs.md 1.6), the
    /// god screens left out: the main menu (its screen, and the switch on ConnectionMode that the
    /// menu's buttons and a load set), single player, the room, the load intercept, the game,
    /// clearing up.
    /// </summary>
    private void BuildFsm()
    {
        GameObject go = new GameObject("GameFSM");
        go.AddComponent<GameFSM>();
        PlayMakerFSM main = go.AddComponent<PlayMakerFSM>();
        go.GetComponent<GameFSM>().gameMainFSM = main;
        Fsm = main.Fsm;
        Fsm.Variables.GetFsmEnum("ConnectionMode").Value = PhotonManager.ConnectionMode.NONE;
        Fsm.AddState("MainMenu", new FSMMainMenu(), new FSMStartNetworking(),
            new FSMOpenScreen { screen = UIManager.Screen.MainMenu, layer = UIManager.Layer.Standard, closeWhenExit = true }, new ConnectionSwitch());
        Fsm.AddState("LoadSave", new FSMOpenScreen { screen = UIManager.Screen.LoadSave, layer = UIManager.Layer.Standard, closeWhenExit = true }, new ConnectionSwitch());
        Fsm.AddState("SP", new FSMSinglePlayer());
        Fsm.AddState("LoopRoom", new FSMLoopRoom());
        Fsm.AddState("LoadIntercept", new FSMLoadIntercept());
        Fsm.AddState("GodsChosen", new FSMExitSPLobby());
        Fsm.AddState("InGame", new FSMCoreGame(), new FSMClientCardGameConnector());
        Fsm.AddState("Clearup", new FSMGameClearup());
        Fsm.AddTransition("MainMenu", "SinglePlayer", "SP");
        Fsm.AddTransition("MainMenu", "GoToLoadSave", "LoadSave");
        Fsm.AddTransition("LoadSave", "Back", "MainMenu");
        Fsm.AddTransition("LoadSave", "SinglePlayer", "SP");
        Fsm.AddTransition("SP", "Connected", "LoopRoom");
        Fsm.AddTransition("LoopRoom", "RoomJoined", "LoadIntercept");
        Fsm.AddTransition("LoadIntercept", "NewGame", "GodsChosen");
        Fsm.AddTransition("LoadIntercept", "LoadGame", "InGame");
        Fsm.AddTransition("GodsChosen", "Advance", "InGame");
        Fsm.AddTransition("InGame", "ExitToMM", "Clearup");
        Fsm.AddTransition("Clearup", FsmEvent.Finished.Name, "MainMenu");
        Fsm.AddTransition("Clearup", "LoadGame", "MainMenu");
    }

    /// <summary>The FSM's switch on ConnectionMode (PhotonManager.InitializeX sets it): its mode's event; the menu starts from none.</summary>
    private class ConnectionSwitch : FsmStateAction
    {
        public override void OnEnter()
        {
            Fsm.Variables.GetFsmEnum("ConnectionMode").Value = PhotonManager.ConnectionMode.NONE;
        }

        public override void OnUpdate()
        {
            object mode = Fsm.Variables.GetFsmEnum("ConnectionMode").Value;
            if (mode is PhotonManager.ConnectionMode && (PhotonManager.ConnectionMode)mode != PhotonManager.ConnectionMode.NONE)
            {
                Fsm.Event(mode.ToString());
            }
        }
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    /// <summary>The objects of the game's scenes that the server and its local client reach in these jobs.</summary>
    private void BuildScene()
    {
        new GameObject("SaveManager").AddComponent<SaveManager>();
        new GameObject("EventSystem").AddComponent<EventSystem>();
        new GameObject("AudioLibrary").AddComponent<AudioLibrary>();

        GameObject worldGo = new GameObject("World");
        World world = worldGo.AddComponent<World>();
        worldGo.AddComponent<ForegroundFactory>();
        worldGo.AddComponent<TerrainMarkers>();
        MinimapTextures minimap = worldGo.AddComponent<MinimapTextures>();
        minimap.minimapColors = Enumerable.Repeat(Color.gray, 18).ToArray(); // three per biome
        minimap.minimapIcons = new Texture2D[0];
        Child(worldGo, "Foreground");
        world.actorsRoot = Child(worldGo, "ActorsRoot").transform;
        world.material = new Material((Shader)null);
        world.foregroundMaterial = new Material((Shader)null);
        world.riverDepth = new Texture2D(4, 4);
        world.worldSize = 30;
        new GameObject("IMG").AddComponent<RawImage>();

        GameObject rig = new GameObject("CameraRig");
        rig.AddComponent<Animator>();
        Camera camera = Child(rig, "Main Camera").AddComponent<Camera>();
        Child(rig, "Water").AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
        GameObject fow = Child(rig, "FOW");
        fow.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
        fow.AddComponent<FOVShaderParams>().mainCamera = camera;
        rig.AddComponent<CameraControler>();

        GameObject assets = new GameObject("Assets");
        assets.SetActive(false);
        ImageLibrary images = ImageLibrary.Get();
        images.groupSelectionMarker = Child(assets, "groupSelectionMarker");
        images.eventStartedEffect = Child(assets, "eventStartedEffect");
        images.secondaryTargetEffect = Child(assets, "secondaryTargetEffect");

        GameObject uiRoot = new GameObject("UIRoot");
        uiRoot.SetActive(false);
        UIManager ui = uiRoot.AddComponent<UIManager>();
        ui.layerSource = Child(uiRoot, "Layer");
        ui.layerSource.AddComponent<CanvasGroup>();
        foreach (string name in System.Enum.GetNames(typeof(UIManager.Screen)).Where(n => n.StartsWith("Loading")))
        {
            GameObject screen = Child(assets, name);
            screen.AddComponent<Load>();
            Child(screen, "ProgressBarHorizontal").AddComponent<Slider>();
            Child(screen, "Loaded").AddComponent<TMPro.TextMeshProUGUI>();
            ui.screens.Add(screen);
        }
        ScreenTable table = new ScreenTable(assets.transform);
        foreach (System.Type screen in new[] { typeof(MainMenu), typeof(PopupGeneral), typeof(HUD), typeof(ResolveEvent), typeof(PauseMenu), typeof(Save), typeof(LoadSave), typeof(EndGame), typeof(DominationVictory), typeof(CardGameUI), typeof(ViewGroups), typeof(NavBar), typeof(Inventory), typeof(Logbook) })
        {
            ui.screens.Add(table.Screen(screen));
        }
        // the event screen's rewards line (XP and research points) at an event's end
        GameObject rewards = ui.screens.Single(p => p.name == "ResolveEvent").GetComponent<ResolveEvent>().p_eventXPAndRPRewards;
        Child(Child(rewards, "XPLine"), "XP").AddComponent<TMPro.TextMeshProUGUI>();
        Child(Child(rewards, "RPLine"), "RP").AddComponent<TMPro.TextMeshProUGUI>();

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
        foreach (var field in typeof(WorldUIMarkerManager).GetFields().Where(f => f.FieldType == typeof(GameObject)))
        {
            field.SetValue(markers, marker);
        }

        new GameObject("PhotonManager").AddComponent<PhotonManager>();
    }
}

/// <summary>
/// Screen prefabs in their plainest form, from the host's table of what the game's code finds in
/// them (host/screens.txt; its syntax is described at its top): the screen's class on a UI object
/// named as the screen, the objects the table lists for the class and its bases, and an object
/// per serialised field of a UI type (named as the field, or as the table's field=), as a scene
/// links them; list managers get the table's item prefab.
/// </summary>
internal sealed class ScreenTable
{
    private sealed class Entry
    {
        public string path;
        public readonly List<string> types = new List<string>();
        public readonly List<string> fields = new List<string>();
        public readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
        public bool inactive;
        public string item;
    }

    private sealed class Section
    {
        public string className;
        public string defaultItem;
        public readonly List<Entry> entries = new List<Entry>();
    }

    private readonly Dictionary<string, Section> sections = new Dictionary<string, Section>();
    private readonly Dictionary<string, GameObject> items = new Dictionary<string, GameObject>();
    private readonly Transform holder;

    public ScreenTable(Transform holder, [System.Runtime.CompilerServices.CallerFilePath] string thisFile = "")
    {
        this.holder = holder;
        string table = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(thisFile)), "host", "screens.txt");
        Section current = null;
        foreach (string raw in File.ReadAllLines(table))
        {
            string line = (raw.IndexOf('#') >= 0 ? raw.Substring(0, raw.IndexOf('#')) : raw).Trim();
            if (line.Length == 0)
            {
                continue;
            }
            if (line.StartsWith("["))
            {
                string head = line.Trim('[', ']');
                current = new Section();
                int colon = head.IndexOf(':');
                if (colon >= 0)
                {
                    current.className = head.Substring(colon + 1).Trim();
                    head = head.Substring(0, colon);
                }
                sections[string.Join(" ", head.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))] = current;
                continue;
            }
            if (line.StartsWith("item="))
            {
                current.defaultItem = line.Substring(5).Trim();
                continue;
            }
            Entry e = new Entry();
            int sep = line.IndexOf(':');
            e.path = (sep >= 0 ? line.Substring(0, sep) : line.Split(' ')[0]).Trim();
            string rest = sep >= 0 ? line.Substring(sep + 1) : line.Substring(e.path.Length);
            foreach (string word in rest.Split(new[] { ',', ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                if (word == "inactive") e.inactive = true;
                else if (word.StartsWith("item=")) e.item = word.Substring(5);
                else if (word.StartsWith("field=")) e.fields.Add(word.Substring(6));
                else if (word.Contains("=")) e.values.Add(new KeyValuePair<string, string>(word.Substring(0, word.IndexOf('=')), word.Substring(word.IndexOf('=') + 1)));
                else if (word != "linked") e.types.Add(word);
            }
            current.entries.Add(e);
        }
    }

    public GameObject Screen(System.Type cls)
    {
        Section own;
        sections.TryGetValue("screen " + cls.Name, out own);
        return Build(cls.Name, cls, own);
    }

    private GameObject Item(string name)
    {
        GameObject go;
        if (!items.TryGetValue(name, out go))
        {
            Section section;
            if (!sections.TryGetValue("item " + name, out section))
            {
                return name == "default" ? null : Item("default");
            }
            items[name] = go = Build(name, section.className != null ? Type(section.className) : null, section);
        }
        return go;
    }

    private GameObject Build(string name, System.Type cls, Section own)
    {
        GameObject root = NewObject(name, holder);
        List<Section> applied = new List<Section>();
        for (System.Type t = cls; t != null && t != typeof(object); t = t.BaseType)
        {
            Section s;
            if (sections.TryGetValue("class " + t.Name, out s))
            {
                applied.Insert(0, s);
            }
        }
        if (own != null)
        {
            applied.Add(own);
        }
        string defaultItem = "default";
        var gridItems = new Dictionary<GameObject, string>();
        var fieldObjects = new Dictionary<string, GameObject>();
        var inactive = new List<GameObject>();
        foreach (Section s in applied)
        {
            defaultItem = s.defaultItem ?? defaultItem;
            foreach (Entry e in s.entries)
            {
                GameObject go = Ensure(root, e.path);
                foreach (System.Type t in e.types.Select(Type).Where(t => t != null))
                {
                    if (go.GetComponent(t) == null) go.AddComponent(t);
                }
                foreach (KeyValuePair<string, string> v in e.values)
                {
                    SetValue(go, v.Key, v.Value);
                }
                e.fields.ForEach(f => fieldObjects[f] = go);
                if (e.item != null) gridItems[go] = e.item;
                if (e.inactive) inactive.Add(go);
            }
        }
        if (cls != null)
        {
            Component main = root.GetComponent(cls) ?? root.AddComponent(cls);
            FillFields(root, main, fieldObjects);
        }
        foreach (Section component in sections.Where(p => p.Key.StartsWith("component ")).Select(p => p.Value).ToList())
        {
            string typeName = sections.First(p => p.Value == component).Key.Substring(10);
            System.Type carried = Type(typeName);
            foreach (Component c in root.GetComponentsInChildren<Component>(true).Where(c => carried.IsInstanceOfType(c)))
            {
                component.entries.ForEach(e => { GameObject go = Ensure(c.gameObject, e.path); e.types.ForEach(t => { if (go.GetComponent(Type(t)) == null) go.AddComponent(Type(t)); }); });
            }
        }
        foreach (Toggle toggle in root.GetComponentsInChildren<Toggle>(true))
        {
            ToggleGroup group = toggle.transform.parent != null ? toggle.transform.parent.GetComponent<ToggleGroup>() : null;
            if (toggle.group == null && group != null) toggle.group = group;
        }
        foreach (GridItemManager grid in root.GetComponentsInChildren<GridItemManager>(true))
        {
            string item;
            if (grid.itemPrefab == null && !(gridItems.TryGetValue(grid.gameObject, out item) ? item : item = defaultItem).Equals(name))
            {
                grid.itemPrefab = Item(item);
            }
        }
        inactive.ForEach(go => go.SetActive(false));
        return root;
    }

    private static void FillFields(GameObject root, Component main, Dictionary<string, GameObject> fieldObjects)
    {
        for (System.Type t = main.GetType(); t != typeof(ScreenBase) && t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false) || f.IsInitOnly || f.GetValue(main) as Object != null)
                {
                    continue;
                }
                System.Type ft = f.FieldType;
                if (ft == typeof(Material)) { f.SetValue(main, new Material((Shader)null)); continue; }
                if (ft == typeof(Texture2D)) { f.SetValue(main, new Texture2D(4, 4)); continue; }
                if (ft != typeof(GameObject) && (!typeof(Component).IsAssignableFrom(ft) || typeof(State).IsAssignableFrom(ft) || typeof(Camera).IsAssignableFrom(ft) || typeof(PlayMakerFSM).IsAssignableFrom(ft)))
                {
                    continue;
                }
                GameObject target;
                if (!fieldObjects.TryGetValue(f.Name, out target))
                {
                    target = FindBelow(root, f.Name) ?? NewObject(f.Name, root.transform);
                }
                if (ft == typeof(GameObject)) f.SetValue(main, target);
                else if (typeof(Transform).IsAssignableFrom(ft)) f.SetValue(main, target.transform);
                else
                {
                    System.Type concrete = !ft.IsAbstract ? ft : ft.IsAssignableFrom(typeof(TMPro.TextMeshProUGUI)) ? typeof(TMPro.TextMeshProUGUI) : typeof(Image);
                    f.SetValue(main, target.GetComponent(ft) ?? target.AddComponent(concrete));
                }
            }
        }
    }

    private static void SetValue(GameObject go, string member, string text)
    {
        foreach (Component c in go.GetComponents<Component>())
        {
            PropertyInfo p = c.GetType().GetProperty(member, BindingFlags.Instance | BindingFlags.Public);
            FieldInfo f = p == null ? c.GetType().GetField(member, BindingFlags.Instance | BindingFlags.Public) : null;
            System.Type t = p != null && p.CanWrite ? p.PropertyType : f != null ? f.FieldType : null;
            if (t == null || t == typeof(Vector3) || t == typeof(Vector2))
            {
                continue;
            }
            object value = t.IsEnum ? System.Enum.Parse(t, text) : System.Convert.ChangeType(text, t, System.Globalization.CultureInfo.InvariantCulture);
            if (p != null) p.SetValue(c, value, null); else f.SetValue(c, value);
            return;
        }
    }

    private static System.Type Type(string name)
    {
        var found = new[] { typeof(GameObject).Assembly, typeof(UIManager).Assembly }
            .SelectMany(a => a.GetTypes()).Where(t => t.Name == name || t.FullName == name)
            .OrderBy(t => (typeof(Component).IsAssignableFrom(t) ? 0 : 100) + (t.Namespace == "UnityEngine.UI" ? 1 : t.Namespace == "TMPro" ? 2 : t.Namespace == "UnityEngine" ? 3 : t.Namespace == "Thea2.Client" ? 4 : 10));
        return found.FirstOrDefault(); // null for the host's own helpers (PanelSwitch), left out here
    }

    private static GameObject Ensure(GameObject root, string path)
    {
        GameObject go = root;
        if (path == "." || path.Length == 0)
        {
            return go;
        }
        foreach (string part in path.Split('/'))
        {
            Transform next = null;
            for (int i = 0; i < go.transform.childCount && next == null; i++)
            {
                if (go.transform.GetChild(i).name == part) next = go.transform.GetChild(i);
            }
            go = next != null ? next.gameObject : NewObject(part, go.transform);
        }
        return go;
    }

    private static GameObject FindBelow(GameObject root, string name)
    {
        var open = new Queue<Transform>();
        open.Enqueue(root.transform);
        while (open.Count > 0)
        {
            Transform t = open.Dequeue();
            for (int i = 0; i < t.childCount; i++)
            {
                if (t.GetChild(i).name == name) return t.GetChild(i).gameObject;
                open.Enqueue(t.GetChild(i));
            }
        }
        return null;
    }

    private static GameObject NewObject(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }
}
