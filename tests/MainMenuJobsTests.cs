using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DBDef;
using MadGoat_SSAA;
using PrinoVio;
using Thea2.Client;
using Thea2.Common;
using Thea2.General;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// The jobs of the main menu on the shipped data: the profile panel, the Settings screen with its
// database versions, the Mods screen and the patch notes. The screens are opened through UIManager
// from plain prefabs holding what their code finds by name and their serialised fields.
[Collection("Engine")]
public class MainMenuJobsTests
{
    // ---------------------------------------------------------------------------------------
    // Profiles

    // With no profile the panel opens; a profile is created from the name popup with two free
    // gods and the free traits, selected (stored in PlayerPrefs), renamed and deleted.
    [Fact]
    public void ProfilePanelCreatesSelectsRenamesAndDeletesAProfile()
    {
        using (GameData data = GameData.Load())
        {
            BuildScene();
            MainMenu menu = OpenScreen<MainMenu>();
            GameObject panel = Find(menu, "Profiles");
            Assert.True(panel.activeSelf);

            Click(menu, "ButtonNewProfile");
            Confirm(OpenPopup<PopupRename>(), "Alice");
            Multitype<int, string> entry = SaveManager.Get().GetProfileNames().Single();
            Assert.Equal("Alice", entry.t1);
            Assert.True(File.Exists(Path.Combine(SaveManager.GetProfilePath(), entry.t0.ToString(), SaveManager.PLAYER_PROFILE)));

            PlayerProfile stored = SaveManager.Get().LoadProfile(entry.t0.ToString());
            List<string> gods = stored.unlocks.Select(u => u.dbID).Where(id => id.StartsWith("GOD-")).ToList();
            Assert.Equal(2, gods.Distinct().Count());
            Assert.DoesNotContain("GOD-TRIGLAV", gods);
            Assert.DoesNotContain("GOD-NYIA", gods);
            foreach (Trait t in Globals.GetTypeFromDB<Trait>().Where(t => t.unlockCost == 0))
            {
                Assert.Contains(t.dbName, stored.unlocks.Select(u => u.dbID));
            }
            Assert.Equal(HoneyDebug.Get().newProfileGodPoints, stored.godPoints);

            Click(menu, Rows(menu).Single());
            Click(menu, "ButtonSelect");
            Assert.Equal(entry.t0, PlayerPrefs.GetInt(SaveManager.PLAYER_PROFILE_ID_VAR_NAME));
            Assert.Equal("Alice", PlayerProfile.selectedProfile.name);
            Assert.False(panel.activeSelf);

            // the prefab's button shows the panel; the code fills it with the stored profile on
            panel.SetActive(true);
            Click(menu, "ButtonChangeProfile");
            Assert.True(Rows(menu).Single().isOn);
            Click(menu, "ButtonRenameProfile");
            PopupRename rename = OpenPopup<PopupRename>();
            Assert.Equal("Alice", rename.inputField.text);
            Confirm(rename, "Robert");
            Assert.Equal("Robert", SaveManager.Get().LoadProfile(entry.t0.ToString()).name);
            Assert.Equal("Robert", RowName(Rows(menu).Single()));

            Click(menu, "ButtonDeleteProfile");
            PopupGeneral warning = OpenPopup<PopupGeneral>();
            Assert.Contains("Robert", Text(warning, "PopupText"));
            Click(warning, "Button3");
            Assert.Empty(SaveManager.Get().GetProfileNames());
            Assert.False(Directory.Exists(Path.Combine(SaveManager.GetProfilePath(), entry.t0.ToString())));
            Assert.False(PlayerPrefs.HasKey(SaveManager.PLAYER_PROFILE_ID_VAR_NAME));
            Assert.Null(PlayerProfile.selectedProfile);
            Assert.False(menu.GetSelectable<Button>("ButtonClosePanel").interactable);
            Assert.True(data.Problems.Count == 0, string.Join("\n", data.Problems));
        }
    }

    // An empty name creates no profile; renaming to an empty name is refused with a warning and
    // the stored name stays.
    [Fact]
    public void AnEmptyProfileNameIsRefused()
    {
        using (GameData data = GameData.Load())
        {
            BuildScene();
            MainMenu menu = OpenScreen<MainMenu>();

            Click(menu, "ButtonNewProfile");
            Confirm(OpenPopup<PopupRename>(), "");
            Assert.Empty(SaveManager.Get().GetProfileNames());
            Assert.Empty(Rows(menu));

            PlayerProfile profile = PlayerProfile.CreateProfile("Alice");
            Click(menu, "ButtonChangeProfile");
            Click(menu, Rows(menu).Single());
            Click(menu, "ButtonRenameProfile");
            Confirm(OpenPopup<PopupRename>(), "");
            Assert.Equal("The name cannot be empty.", Text(OpenPopup<PopupGeneral>(), "PopupText"));
            Assert.Equal("Alice", SaveManager.Get().LoadProfile(profile.id.ToString()).name);
        }
    }

    // Deleting a profile other than the stored one keeps the stored id, but the selection is
    // cleared, so the panel cannot be closed until a profile is picked again; at the next start
    // the stored profile is loaded without the panel.
    [Fact]
    public void DeletingAnotherProfileKeepsTheStoredOne()
    {
        using (GameData data = GameData.Load())
        {
            BuildScene();
            PlayerProfile kept = PlayerProfile.CreateProfile("Alice");
            PlayerProfile other = PlayerProfile.CreateProfile("Bob");
            PlayerPrefs.SetInt(SaveManager.PLAYER_PROFILE_ID_VAR_NAME, kept.id);
            MainMenu menu = OpenScreen<MainMenu>();
            Assert.False(Find(menu, "Profiles").activeSelf);
            Assert.Equal("Alice", PlayerProfile.selectedProfile.name);

            Find(menu, "Profiles").SetActive(true); // the prefab's ButtonChangeProfile shows it
            Click(menu, "ButtonChangeProfile");
            Assert.True(menu.GetSelectable<Button>("ButtonClosePanel").interactable);
            Click(menu, Rows(menu).Single(r => RowName(r) == "Bob"));
            Click(menu, "ButtonDeleteProfile");
            Click(OpenPopup<PopupGeneral>(), "Button3");

            Assert.Null(SaveManager.Get().LoadProfile(other.id.ToString()));
            Assert.Equal(kept.id, PlayerPrefs.GetInt(SaveManager.PLAYER_PROFILE_ID_VAR_NAME));
            Assert.Null(PlayerProfile.selectedProfile);
            Assert.False(menu.GetSelectable<Button>("ButtonClosePanel").interactable);
            Assert.True(Rows(menu).Single().isOn); // the stored profile is offered again
        }
    }

    // ---------------------------------------------------------------------------------------
    // Settings and database versions

    // The screen writes each change to PlayerPrefs under the Settings names, applies the visual
    // settings when it closes, lists the database versions kept in DataHistory and stores the
    // chosen one, which the next load of the database then reads.
    [Fact]
    public void SettingsStoreChangesAndTheChosenDatabaseVersionIsLoadedNext()
    {
        using (GameData data = GameData.Load())
        {
            BuildScene();
            ResetSettingsCache();
            DBVersionControl.EnsureBackup(); // as the main menu does
            string first = DBVersionControl.GetDBVersion();
            NewDataVersion();
            string second = DBVersionControl.GetDBVersion();
            Assert.NotEqual(first, second);
            DBVersionControl.EnsureBackup();
            Assert.True(Directory.Exists(Path.Combine(GameData.StreamingAssets, "DataHistory", first, "DataBase")));

            Settings settings = OpenScreen<Settings>();
            Assert.Equal(new[] { "Default", "ID: " + first, "ID: " + second }.OrderBy(s => s),
                VersionRows(settings).Select(r => r.databaseVersion.text).OrderBy(s => s));

            settings.masterVolume.value = 40;
            Click(settings, settings.superSampling);
            settings.vsync.Choose(settings.vsync.GetOptionLabels().IndexOf("Every second refresh"));
            Assert.Equal(2, QualitySettings.vSyncCount);
            settings.vsync.Choose(settings.vsync.GetOptionLabels().IndexOf("Off"));
            Assert.Equal(0.4f, PlayerPrefs.GetFloat("MasterAudio"), 3);
            Assert.Equal(0, PlayerPrefs.GetInt("SuperSampling"));
            Assert.Equal(0, PlayerPrefs.GetInt("VSync"));
            Assert.Equal(0, QualitySettings.vSyncCount);
            Assert.True(settings.limitFPS.transform.parent.gameObject.activeSelf);

            Click(settings, VersionRows(settings).Single(r => r.databaseVersion.text == "ID: " + first).GetComponent<Toggle>());
            Click(OpenPopup<PopupGeneral>(), "Button3");
            Assert.Equal(first, PlayerPrefs.GetString("PreferredDatabase"));
            Assert.Equal("This change takes effect after a restart.", Text(OpenPopup<PopupGeneral>(), "PopupText"));

            UIManager.Close(settings);
            Assert.True(EngineLoop.RunUntil(() => settings == null, 20));
            Assert.False(Camera.main.GetComponent<MadGoatSSAA>().enabled);
            Assert.Equal(4, QualitySettings.antiAliasing);

            // the next start
            DataBase db = DataBase.Load("database.xml");
            Assert.Equal(first, Globals.GetDynamicData<string>("DB version"));
            db.InitializeDataBaseContent();
            Assert.Equal(first, DBVersionControl.GetDBVersion());
            Assert.True(data.Problems.Count == 0, string.Join("\n", data.Problems));
        }
    }

    // The default entry removes a stored choice (a change that needs a restart), and a choice
    // that is no longer kept loads the current database; with none stored it changes nothing.
    [Fact]
    public void TheDefaultDatabaseEntryAndAStaleChoiceLoadTheCurrentDatabase()
    {
        using (GameData data = GameData.Load())
        {
            BuildScene();
            ResetSettingsCache();
            string current = DBVersionControl.GetDBVersion();
            PlayerPrefs.SetString("PreferredDatabase", "12345");
            DataBase db = DataBase.Load("database.xml");
            Assert.Equal("UI_CURRENT", Globals.GetDynamicData<string>("DB version"));
            db.InitializeDataBaseContent();
            Assert.Equal(current, DBVersionControl.GetDBVersion());

            Settings settings = OpenScreen<Settings>();
            DBListItem defaultRow = VersionRows(settings).Single(r => r.databaseVersion.text == "Default");
            Assert.False(defaultRow.deleteEntry.gameObject.activeSelf);
            Click(settings, defaultRow.GetComponent<Toggle>());
            Click(OpenPopup<PopupGeneral>(), "Button3");
            Assert.False(PlayerPrefs.HasKey("PreferredDatabase"));
            Assert.Equal("This change takes effect after a restart.", Text(OpenPopup<PopupGeneral>(), "PopupText"));
            Click(OpenPopup<PopupGeneral>(), "Button1");
            UIManager.Close(settings);
            Assert.True(EngineLoop.RunUntil(() => settings == null, 20));

            settings = OpenScreen<Settings>();
            Click(settings, VersionRows(settings).Single(r => r.databaseVersion.text == "Default").GetComponent<Toggle>());
            Click(OpenPopup<PopupGeneral>(), "Button3");
            Assert.Equal("This database version is already in use.", Text(OpenPopup<PopupGeneral>(), "PopupText"));
            Assert.False(PlayerPrefs.HasKey("PreferredDatabase"));
        }
    }

    // A kept version's delete button removes its DataHistory folder and its row.
    [Fact]
    public void DeletingADatabaseVersionRemovesItsFolderAndRow()
    {
        using (GameData data = GameData.Load())
        {
            BuildScene();
            ResetSettingsCache();
            DBVersionControl.EnsureBackup();
            string version = DBVersionControl.GetDBVersion();

            Settings settings = OpenScreen<Settings>();
            DBListItem row = VersionRows(settings).Single(r => r.databaseVersion.text == "ID: " + version);
            Assert.Equal(DBVersionControl.GetGameVersion(), row.gameVersion.text);
            Click(settings, row.deleteEntry);
            Click(OpenPopup<PopupGeneral>(), "Button3");

            Assert.False(Directory.Exists(Path.Combine(GameData.StreamingAssets, "DataHistory", version)));
            Assert.Equal(new[] { "Default" }, VersionRows(settings).Select(r => r.databaseVersion.text));
            Assert.Empty(DBVersionControl.GetAvaliableVersions());
        }
    }

    // A DataHistory folder without info.data (a backup cut short) is passed over: the main menu's
    // backup is still made and listed.
    [Fact]
    public void AHistoryFolderWithoutInfoDataIsPassedOver()
    {
        using (GameData data = GameData.Load())
        {
            DBVersionControl.instance = null; // a new start scans DataHistory again
            Directory.CreateDirectory(Path.Combine(GameData.StreamingAssets, "DataHistory", "12345"));
            DBVersionControl.EnsureBackup();
            string version = DBVersionControl.GetDBVersion();
            Assert.Equal(version, DBVersionControl.GetAvaliableVersions().Single().dbHash.storage.ToString());
        }
    }

    // ---------------------------------------------------------------------------------------
    // Mods

    // The screen lists the mods of Mods/, moves one up, allows another and saves settings.txt on
    // close; at the next start the allowed mod's table replaces the base instance, and once it is
    // disallowed the base one is loaded again.
    [Fact]
    public void ModsScreenSavesOrderAndPermissionAndOnlyAnAllowedModOverridesItsTable()
    {
        using (GameData data = GameData.Load())
        {
            BuildScene();
            WriteMod("Costly", "Traits.xml", TraitTable(5));
            WriteMod("Plain", null, null);
            ResetModManager();

            Mods mods = OpenScreen<Mods>();
            Assert.Equal(new[] { "Costly", "Plain" }, ModRows(mods).Select(r => r.label.text).OrderBy(s => s));
            Assert.All(ModRows(mods), r => Assert.False(r.useMod.isOn));

            string moved = ModRows(mods).Last().label.text;
            Click(mods, ModRows(mods).Last().GetComponent<Toggle>());
            Assert.Equal(moved, Text(mods, "ModName"));
            Click(mods, mods.btMoveUp);
            Assert.Equal(moved, ModRows(mods).First().label.text);
            Assert.True(ModRows(mods).First().GetComponent<Toggle>().isOn);
            Click(mods, ModRows(mods).Single(r => r.label.text == "Costly").useMod);

            UIManager.Close(mods);
            Assert.True(EngineLoop.RunUntil(() => mods == null, 20));
            Assert.Equal("Changes to the mods take effect after a restart.", Text(OpenPopup<PopupGeneral>(), "PopupText"));
            ModSettings saved = ModSettings.Load();
            Assert.Equal(moved, saved.modOrder[0].Name);
            Assert.Equal(new[] { "Costly" }, saved.modOrder.Where(m => m.Allowed).Select(m => m.Name));

            // the next start
            ResetModManager();
            DataBase.Load("database.xml").InitializeDataBaseContent();
            Assert.Equal(5, ((Trait)"TRAIT_CARD-BASIC_EQUIPMENT").useCost);

            ModManager.Get().GetModSettings().modOrder.Single(m => m.Name == "Costly").Allowed = false;
            ModManager.Get().GetModSettings().Save();
            ResetModManager();
            DataBase.Load("database.xml").InitializeDataBaseContent();
            Assert.Equal(1, ((Trait)"TRAIT_CARD-BASIC_EQUIPMENT").useCost);
            Assert.True(data.Problems.Count == 0, string.Join("\n", data.Problems));
        }
    }

    // A new mod folder joins the order at the end, not allowed; an entry whose folder is gone is
    // dropped. An allowed mod's table that no base table names is loaded after all base tables.
    [Fact]
    public void ModOrderFollowsTheFoldersAndAnExtraTableOfAnAllowedModIsLoaded()
    {
        using (GameData data = GameData.Load())
        {
            WriteMod("Extra", "ExtraTraits.xml",
                "<EXTRA>\n  <TRAIT_CARD-MOD_EXTRA UnlockCost=\"7\" UseCost=\"2\">\n" +
                "    <DescriptionInfo Name=\"DES_TRAIT_BASIC_EQUIPMENT\" Description=\"DES_TRAIT_BASIC_EQUIPMENT_DES\" />\n" +
                "  </TRAIT_CARD-MOD_EXTRA>\n</EXTRA>\n");
            WriteMod("Later", null, null);
            File.WriteAllText(ModManager.GetSettingsPath(),
                "<ModSettings>\n  <MOD Name=\"Gone\" Allowed=\"true\" />\n  <MOD Name=\"Extra\" Allowed=\"true\" />\n</ModSettings>\n");
            ResetModManager();

            List<ModSettingsSingle> order = ModManager.Get().GetModSettings().GetModOrder();
            Assert.Equal(new[] { "Extra", "Later" }, order.Select(m => m.Name));
            Assert.False(order[1].Allowed);

            DataBase.Load("database.xml").InitializeDataBaseContent();
            Assert.Equal(7, ((Trait)"TRAIT_CARD-MOD_EXTRA").unlockCost);
        }
    }

    // ---------------------------------------------------------------------------------------
    // Patch notes

    // Without network the boot stores no news, and the menu hides the patch notes toggle and
    // window.
    [Fact]
    public void WithoutNewsTheMenuShowsNoPatchNotes()
    {
        using (GameData data = GameData.Load())
        {
            BuildScene();
            SelectStoredProfile();
            MainMenu menu = OpenScreen<MainMenu>();
            Assert.False(menu.tgPatchNotes.gameObject.activeSelf);
            Assert.False(menu.patchWindow.activeSelf);
        }
    }

    // Downloaded news shows the newest build's notes, marks a build not seen before, pages
    // within the builds, and counts the newest as seen while the window is shown; news that is
    // not a changelog is shown as none.
    [Fact]
    public void NewsShowsTheBuildsAndRemembersTheNewestSeen()
    {
        using (GameData data = GameData.Load())
        {
            BuildScene();
            SelectStoredProfile();
            Globals.SetDynamicData<string>("News",
                "<CHANGELOG><BUILD><Number Name=\"1.1\"/><Entry>newest</Entry></BUILD>" +
                "<BUILD><Number Name=\"1.0\"/><Entry>older</Entry></BUILD></CHANGELOG>");
            PlayerPrefs.SetString("Patch ver", "1.0");
            PlayerPrefs.SetInt("tgPatchNotes", 1);
            MainMenu menu = OpenScreen<MainMenu>();

            Assert.True(menu.tgPatchNotes.gameObject.activeSelf);
            Assert.True(menu.tgPatchNotes.isOn);
            Assert.True(menu.newPatch.activeSelf);
            Assert.Equal("newest", menu.patchNotes.text);
            Assert.False(menu.btPrevNotes.interactable);
            Click(menu, menu.btNextNotes);
            Assert.Equal("older", menu.patchNotes.text);
            Assert.Equal("1.1", PlayerPrefs.GetString("Patch ver"));
            Assert.False(menu.btNextNotes.interactable);
            Assert.True(menu.btPrevNotes.interactable);
            Click(menu, menu.tgPatchNotes);
            Assert.Equal(0, PlayerPrefs.GetInt("tgPatchNotes"));
            UIManager.Close(menu);
            Assert.True(EngineLoop.RunUntil(() => menu == null, 20));

            Globals.SetDynamicData<string>("News", "<html>no changelog</html>");
            menu = OpenScreen<MainMenu>();
            Assert.False(menu.tgPatchNotes.gameObject.activeSelf);
            Assert.False(menu.patchWindow.activeSelf);
        }
    }

    // ---------------------------------------------------------------------------------------
    // Scene, prefabs and clicks

    private static GameObject holder;

    /// <summary>The objects of the menu's scenes these screens reach, and UIManager with their prefabs.</summary>
    private static void BuildScene()
    {
        PlayerProfile.selectedProfile = null;
        DBVersionControl.instance = null;
        new GameObject("SaveManager").AddComponent<SaveManager>();
        if (ImageLibrary.Get() == null)
        {
            new GameObject("ImageLibrary").AddComponent<ImageLibrary>();
        }
        GameObject camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>();
        camera.AddComponent<MadGoatSSAA>();
        new GameObject("EventSystem").AddComponent<EventSystem>();

        holder = new GameObject("Prefabs");
        holder.SetActive(false);
        GameObject root = UI("UIRoot", null);
        root.SetActive(false);
        UIManager ui = root.AddComponent<UIManager>();
        ui.layerSource = UI("Layer", root.transform);

        GameObject menu = Prefab(typeof(MainMenu), "MainMenu", "Version:TMP", "ButtonChangeProfile:Button,TMP",
            "Profiles", "Profiles/Grid:Grid", "Profiles/ButtonNewProfile:Button", "Profiles/ButtonRenameProfile:Button",
            "Profiles/ButtonDeleteProfile:Button", "Profiles/ButtonSelect:Button", "Profiles/ButtonClosePanel:Button");
        GameObject item = Prefab(null, "ProfileItem", ".:Toggle", "Name:TMP");
        menu.FindByName("Grid").GetComponent<GridItemManager>().itemPrefab = item;
        menu.GetComponent<MainMenu>().languagesGrid.itemPrefab = item;
        menu.FindByName("Profiles").SetActive(false);
        ui.screens.Add(menu);

        // the version rows are one choice: a row that is on stays on when clicked again
        GameObject settings = Prefab(typeof(Settings), "Settings", "ButtonClose:Button", "dbItems:Grid,ToggleGroup", "vsync/Caption:TMP",
            "LimitFPSRow/limitFPS/Caption:TMP", "language/Caption:TMP",
            "masterVolume:Slider", "musicVolume:Slider", "sfxVolume:Slider", "voiceoverVolume:Slider");
        foreach (Slider s in settings.GetComponentsInChildren<Slider>(true))
        {
            s.maxValue = 100;
        }
        settings.GetComponent<Settings>().dbItems.itemPrefab = Prefab(typeof(DBListItem), "DBItem", ".:Toggle");
        ui.screens.Add(settings);

        GameObject mods = Prefab(typeof(Mods), "Mods", "ModInfo", "ModInfo/ModIcon:RawImage", "ModInfo/ModName:TMP", "ModInfo/ModDesc:TMP");
        mods.GetComponent<Mods>().modsGrid.itemPrefab = Prefab(typeof(ModListItem), "ModListItem", ".:Toggle");
        ui.screens.Add(mods);

        ui.screens.Add(Prefab(null, "HUD")); // only asked whether it is open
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
                GameObject target = root.FindByName(f.Name, false) ?? UI(f.Name, root.transform);
                if (ft == typeof(GameObject))
                {
                    f.SetValue(main, target);
                    continue;
                }
                Type concrete = ft.IsAbstract ? typeof(TextMeshProUGUI) : ft;
                f.SetValue(main, target.GetComponent(ft) ?? target.AddComponent(concrete));
            }
        }
        return root;
    }

    private static Type ComponentType(string name)
    {
        switch (name)
        {
            case "TMP": return typeof(TextMeshProUGUI);
            case "Button": return typeof(Button);
            case "Toggle": return typeof(Toggle);
            case "Slider": return typeof(Slider);
            case "RawImage": return typeof(RawImage);
            case "Grid": return typeof(GridItemManager);
            case "ToggleGroup": return typeof(ToggleGroup);
        }
        throw new ArgumentException(name);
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

    private static T OpenScreen<T>() where T : ScreenBase
    {
        T screen = UIManager.Open<T>(UIManager.Layer.Standard);
        Assert.NotNull(screen);
        Assert.True(EngineLoop.RunUntil(() => screen.stateStatus == State.StateStatus.Running, 20), typeof(T).Name + " did not open");
        return screen;
    }

    /// <summary>The open popup of that class, once it runs (and one closed just before is gone).</summary>
    private static T OpenPopup<T>() where T : ScreenBase
    {
        T popup = null;
        Assert.True(EngineLoop.RunUntil(() =>
        {
            popup = UIManager.GetScreenByClass<T>();
            return popup != null && popup.stateStatus == State.StateStatus.Running;
        }, 30), "no " + typeof(T).Name + " opened");
        return popup;
    }

    private static void Confirm(PopupRename popup, string text)
    {
        popup.inputField.text = text;
        Click(popup, "ButtonConfirm");
    }

    private static void Click(ScreenBase screen, string name)
    {
        Selectable s = screen.GetSelectable<Selectable>(name);
        Assert.True(s != null, name + " not found on " + screen.name);
        Click(screen, s);
    }

    private static void Click(ScreenBase screen, Selectable s)
    {
        Assert.True(s.interactable && s.gameObject.activeInHierarchy, s.name + " is not shown or not interactable");
        UIManager.ClickFromScript(s);
        EngineLoop.RunFrames(2);
    }

    private static GameObject Find(Component c, string name)
    {
        return c.gameObject.FindByName(name);
    }

    private static string Text(Component c, string name)
    {
        return Find(c, name).GetComponent<TextMeshProUGUI>().text;
    }

    private static List<Toggle> Rows(MainMenu menu)
    {
        return Find(menu, "Grid").GetComponent<GridItemManager>().itemInstances
            .Where(go => go.activeSelf).Select(go => go.GetComponent<Toggle>()).ToList();
    }

    private static string RowName(Toggle row)
    {
        return row.gameObject.FindByName("Name").GetComponent<TextMeshProUGUI>().text;
    }

    private static List<DBListItem> VersionRows(Settings settings)
    {
        return settings.dbItems.itemInstances.Where(go => go.activeSelf).Select(go => go.GetComponent<DBListItem>()).ToList();
    }

    private static List<ModListItem> ModRows(Mods mods)
    {
        return mods.modsGrid.itemInstances.Where(go => go.activeSelf).Select(go => go.GetComponent<ModListItem>()).ToList();
    }

    // ---------------------------------------------------------------------------------------
    // Data

    private static void SelectStoredProfile()
    {
        PlayerProfile profile = PlayerProfile.CreateProfile("Alice");
        PlayerPrefs.SetInt(SaveManager.PLAYER_PROFILE_ID_VAR_NAME, profile.id);
    }

    /// <summary>A changed base table (a new game version's data), loaded as the next start does.</summary>
    private static void NewDataVersion()
    {
        File.AppendAllText(Path.Combine(GameData.StreamingAssets, "DataBase", "Tags.xml"), "<!-- changed -->\n");
        DataBase.Load("database.xml").InitializeDataBaseContent();
    }

    private static void WriteMod(string name, string table, string text)
    {
        string folder = Path.Combine(ModManager.GetRootPath(), name);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, ModManager.info),
            "<ModInfo Name=\"" + name + "\" Graphic=\"icon.png\" Visibility=\"2\">The " + name + " mod." +
            (table != null ? "<DB>" + table + "</DB>" : string.Empty) + "</ModInfo>");
        if (table != null)
        {
            File.WriteAllText(Path.Combine(folder, table), text);
        }
    }

    /// <summary>Traits.xml's trait with another use cost.</summary>
    private static string TraitTable(int useCost)
    {
        return "<TRAITS>\n  <TRAIT_CARD-BASIC_EQUIPMENT UnlockCost=\"0\" UseCost=\"" + useCost + "\">\n" +
            "    <DescriptionInfo Name=\"DES_TRAIT_BASIC_EQUIPMENT\" Description=\"DES_TRAIT_BASIC_EQUIPMENT_DES\" />\n" +
            "    <DomainType Value=\"TAG-DOMAIN_NEUTRAL\" />\n" +
            "  </TRAIT_CARD-BASIC_EQUIPMENT>\n</TRAITS>\n";
    }

    /// <summary>ModManager reads the mods once per process, as at a start.</summary>
    private static void ResetModManager()
    {
        typeof(ModManager).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    /// <summary>Settings keeps the values read once per process, as at a start.</summary>
    private static void ResetSettingsCache()
    {
        foreach (string field in new[] { "settingsF", "settingsI" })
        {
            ((System.Collections.IDictionary)typeof(Settings).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        }
    }
}
