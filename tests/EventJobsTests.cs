using System;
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
using Xunit.Abstractions;
using Group = Thea2.Server.Group;

/// <summary>
/// A single-player game started from the shipped data, at its first player turn with the opening
/// event answered. The client's handling of server orders is off (the scene has no screens: each
/// order to it is logged as unhandled); the tests read what the server keeps.
/// </summary>
public sealed class EventGame : IDisposable
{
    internal readonly GameData Data;
    public readonly SPlayer Player;

    public EventGame()
    {
        Data = GameData.Load();
        try
        {
            NewGameTests.BuildScene();
            EngineLoop.Tick();
            PlayerProfile profile = PlayerProfile.CreateProfile("Tester");
            PlayerProfile.selectedProfile = profile;
            profile.SetPrefferedGod(profile.GetPrefferedGod());
            profile.SetPrefferedTraits(new List<DBReference<Trait>> { (Trait)"TRAIT_CARD-ADD_CHARACTER_WARRIOR" });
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
            // (the HUD the client opens at the turn's start is not in this scene)
            Assert.True(GameData.RunUntil(() => turns.GetState<SMTM_PlayerTurn>() != null, 120), Data.Tail());
            ClientOff();
            Assert.True(GameData.RunUntil(() => Running(turns.GetState<SMTM_PlayerTurn>()), 30), Data.Tail());
            // the opening event of the first turn, answered as its screen does
            PhotonManager.SendToServer(new NOCSAdventureAction { selectedOption = 0, fromNode = 2, toNode = 3 });
            Assert.True(GameData.RunUntil(() => AdventureManager.eventOwners.Count == 0, 10), Data.Tail());
            ClientTurn();
            TLog.ClearFirstError();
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

    /// <summary>Sends an order as the local client does and runs a frame.</summary>
    public void Send(NOrder order)
    {
        PhotonManager.SendToServer(order);
        EngineLoop.Tick();
    }

    /// <summary>
    /// Orders to the local client are not activated (the test scene has no screens).
    /// </summary>
    private static void ClientOff()
    {
        var field = typeof(ClientManager).GetField("clientMessageProcessor", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        field.SetValue(ClientManager.Get(), null);
    }

    /// <summary>
    /// What the client keeps of the NONewTurn it was not given: the turn it shows, which the
    /// server reads back in the next turn's start (FSMCoreGame.GetTurnData).
    /// </summary>
    public void ClientTurn()
    {
        var turn = new NONewTurn { turnNumber = ServerManager.GetTurnManager().tunrIndex, gameData = GameInstance.Get().gameData };
        var core = typeof(FSMCoreGame).GetField("instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        typeof(FSMCoreGame).GetField("turnData", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(core, turn);
    }

    public void Dispose()
    {
        MHEventSystem.UnRegisterListenersLinkedToObject(this);
        RootNetworkManager.DestroyInstance();
        NOGameDifficultySettings.Clear();
        PlayerProfile.selectedProfile = null;
        Data.Dispose();
    }

    private static bool Running(State s)
    {
        return s != null && s.stateStatus == State.StateStatus.Running;
    }
}

// The events of the shipped module "mRoadside" in a started single-player game, through the
// server's own classes and the orders its screens send: the encounter of a map group (a choice,
// damage, a challenge played with cards or resolved automatically, a spawn node removing the
// event's owner, a modifier giving items), the trade of a merchant and a random expedition event.
// The tests share one game; each starts with no event running and ends its own.
[Collection("Engine")]
public class EventJobsTests : IClassFixture<EventGame>
{
    private readonly EventGame game;
    private readonly int problemsBefore;

    public EventJobsTests(EventGame game)
    {
        this.game = game;
        problemsBefore = game.Data.Problems.Count;
        HoneyDebug.Get().mainThreadCardGame = true; // the card game on the main loop, as the debug flag runs it
        Assert.Empty(AdventureManager.eventOwners);
    }

    // A group walking into a wolf pack meets the event of the pack's encounter collection. Its
    // story offers two ways on; backing away runs the damage node (1 to 3 wounds, shown as the
    // node's changes) and the next story node, and answering that one ends the event.
    [Fact]
    public void WalkingIntoAWolfPackOffersAChoiceAndBackingAwayCostsWounds()
    {
        Character hero = Heal(game.MainGroup);
        Group wolves = MapGroup("GROUP-WOLF_PACK", game.MainGroup.position);
        try
        {
            Assert.Equal("mRoadside", wolves.eventModuleName);
            Assert.Equal(1, wolves.eventID);
            AdventureManager.QueueTriggerEvent(game.MainGroup, wolves);
            NOAdventureStatus status = WaitForNode(2);
            Assert.Equal(new[] { 0, 1 }, status.availableOptions);

            FInt before = hero.attributes.GetBase(TAG.HEALTH_PHYSICAL);
            game.Send(new NOCSAdventureAction { selectedOption = 0, fromNode = 2, toNode = 4 });
            status = WaitForNode(7);
            Assert.Equal(new[] { 1, 2, 4, 7 }, status.visitedNodes);
            int wounds = (before - hero.attributes.GetBase(TAG.HEALTH_PHYSICAL)).ToInt();
            Assert.InRange(wounds, 1, 3);
            Assert.Contains(status.changes.SelectMany(c => c.changes), c => c.instanceID == hero.ID);

            game.Send(new NOCSAdventureAction { selectedOption = 0, fromNode = 7, toNode = 3 });
            Assert.True(GameData.RunUntil(() => AdventureManager.eventOwners.Count == 0, 5), game.Data.Tail());
            Assert.NotNull(EntityManager.Get(wolves.ID, false));
            NoProblems();
        }
        finally
        {
            wolves.Destroy();
        }
    }

    // Standing to fight: the challenge node sends the fight's groups and waits for the player's
    // choice; a manual fight starts the server's card game, which the player plays as its screen
    // does (ready, who goes first, cards onto the front row, end of turn) while the AI plays the
    // pack's cards on its turns, until one side has no living character. The game's end result
    // picks the node's exit: a won fight removes the pack from the map and the den's items go to
    // the group; each fighter keeps the health its card ended with.
    [Fact]
    public void FightingThePackWithCardsEndsTheChallengeByItsResult()
    {
        Character hero = Heal(game.MainGroup);
        // a pack of one, with the pack's encounter
        Group wolves = Group.FactoryFromDBGroup("GROUP-STRAY_WOLF", -1, game.MainGroup.position, false, false);
        wolves.eventModuleName = "mRoadside";
        wolves.eventID = 1;
        List<Character> pack = wolves.GetCharactersAsList();
        NOCardGameEnd end = null;
        MHEventSystem.RegisterListener<NOCardGameEnd>((sender, e) => end = (NOCardGameEnd)sender, this);
        try
        {
            AdventureManager.QueueTriggerEvent(game.MainGroup, wolves);
            WaitForNode(2);
            game.Send(new NOCSAdventureAction { selectedOption = 1, fromNode = 2, toNode = 5 });
            game.Send(new NOCSFightInfoResponse { manualResolve = true });
            CardGameInstance cardGame = Field<System.Collections.IDictionary>(ServerManager.Get(), "gameplayRooms").Keys.Cast<CardGameInstance>().Single();
            Assert.Equal(EChallengeType.TypePhysical, cardGame.battlefield.ChallengeType);
            Assert.Equal(1 + pack.Count, cardGame.battlefield.Cards.value.Count);

            bool aiPlayed = PlayCards(cardGame, Field<int>(ServerManager.Get(), "cardGameUniqueIDBase"), () => end != null);
            Assert.True(end != null, game.Data.Tail());
            Assert.True(aiPlayed);
            NetBattlefield bf = cardGame.battlefield;
            Assert.True(bf.IsChallengeResolved());
            Assert.Equal(bf.GetEndResult(), end.cardGameResult);
            NetCard heroCard = bf.Cards.value.Cast<NetCard>().Single(c => c.character == hero);
            FInt max = hero.attributes.GetFinal(TAG.MAX_HEALTH_PHYSICAL);
            Assert.Equal(FInt.Min(heroCard.GetCA_HEALTH(), max).ToInt(), hero.attributes.GetBase(TAG.HEALTH_PHYSICAL).ToInt());

            // the warrior (20 health, 4 a blow) against one wolf (12, 3) wins
            Assert.Equal(1, end.cardGameResult);
            NOAdventureStatus status = WaitForNode(8);
            Assert.Equal(new[] { 1, 2, 5, 6, 8 }, status.visitedNodes);
            Assert.Null(EntityManager.Get(wolves.ID, false));
            Assert.True(status.changes.Last().changes.Any(c => !c.character), string.Join(" | ", status.changes.Select(n => n.nodeIndex + ":" + string.Join(",", n.changes.Select(c => c.name + "x" + c.count + (c.character ? "C" : "I"))))) + "\n" + game.Data.Tail(40));
            AdventureEventDataChange found = status.changes.Last().changes.First(c => !c.character);
            Assert.True(found.count > 0);
            Assert.Contains(game.MainGroup.items, i => i.GetItem().ID == found.instanceID);
            game.Send(new NOCSAdventureAction { selectedOption = 0, fromNode = status.visitedNodes.Last(), toNode = 3 });
            Assert.True(GameData.RunUntil(() => AdventureManager.eventOwners.Count == 0, 5), game.Data.Tail());
            Assert.False(cardGame.isRunning);
            NoProblems();
        }
        finally
        {
            MHEventSystem.UnRegisterListenersLinkedToObject(this);
            if (EntityManager.Get(wolves.ID, false) != null)
            {
                wolves.Destroy();
            }
        }
    }

    // FightInfo's auto-fight: the client computes the outcome of the fight it was sent
    // (NOPreFightGroupsInfo.CalculateAutoFight) and PopupAutoresolve's accept sends it. The
    // server starts no card game: it applies the reported health changes to the player's fighters
    // and takes the Win exit for a won fight (here straight to the end).
    [Fact]
    public void AnAutoresolvedChallengeAppliesTheReportedOutcomeWithoutACardGame()
    {
        Character hero = Heal(game.MainGroup);
        FInt before = hero.attributes.GetBase(TAG.HEALTH_PHYSICAL);
        AdventureManager adventure = AdventureManager.TriggerEvent(game.Player.ID, AdventureLibrary.GetEvent("mRoadside", 3), game.MainGroup);
        Assert.NotNull(adventure);
        WaitForNode(2);
        game.Send(new NOCSAdventureAction { selectedOption = 1, fromNode = 2, toNode = 5 });
        EngineLoop.RunFrames(2);
        List<Character> foes = Field<List<Group>>(adventure, "abstractGroups").Single().GetCharactersAsList();
        Assert.Equal("SUBRACE-WOLF", foes.Single().subrace.Get().dbName);

        var info = new NOPreFightGroupsInfo { cType = EChallengeType.TypePhysical, mainPlayer = game.Player.ID, seed = 7 };
        info.PopulateGroups(new[] { hero }, foes);
        List<Multitype<int, int>> changes;
        int result = info.CalculateAutoFight(out changes);
        Assert.True(result > 1, "the warrior loses the auto-fight to one wolf: " + result);
        int change = changes.Single(c => c.t0 == hero.ID).t1;
        game.Send(new NOCSFightInfoResponse { manualResolve = false, changes = changes, winSide = result > 1 });

        Assert.True(GameData.RunUntil(() => AdventureManager.eventOwners.Count == 0, 5), game.Data.Tail());
        Assert.Equal(new[] { 1, 2, 5, 3 }, Field<NOAdventureStatus>(adventure, "status").visitedNodes);
        Assert.Equal((before + change).ToInt(), hero.attributes.GetBase(TAG.HEALTH_PHYSICAL).ToInt());
        Assert.Empty(Field<System.Collections.IDictionary>(ServerManager.Get(), "gameplayRooms"));
        NoProblems();
    }

    // The difficulty's auto-resolve proficiency lowers the damage the player's side takes: the
    // same auto-fight on the same seed costs the warrior less health on High than on Low.
    [Fact]
    public void AutoresolveProficiencyLowersTheDamageTaken()
    {
        Character hero = Heal(game.MainGroup);
        Group wolves = Group.FactoryFromDBGroup("GROUP-STRAY_WOLF", -1, game.MainGroup.position, false, false);
        DBDef.Difficulty difficulty = Globals.GetInstanceFromDB<DBDef.Difficulty>("DIFFICULTY-BASE");
        int setting = NOGameDifficultySettings.current.settings[Array.FindIndex(difficulty.options, o => o.title == "UI_AUTORESOLVE_PROFICIENCY")];
        try
        {
            var info = new NOPreFightGroupsInfo { cType = EChallengeType.TypePhysical, mainPlayer = game.Player.ID, seed = 7 };
            info.PopulateGroups(new[] { hero }, wolves.GetCharactersAsList());
            List<Multitype<int, int>> changes;
            NOGameDifficultySettings.SetValue("UI_AUTORESOLVE_PROFICIENCY", 0); // High, 20
            info.CalculateAutoFight(out changes);
            int lossHigh = -changes.Single(c => c.t0 == hero.ID).t1;
            NOGameDifficultySettings.SetValue("UI_AUTORESOLVE_PROFICIENCY", 2); // Low, 0
            info.CalculateAutoFight(out changes);
            int lossLow = -changes.Single(c => c.t0 == hero.ID).t1;
            Assert.True(lossHigh < lossLow, "health lost on High " + lossHigh + ", on Low " + lossLow);
        }
        finally
        {
            NOGameDifficultySettings.SetValue("UI_AUTORESOLVE_PROFICIENCY", setting);
            wolves.Destroy();
        }
    }

    // A village patrol's encounter is the peddler. Its trade node lists the group's goods (the
    // node's filter) and the trader's, made for the trade from the trader profile. The player's
    // offers go by the ids of those lists (anything else is ignored); confirming moves the
    // offered units both ways and takes the Confirm exit.
    [Fact]
    public void TradingWithThePeddlerSwapsTheOfferedGoods()
    {
        Group group = game.MainGroup;
        ItemBase.InstantaiteFrom(Globals.GetInstanceFromDB<ItemCargo>("ITEM_CARGO-BASIC_FEW_RANDOM_ITEMS"), group);
        Group patrol = MapGroup("GROUP-VILLAGE_PATROL", group.position);
        try
        {
            Assert.Equal("mRoadside", patrol.eventModuleName);
            Assert.Equal(2, patrol.eventID);
            AdventureManager.QueueTriggerEvent(group, patrol);
            WaitForNode(2);
            AdventureManager adventure = AdventureManager.eventOwners.Keys.Single();
            game.Send(new NOCSAdventureAction { selectedOption = 1, fromNode = 2, toNode = 4 });
            EngineLoop.RunFrames(2);

            AdvList goods = adventure.data.savedLists["Goods"];
            Assert.Equal(group.items.Sum(i => i.count), goods.Count());
            Group trader = Field<List<Group>>(adventure, "abstractGroups").Single();
            Assert.NotEmpty(trader.items);

            CountEntityBase mine = group.items.First();
            CountEntityBase theirs = trader.items.FirstOrDefault(i => Kind(i) != Kind(mine)) ?? trader.items.First();
            string mineKind = Kind(mine);
            string theirKind = Kind(theirs);
            int same = mineKind == theirKind ? 1 : 0;
            int groupMine = Count(group, mineKind);
            int groupTheirs = Count(group, theirKind);
            int traderTheirs = Count(trader, theirKind);

            game.Send(new NOCSTradeOfferChanges { item = hero(group).ID, offerCount = 1 }); // not on the lists
            game.Send(new NOCSTradeOfferChanges { item = mine.GetItem().ID, offerCount = 1 });
            game.Send(new NOCSTradeOfferChanges { item = theirs.GetItem().ID, offerCount = 1 });
            game.Send(new NOCSTradeOfferChanges { confirm = true });
            NOAdventureStatus status = WaitForNode(5);
            Assert.Equal(new[] { 1, 2, 4, 5 }, status.visitedNodes);

            Assert.Single(group.GetCharactersAsList());
            Assert.Equal(groupMine - 1 + same, Count(group, mineKind));
            Assert.Equal(groupTheirs + 1 - same, Count(group, theirKind));
            Assert.Equal(traderTheirs - 1, Count(trader, theirKind));

            game.Send(new NOCSAdventureAction { selectedOption = 0, fromNode = 5, toNode = 3 });
            Assert.True(GameData.RunUntil(() => AdventureManager.eventOwners.Count == 0, 5), game.Data.Tail());
            NoProblems();
        }
        finally
        {
            patrol.Destroy();
        }
    }

    // The ambush is drawn at random for expeditions once the world has grown to difficulty 2: at
    // a turn's start the group whose event counter runs out and that passes the difficulty's roll
    // (here every group: interrupt delay 100) meets an expedition event fitting the place's
    // difficulty; the turn waits for it to end.
    [Fact]
    public void AtTheWorldsSecondStageAnExpeditionMeetsTheAmbushAtItsTurnStart()
    {
        SMTM turns = ServerManager.GetTurnManager();
        int delay = NOGameDifficultySettings.current.interruptDelay;
        try
        {
            Assert.Equal(new[] { "mRoadside:3" }, AdventureLibrary.listOfEvents[AdventureLibrary.EventType.Expedition].Select(e => e.module.name + ":" + e.uniqueID));
            // the world's difficulty grows with the turns: 1 + 10 x turn / the world progression setting
            while (World.GetWorldDifficulty() < 2)
            {
                turns.tunrIndex++;
            }
            GameInstance.Get().turnsTillNextEvent = 1;
            NOGameDifficultySettings.current.interruptDelay = 100;
            State before = turns.GetState<SMTM_PlayerTurn>();
            PhotonManager.SendToServer(new NOCSClientMessage(NOCSClientMessage.Message.EndTurnOn));
            Assert.True(GameData.RunUntil(() => AdventureManager.eventOwners.Count == 1, 30), game.Data.Tail());
            Assert.Equal(2, World.GetDifficulty(game.MainGroup.position));
            NOAdventureStatus status = WaitForNode(2);
            Assert.Equal("mRoadside", status.moduleName);
            Assert.Equal(3, status.advIndex);

            game.Send(new NOCSAdventureAction { selectedOption = 0, fromNode = 2, toNode = 4 });
            WaitForNode(6);
            game.Send(new NOCSAdventureAction { selectedOption = 0, fromNode = 6, toNode = 3 });
            Assert.True(GameData.RunUntil(() => turns.GetState<SMTM_PlayerTurn>() != null && turns.GetState<SMTM_PlayerTurn>() != before
                && turns.GetState<SMTM_PlayerTurn>().stateStatus == State.StateStatus.Running, 30), game.Data.Tail());
            NoProblems();
        }
        finally
        {
            NOGameDifficultySettings.current.interruptDelay = delay;
            game.ClientTurn();
        }
    }

    // An event's filter lists the group's goods again after a stack grew (as the peddler's trade
    // or an item cargo grows it): the stack keeps to its own indexes, each listed once.
    [Fact]
    public void AGrownStackListedAgainKeepsToItsOwnIndexes()
    {
        Group group = game.MainGroup;
        ItemBase.InstantaiteFrom(Globals.GetInstanceFromDB<ItemCargo>("ITEM_CARGO-BASIC_FEW_RANDOM_ITEMS"), group);
        List<CountEntityBase> goods = new List<CountEntityBase>(group.items);
        AdvListManager lists = new AdvListManager();
        lists.CreateNewList("Goods", goods);
        CountEntityBase grown = goods.First();
        grown.count += 2;
        try
        {
            AdvList again = lists.CreateNewList("Goods", goods);
            Assert.Equal(again.itemIndexes.Distinct().Count(), again.itemIndexes.Count);
            Assert.All(again.itemIndexes, i => Assert.NotNull(lists.GetItem(i)));
            Assert.All(goods, g => Assert.Equal(g == grown ? g.count - 2 : g.count,
                again.itemIndexes.Count(i => lists.GetItem(i).item == g.GetItem())));
        }
        finally
        {
            grown.count -= 2;
        }
    }

    // A group made for the map (a faction's or a nest's) draws its encounter from a collection of
    // several events among those fitting its place's difficulty: at the first turns (difficulty
    // below 2) never the ambush (difficulty 2), whatever the group held before.
    [Fact]
    public void AFreshGroupDrawsItsEncounterAmongTheEventsFittingItsPlace()
    {
        SMTM turns = ServerManager.GetTurnManager();
        int turn = turns.tunrIndex;
        Group wolves = MapGroup("GROUP-WOLF_PACK", game.MainGroup.position);
        try
        {
            turns.tunrIndex = 1;
            Assert.True(World.GetDifficulty(wolves.position) < 2);
            EventCollection ec = new EventCollection();
            ec.events = new[] { new EventReference { moduleName = "mRoadside", eventID = 3 }, new EventReference { moduleName = "mRoadside", eventID = 1 } };
            for (int i = 0; i < 16; i++)
            {
                wolves.eventModuleName = null;
                wolves.eventID = 0;
                Group.AddEventFromCollection(wolves, ec);
                Assert.Equal("mRoadside:1", wolves.eventModuleName + ":" + wolves.eventID);
            }
            NoProblems();
        }
        finally
        {
            turns.tunrIndex = turn;
            wolves.Destroy();
        }
    }

    // ---------------------------------------------------------------------------------------

    /// <summary>
    /// Nothing went wrong since the test began, but for what the client without screens says
    /// (orders it cannot handle, screens it cannot open, the error popup it cannot show).
    /// </summary>
    private void NoProblems()
    {
        List<string> problems;
        lock (game.Data.Problems)
        {
            problems = game.Data.Problems.Skip(problemsBefore).Where(p => !p.Contains("ClientMessageProcessor is NULL")
                && !p.Contains("for which there is no name map") && !p.Contains("PopupGeneral.OpenPopup")).ToList();
        }
        Assert.True(problems.Count == 0, string.Join("\n", problems.Distinct().Take(5)));
    }

    private static T Field<T>(object o, string name)
    {
        return (T)o.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(o);
    }

    /// <summary>The status of the running event (what its screen was last sent).</summary>
    private static NOAdventureStatus Status()
    {
        AdventureManager am = AdventureManager.eventOwners.Keys.SingleOrDefault();
        return am == null ? null : Field<NOAdventureStatus>(am, "status");
    }

    /// <summary>Runs until the running event waits at the node, and returns its status.</summary>
    private NOAdventureStatus WaitForNode(int node)
    {
        Assert.True(GameData.RunUntil(() => Status() != null && Status().visitedNodes.LastOrDefault() == node, 5),
            "not at node " + node + ": " + (Status() == null ? "no event" : string.Join(",", Status().visitedNodes)) + "\n" + game.Data.Tail());
        return Status();
    }

    private static string Kind(CountEntityBase item)
    {
        return item.GetItem().GetDescriptionInfo().name;
    }

    private static int Count(Group g, string kind)
    {
        return g.items == null ? 0 : g.items.Where(i => Kind(i) == kind).Sum(i => i.count);
    }

    private static Character hero(Group g)
    {
        return g.GetCharactersAsList().Single();
    }

    /// <summary>The group's only character, at full physical health.</summary>
    private static Character Heal(Group g)
    {
        Character c = g.GetCharactersAsList().Single();
        c.attributes.SetBaseTo(TAG.HEALTH_PHYSICAL, c.attributes.GetFinal(TAG.MAX_HEALTH_PHYSICAL), true);
        return c;
    }

    /// <summary>A neutral group of the database on the map, with the encounter event its collection gives it.</summary>
    private static Group MapGroup(string name, Vector3i at)
    {
        Group g = Group.FactoryFromDBGroup(name, -1, at, false, true);
        Assert.NotNull(g);
        return g;
    }

    /// <summary>
    /// Plays the card game as the player's screen does, through the server's card room: ready,
    /// the player first, every affordable card of the hand onto a free front-row slot, end of
    /// turn. Runs until done or the game stops; returns whether the AI put a card on the field.
    /// </summary>
    private bool PlayCards(CardGameInstance cardGame, int id, Func<bool> done)
    {
        int me = RootNetworkManager.GetMyPlayerID();
        bool aiPlayed = false;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < 20)
        {
            NetBattlefield bf = cardGame.battlefield;
            object state = Field<object>(cardGame.stateMachine, "activeState");
            aiPlayed |= bf.BattlefieldPositions.value.Take(bf.BattlefieldSize * 2).Any(p => p > 0);
            if (state is TSSInitialization)
            {
                ToCardRoom(id, new TSEvent(TSEvent.Events.IniEnd));
            }
            else if (state is TSSDiceRolls)
            {
                ToCardRoom(id, new TSESimpleBool(TSEvent.Events.RollEnd, true));
            }
            else if (state is TSSFriendlyTurn)
            {
                NetCardPlayerData player = bf.GetPlayerByPlayerID(me);
                foreach (int cardID in player.HandCards.value.ToList())
                {
                    NetCard card = bf.GetCardByID(cardID);
                    if (card.GetCA_HEALTH() <= 0 || player.ApLeft < card.GetCastingCost())
                    {
                        continue;
                    }
                    NetSkill skill = card.CastingSkills.value.Cast<NetSkill>().First();
                    List<int> slots = skill.FindCastinOptions(bf);
                    if (slots != null && slots.Count > 0)
                    {
                        ToCardRoom(id, new TSECastRequest(TSEvent.Events.CastSkillRequest, skill.SkillInBattleID, slots[0], null));
                    }
                }
                ToCardRoom(id, new TSESimpleBool(TSEvent.Events.EndTurnRequest, true));
            }
            EngineLoop.RunFrames(2);
        }
        return aiPlayed;
    }

    /// <summary>A card game event from the local player, as PhotonManager stamps it with the game's id.</summary>
    private static void ToCardRoom(int id, TSEvent e)
    {
        e.cardGameID = id;
        RootNetworkManager.SendToServer(e);
        EngineLoop.Tick();
    }
}
