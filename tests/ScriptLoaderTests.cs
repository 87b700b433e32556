using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Thea2.Common;
using Thea2.General;
using UnityEngine;
using Xunit;

// Skills, filters, the card AI and adventures call game scripts by name through Globals; the
// library is filled at start (FSMGameStartup stages 2-3) by the scene's ScriptLoader, which also
// compiles the allowed mods' SCRIPT files.
[Collection("Engine")]
public class ScriptLoaderTests
{
    // The group screen (ViewGroups.UpdateInventoryGrid) with "equipment" on and "show equipped"
    // off: items only, then crafted equipment, then nothing a character wears.
    [Fact]
    public void GroupScreenFiltersWorkAfterStartup()
    {
        RunStartup(null, errors =>
        {
            Assert.Empty(errors);
            var worn = Item(10, ClientEntityItem.Subtype.Equipment, 2, owner: 5);
            var spare = Item(11, ClientEntityItem.Subtype.Equipment, 2, owner: -1);
            var group = new List<ClientEntity>
            {
                new ClientEntityCharacter { Id = 5 }, worn, spare, Item(12, ClientEntityItem.Subtype.Resource, 0, owner: -1),
            };

            List<ClientEntity> shown = new List<ClientEntity>(group);
            shown = Globals.CallFunction("UIF_ItemsFilter", shown) as List<ClientEntity>;
            shown = Globals.CallFunction("UIF_EquipmentFilter", shown) as List<ClientEntity>;
            Assert.Equal(new ClientEntity[] { worn, spare }, shown);
            shown = Globals.CallFunction("UIF_ForbidEquippedFilter", shown) as List<ClientEntity>;
            Assert.Equal(new ClientEntity[] { spare }, shown);
            Assert.Equal(4, group.Count);
        });
    }

    // An allowed mod lists a file that does not compile before one that replaces a game filter:
    // the first is logged and skipped, the second still replaces it, the other game scripts stay.
    [Fact]
    public void BrokenModScriptIsSkippedAndLaterModScriptReplacesGameScript()
    {
        Action<string> writeMod = mod =>
        {
            File.WriteAllText(Path.Combine(mod, "info.txt"),
                "<ModInfo Name=\"TestMod\"><SCRIPT>Broken.cs</SCRIPT><SCRIPT>Food.cs</SCRIPT></ModInfo>");
            File.WriteAllText(Path.Combine(mod, "Broken.cs"), "public class Broken { int x = ; }");
            File.WriteAllText(Path.Combine(mod, "Food.cs"),
                "using System.Collections.Generic; using Thea2.Common;\n" +
                "public class ModFilters : GameScript.ScriptBase {\n" +
                "  [GameScript.Script(null)]\n" +
                "  public static List<ClientEntity> UIF_FoodFilter(List<ClientEntity> e) { return e.FindAll(o => o.Value > 10); }\n" +
                "}\n");
        };
        RunStartup(writeMod, errors =>
        {
            Assert.Contains(errors, e => e.Contains("Broken.cs"));
            Assert.DoesNotContain(errors, e => e.Contains("Food.cs"));

            var cheap = Item(1, ClientEntityItem.Subtype.Resource, 0, owner: -1, value: 3, food: true);
            var dear = Item(2, ClientEntityItem.Subtype.Equipment, 2, owner: -1, value: 30);
            var group = new List<ClientEntity> { new ClientEntityCharacter { Id = 5 }, cheap, dear };
            Assert.Equal(new ClientEntity[] { dear }, Globals.CallFunction("UIF_FoodFilter", group) as List<ClientEntity>);
            Assert.Equal(new ClientEntity[] { cheap, dear }, Globals.CallFunction("UIF_ItemsFilter", group) as List<ClientEntity>);
        });
    }

    private static ClientEntityItem Item(int id, ClientEntityItem.Subtype subtype, byte materials, int owner,
        int value = 0, bool food = false)
    {
        return new ClientEntityItem
        {
            Id = id, ESubtype = subtype, Material1Count = materials, Owner = owner, Value = value, Food = food,
        };
    }

    /// <summary>
    /// Starts from an empty library and a StreamingAssets folder whose Mods folder holds one mod
    /// (written by writeMod, allowed in the mod settings) or none, then runs stages 2-3 of the
    /// startup with a ScriptLoader in the scene, and hands the errors logged meanwhile to check.
    /// The library is emptied again afterwards.
    /// </summary>
    private static void RunStartup(Action<string> writeMod, Action<List<string>> check)
    {
        string folder = Path.Combine(Path.GetTempPath(), "tests9-scripts-" + Guid.NewGuid().ToString("N"));
        string mods = Path.Combine(folder, "Mods");
        Directory.CreateDirectory(mods);
        if (writeMod != null)
        {
            string mod = Path.Combine(mods, "TestMod");
            Directory.CreateDirectory(mod);
            writeMod(mod);
            File.WriteAllText(Path.Combine(mods, "settings.txt"),
                "<ModSettings><MOD Name=\"TestMod\" Allowed=\"true\" /></ModSettings>");
        }

        // ModManager reads the mods once per process; other tests may have read theirs already.
        FieldInfo modManager = typeof(ModManager).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);
        string previousStreamingAssets = Application.streamingAssetsPath;
        Action<LogType, string> previousSink = Debug.logSink;
        var errors = new List<string>();
        EngineLoop.Reset();
        Globals.CleanUpGlobals();
        modManager.SetValue(null, null);
        Application.streamingAssetsPath = folder;
        Debug.logSink = (type, text) => { if (type == LogType.Error || type == LogType.Exception) errors.Add(text); };
        try
        {
            var startup = new GameObject("Startup").AddComponent<Startup>();
            new GameObject("ScriptLoader").AddComponent<ScriptLoader>();
            Assert.True(EngineLoop.RunUntil(() => startup.done, 20));
            Debug.logSink = previousSink;
            check(errors);
        }
        finally
        {
            Debug.logSink = previousSink;
            Globals.CleanUpGlobals();
            EngineLoop.Reset();
            modManager.SetValue(null, null);
            Application.streamingAssetsPath = previousStreamingAssets;
            Directory.Delete(folder, true);
        }
    }

    /// <summary>Stages 1-3 of FSMGameStartup.Starting.</summary>
    private class Startup : MonoBehaviour
    {
        public bool done;

        IEnumerator Start()
        {
            ModManager.Get();
            while (ScriptLoader.Get() == null) yield return null;
            yield return ScriptLoader.Get().LoadScripts();
            done = true;
        }
    }
}
