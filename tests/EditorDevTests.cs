/*
 * Drives the event editor, demo mode, achievements and the Steam-less profile path through the
 * same calls that clicks and engine frames would make, then checks the files written under
 * GameData.StreamingAssets and the state of AdventureLibrary and the profiles. Each test runs
 * inside a using block over GameData.Load, builds the scene objects it needs, and steps EngineLoop
 * until a screen, popup or background load reaches the wanted state. BuildScene must run before
 * any editor screen opens: it creates the inactive Prefabs holder that Prefab parents every
 * template to, and it registers each screen prefab with UIManager. Click finds controls through
 * GetSelectable by object name, so the names given to Prefab must be the ones the screens look up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using PrinoVio;
using Thea2.Client;
using Thea2.Common;
using Thea2.EventEditor;
using Thea2;
using Thea2.General;
using Thea2.Server;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// The event editor (opened from the main menu's ButtonEventsEditor), demo mode, achievements and
// the Steam side of profiles, on the shipped data. The editor screens are opened through UIManager
// from plain prefabs holding what their code finds by name and their serialised fields.
[Collection("Engine")]
public class EditorDevTests
{
    // ---------------------------------------------------------------------------------------
    // Event editor

    // A new module gets an event whose start node is linked to a new adventure node with a filter
    // in its logic; saving writes the module file and the index, and the next start loads it.
    [Fact]
    public void TheEventEditorBuildsAModuleThatLoadsAtTheNextStart()
    {
        // The using block limits the shipped data to this test; data.Problems collects what went
        // wrong and data.Tail() supplies the failure message of each wait.
        using (GameData data = GameData.Load())
        {
            BuildScene();
            EventEditorModules modules = OpenScreen<EventEditorModules>();
            // The shipped data already holds mSample, so the list starts non-empty and rows are
            // always picked by their shown name rather than by position.
            Assert.Contains("mSample", RowNames(modules.gridItemManager));

            Click(modules, "ButtonNewModule");
            // OpenPopup waits until the rename popup opened by ButtonNewModule is Running; Confirm
            // then types the name and presses ButtonConfirm.
            Confirm(OpenPopup<PopupRename>(), "mForest");
            // Select turns the row's toggle on and checks that it stays on, so ButtonEdit then
            // opens the events of mForest.
            Select(modules.gridItemManager, "mForest");
            Click(modules, "ButtonEdit");
            EventEditorEvents events = OpenScreen<EventEditorEvents>();
            Click(events, "ButtonNewEvent");
            Confirm(OpenPopup<PopupRename>(), "Clearing");
            Select(events.gridItemManager, "Clearing");
            Click(events, "ButtonEdit");
            EventEditorGraph graph = OpenScreen<EventEditorGraph>();

            AdvEvent clearing = graph.selectedEvent;
            // A freshly made event holds exactly one node, its start node; Single fails the test
            // if there are none or more.
            AdvNode start = clearing.nodes.Single();
            // The output row added here is the one that Link drags from, because Link takes the
            // first active output row of the node.
            Click(graph, NodeControl<Button>(start, "ButtonAddNewOutput"));
            // AddNode returns the last node of the event, which is the adventure node just added
            // from the right-click menu.
            AdvNode story = AddNode(graph, "ButtonAddAdventure");
            // Fill raises onEndEdit after setting the text, and that event is how the typed story
            // reaches the node.
            Fill(NodeControl<TMP_InputField>(story, "InputPhaseText"), "A quiet clearing.");
            Link(graph, start, story);
            // The link is stored on the output as the target node's ID.
            Assert.Equal(story.ID, start.outputs.Single().targetID);

            // The logic editor opened from the story node edits that node's logic, which is read
            // back below as loadedStory.logic.
            Click(graph, NodeControl<Button>(story, "ButtonEnterLogicEditor"));
            EventEditorLogic logic = OpenScreen<EventEditorLogic>();
            Click(logic, "ButtonAddFilter");
            // The filter row added by ButtonAddFilter provides the first input field under
            // filters1; its text becomes the filter's name.
            Fill(logic.filters1.GetComponentsInChildren<TMP_InputField>().First(), "onlyHumans");
            Click(logic, "ButtonExit");
            // One save from the graph writes both the module file and the eventModules.xml index,
            // whose entries are paths under Modules/.
            Click(graph, "ButtonSave");

            // Both the new module and the shipped mSample must be listed, so the save adds to the
            // index instead of replacing it.
            string index = File.ReadAllText(Path.Combine(GameData.StreamingAssets, "eventModules.xml"));
            Assert.Contains("Modules/mForest.xml", index);
            Assert.Contains("Modules/mSample.xml", index);

            // the next start
            AdventureLibrary.modules = null;
            // Clearing modules first lets the wait below tell the fresh load apart from the
            // modules already in memory; the load finishes later, when it sets modules.
            MHThreadingSideLineSystem load = AdventureLibrary.InitializeEvents();
            // RunUntil steps the engine until the condition holds or its limit of 20 runs out.
            Assert.True(GameData.RunUntil(() => AdventureLibrary.modules != null, 20), data.Tail());
            AdvEvent loaded = AdventureLibrary.modules.Single(m => m.name == "mForest").events.Single();
            Assert.Equal("Clearing", loaded.name);
            // Nodes are matched by ID because the reloaded nodes are new objects; the ID given in
            // the editor must survive the save and the load.
            AdvNode loadedStory = loaded.nodes.Single(n => n.ID == story.ID);
            Assert.Equal("A quiet clearing.", ((NodeAdventure)loadedStory).story);
            // After the round trip the single output of the starting node must still point at the
            // story node.
            Assert.Equal(story.ID, loaded.nodes.Single(n => n is NodeStarting).outputs.Single().targetID);
            Assert.Equal("onlyHumans", loadedStory.logic.filterBlock.filters.Single().name);
            // The loaded event can also be reached by module name and uniqueID.
            Assert.NotNull(AdventureLibrary.GetEvent("mForest", loaded.uniqueID));
            Assert.True(data.Problems.Count == 0, data.Tail());
        }
    }

    // New names: an empty one becomes "NameUndefined", a taken one gets "_" until it is free.
    // Renaming keeps the module's own name, and saving moves its file and drops deleted ones.
    [Fact]
    public void EmptyOrTakenModuleNamesAreMadeUniqueAndSavingMovesTheFiles()
    {
        using (GameData data = GameData.Load())
        {
            BuildScene();
            EventEditorModules modules = OpenScreen<EventEditorModules>();
            // Three new modules are made in order: two that take the existing name mSample and one
            // with an empty name.
            foreach (string name in new[] { "mSample", "mSample", "" })
            {
                Click(modules, "ButtonNewModule");
                Confirm(OpenPopup<PopupRename>(), name);
            }
            // Traced: the first mSample is taken, so it becomes mSample_; the second finds mSample
            // and mSample_ taken and becomes mSample__; the empty name becomes NameUndefined.
            foreach (string made in new[] { "NameUndefined", "mSample_", "mSample__" })
            {
                Assert.Contains(made, RowNames(modules.gridItemManager));
            }

            Select(modules.gridItemManager, "mSample__");
            Click(modules, "ButtonRename");
            // Renaming a module to its own name must not count as taken, so no underscore is
            // added.
            Confirm(OpenPopup<PopupRename>(), "mSample__");
            Assert.Contains("mSample__", RowNames(modules.gridItemManager));
            // The module gets its file under Modules, named after the module, only when ButtonSave
            // is pressed.
            Click(modules, "ButtonSave");
            string folder = Path.Combine(GameData.StreamingAssets, "Modules");
            Assert.True(File.Exists(Path.Combine(folder, "mSample__.xml")));

            // The rename to mMarsh and the delete of mSample_ are checked on disk only after the
            // next ButtonSave.
            Select(modules.gridItemManager, "mSample__");
            Click(modules, "ButtonRename");
            Confirm(OpenPopup<PopupRename>(), "mMarsh");
            Select(modules.gridItemManager, "mSample_");
            Click(modules, "ButtonDelete");
            Click(modules, "ButtonSave");
            // Saving after the rename drops the file under the old name and writes the new one;
            // the deleted module leaves neither a file nor an index entry.
            Assert.False(File.Exists(Path.Combine(folder, "mSample__.xml")));
            Assert.False(File.Exists(Path.Combine(folder, "mSample_.xml")));
            Assert.True(File.Exists(Path.Combine(folder, "mMarsh.xml")));
            string index = File.ReadAllText(Path.Combine(GameData.StreamingAssets, "eventModules.xml"));
            Assert.Contains("Modules/mMarsh.xml", index);
            Assert.DoesNotContain("Modules/mSample_.xml", index);
        }
    }

    // Cloning an event into another module unlinks its end node from events of the source module;
    // the single export writes the stories and outputs, and the import reads edited texts back,
    // refusing a file whose node header names no node of the event.
    [Fact]
    public void CloneToModuleUnlinksEndNodesAndSingleExportImportRoundTrips()
    {
        using (GameData data = GameData.Load())
        {
            BuildScene();
            AdvModule sample = AdventureLibrary.modules.Single(m => m.name == "mSample");
            NodeAdventureEnd end = sample.events[0].nodes.OfType<NodeAdventureEnd>().Single();
            // Linking the sample's end node to its own event gives the clone a link into its
            // source module, which it must drop.
            end.linkedEventUniqueID = sample.events[0].uniqueID;

            EventEditorModules modules = OpenScreen<EventEditorModules>();
            Click(modules, "ButtonNewModule");
            Confirm(OpenPopup<PopupRename>(), "mTarget");
            Select(modules.gridItemManager, "mSample");
            Click(modules, "ButtonEdit");
            EventEditorEvents events = OpenScreen<EventEditorEvents>();
            Select(events.gridItemManager, "Sample");
            Click(events, "ButtonCloneToModule");
            EventEditorCloneToModule pick = OpenPopup<EventEditorCloneToModule>();
            Select(pick.gridItemManager, "mTarget");
            Click(pick, "ButtonConfirm");
            // The copy is read from the modules screen's working list, where the clone landed in
            // mTarget.
            AdvEvent copy = modules.GetModules().Single(m => m.name == "mTarget").events.Single();
            Assert.Equal("Sample", copy.name);
            // The clone's end node holds 0, while the next line shows the source end node still
            // holds its link, so the clone changed only its own copy.
            Assert.Equal(0, copy.nodes.OfType<NodeAdventureEnd>().Single().linkedEventUniqueID);
            Assert.Equal(sample.events[0].uniqueID, end.linkedEventUniqueID);
            // Leaving the events screen returns to the modules screen, where mSample is still the
            // selected row for the export.
            Click(events, "ButtonLeave");

            Click(modules, "ButtonExport");
            // Of the popup's three buttons, Button3 exports the selected module alone and Button2
            // exports the bundle.
            Answer(Popup("UI_WHICH_FORM_OF_EXPORT"), "Button3"); // the selected module alone
            // PopupShows waits for the popup that shows this key's text and closes it with
            // Button3.
            PopupShows("UI_EXPORTED_MODULE");
            string exported = Path.Combine(GameData.StreamingAssets, "Exported Modules", "mSample.txt");
            string text = File.ReadAllText(exported);
            // Each output is written on a line tagged [OUT], followed by the output's name.
            Assert.Contains("[OUT]QUEST_SAMPLE_1_GO_ON", text);
            // The voice-over list goes to its own folder, VO/<module name>, under the export
            // folder.
            Assert.True(File.Exists(Path.Combine(GameData.StreamingAssets, "Exported Modules", "VO", "mSample", "VO.txt")));

            // The edited file turns the story into two lines joined by \n and renames the second
            // output; the import must bring both changes back.
            File.WriteAllText(exported, text.Replace("A faint light flickers between the trees ahead.", "Line one\nline two")
                .Replace("[OUT]QUEST_SAMPLE_1_TURN_BACK", "[OUT]QUEST_SAMPLE_1_LEAVE"));
            Click(modules, "ButtonImport");
            Answer(Popup("UI_WHICH_FORM_OF_IMPORT"), "Button3");
            NodeAdventure story = sample.events[0].nodes.OfType<NodeAdventure>().Single();
            // The newline written in the file comes back as Environment.NewLine in the story text.
            Assert.Equal("Line one" + Environment.NewLine + "line two", story.story);
            // outputs[1] is the second output, whose TURN_BACK name was replaced in the file.
            Assert.Equal("QUEST_SAMPLE_1_LEAVE", story.outputs[1].name);
            PopupShows("UI_IMPORTED_MODULE");

            // Turning +[NODE]2 into +[NODE]9 makes a node header that names no node of the event,
            // so this import is refused.
            File.WriteAllText(exported, File.ReadAllText(exported).Replace("+[NODE]2", "+[NODE]9"));
            Click(modules, "ButtonImport");
            Answer(Popup("UI_WHICH_FORM_OF_IMPORT"), "Button3");
            PopupShows("UI_IMPORT_ERROR");
            // The refusal leaves its error code and the module's name in the dynamic data read
            // through Globals.GetDynamicData.
            Assert.Equal("4", Globals.GetDynamicData<string>("ErrorID"));
            Assert.Equal("mSample", Globals.GetDynamicData<string>("ErrorAtModule"));
        }
    }

    // The bundle export lists each text once; the import puts edited texts back by module, event,
    // node and output order, and a text file from another export (other key) changes nothing.
    [Fact]
    public void BundleImportPutsTranslatedTextsBackAndRefusesAnotherExport()
    {
        using (GameData data = GameData.Load())
        {
            BuildScene();
            EventEditorModules modules = OpenScreen<EventEditorModules>();
            Select(modules.gridItemManager, "mSample");
            Click(modules, "ButtonExport");
            Answer(Popup("UI_WHICH_FORM_OF_EXPORT"), "Button2"); // the bundle
            PopupShows("UI_EXPORTED_MODULE_BLOCK");
            string folder = Path.Combine(GameData.StreamingAssets, "Exported Modules");
            // The bundle goes to BundleBlock.txt in the same export folder; each text line starts
            // with [ID] and carries its text after [TXT].
            string bundle = Path.Combine(folder, "BundleBlock.txt");
            string[] lines = File.ReadAllLines(bundle);
            Assert.Contains(lines, l => l.StartsWith("[ID]") && l.Contains("[TXT]QUEST_SAMPLE_1_GO_ON"));
            Assert.Contains(lines, l => l.StartsWith("[ID]") && l.Contains("[TXT]A faint light flickers between the trees ahead."));

            string translated = File.ReadAllText(bundle).Replace("[TXT]QUEST_SAMPLE_1_GO_ON", "[TXT]QUEST_SAMPLE_1_WALK_ON")
                .Replace("[TXT]A faint light flickers between the trees ahead.", "[TXT]Ein Licht.");
            // The first line is taken as the key; "[ID]1" plus the text after its four-character
            // "[ID]" gives a key line one character longer, so the file reads as coming from
            // another export.
            string key = lines[0];
            File.WriteAllText(bundle, translated.Replace(key, "[ID]1" + key.Substring(4)));
            Click(modules, "ButtonImport");
            Answer(Popup("UI_WHICH_FORM_OF_IMPORT"), "Button2");
            // This node object is read once here and checked again after the second import, so the
            // import must change the loaded node in place.
            NodeAdventure story = AdventureLibrary.modules.Single(m => m.name == "mSample").events[0].nodes.OfType<NodeAdventure>().Single();
            // After the refused import the first output still carries its shipped name.
            Assert.Equal("QUEST_SAMPLE_1_GO_ON", story.outputs[0].name);
            PopupShows("UI_IMPORTED_MODULE_BLOCK_WITH_ERRORS");
            // Problems gathered during the refused import are cleared, so the final check covers
            // only the accepted import.
            data.Problems.Clear();

            // The file now holds the edited texts with the original key line.
            File.WriteAllText(bundle, translated);
            Click(modules, "ButtonImport");
            Answer(Popup("UI_WHICH_FORM_OF_IMPORT"), "Button2");
            // Texts go back in order: the first output takes WALK_ON, while the second, which was
            // not edited, keeps TURN_BACK.
            Assert.Equal("Ein Licht.", story.story);
            Assert.Equal("QUEST_SAMPLE_1_WALK_ON", story.outputs[0].name);
            Assert.Equal("QUEST_SAMPLE_1_TURN_BACK", story.outputs[1].name);
            PopupShows("UI_IMPORTED_MODULE_BLOCK");
            Assert.True(data.Problems.Count == 0, data.Tail());
        }
    }

    // An XML load started while a scene is active that is unloaded before the load ends (the boot
    // starts the modules' load while the loader scene is still active) still calls back.
    [Fact]
    public void AnXmlLoadOutlivesTheSceneItWasStartedIn()
    {
        using (GameData data = GameData.Load())
        {
            // The test scene is registered with an empty setup action, so loading it only replaces
            // the active scene.
            UnityEngine.SceneManagement.SceneManager.RegisterScene("EditorDevTests", () => { });
            UnityEngine.SceneManagement.SceneManager.LoadScene("EditorDevTests", UnityEngine.SceneManagement.LoadSceneMode.Single);
            object result = null;
            // The load starts while the first copy of the scene is active, and the next LoadScene
            // in Single mode replaces that copy with no frame run in between.
            XMLLoader.Load<AdvModule>("eventModules.xml", o => result = o);
            UnityEngine.SceneManagement.SceneManager.LoadScene("EditorDevTests", UnityEngine.SceneManagement.LoadSceneMode.Single);
            Assert.True(GameData.RunUntil(() => result != null, 20), data.Tail());
            // The callback receives the loaded array as an object, so it is cast to AdvModule[] to
            // find mSample.
            Assert.Contains("mSample", ((AdvModule[])result).Select(m => m.name));
        }
    }

    // ---------------------------------------------------------------------------------------
    // Demo mode

    // With HoneyDebug's demo flag a new profile gets 6 god points instead of the debug grant, and
    // seasons last 18 turns instead of 36.
    [Fact]
    public void DemoModeGivesNewProfilesSixGodPointsAndShortSeasons()
    {
        using (GameData data = GameData.Load())
        {
            // One tick lets the new SaveManager start before any profile is made; the profile made
            // below is later read back through it.
            new GameObject("SaveManager").AddComponent<SaveManager>();
            EngineLoop.Tick();
            // Before the flag is set, seasons last 36 turns and a new profile gets HoneyDebug's
            // newProfileGodPoints.
            Assert.Equal(36, GameplayUtils.GetSeasonLength());
            Assert.Equal(HoneyDebug.Get().newProfileGodPoints, PlayerProfile.CreateProfile("Alice").godPoints);
            // The flag is set on the live HoneyDebug, and the very next calls already follow it,
            // with no reload in between.
            HoneyDebug.Get().useDemoMode = true;
            Assert.Equal(18, GameplayUtils.GetSeasonLength());
            PlayerProfile bob = PlayerProfile.CreateProfile("Bob");
            Assert.Equal(6, bob.godPoints);
            // Loading the profile again by its id checks that the 6 points were saved, not only
            // held in memory.
            Assert.Equal(6, SaveManager.Get().LoadProfile(bob.id.ToString()).godPoints);
        }
    }

    // ---------------------------------------------------------------------------------------
    // Achievements and Steam

    // A server check that passes reaches the selected profile through NOAchievement once; a check
    // for one player needs a player; a client check unlocks at once. Steam is absent, so
    // SendAchievements does nothing.
    [Fact]
    public void AchievementChecksGrantTheProfileThroughNOAchievement()
    {
        using (GameData data = GameData.Load())
        {
            new GameObject("SaveManager").AddComponent<SaveManager>();
            new GameObject("PhotonManager").AddComponent<PhotonManager>();
            EngineLoop.Tick();
            PlayerProfile.selectedProfile = PlayerProfile.CreateProfile("Alice");
            // A minimal PlayMaker machine: the SinglePlayer event moves MainMenu to SP, and the
            // Connected and RoomJoined transitions lead on to the profile-sync state; the wait
            // below needs a GameInstance with one player.
            var fsm = new GameObject("GameFSM").AddComponent<PlayMakerFSM>().Fsm;
            fsm.AddState("MainMenu", new FSMMainMenu(), new FSMStartNetworking());
            fsm.AddState("SP", new FSMSinglePlayer());
            fsm.AddState("LoopRoom", new FSMLoopRoom());
            fsm.AddState("Room", new FSMProfileSync());
            fsm.AddTransition("MainMenu", "SinglePlayer", "SP");
            fsm.AddTransition("SP", "Connected", "LoopRoom");
            fsm.AddTransition("LoopRoom", "RoomJoined", "Room");
            EngineLoop.Tick();
            fsm.Event("SinglePlayer");
            Assert.True(GameData.RunUntil(() => GameInstance.Get() != null && GameInstance.Get().GetPlayers().Count == 1, 10), data.Tail());
            int player = GameInstance.Get().GetPlayers().Single().ID;
            // unlockedAchievements may be null before any unlock, so the local function returns an
            // empty set in that case.
            HashSet<int> unlocked() => PlayerProfile.selectedProfile.unlockedAchievements ?? new HashSet<int>();

            int heard = 0;
            // The listener is tied to this test object, so UnRegisterListenersLinkedToObject
            // removes it at the end.
            MHEventSystem.RegisterListener<NOAchievement>((s, d) => heard++, this);
            // -1 passes no player, which the FirstStrike check accepts.
            AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.FirstStrike, -1);
            Assert.True(GameData.RunUntil(() => unlocked().Contains((int)AchievementsManager.Achievement.FirstStrike), 5), data.Tail());
            // A second check after the unlock gets 5 frames and must not raise NOAchievement
            // again, so heard stays at 1.
            AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.FirstStrike, -1);
            EngineLoop.RunFrames(5);
            Assert.Equal(1, heard);

            // With 0 as the player the Chicken check logs that it needs a player; the logged
            // problem is cleared before the check with the real player ID.
            AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.Chicken, 0);
            Assert.Contains(data.Problems, p => p.Contains("Player need to be defined for Chicken"));
            data.Problems.Clear();
            AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.Chicken, player);
            Assert.True(GameData.RunUntil(() => unlocked().Contains((int)AchievementsManager.Achievement.Chicken), 5), data.Tail());

            // A client check unlocks without waiting any frames, so the set is checked at once.
            AchievementsManager.CheckAndTriggerClient(AchievementsManager.Achievement.PierogiHut);
            Assert.Contains((int)AchievementsManager.Achievement.PierogiHut, unlocked());
            // Steam stayed uninitialised while all three achievements were granted.
            Assert.False(SteamManager.Instance.steamInitialized);
            MHEventSystem.UnRegisterListenersLinkedToObject(this);
            Assert.True(data.Problems.Count == 0, data.Tail());
        }
    }

    // Without Steam (no -ConnectToSteam) the cloud load ends at once and saving a profile only
    // stamps the local cloud.hsh with the time of the save.
    [Fact]
    public void WithoutSteamSavingAProfileStampsTheLocalCloudHash()
    {
        using (GameData data = GameData.Load())
        {
            new GameObject("SaveManager").AddComponent<SaveManager>();
            EngineLoop.Tick();
            SteamManager steam = SteamManager.Instance;
            EngineLoop.Tick(); // Start reads the command line
            Assert.False(steam.steamInitialized);
            // CloudLoadProfiles is an enumerator; a first MoveNext that returns false means it
            // ends without yielding anything.
            Assert.False(steam.CloudLoadProfiles().MoveNext());

            // ToFileTimeUtc counts 100-nanosecond ticks as a long; the stamp is the long read from
            // the first 8 bytes of cloud.hsh.
            long before = DateTime.Now.ToFileTimeUtc();
            PlayerProfile.CreateProfile("Alice");
            string hash = Path.Combine(SaveManager.GetProfilePath(true), "cloud.hsh");
            long stamp = BitConverter.ToInt64(File.ReadAllBytes(hash), 0);
            // The stamp must fall between the moment before CreateProfile and the time after it
            // returned.
            Assert.InRange(stamp, before, DateTime.Now.ToFileTimeUtc());
            Assert.Contains(data.Log, l => l.Contains("Steam IS NOT Running, lack or parameter: -ConnectToSteam"));
        }
    }

    // ---------------------------------------------------------------------------------------
    // Scene, prefabs and clicks

    private static GameObject holder;

    /// <summary>UIManager with the editor's screens and the popups they open.</summary>
    private static void BuildScene()
    {
        // AddNode builds its PointerEventData from EventSystem.current, so an EventSystem must
        // exist first.
        new GameObject("EventSystem").AddComponent<EventSystem>();
        holder = new GameObject("Prefabs");
        // The holder is inactive, so the prefab templates built under it are not active in the
        // hierarchy.
        holder.SetActive(false);
        GameObject root = UI("UIRoot", null);
        // UIRoot stays inactive until every screen prefab is registered and is switched on at the
        // end of BuildScene.
        root.SetActive(false);
        root.AddComponent<Canvas>(); // the graph's links are drawn on it
        UIManager ui = root.AddComponent<UIManager>();
        ui.layerSource = UI("Layer", root.transform);

        GameObject modules = Prefab(typeof(EventEditorModules), "EventEditorModules", "Page:TMP", "ButtonCloneModule:Button",
            "ButtonRename:Button", "ButtonDelete:Button", "ButtonEdit:Button", "ButtonImport:Button", "ButtonExport:Button",
            "ButtonTestModules:Button", "ButtonLeave:Button", "ButtonNewModule:Button", "ButtonNext:Button", "ButtonPrev:Button",
            "ButtonSave:Button");
        // ".:Toggle" puts the Toggle on the row's root, which Select clicks; the Name text is what
        // RowNames and Select match against.
        modules.GetComponent<EventEditorModules>().gridItemManager.itemPrefab = Prefab(null, "ModuleItem", ".:Toggle", "Name:TMP", "ToggleAllowToUse:Toggle");
        ui.screens.Add(modules);

        GameObject events = Prefab(typeof(EventEditorEvents), "EventEditorEvents", "InputSearchName:Input", "DropdownFilter:Dropdown",
            "DropdownSort:Dropdown", "ButtonClearFilter:Button", "ButtonSearch:Button", "ButtonNewEvent:Button", "ButtonCloneEvent:Button",
            "ButtonCloneToModule:Button", "ButtonRename:Button", "ButtonDelete:Button", "ButtonEdit:Button", "ButtonSave:Button",
            "ButtonLeave:Button");
        events.GetComponent<EventEditorEvents>().gridItemManager.itemPrefab = Prefab(null, "EventItem", ".:Toggle", "Name:TMP", "ID:TMP",
            "ToggleAllowToUse:Toggle", "EventImage:RawImage");
        ui.screens.Add(events);

        // OutputItem becomes the item prefab of every GridItemManager in the graph, that is, the
        // output list of each node template.
        GameObject output = Prefab(null, "OutputItem", "ButtonRemove:Button", "InputField:Input", "InputField/Text:TMP", "SocketOut:Button",
            "DropdownDifficultyHint:Dropdown", "DropdownDialogueGroup:Dropdown");
        // RMBMenu holds the add buttons that AddNode clicks after its right click.
        List<string> graphObjects = new List<string> { "RMBMenu", "RMBMenu/ButtonAddAdventure:Button", "RMBMenu/ButtonAddAdventureEnd:Button",
            "ButtonLeave:Button", "ButtonSave:Button", "ButtonSearch:Button", "Templates" };
        // All three node templates get the same heading, sockets, buttons and output grid.
        foreach (string node in new[] { "nodeSourceAdventureStart", "nodeSourceAdventure", "nodeSourceAdventureEnd" })
        {
            string n = "Templates/" + node + "/";
            graphObjects.AddRange(new[] { n + "Heading", n + "HeadingLabel:TMP", n + "SocketIn:Button", n + "EventImage:RawImage",
                n + "ButtonAddNewOutput:Button", n + "ButtonEnterLogicEditor:Button", n + "ButtonRemovePhase:Button", n + "OutputList:Grid" });
        }
        string start = "Templates/nodeSourceAdventureStart/";
        foreach (string t in new[] { "ToggleInterrupt", "ToggleGeneric", "ToggleGroupGeneric", "ToggleExpedition", "ToggleVillage",
            "ToggleUsableOnce", "ToggleSeaEvent", "ToggleJoinIsForced" })
        {
            graphObjects.Add(start + t + ":Toggle");
        }
        graphObjects.AddRange(new[] { start + "InputDifficulty:Input", start + "DropdownSearch:Dropdown", start + "DropdownJoinRange:Dropdown",
            start + "DropdownJoinType:Dropdown", "Templates/nodeSourceAdventure/InputPhaseText:Input", "Templates/nodeSourceAdventure/ToggleUsableOnce:Toggle" });
        string end = "Templates/nodeSourceAdventureEnd/";
        foreach (string i in new[] { "InputXP", "InputRP", "InputXPAll", "InputRPAll", "InputQuestName", "InputQuestDescription" })
        {
            graphObjects.Add(end + i + ":Input");
        }
        graphObjects.AddRange(new[] { end + "ToggleNodeUsableOnlyOnce:Toggle", end + "ToggleEndOfQuest:Toggle", end + "DropdownNavigateToAdventure:Dropdown" });
        GameObject graph = Prefab(typeof(EventEditorGraph), "EventEditorGraph", graphObjects.ToArray());
        // The search includes inactive objects, so the grids inside the templates are reached as
        // well.
        foreach (GridItemManager grid in graph.GetComponentsInChildren<GridItemManager>(true))
        {
            grid.itemPrefab = output;
        }
        // Templates is hidden only after Prefab has linked the screen's fields to objects inside
        // it.
        graph.FindByName("Templates").SetActive(false);
        // the content is anchored at the top left of the screen, the nodes lie below it
        graph.GetComponent<EventEditorGraph>().scrollingContent.transform.localPosition = new Vector3(0f, Screen.height, 0f);
        ui.screens.Add(graph);

        GameObject logic = Prefab(typeof(EventEditorLogic), "EventEditorLogic", "ButtonFiltering:Toggle", "ButtonAddFilter:Button",
            "ButtonAddProcessing:Button", "ButtonAddResults:Button", "ButtonExit:Button", "ButtonClosePanel:Button", "Templates",
            "Templates/logicEditorContainer", "Templates/heading/ButtonRemove:Button", "Templates/headingInput/InputField:Input",
            "Templates/headingInput/ButtonRemove:Button", "Templates/toggle/ToggleButton:Toggle", "Templates/toggle/Label:TMP",
            "Templates/filter/Script:Dropdown", "Templates/filter/Tag:Dropdown", "Templates/filter/InputField:Input",
            "Templates/labelAndDropdown:Dropdown", "Templates/labelAndDropdown/Label:TMP", "Templates/dropdown/DropdownSearch:Dropdown");
        logic.FindByName("ButtonFiltering").GetComponent<Toggle>().isOn = true;
        logic.FindByName("Templates").SetActive(false);
        ui.screens.Add(logic);

        GameObject clone = Prefab(typeof(EventEditorCloneToModule), "EventEditorCloneToModule", "Page:TMP", "ButtonConfirm:Button",
            "ButtonCancel:Button", "ButtonNext:Button", "ButtonPrev:Button");
        clone.GetComponent<EventEditorCloneToModule>().gridItemManager.itemPrefab = Prefab(null, "CloneItem", ".:Toggle", "Name:TMP");
        ui.screens.Add(clone);

        ui.screens.Add(Prefab(typeof(PopupRename), "PopupRename", "ButtonCancel:Button", "ButtonConfirm:Button"));
        ui.screens.Add(Prefab(typeof(PopupGeneral), "PopupGeneral", "HeadingLabel:TMP", "PopupText:TMP",
            "Button1:Button", "Button1/Label:TMP", "Button2:Button", "Button2/Label:TMP", "Button3:Button", "Button3/Label:TMP"));
        root.SetActive(true);
        EngineLoop.Tick(); // the Start methods register the managers
    }

    /// <summary>
    /// A prefab: the objects listed as "path:Component,Component" ("." the root), then cls with
    /// each serialised GameObject or component field linked to the object of the field's name
    /// (made at the root where there is none), carrying that component.
    /// </summary>
    private static GameObject Prefab(Type cls, string name, params string[] objects)
    {
        // Each prefab's root is an object with a RectTransform under the inactive holder.
        GameObject root = UI(name, holder.transform);
        foreach (string line in objects)
        {
            // A line is "path" or "path:Types"; each '/'-separated segment is looked up among the
            // current object's direct children and created if missing, so "Templates/filter/Tag"
            // reuses the Templates and filter objects made by earlier lines.
            string[] parts = line.Split(':');
            GameObject go = root;
            if (parts[0] != ".")
            {
                foreach (string part in parts[0].Split('/'))
                {
                    Transform child = null;
                    // The loop has no early exit, so when two children share a name the last one
                    // is used.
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
            // Types are comma-separated, and a component already on the object is not added a
            // second time.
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
        // The walk climbs from cls through its base classes and stops at ScreenBase or
        // MonoBehaviour; DeclaredOnly makes each class contribute only its own public fields.
        for (Type t = cls; t != typeof(ScreenBase) && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                Type ft = f.FieldType;
                // Only public fields typed GameObject or a Component type are linked; every other
                // field is left as it is.
                if (ft != typeof(GameObject) && !typeof(Component).IsAssignableFrom(ft))
                {
                    continue;
                }
                // The object is any descendant named like the field, inactive ones included, or
                // else a new child of the root; for example gridItemManager gets a new child of
                // that name carrying a GridItemManager.
                GameObject target = Below(root, f.Name) ?? UI(f.Name, root.transform);
                if (ft == typeof(GameObject))
                {
                    f.SetValue(main, target);
                    continue;
                }
                // An abstract component type cannot be added, so TextMeshProUGUI, the concrete TMP
                // text class, is added in its place.
                Type concrete = ft.IsAbstract ? typeof(TextMeshProUGUI) : ft;
                // A component of the field's type already on the object is kept, so one declared
                // in the object list is the one that gets linked.
                f.SetValue(main, target.GetComponent(ft) ?? target.AddComponent(concrete));
            }
        }
        return root;
    }

    private static GameObject Below(GameObject root, string name)
    {
        // The whole subtree is searched, inactive objects included, and the root itself is
        // skipped, so a field never links to the prefab's root.
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
        {
            if (t.name == name && t != root.transform)
            {
                return t.gameObject;
            }
        }
        return null;
    }

    private static Type ComponentType(string name)
    {
        switch (name)
        {
            case "TMP": return typeof(TextMeshProUGUI);
            case "Button": return typeof(Button);
            case "Toggle": return typeof(Toggle);
            case "RawImage": return typeof(RawImage);
            case "Grid": return typeof(GridItemManager);
            case "Input": return typeof(TMP_InputField);
            case "Dropdown": return typeof(DropDownFilters);
        }
        // An unknown type name stops BuildScene at once instead of silently adding nothing.
        throw new ArgumentException(name);
    }

    private static GameObject UI(string name, Transform parent)
    {
        // Every object gets a RectTransform; SetParent with false keeps the object's local values
        // rather than its world position.
        GameObject go = new GameObject(name, typeof(RectTransform));
        if (parent != null)
        {
            go.transform.SetParent(parent, false);
        }
        return go;
    }

    private static T OpenScreen<T>() where T : ScreenBase
    {
        // An already open screen of the class is reused; otherwise it is opened on the Standard
        // layer, and the wait for Running makes sure its setup ran before any control is clicked.
        T screen = UIManager.GetScreenByClass<T>() ?? UIManager.Open<T>(UIManager.Layer.Standard);
        Assert.NotNull(screen);
        Assert.True(EngineLoop.RunUntil(() => screen.stateStatus == State.StateStatus.Running, 20), typeof(T).Name + " did not open");
        return screen;
    }

    /// <summary>The popup of that class opened last, once it runs.</summary>
    private static T OpenPopup<T>() where T : ScreenBase
    {
        // a popup opened from another popup's button waits for that one to close
        T popup = null;
        Assert.True(EngineLoop.RunUntil(() =>
        {
            // The popup is looked up again on each step, because it may only exist once some
            // frames have run.
            popup = UIManager.GetScreenByClass<T>();
            return popup != null && popup.stateStatus == State.StateStatus.Running;
        }, 20), typeof(T).Name + " did not open");
        return popup;
    }

    /// <summary>The open popup showing the text of that key (other popups, as the notice of a logged error, may be open too).</summary>
    private static PopupGeneral Popup(string key)
    {
        PopupGeneral found = null;
        Assert.True(EngineLoop.RunUntil(() =>
        {
            // Among the open, running PopupGeneral objects under UIManager, the one whose
            // PopupText equals the localised text of the key is chosen.
            found = UIManager.Get().GetComponentsInChildren<PopupGeneral>().FirstOrDefault(p => UIManager.IsOpen(p)
                && p.stateStatus == State.StateStatus.Running
                && p.gameObject.FindByName("PopupText").GetComponent<TextMeshProUGUI>().text == Localization.Get(key));
            return found != null;
        }, 20), "no popup shows " + key);
        return found;
    }

    /// <summary>Checks a popup shows the text of that key, and closes it.</summary>
    private static void PopupShows(string key)
    {
        // Button3 is the button that closes the notice popups these tests check.
        Answer(Popup(key), "Button3");
    }

    /// <summary>Clicks a button of a popup and waits until the popup has gone.</summary>
    private static void Answer(ScreenBase popup, string button)
    {
        Click(popup, button);
        // Closing may take up to 60 steps where opening takes 20; a destroyed popup compares equal
        // to null under Unity's object equality, so it also counts as gone.
        Assert.True(EngineLoop.RunUntil(() => popup == null || !UIManager.IsOpen(popup), 60), popup.name + " did not close");
    }

    private static void Confirm(PopupRename popup, string text)
    {
        // The name goes straight into inputField; ButtonConfirm then submits it, and Answer waits
        // for the popup to close.
        popup.inputField.text = text;
        Answer(popup, "ButtonConfirm");
    }

    private static void Click(ScreenBase screen, string name)
    {
        // The control is looked up by object name on the screen; a missing name fails the test and
        // names the screen.
        Selectable s = screen.GetSelectable<Selectable>(name);
        Assert.True(s != null, name + " not found on " + screen.name);
        Click(screen, s);
    }

    private static void Click(ScreenBase screen, Selectable s)
    {
        // A control that is not interactable fails the test instead of being clicked; the three
        // frames let the click's handlers and any screen change run.
        Assert.True(s.interactable, s.name + " is not interactable");
        UIManager.ClickFromScript(s);
        EngineLoop.RunFrames(3);
    }

    private static void Fill(TMP_InputField field, string text)
    {
        field.text = text;
        // Setting text from script does not raise onEndEdit, so it is raised by hand with the same
        // text.
        field.onEndEdit.Invoke(text);
    }

    private static List<string> RowNames(GridItemManager grid)
    {
        // Only active rows count, because the grid can keep inactive instances.
        return grid.itemInstances.Where(go => go.activeSelf)
            .Select(go => go.FindByName("Name").GetComponent<TextMeshProUGUI>().text).ToList();
    }

    private static void Select(GridItemManager grid, string name)
    {
        // Single fails the test if no active row shows that name, or if more than one does.
        GameObject row = grid.itemInstances.Single(go => go.activeSelf && go.FindByName("Name").GetComponent<TextMeshProUGUI>().text == name);
        Toggle toggle = row.GetComponent<Toggle>();
        // A row that is already selected is not clicked again, since a click would toggle it off.
        if (!toggle.isOn)
        {
            UIManager.ClickFromScript(toggle);
        }
        EngineLoop.RunFrames(2);
        Assert.True(toggle.isOn);
    }

    /// <summary>The control of that name on the object the graph shows for the node.</summary>
    private static T NodeControl<T>(AdvNode node, string name) where T : Component
    {
        // The node is cast to EditorNode to reach the object drawn for it; a node that is not
        // shown fails the test, and the first active control with the name is taken.
        GameObject shown = ((EditorNode)node).GetDisplayObject();
        Assert.True(shown != null && shown.activeInHierarchy, "node " + node.ID + " is not shown");
        return shown.GetComponentsInChildren<T>().First(c => c.name == name);
    }

    /// <summary>A right click in the middle of the graph, then the menu's add button there.</summary>
    private static AdvNode AddNode(EventEditorGraph graph, string button)
    {
        // The mouse is placed in the middle of the screen and one tick runs before the right click
        // is sent to the graph at that same position.
        Vector2 middle = new Vector2(Screen.width / 2f, Screen.height / 2f);
        Input.SetMousePosition(middle);
        EngineLoop.Tick();
        graph.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Right, position = middle });
        Click(graph, button);
        return graph.selectedEvent.nodes.Last();
    }

    /// <summary>Drags from the first output socket of from onto to's input socket.</summary>
    private static void Link(EventEditorGraph graph, AdvNode from, AdvNode to)
    {
        // The first active output row is used, so the output added to the start node before Link
        // is the one that gets linked.
        GameObject row = ((EditorNode)from).GetOutputGrid().itemInstances.First(go => go.activeSelf);
        // Clicking the output socket starts the link, and two frames then let the graph take it
        // up.
        UIManager.ClickFromScript(row.FindByName("SocketOut").GetComponent<Button>());
        EngineLoop.RunFrames(2);
        // Clicking the target's input socket and pressing mouse button 0 ends the drag; the three
        // frames let the link be made.
        UIManager.ClickFromScript(NodeControl<Button>(to, "SocketIn"));
        Input.PressMouseButton(0);
        EngineLoop.RunFrames(3);
    }
}
