using System.Collections.Generic;
using Thea2;
using Thea2.Common;
using Thea2.Client;
using Thea2.Server;
using System;
using UnityEngine;
using Random = UnityEngine.Random;
using System.Text;
using UnityEngine.UI;

#if UNITY_EDITOR
using UnityEditor;
#endif
using System.Linq;
using System.IO;

namespace PrinoVio
{
    public class HoneyDebug : MonoBehaviour {
        private static HoneyDebug instance = null;
        [Tooltip("World Seed")]
        public int worldSeed = 0;
        [Tooltip("Ensures scripts in the test area are up to date from stream.\r\nIt can be dangerous to change script there directly,\r\nbut it might be solution for fast iterations sometimes...")]
        public bool reloadScripts = false;
        [Tooltip("Test required fields of database on load, and print additional messages if needed")]
        public bool testRequiredFieldsDB = false;
        [Tooltip("New Game stats Card Game")]
        public bool testCardGame = false;
        [Tooltip("Deep printing for skills and example item creation")]
        public bool itemSkillFullDebug = false;
        [Tooltip("Report state changes")]
        public bool reportStateChanges = false;
        [Tooltip("Report loading performance and staging reports")]
        public bool loadingPerformance = false;
        [Tooltip("Card game debug notes")]
        public bool cardGameDebug = false;
        [Tooltip("Card game debug does atack simulation when player casts cards on teh table")]
        public bool cardGameAtackVisualSimulation = false;
        [Tooltip("Force card games into mainThread")]
        public bool mainThreadCardGame = false;
        [Tooltip("Force card game - playerPlay first")]
        public bool playerPlayFirst = false;
        [Tooltip("Force card game - aiPlay first, contered by playerPlayFirst")]
        public bool aiPlayFirst = false;
        [Tooltip("Print non-delta messages to console")]
        public bool nonDeltaToConsole = false;
        [Tooltip("Print delta messages to xml files console")]
        public bool allDeltaToFiles = false;
        [Tooltip("Demo mode player group")]
        public bool useDemoMode = false;
        [Tooltip("Override for demo")]
        public string demoMode = string.Empty;
        [Tooltip("Challenge type for test card game")]
        public DBDef.EChallengeType challengeType = DBDef.EChallengeType.TypePhysical;
        [Tooltip("Use demo mode settings")]
        public string challengeGroup = string.Empty;
        [Tooltip("Resolve by autofight")]
        public bool autofight = false;
        [Tooltip("Player group for card game")]
        public string playerGroup = string.Empty;
        [Tooltip("Use Alternative database")]
        public bool useAlternateDB = false;
        [Tooltip("Camera following active character")]
        public bool followingCamera = false;
        [Tooltip("If active, alt + f toggle FOW")]
        public bool fowActiveControl = false;
        [Tooltip("Initialize items and skills")]
        public bool initializeItemsAndSkills = true;
        [Tooltip("Try to force loading Item Cache even if database is different. this may lead to various crashes during gameplay")]
        public bool forceToLoadItemCache = false;
        [Tooltip("Always refresh tutorials")]
        public bool restartTutorials = false;
        [Tooltip("Track delta changes on networking")]
        public bool testDeltaNetworking = false;
        [Tooltip("Item cargo generator debug mode")]
        public bool itemCargoDebugMode = false;
        [Tooltip("range of IC which would be use to generate during debug. This is useful for faster debug iterations. -1 as max is ALL")]
        public Vector2i icDebugRange = new Vector2i(-1, -1);
        [Tooltip("Item cargo break point")]
        public string breakPointICGeneration = "ITEM_CARGO-BASIC_ONE_MELEE_WEAPON";
        [Tooltip("Editor override for preferred profile (If Exists)")]
        public string editorPreferredProfile;
        [Tooltip("Free god points granted to non-demo profiles for debug purposes")]
        public int newProfileGodPoints = 10;
        [Tooltip("DEBUG, to remove")]
        public float debugValue = 0;
        [Tooltip("Spawn only first biome at half the size for debug purposes")]
        public bool onlyFirstBiome = false;
        public static HoneyDebug Get()
        {
            if (instance == null)
            {
                instance = FindObjectOfType<HoneyDebug>();
            }
            return instance;
        }
        public static void DebugGroups(int count = 1) {
            List<DBDef.Group> groupList = Globals.GetTypeFromDB<DBDef.Group>();
            var path = System.IO.Path.Combine(Application.streamingAssetsPath, "debugGroupPower.csv");
            StringBuilder debugReport = new StringBuilder();
            foreach (DBDef.Group group in groupList) {
                for (int i = 0; i < count; i++) {
                    Thea2.Server.Group g = Thea2.Server.Group.FactoryFromDBGroup(group, -1, Vector3i.zero, true, false);
                    FInt pPower = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypePhysical, g.characters);
                    FInt mPower = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypeMental, g.characters);
                    FInt sPower = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypeSpirit, g.characters);
                    int pStar = GameplayUtils.ConvertPowerToStar(pPower);
                    int mStar = GameplayUtils.ConvertPowerToStar(mPower);
                    int sStar = GameplayUtils.ConvertPowerToStar(sPower);
                    debugReport.AppendLine(group.dbName + "," + "(" + pStar + "/" + mStar + "/" + sStar + ")" + "," + pPower.ToInt() + "," + mPower.ToInt() + "," + sPower.ToInt());
                    g.Destroy();
                }

            }
            System.IO.File.WriteAllLines(path, new string[] { debugReport.ToString() });
            PopupGeneral.OpenPopup(null, "Groups Power Export", "File " + path + " contains information about all database groups and their expected power", "UI_OK");
        }
        public static void DebugGroups(DBDef.Group gr)
        {
            StringBuilder debugReport = new StringBuilder();
            for (int i = 0; i < 10; i++)
            {
                Thea2.Server.Group g = Thea2.Server.Group.FactoryFromDBGroup(gr, -1, Vector3i.zero, true, false);
                FInt pPower = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypePhysical, g.characters);
                FInt mPower = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypeMental, g.characters);
                FInt sPower = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypeSpirit, g.characters);
                int pStar = GameplayUtils.ConvertPowerToStar(pPower);
                int mStar = GameplayUtils.ConvertPowerToStar(mPower);
                int sStar = GameplayUtils.ConvertPowerToStar(sPower);
                debugReport.AppendLine(gr.dbName + "," + "(" + pStar + "/" + mStar + "/" + sStar + ")" + "," + pPower.ToInt() + "," + mPower.ToInt() + "," + sPower.ToInt());
                g.Destroy();


            }
            UnityEngine.Debug.Log(debugReport.ToString());
        }

        public static void DebugGroups(Thea2.Server.Group g)
        {
            StringBuilder debugReport = new StringBuilder();
            FInt pPower = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypePhysical, g.characters);
            FInt mPower = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypeMental, g.characters);
            FInt sPower = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypeSpirit, g.characters);
            int pStar = GameplayUtils.ConvertPowerToStar(pPower);
            int mStar = GameplayUtils.ConvertPowerToStar(mPower);
            int sStar = GameplayUtils.ConvertPowerToStar(sPower);
            debugReport.AppendLine(g.groupName + ", (" + pStar + "/" + mStar + "/" + sStar + ")," + pPower.ToInt() + "," + mPower.ToInt() + "," + sPower.ToInt());
            UnityEngine.Debug.Log(debugReport.ToString());
        }
    }
}
