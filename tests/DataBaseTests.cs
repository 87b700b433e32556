using System;
using System.Collections.Generic;
using System.IO;
using DBDef;
using PrinoVio;
using Thea2.Common;
using UnityEngine;
using Xunit;

// The game loads its database at start (FSMGameStartup stage 4) in two passes over all data files:
// every record is created first, then the bodies are filled, so a record may point at one defined in
// a later file. Records named TYPE-MEMBER of a generated enum are reached through that enum.
[Collection("Engine")]
public class DataBaseTests
{
    [Fact]
    public void RecordsAreReachedByEnumKeyAndReferToRecordsOfLaterFiles()
    {
        var problems = new List<string>();
        TestDataBase.Load(problems);
        try
        {
            Group dwarf = GROUP.TUT_DWARF;
            Assert.NotNull(dwarf);
            Assert.Equal("GROUP-TUT_DWARF", dwarf.dbName);
            Assert.True(dwarf == GROUP.TUT_DWARF);
            Assert.True(dwarf != GROUP.TUT_HUM_CHILD);

            // the member's subrace is defined in the file after the group's
            Subrace rat = (Subrace)SUBRACE.RAT;
            Assert.NotNull(rat);
            Assert.Single(dwarf.members);
            Assert.Same(rat, dwarf.members[0].membersSubrace);

            // a key with no record gives null, and a record compares with null by reference
            Group absent = GROUP.LIGHT_7P_7M_7S;
            Assert.True(absent == null);
            Assert.False(dwarf == null);

            // a name missing from the generated enum is still loaded, by name only; one without a
            // TYPE- prefix is passed over
            Assert.NotNull(Globals.GetInstanceFromDB<Group>("GROUP-NOT_IN_ENUM"));
            Assert.Equal(2, Globals.GetTypeFromDB<Group>().Count);

            Assert.True(problems.Count == 0, string.Join("\n", problems));
        }
        finally
        {
            TestDataBase.Unload();
        }
    }
}

/// <summary>
/// A tiny database in a temporary StreamingAssets folder, loaded as FSMGameStartup loads it. Shared
/// by the database, world and localization tests (all in the "Engine" collection).
/// </summary>
internal static class TestDataBase
{
    private static string folder;
    private static string previousStreamingAssets;
    private static Action<LogType, string> previousSink;

    private const string Manifest =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
        "<DATA_BASE>\n" +
        "  <PROTOTYPE name=\"Prototypes.xml\" />\n" +
        "  <DATA name=\"Groups.xml\" />\n" +
        "  <DATA name=\"World.xml\" />\n" +
        "  <DATA name=\"Races.xml\" />\n" +
        "  <DATA name=\"Texts.xml\" />\n" +
        "</DATA_BASE>\n";

    private const string Prototypes =
        "<PROTOTYPES>\n" +
        "  <Group Name=\"Group\" Abbreviation=\"GROUP\" />\n" +
        "  <Subrace Name=\"Subrace\" Abbreviation=\"SUBRACE\" />\n" +
        "  <XmlColor Name=\"XmlColor\" Abbreviation=\"XML_COLOR\" />\n" +
        "  <Biome Name=\"Biome\" Abbreviation=\"BIOME\" />\n" +
        "  <Terrain Name=\"Terrain\" Abbreviation=\"TERRAIN\" />\n" +
        "  <LocalizationLibrary Name=\"LocalizationLibrary\" Abbreviation=\"LOC_LIBRARY\" />\n" +
        "</PROTOTYPES>\n";

    private const string Groups =
        "<GROUPS>\n" +
        "  <GROUP-TUT_DWARF>\n" +
        "    <Member>\n" +
        "      <MemberSubrace Value=\"SUBRACE-RAT\" />\n" +
        "    </Member>\n" +
        "  </GROUP-TUT_DWARF>\n" +
        "  <GROUP-NOT_IN_ENUM />\n" +
        "  <UNNAMED />\n" +
        "</GROUPS>\n";

    /// <summary>One biome theme "Test" and the terrains WorldTests' theme links to.</summary>
    private const string World =
        "<WORLD>\n" +
        "  <XML_COLOR-WHITE Hex=\"FFFFFFFF\" />\n" +
        "  <BIOME-DEFAULT Name=\"Test\" MinDiff=\"1\" MaxDiff=\"3\" />\n" +
        "  <TERRAIN-SEA ID=\"SEA\" MovementCost=\"1\" />\n" +
        "  <TERRAIN-GRASS ID=\"GRASS\" MovementCost=\"1\" />\n" +
        "  <TERRAIN-HILLS ID=\"HILLS\" MovementCost=\"2\" />\n" +
        "  <TERRAIN-MOUNTAINS ID=\"MOUNTAINS\" MovementCost=\"3\" />\n" +
        "</WORLD>\n";

    private const string Races =
        "<RACES>\n" +
        "  <SUBRACE-RAT />\n" +
        "</RACES>\n";

    private const string Texts =
        "<TEXTS>\n" +
        "  <LOC_LIBRARY-EN_UI>\n" +
        "    <Entry Key=\"UI_SELECT_TARGETS\" Val=\"Select {0} of {1}-{2} {UI_TARGETS}\" />\n" +
        "    <Entry Key=\"UI_TARGETS\" Val=\"targets\" />\n" +
        "  </LOC_LIBRARY-EN_UI>\n" +
        "</TEXTS>\n";

    /// <summary>
    /// Writes the files, points Application.streamingAssetsPath at them and loads them as
    /// FSMGameStartup does. Warnings, errors and exceptions logged meanwhile go to problems.
    /// </summary>
    public static void Load(List<string> problems)
    {
        EngineLoop.Reset();
        folder = Path.Combine(Path.GetTempPath(), "tests678-db-" + Guid.NewGuid().ToString("N"));
        string tables = Path.Combine(folder, "DataBase");
        Directory.CreateDirectory(tables);
        File.WriteAllText(Path.Combine(folder, "database.xml"), Manifest);
        File.WriteAllText(Path.Combine(tables, "Prototypes.xml"), Prototypes);
        File.WriteAllText(Path.Combine(tables, "Groups.xml"), Groups);
        File.WriteAllText(Path.Combine(tables, "World.xml"), World);
        File.WriteAllText(Path.Combine(tables, "Races.xml"), Races);
        File.WriteAllText(Path.Combine(tables, "Texts.xml"), Texts);
        previousStreamingAssets = Application.streamingAssetsPath;
        Application.streamingAssetsPath = folder;

        Thea2.General.ModManager.Get(); // stage 1 (a first start without mod settings warns)

        previousSink = Debug.logSink;
        Debug.logSink = (type, message) =>
        {
            if (type != LogType.Log)
                problems.Add(type + ": " + message);
        };

        // the scene object the loader reads its debug switches from
        new GameObject("HoneyDebug").AddComponent<HoneyDebug>();
        PlayerPrefs.DeleteKey("PreferredDatabase");

        try
        {
            DataBase db = DataBase.Load("database.xml");
            Assert.NotNull(db);
            db.InitializeDataBaseContent();
        }
        catch
        {
            Unload();
            throw;
        }
    }

    /// <summary>Clears the loaded tables as the game does before a reload, and the scene.</summary>
    public static void Unload()
    {
        Debug.logSink = previousSink;
        Globals.CleanUpGlobals();
        EngineLoop.Reset();
        Application.streamingAssetsPath = previousStreamingAssets;
        try
        {
            Directory.Delete(folder, true);
        }
        catch (IOException)
        {
        }
    }
}
