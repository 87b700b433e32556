using System;
using System.Collections.Generic;
using System.Linq;
using DBDef;
using HutongGames.PlayMaker;
using PrinoVio;
using Thea2;
using Thea2.Client;
using Thea2.Common;
using Thea2.General;
using Thea2.Server;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Group = Thea2.Server.Group;

/// <summary>
/// One single-player game started from the shipped data for all tests of the class (a new game
/// takes seconds): the boot's data, the server and its local client in PUN's offline mode, the
/// first player turn. Every order a client receives is kept in Received.
/// </summary>
public sealed class GroupGame : IDisposable
{
    internal readonly GameData Data;
    public readonly SPlayer Player;
    public readonly List<NOrder> Received = new List<NOrder>();

    public GroupGame()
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
            GameData.RunUntil(() => turns.GetState<SMTM_PlayerTurn>() != null || SceneProblems().Any(), 120);
            Assert.False(SceneProblems().Any(), Data.Tail());
            Client(false);
            Assert.True(GameData.RunUntil(() => Running(turns.GetState<SMTM_PlayerTurn>()), 30), Data.Tail());
            // the opening event of the first turn, answered as its screen does
            Assert.True(GameData.RunUntil(() => !AnswerAdventure(), 10), Data.Tail());
            // at peace with every faction: their groups leave the camps of the tests alone
            foreach (Tag loyalty in Globals.GetTypeFromDB<Tag>().Where(t => t.tagTypes != null && t.tagTypes.Contains(ETagType.LoyaltyType)))
            {
                GameInstance.Get().sharedAttributes.SetBaseTo(loyalty, new FInt(50));
            }
            Client(true);
            ClientTurn();
            TLog.ClearFirstError();
            MHEventSystem.RegisterListener<NOrder>((sender, e) => { lock (Received) Received.Add((NOrder)sender); }, this);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// The problems logged so far, but those of the screens this scene leaves out (the HUD and the
    /// popups the client opens over it, and the error popup those errors open).
    /// </summary>
    internal IEnumerable<string> SceneProblems()
    {
        lock (Data.Problems)
        {
            return Data.Problems.Where(p => !p.Contains("for which there is no name map") && !p.Contains("PopupGeneral.OpenPopup") && !p.Contains("ClientMessageProcessor is NULL")).ToList();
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
    /// The local client's handling of server orders on or off. The test scene has no HUD, which
    /// the client's turn-start orders (NONewTurn, NOAdventureStatus) use, and their failure would
    /// stop the server's turn start, to which they answer within the same call; so while the server
    /// runs turns the client is left out. What it misses then: the turn summary, and the changes of
    /// the map's resources that the client applies to the world it shares with the server
    /// (NOResourceMapUpdate).
    /// </summary>
    public static void Client(bool on)
    {
        var field = typeof(ClientManager).GetField("clientMessageProcessor", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        field.SetValue(ClientManager.Get(), on ? new ClientMessageProcessor() : null);
    }

    /// <summary>
    /// What the client keeps of the NONewTurn it was not given: the turn it shows, which the
    /// server reads back in the next turn's start (FSMCoreGame.GetTurnData).
    /// </summary>
    public static void ClientTurn()
    {
        var turn = new NONewTurn { turnNumber = ServerManager.GetTurnManager().tunrIndex, gameData = GameInstance.Get().gameData };
        var core = typeof(FSMCoreGame).GetField("instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        typeof(FSMCoreGame).GetField("turnData", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(core, turn);
    }

    /// <summary>
    /// Answers a step of an adventure the player is in, as the ResolveEvent screen does when the
    /// first answer is clicked (the modules put the way out of danger first). False when the
    /// player is in no adventure.
    /// </summary>
    public bool AnswerAdventure()
    {
        AdventureManager adventure = AdventureManager.eventOwners.Where(o => o.Value == Player.ID).Select(o => o.Key).FirstOrDefault();
        if (adventure == null)
        {
            return false;
        }
        var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        var status = (NOAdventureStatus)typeof(AdventureManager).GetField("status", flags).GetValue(adventure);
        var played = (AdvEvent)typeof(AdventureManager).GetField("playedEvent", flags).GetValue(adventure);
        if (status == null || played == null || status.visitedNodes == null || status.visitedNodes.Count == 0 || status.availableOptions == null || status.availableOptions.Count == 0)
        {
            return true;
        }
        int current = status.visitedNodes.Last();
        AdvNode node = played.nodes.First(n => n.ID == current);
        int option = status.availableOptions[0];
        PhotonManager.SendToServer(new NOCSAdventureAction { selectedOption = option, fromNode = node.ID, toNode = node.outputs[option].targetID });
        GameData.RunUntil(() => !AdventureManager.eventOwners.ContainsKey(adventure) || status.visitedNodes == null || status.visitedNodes.Count == 0 || status.visitedNodes.Last() != current, 2);
        return true;
    }

    /// <summary>Ends the player turn and runs the enemy turn until the next player turn runs.</summary>
    public void EndTurn()
    {
        SMTM turns = ServerManager.GetTurnManager();
        State before = turns.GetState<SMTM_PlayerTurn>();
        Client(false);
        try
        {
            PhotonManager.SendToServer(new NOCSClientMessage(NOCSClientMessage.Message.EndTurnOn));
            Assert.True(GameData.RunUntil(() => !AnswerAdventure() && turns.GetState<SMTM_PlayerTurn>() != null && turns.GetState<SMTM_PlayerTurn>() != before && Running(turns.GetState<SMTM_PlayerTurn>()), 30), Data.Tail());
        }
        finally
        {
            Client(true);
            ClientTurn();
        }
    }

    public T Last<T>() where T : NOrder
    {
        lock (Received) return Received.OfType<T>().LastOrDefault();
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

// The jobs on a player's group in a started single-player game, through the orders its screens
// send (NavBar and its task screens, Recipe, Inventory, Equip, CharacterProgression, Advancement,
// SettlementInfo, Logbook, Factions, GodInfo, Theopedia). The tests share one game; each sets up
// the items and tasks it needs and looks only at what its own orders change.
[Collection("Engine")]
public class GroupJobsTests : IClassFixture<GroupGame>
{
    private readonly GroupGame game;

    public GroupJobsTests(GroupGame game)
    {
        this.game = game;
    }

    private static Resource Res(string name)
    {
        return Globals.GetInstanceFromDB<Resource>(name);
    }

    private Group Camp()
    {
        Group g = game.MainGroup;
        if (!g.camping && !g.settlement)
        {
            game.Send(new NOCSGroupAction { group = g.ID, action = NOCSGroupAction.Action.SetupCamp });
        }
        Assert.True(g.camping || g.settlement);
        return g;
    }

    private static int Count(Group g, string resource)
    {
        Resource r = Res(resource);
        return g.items.Where(o => o.GetItem() is ItemResource && (o.GetItem() as ItemResource).resource.Get() == r).Sum(o => o.count);
    }

    private static void Give(Group g, string resource, int count)
    {
        g.AddItem(ItemBase.SpawnItemForResource(Res(resource)), count);
    }

    /// <summary>The group's tasks as the NavBar holds them: the server's answer to its request.</summary>
    private List<GroupTask> ClientTasks(Group g)
    {
        game.Received.Clear();
        game.Send(new NOCSRequestGroupDetails { group = g.ID, addEntityInfo = true, addTaskInfo = true });
        NOGroupTasks answer = game.Last<NOGroupTasks>();
        Assert.NotNull(answer);
        return ProtoBuf.Serializer.DeepClone(answer.GroupTasks) ?? new List<GroupTask>();
    }

    /// <summary>
    /// As the task screens do before the NavBar closes: the crafting orders of earlier tests are
    /// cancelled, every worker is taken off, the new task (if any) is made for the client's group
    /// and gets the worker; the list goes to the server. Returns the server's copy of the task.
    /// </summary>
    private T Plan<T>(Group g, T task, Character worker, Func<GroupTask, bool> existing = null) where T : GroupTask
    {
        List<GroupTask> tasks = ClientTasks(g).Where(t => !(t is CraftingTask)).ToList();
        foreach (GroupTask t in tasks)
        {
            t.workers = new List<int>();
        }
        GroupTask target = existing != null ? tasks.First(existing) : null;
        if (task != null)
        {
            task.CollectInfo(ClientGroupData.GetFor(g.ID).Get());
            tasks.Add(task);
            target = task;
        }
        if (target != null && worker != null)
        {
            target.AddWorker(worker.ID);
        }
        game.Send(new NOCSTasksChanges { groupID = g.ID, tasksData = tasks });
        return target == null ? null : (T)g.tasks.Single(t => t.ID == target.ID);
    }

    private int TurnsUntil(Func<bool> done, int max)
    {
        for (int turn = 1; turn <= max; turn++)
        {
            game.EndTurn();
            if (done())
            {
                return turn;
            }
        }
        Group g = game.MainGroup;
        Assert.Fail("not done after " + max + " turns; tasks: " + string.Join("; ", g.tasks.Select(t => t.GetType().Name + " " + t.progress + "/" + t.requiredWork + " x" + t.remainingCount + " workers " + (t.workers == null ? "-" : string.Join(",", t.workers))))
            + "; items: " + string.Join(", ", g.items.Select(o => o.GetItem().GetDescriptionInfo()?.name + " x" + o.count)) + "\n" + game.Data.Tail());
        return max;
    }

    /// <summary>A camp burns one fuel a turn; without it the work is halved.</summary>
    private static void Fuel(Group g)
    {
        if (Count(g, "RES-COAL") < 20)
        {
            Give(g, "RES-COAL", 20);
        }
    }

    // Gathering: a camp gets one gathering task per resource on the cells in its range; a worker
    // on it brings that resource every turn. A resource that leaves the range takes its task along.
    [Fact]
    public void GatheringBringsTheResourceOfACellInRange()
    {
        Group g = Camp();
        Fuel(g);
        Vector3i cell = g.gatheringRangeArea.First(v => v != g.position && World.GetHex(v) != null && World.GetHex(v).resource == null);
        game.Received.Clear();
        GameInstance.Get().AddResource(cell, Res("RES-WOOD"), true, true);
        Assert.Contains(game.Received.OfType<NOResourceMapUpdate>(), u => u.resourceChangeList.Any(c => c.t0 == cell));

        GatheringTask gathering = Plan<GatheringTask>(g, null, g.GetCharactersAsList()[0], t => t is GatheringTask && (t as GatheringTask).GetResource() == Res("RES-WOOD"));
        int wood = Count(g, "RES-WOOD");
        game.EndTurn();
        Assert.True(Count(g, "RES-WOOD") > wood);
        Assert.Equal(0, gathering.progress % gathering.requiredWork);

        GameInstance.Get().RemoveResource(cell, Res("RES-WOOD"), true);
        if (!g.gatheringRangeArea.Any(v => World.GetHex(v).resource == Res("RES-WOOD")))
        {
            Assert.DoesNotContain(g.tasks, t => t is GatheringTask && (t as GatheringTask).GetResource() == Res("RES-WOOD"));
        }
    }

    // Research: the generic research of a camp pays research points per completion; the start of
    // a turn turns them into advancement points, which the Advancement screen is told of.
    [Fact]
    public void ResearchEarnsAdvancementPoints()
    {
        Group g = Camp();
        Fuel(g);
        Plan<ResearchTask>(g, null, g.GetCharactersAsList()[0], t => t is ResearchTask && (t as ResearchTask).type == ResearchTask.RType.Generic);
        int points = game.Player.unlockPoints;
        TurnsUntil(() => game.Player.unlockPoints > points, 8);

        game.Received.Clear();
        game.Send(new NOCSGetUnlocks { getTechsUnlocks = true });
        NOUnlocks unlocks = game.Last<NOUnlocks>();
        Assert.Equal(game.Player.unlockPoints, unlocks.unlockPoints);
        Assert.Equal(game.Player.researchProgress, unlocks.rpProgress);
        Assert.Contains("BUILDING_TECH-IDOL", unlocks.unlocks);
    }

    // Cooking screen, materials: a crafted resource is made of its parent resource and one coal;
    // both are paid when the work starts and the pack comes after its turns.
    [Fact]
    public void CraftingAResourceUsesItsParentAndCoal()
    {
        Group g = Camp();
        Fuel(g);
        Give(g, "RES-SANDSTONE", 8);
        Resource stone = Res("RES-PURE_STONE");
        ResourceRequirements option = ResourceCraftingTask.GetCraftingOptions(stone).Single();
        Assert.Equal(Res("RES-SANDSTONE"), option.component1.Get());
        Assert.Equal(8, option.component1Count);
        Assert.Equal(1, option.coalUse);
        var task = new ResourceCraftingTask();
        task.Populate(stone, option);
        task = Plan(g, task, g.GetCharactersAsList()[0]);

        int sandstone = Count(g, "RES-SANDSTONE");
        int pure = Count(g, "RES-PURE_STONE");
        game.EndTurn();
        Assert.Equal(sandstone - 8, Count(g, "RES-SANDSTONE"));
        TurnsUntil(() => Count(g, "RES-PURE_STONE") > pure, 12);
        Assert.Equal(pure + task.packSize, Count(g, "RES-PURE_STONE"));
        Assert.DoesNotContain(task, g.tasks);
    }

    // Cooking screen, food: a cooking recipe turns its two food materials into cooked food, again
    // and again while the materials last.
    [Fact]
    public void CookingMakesCookedFood()
    {
        Group g = Camp();
        Fuel(g);
        var meat = new CountedResource { resourceName = Res("RES-MEAT"), resourceCount = 1 };
        CraftingTask task = CraftingTask.FactoryFrom(Globals.GetInstanceFromDB<ItemRecipe>("ITEM_REC-COOKING_MEAT1"));
        Assert.IsType<CookingCraftingTask>(task);
        task.Populate(meat, meat);
        Assert.Equal(-1, task.remainingCount);

        NetForbiddenUsages eating = g.GetForbidden();
        try
        {
            // the cooked food is kept from the meals to be counted: forbidden by the library id
            // its items carry (ClientEntityItem.LibraryItemID, which SettlementInfo lists)
            var keep = NetForbiddenUsages.Create();
            keep.FoodList.Add(ItemBase.items[task.itemLibraryIndex].Clone<ItemBase>(false).GetLibraryIndex());
            game.Send(new NOCSForbiddenUsages { groupID = g.ID, forbidden = keep });
            Give(g, "RES-MEAT", 12);
            Plan(g, task, g.GetCharactersAsList()[0]);
            TurnsUntil(() => Count(g, "RES-COOKED_FOOD") > 0, 8);
            Assert.Equal(Globals.GetInstanceFromDB<ItemRecipe>("ITEM_REC-COOKING_MEAT1").itemsAmount, Count(g, "RES-COOKED_FOOD"));
        }
        finally
        {
            game.Send(new NOCSForbiddenUsages { groupID = g.ID, forbidden = eating });
            Plan<GroupTask>(g, null, null);
        }
    }

    // Building: an idol built by a camp turns it into a village that keeps the building.
    [Fact]
    public void BuildingAnIdolMakesTheCampAVillage()
    {
        Group g = Camp();
        Fuel(g);
        Give(g, "RES-WOOD", 10);
        var wood = new CountedResource { resourceName = Res("RES-WOOD"), resourceCount = 5 };
        CraftingTask task = CraftingTask.FactoryFrom(Globals.GetInstanceFromDB<BuildingRecipe>("BUILD_REC-IDOL"));
        Assert.IsType<BuildingCraftingTask>(task);
        task.Populate(wood, wood);
        task = Plan(g, task, g.GetCharactersAsList()[0]);
        int woodBefore = Count(g, "RES-WOOD");
        TurnsUntil(() => g.items.Any(o => o.GetItem() is ItemCraftedBuilding), 20);
        Assert.True(g.settlement);
        Assert.False(g.camping);
        Assert.Single(g.items, o => o.GetItem() is ItemCraftedBuilding);
        Assert.True(Count(g, "RES-WOOD") <= woodBefore - 10);
    }

    // Rituals: the ritual is unlocked with an advancement point (a building tech); done by a
    // group, its script restores the members' spirit. Without the points nothing is unlocked.
    [Fact]
    public void RitualIsUnlockedThenRestoresSpirit()
    {
        const string tech = "BUILDING_TECH-SPIRITUAL_HEALING";
        const string ritual = "RITUAL_REC-SPIRITUAL_HEALING";
        Group g = Camp();
        Fuel(g);
        SPlayer p = game.Player;
        int points = p.unlockPoints;
        p.unlockPoints = 0;
        game.Send(new NOCSUnlockThis { dbName = tech });
        Assert.DoesNotContain(tech, p.unlockedTechs);
        Assert.DoesNotContain(p.unlockedRecipes, r => r.recipeSource == ritual);

        p.unlockPoints = points + 1;
        game.Received.Clear();
        game.Send(new NOCSUnlockThis { dbName = tech });
        Assert.Contains(tech, p.unlockedTechs);
        Assert.Contains(p.unlockedRecipes, r => r.recipeSource == ritual);
        Assert.Equal(points, p.unlockPoints);
        Assert.Equal(points, game.Last<NOUnlocks>().unlockPoints);

        Give(g, "RES-WOOD", 2);
        var wood = new CountedResource { resourceName = Res("RES-WOOD"), resourceCount = 1 };
        CraftingTask task = CraftingTask.FactoryFrom(Globals.GetInstanceFromDB<RitualRecipe>(ritual));
        task.Populate(wood, wood);
        Character c = g.GetCharactersAsList()[0];
        c.attributes.SetBaseTo(TAG.HEALTH_SPIRIT, FInt.ONE);
        Plan(g, task, c);
        TurnsUntil(() => !g.tasks.Any(t => t is RitualsTask), 4);
        Assert.Equal(c.GetSpiritHealthMAX(), c.attributes.GetBase(TAG.HEALTH_SPIRIT).ToInt());
    }

    // Advancement, Equipment board (PopupUnlockItem): the sword tech shows the recipe it unlocks;
    // bought with its point, the recipe is among those the Crafting screen is given. Without the
    // points nothing is unlocked.
    [Fact]
    public void SwordTechUnlocksTheSwordRecipe()
    {
        const string sword = "ITEM_REC-SWORD_1H";
        ItemTech tech = Globals.GetInstanceFromDB<ItemTech>("ITEM_TECH-SWORDS");
        Assert.Equal(sword, tech.unlockRecipes.Single().itemRecipe.dbName);
        SPlayer p = game.Player;
        int points = p.unlockPoints;
        p.unlockPoints = 0;
        game.Send(new NOCSUnlockThis { dbName = tech.dbName });
        Assert.DoesNotContain(tech.dbName, p.unlockedTechs);
        Assert.DoesNotContain(p.unlockedRecipes, r => r.recipeSource == sword);

        p.unlockPoints = points + tech.upgradeCost;
        game.Send(new NOCSUnlockThis { dbName = tech.dbName });
        Assert.Equal(points, p.unlockPoints);
        game.Received.Clear();
        game.Send(new NOCSGetUnlocks());
        Assert.Contains(game.Last<NOUnlocks>().unlockedRecipes, r => r.recipeSource == sword && r.IsEquipmentRecipe());
    }

    // Exploring: gathering a terrain artifact finds it (the cell gets a resource of the biome
    // instead); a found artifact gives the camp an exploring task whose completion researches it.
    [Fact]
    public void ExploringResearchesAFoundTerrainArtifact()
    {
        Group g = Camp();
        Fuel(g);
        ResearchArtifactsManager artifacts = GameInstance.Get().GetResearchArtifacts();
        Vector3i cell = g.gatheringRangeArea.First(v => v != g.position && World.GetHex(v) != null && World.GetHex(v).resource == null);
        // an artifact as the world's start places them, on a cell in the camp's range
        artifacts.terrainArtifacts.Add(new Multitype<ResearchArtifactsTerrain.TerrainArtifacts, Vector3i>(ResearchArtifactsTerrain.TerrainArtifacts.Mountains, cell));
        GameInstance.Get().AddResource(cell, Res("RES-TERRAIN_ARTIFACT"), true, true);
        int researched = artifacts.GetTerrainResearchedByType(ResearchArtifactsTerrain.TerrainArtifacts.Mountains);

        Func<int> found = () => artifacts.artifacts == null ? 0 : artifacts.artifacts.Count(a => a is ResearchArtifactsTerrain && a.status == ResearchArtifactsBase.Status.Found);
        int foundBefore = found();
        int waiting = artifacts.terrainArtifacts.Count;

        Plan<GatheringTask>(g, null, g.GetCharactersAsList()[0], t => t is GatheringTask && (t as GatheringTask).GetResource() == Res("RES-TERRAIN_ARTIFACT"));
        // the turn start's work with the client on, as in the program: the client takes the
        // artifact off the map it shares with the server (NOResourceMapUpdate), which gives the
        // camp its exploring task while the tasks work
        ClientTurnSummaryData.StartCollectingData();
        try
        {
            g.AdvanceAllTasks();
        }
        finally
        {
            ClientTurnSummaryData.StopCollectingData();
        }
        Assert.Contains(g.tasks, t => t is ResearchTask && (t as ResearchTask).type == ResearchTask.RType.Terrain);
        // an artifact of the range is found (a gathering task left by an earlier job may find one
        // the world placed too), each taken off the waiting list
        Assert.True(found() > foundBefore);
        Assert.Equal(waiting - (found() - foundBefore), artifacts.terrainArtifacts.Count);

        FInt rp = game.Player.researchProgress;
        Plan<ResearchTask>(g, null, g.GetCharactersAsList()[0], t => t is ResearchTask && (t as ResearchTask).type == ResearchTask.RType.Terrain);
        TurnsUntil(() => artifacts.GetTerrainResearchedByType(ResearchArtifactsTerrain.TerrainArtifacts.Mountains) > researched, 6);
        Assert.DoesNotContain(g.tasks, t => t is ResearchTask && (t as ResearchTask).type == ResearchTask.RType.Terrain);

        game.Received.Clear();
        game.Send(new NOCSRequestTheopediaContent());
        Assert.Contains(game.Last<NOTheopediaContent>().artifacts, a => a is ResearchArtifactsTerrain && a.status == ResearchArtifactsBase.Status.Researched);
    }

    // A crafting task whose materials are missing does not start: its workers go to a task of
    // the same kind that can work, and nothing is paid. A task without workers does not advance.
    [Fact]
    public void TaskWithoutMaterialsOrWorkersDoesNotAdvance()
    {
        Group g = Camp();
        Fuel(g);
        foreach (CountEntityBase stack in g.items.Where(o => o.GetItem() is ItemResource && (o.GetItem() as ItemResource).resource.Get() == Res("RES-SANDSTONE")).ToList())
        {
            g.RemoveItem(stack.GetItem(), stack.count);
        }
        Character c = g.GetCharactersAsList()[0];
        var stoneTask = new ResourceCraftingTask();
        stoneTask.Populate(Res("RES-PURE_STONE"), ResourceCraftingTask.GetCraftingOptions(Res("RES-PURE_STONE")).Single());
        var meat = new CountedResource { resourceName = Res("RES-MEAT"), resourceCount = 1 };
        CraftingTask cooking = CraftingTask.FactoryFrom(Globals.GetInstanceFromDB<ItemRecipe>("ITEM_REC-COOKING_MEAT1"));
        cooking.Populate(meat, meat);
        Give(g, "RES-MEAT", 4);

        List<GroupTask> tasks = ClientTasks(g).Where(t => !(t is CraftingTask)).ToList();
        tasks.ForEach(t => t.workers = new List<int>());
        var cg = ClientGroupData.GetFor(g.ID).Get();
        stoneTask.CollectInfo(cg);
        cooking.CollectInfo(cg);
        stoneTask.AddWorker(c.ID);
        tasks.Add(stoneTask);
        tasks.Add(cooking);
        game.Send(new NOCSTasksChanges { groupID = g.ID, tasksData = tasks });
        int coal = Count(g, "RES-COAL");

        game.EndTurn();
        GroupTask stoneNow = g.tasks.Single(t => t.ID == stoneTask.ID);
        GroupTask cookingNow = g.tasks.Single(t => t.ID == cooking.ID);
        Assert.Equal(0, stoneNow.progress);
        Assert.Empty(stoneNow.workers);
        Assert.Contains(c.ID, cookingNow.workers);
        // only the fuel of the turn was burnt: the crafted resource paid nothing
        Assert.Equal(coal - 1, Count(g, "RES-COAL"));

        // with its materials back but no worker, the task still does not start
        Give(g, "RES-SANDSTONE", 8);
        game.EndTurn();
        Assert.Equal(0, stoneNow.progress);
        Assert.Equal(8, Count(g, "RES-SANDSTONE"));
        Plan<GroupTask>(g, null, null);
    }

    // Inventory: items given to a new group make it on the group's cell with a free name; items
    // given back to the main group return, and the emptied group is removed.
    [Fact]
    public void TransferringItemsSplitsAndJoinsGroups()
    {
        Group g = game.MainGroup;
        Give(g, "RES-MEAT", 6);
        int meatId = g.items.First(o => o.GetItem() is ItemResource && (o.GetItem() as ItemResource).resource.Get() == Res("RES-MEAT")).GetItem().ID;
        int before = Count(g, "RES-MEAT");
        int groups = GameInstance.Get().GetPlayerGroups().Count;
        game.Received.Clear();
        game.Send(new NOCSTransferItemsBulk
        {
            transferData = new List<Multitype<int, int, int>> { new Multitype<int, int, int>(int.MaxValue, meatId, 4) },
            pos = g.position,
            groupName = "Stores",
        });
        Group stores = GameInstance.Get().GetPlayerGroups().Single(o => o.groupName == "Stores");
        Assert.Equal(groups + 1, GameInstance.Get().GetPlayerGroups().Count);
        Assert.Equal(g.position, stores.position);
        Assert.Equal(4, Count(stores, "RES-MEAT"));
        Assert.Equal(before - 4, Count(g, "RES-MEAT"));
        Assert.Contains(game.Received.OfType<NOGroupDetails>(), d => d.Group == stores.ID);

        int storedId = stores.items.Single().GetItem().ID;
        game.Send(new NOCSTransferItemsBulk
        {
            transferData = new List<Multitype<int, int, int>> { new Multitype<int, int, int>(g.ID, storedId, 4) },
            pos = g.position,
        });
        Assert.Equal(before, Count(g, "RES-MEAT"));
        Assert.DoesNotContain(stores, GameInstance.Get().GetPlayerGroups());
    }

    // Moving one stack (NOCSRequestTransferItem): to no group makes a new group of the owner on
    // the same cell, to a group moves it there.
    [Fact]
    public void TransferringOneStackToANewGroupAndBack()
    {
        Group g = game.MainGroup;
        Give(g, "RES-SANDSTONE", 5);
        CountEntityBase stack = g.items.First(o => o.GetItem() is ItemResource && (o.GetItem() as ItemResource).resource.Get() == Res("RES-SANDSTONE"));
        int before = stack.count;
        List<Group> groups = GameInstance.Get().GetPlayerGroups().ToList();
        game.Received.Clear();
        game.Send(new NOCSRequestTransferItem { itemID = stack.GetItem().ID, count = 3, groupFrom = g.ID, groupTo = -1 });
        Group split = GameInstance.Get().GetPlayerGroups().Single(o => !groups.Contains(o));
        Assert.Equal(g.ownerID, split.ownerID);
        Assert.Equal(g.position, split.position);
        Assert.Equal(3, Count(split, "RES-SANDSTONE"));
        Assert.Equal(before - 3, Count(g, "RES-SANDSTONE"));
        Assert.Contains(game.Received.OfType<NOGroupDetails>(), d => d.Group == split.ID);

        game.Send(new NOCSRequestTransferItem { itemID = split.items.Single().GetItem().ID, count = 3, groupFrom = split.ID, groupTo = g.ID });
        Assert.Equal(before, Count(g, "RES-SANDSTONE"));
        Assert.Empty(split.items);
    }

    // GroupInfo and ViewGroups: the group's members and items, its tasks with the worker caps,
    // and the members' attribute logs when asked for.
    [Fact]
    public void GroupDetailsListMembersItemsAndTasks()
    {
        Group g = Camp();
        Give(g, "RES-MEAT", 1);
        game.Received.Clear();
        game.Send(new NOCSRequestGroupDetails { group = g.ID, addEntityInfo = true, addTaskInfo = true, addAttributeLogs = true });
        NOGroupDetails details = game.Received.OfType<NOGroupDetails>().Single(d => d.Group == g.ID);
        Character c = g.GetCharactersAsList()[0];
        Assert.Contains(details.EntityList.entities, e => e is ClientEntityCharacter && e.Id == c.ID);
        Assert.Contains(details.EntityList.entities, e => e is ClientEntityItem && e.Id == g.items.First(o => o.GetItem() is ItemResource && (o.GetItem() as ItemResource).resource.Get() == Res("RES-MEAT")).GetItem().ID);
        NOGroupTasks tasks = game.Last<NOGroupTasks>();
        Assert.Equal(g.maxCraftingWorkersPerTask, tasks.maxCraftingWorkersPerTask);
        Assert.Equal(g.tasks.Count, tasks.GroupTasks.Count);
        Assert.Contains(tasks.GroupTasks, t => t is ResearchTask);
        // the client's copy of the group follows
        Assert.Equal(g.GetCharactersAsList().Count, ClientGroupData.GetFor(g.ID).GetCharacterCount());
    }

    // Renaming (PopupRename): a group and a character take the new names.
    [Fact]
    public void RenamingAGroupAndACharacter()
    {
        Group g = game.MainGroup;
        Character c = g.GetCharactersAsList()[0];
        string groupName = g.groupName;
        string name = c.name;
        try
        {
            game.Send(new NOCSUpdateEntityInfo { entityID = g.ID, nameChange = "Wanderers" });
            game.Send(new NOCSUpdateEntityInfo { entityID = c.ID, nameChange = "Dobrava", desciptionChange = "Born by the sea." });
            Assert.Equal("Wanderers", g.groupName);
            Assert.Equal("Dobrava", c.name);
            Assert.Equal("Born by the sea.", c.privateStory);
            // an empty name changes nothing
            game.Send(new NOCSUpdateEntityInfo { entityID = c.ID, nameChange = "" });
            Assert.Equal("Dobrava", c.name);
        }
        finally
        {
            game.Send(new NOCSUpdateEntityInfo { entityID = g.ID, nameChange = groupName });
            game.Send(new NOCSUpdateEntityInfo { entityID = c.ID, nameChange = name });
        }
    }

    // Favourite recipes (NavBar): the list the crafting screens keep is stored for the player and
    // given back on request.
    [Fact]
    public void FavouriteRecipesAreKeptForThePlayer()
    {
        var meat = new CountedResource { resourceName = Res("RES-MEAT"), resourceCount = 1 };
        CraftingTask cooking = CraftingTask.FactoryFrom(Globals.GetInstanceFromDB<ItemRecipe>("ITEM_REC-COOKING_MEAT1"));
        cooking.Populate(meat, meat);
        game.Send(new NOCSUpdateFavoriteRecipes { favorites = new List<CraftingTask> { cooking } });
        game.Received.Clear();
        game.Send(new NOCSGetFavorites());
        CraftingTask favourite = game.Last<NOFavouriteRecipes>().favoriteRecipes.Single();
        Assert.True(favourite.Similar(cooking));
        Assert.Equal(cooking.itemLibraryIndex, favourite.itemLibraryIndex);
    }

    // Crafting screen, equipment: the recipe with the skill the Recipe screen assigned makes an
    // item that carries the skill at the level its materials' essences pay for.
    [Fact]
    public void CraftingASwordGivesItTheAssignedSkill()
    {
        Group g = Camp();
        Fuel(g);
        Give(g, "RES-WOOD", 4);
        var wood = new CountedResource { resourceName = Res("RES-WOOD"), resourceCount = 2 };
        CraftingTask task = CraftingTask.FactoryFrom(Globals.GetInstanceFromDB<ItemRecipe>("ITEM_REC-SWORD_1H"));
        var crafting = Assert.IsType<ItemCraftingTask>(task);
        crafting.Populate(wood, wood);
        crafting.SetSkill(Globals.GetInstanceFromDB<Skill>("SKILL-BLADE_MIGHT"));
        Func<List<ItemCraftedEquipment>> swords = () => g.items.Select(o => o.GetItem()).OfType<ItemCraftedEquipment>().Where(o => o.source.Get().dbName == "ITEM_REC-SWORD_1H").ToList();
        // a sword like one already made joins its stack
        Func<int> swordCount = () => g.items.Where(o => o.GetItem() is ItemCraftedEquipment && ((ItemCraftedEquipment)o.GetItem()).source.Get().dbName == "ITEM_REC-SWORD_1H").Sum(o => o.count);
        int before = swordCount();
        int wood0 = Count(g, "RES-WOOD");
        int crafted = game.Player.craftedEquipmentCount;
        Plan(g, task, g.GetCharactersAsList()[0]);
        TurnsUntil(() => swordCount() > before, 10);
        ItemCraftedEquipment sword = swords().Last();
        Assert.Equal("SKILL-BLADE_MIGHT", sword.skill.source.Get().dbName);
        // at most the 4 gray essences of the wood for a skill costing 1 (the recipe's unlock
        // level scales the essence the skill gets)
        Assert.InRange(sword.skill.level.ToFloat(), 1f, 4f);
        Assert.Equal(wood0 - 4, Count(g, "RES-WOOD"));
        Assert.Equal(crafted + 1, game.Player.craftedEquipmentCount);
    }

    // Equip: an equipped item takes its slot and its skill works on the character (the blade's
    // +2 strength); unequipped, it goes back to the group's stock and the bonus goes.
    [Fact]
    public void EquippingASwordAddsItsSkillToTheCharacter()
    {
        Group g = game.MainGroup;
        Character c = g.GetCharactersAsList()[0];
        foreach (ItemCraftedEquipment held in g.items.Select(o => o.GetItem()).OfType<ItemCraftedEquipment>().Where(o => o.GetOwner() == c).ToList())
        {
            game.Send(new NOCSRequestChangeEquipment { characterID = c.ID, itemID = held.ID, equip = false });
        }
        // a sword as the crafting task makes it: a copy of the catalogue item with its skill
        ItemBase library = ItemBase.items.First(o => o is ItemCraftedEquipment && (o as ItemCraftedEquipment).source.Get().dbName == "ITEM_REC-SWORD_1H");
        ItemBase made = library.Clone<ItemBase>(true);
        made.skill = SkillInstance.Instantiate(Globals.GetInstanceFromDB<Skill>("SKILL-BLADE_MIGHT"), made, 1f);
        var sword = (ItemCraftedEquipment)g.AddItem(made, 1).GetItem();
        FInt strength = c.attributes.GetFinal(TAG.STRENGTH);

        game.Received.Clear();
        game.Send(new NOCSRequestChangeEquipment { characterID = c.ID, itemID = sword.ID, equip = true });
        ItemCraftedEquipment equipped = c.GetEquipment(EInventorySlot.RightHand);
        Assert.NotNull(equipped);
        Assert.Same(c, equipped.GetOwner());
        Assert.Equal(strength + 2, c.attributes.GetFinal(TAG.STRENGTH));
        Assert.Contains(game.Received.OfType<NOGroupDetails>(), d => d.Group == g.ID);

        game.Send(new NOCSRequestChangeEquipment { characterID = c.ID, itemID = equipped.ID, equip = false });
        Assert.Null(c.GetEquipment(EInventorySlot.RightHand));
        Assert.Equal(strength, c.attributes.GetFinal(TAG.STRENGTH));
        Assert.Contains(g.items, o => o.GetItem() is ItemCraftedEquipment && (o.GetItem() as ItemCraftedEquipment).GetOwner() == null);
    }

    // Recycling (Equip, PopupRecycle): a crafted item gives back the share of its materials the
    // client rolled, and leaves the group.
    [Fact]
    public void RecyclingGivesBackAShareOfTheMaterials()
    {
        Group g = game.MainGroup;
        ItemBase idol = ItemBase.items.First(o => o is ItemCraftedBuilding);
        Func<int> idols = () => g.items.Where(o => o.GetItem() is ItemCraftedBuilding).Sum(o => o.count);
        int before = idols();
        CountEntityBase stack = g.AddItem(idol.Clone<ItemBase>(true), 2);
        int wood = Count(g, "RES-WOOD");
        game.Send(new NOCSRecycleRequest { item = stack.GetItem().ID, count = 2, percentageOfRes1 = 50, percentageOfRes2 = 20 });
        // 2 idols of 5 + 5 wood: 5 back from the first material, 2 from the second
        Assert.Equal(wood + 7, Count(g, "RES-WOOD"));
        Assert.Equal(before, idols());
    }

    // Level-up (CharacterProgression): the character spends the experience of its level, gains a
    // level and the chosen attribute boost.
    [Fact]
    public void LevelUpRaisesLevelAndAttribute()
    {
        Group g = game.MainGroup;
        Character c = g.GetCharactersAsList()[0];
        c.AddXP(new FInt(GameplayUtils.XPRequiredForNextLevel(c.level)));
        int level = c.level;
        FInt xp = c.Xp;
        FInt strength = c.attributes.GetBase(TAG.STRENGTH);
        game.Received.Clear();
        game.Send(new NOCSLevelUpChars { levelupData = new List<Multitype<int, int, string, string>> { new Multitype<int, int, string, string>(c.ID, 2, "TAG-STRENGTH", null) } });
        Assert.Equal(level + 1, c.level);
        Assert.Equal(xp - GameplayUtils.XPRequiredForNextLevel(level), c.Xp);
        Assert.Equal(strength + 2, c.attributes.GetBase(TAG.STRENGTH));
        Assert.Contains(game.Received.OfType<NOGroupDetails>(), d => d.Group == g.ID);
    }

    // Morale gives, by its tens, the matching morale effect (Character.UpdateQoLSkill, run for
    // every member at a turn's start); below ten the effect is taken away.
    [Fact]
    public void MoraleGivesTheEffectOfItsTens()
    {
        Character c = game.MainGroup.GetCharactersAsList()[0];
        FInt morale = c.attributes.GetBase(TAG.MORALE);
        c.attributes.SetBaseTo(TAG.MORALE, new FInt(37));
        c.UpdateQoLSkill();
        Assert.Equal(new[] { "SKILL-MORALE_3" }, c.effects.Select(e => e.source.dbName).Where(n => n.StartsWith("SKILL-MORALE_")));
        c.attributes.SetBaseTo(TAG.MORALE, new FInt(5));
        c.UpdateQoLSkill();
        Assert.DoesNotContain(c.effects, e => e.source.dbName.StartsWith("SKILL-MORALE_"));
        c.attributes.SetBaseTo(TAG.MORALE, morale);
    }

    // Unlocking a resource (PopupUnlockResource) costs its points and gives ten of it to the group
    // of the Chosen; one already known is not bought again.
    [Fact]
    public void UnlockingAResourceGivesItToTheChosen()
    {
        SPlayer p = game.Player;
        Group g = game.MainGroup;
        if (p.unlockedResources.Contains("RES-COAL"))
        {
            int known = p.unlockPoints;
            game.Send(new NOCSUnlockThis { dbName = "RES-COAL" });
            Assert.Equal(known, p.unlockPoints);
            return;
        }
        p.AddAdvancementPoints(1);
        int points = p.unlockPoints;
        int coal = Count(g, "RES-COAL");
        game.Send(new NOCSUnlockThis { dbName = "RES-COAL" });
        Assert.Contains("RES-COAL", p.unlockedResources);
        Assert.Equal(points - Res("RES-COAL").researchCost, p.unlockPoints);
        Assert.Equal(coal + 10, Count(g, "RES-COAL"));
        game.Send(new NOCSUnlockThis { dbName = "RES-COAL" });
        Assert.Equal(points - Res("RES-COAL").researchCost, p.unlockPoints);
    }

    // SettlementInfo's permissions: food the group may not eat stays in store at the meal.
    [Fact]
    public void ForbiddenFoodIsNotEaten()
    {
        Group g = Camp();
        Fuel(g);
        Give(g, "RES-MEAT", 5);
        NetForbiddenUsages before = g.GetForbidden();
        try
        {
            // as SettlementInfo lists it: the library id of the group's meat
            ItemBase meatItem = g.items.First(o => o.GetItem() is ItemResource && (o.GetItem() as ItemResource).resource.Get() == Res("RES-MEAT")).GetItem();
            var forbid = NetForbiddenUsages.Create();
            forbid.FoodList.Add(new ClientEntityItem(meatItem, 1).LibraryItemID);
            game.Send(new NOCSForbiddenUsages { groupID = g.ID, forbidden = forbid });
            Assert.False(g.GetForbidden().IsAllowedFood(meatItem));
            int meat = Count(g, "RES-MEAT");
            Plan<GroupTask>(g, null, null);
            game.EndTurn();
            Assert.Equal(meat, Count(g, "RES-MEAT"));
        }
        finally
        {
            game.Send(new NOCSForbiddenUsages { groupID = g.ID, forbidden = before });
        }
    }

    // GodInfo: the traits chosen for the god at the start.
    [Fact]
    public void GodInfoShowsTheChosenTraits()
    {
        game.Received.Clear();
        game.Send(new NOCSGetTraits());
        Assert.Contains(game.Last<NOTraits>().traits, t => t.Get().dbName == "TRAIT_CARD-ADD_CHARACTER_WARRIOR");
    }

    // Factions: the loyalty of every loyalty tag, from the game's shared attributes.
    [Fact]
    public void FactionsShowTheLoyalties()
    {
        Attributes shared = GameInstance.Get().sharedAttributes;
        FInt before = shared.GetBase(TAG.LOYALTY_SLAVYAN);
        try
        {
            shared.SetBaseTo(TAG.LOYALTY_SLAVYAN, new FInt(65));
            game.Received.Clear();
            game.Send(new NOCSRequestLoyalty());
            List<Multitype<DBReference<Tag>, FInt>> loyalty = game.Last<NOLoyaltyStatus>().loyalty;
            Assert.Equal(new FInt(65), loyalty.Single(l => l.t0.Get().dbName == "TAG-LOYALTY_SLAVYAN").t1);
            Assert.Contains(loyalty, l => l.t0.Get().dbName == "TAG-LOYALTY_NEUTRAL");
        }
        finally
        {
            shared.SetBaseTo(TAG.LOYALTY_SLAVYAN, before);
        }
    }

    // Logbook: the stories of the adventures; following one is kept for the player.
    [Fact]
    public void LogbookFollowsAStory()
    {
        List<AHStory> stories = GameInstance.Get().adventreHistory.GetStories();
        Assert.NotEmpty(stories);
        game.Received.Clear();
        game.Send(new NOCSRequestLogbookData { makeChanges = true, eventsToFollow = new List<int> { 0 } });
        Assert.Contains(game.Player.ID, stories[0].playersFollowing);
        Assert.Equal(stories.Count, game.Last<NOLogbookData>().stories.Count);
        game.Send(new NOCSRequestLogbookData { makeChanges = true, eventsToFollow = new List<int>() });
        Assert.DoesNotContain(game.Player.ID, stories[0].playersFollowing);
    }
}
