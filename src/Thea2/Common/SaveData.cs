/*
 * Keeps the persistent player profile and the save-game containers, all serialized with
 * protobuf-net except the XML header. PlayerProfile tracks unlocked database entries, god points,
 * character-creation preferences and tutorial flags; its static members act on the shared
 * selectedProfile and persist it through SaveManager. SaveBlock.Create snapshots live game state
 * from GameInstance, World and the managers. On load, ApplyEarlySettings, ApplySettings and
 * ApplySave write that state back in separate stages. SaveBlockMeta builds a short XML summary of
 * a SaveBlock for listing saves without reading the full block.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

using UnityEngine;
using PrinoVio;
using Thea2.Common;
using Thea2.Client;
using UnityEngine.SceneManagement;
using Thea2.Server.Save;

namespace Thea2.Common
{

    /// <summary>
    /// Profile data that outlives single games; ProtoMember tag numbers identify fields in stored
    /// profiles, so existing tags must not be renumbered or reused for other data.
    /// </summary>
    [ProtoContract]
    public class PlayerProfile
    {
        /// <summary>
        /// Indexes into tutorialTrigerred; MAX is the array length, so new screens must be added
        /// before MAX with the next free value.
        /// </summary>
        public enum TutorialScreens
        {
            tutorialCast = 0,
            tutorialAdvancement = 1,
            tutorialAPLeft = 2,
            tutorialMoveEndTurn = 3,
            tutorialCamp = 4,
            tutorialEquip = 5,
            tutorialCards = 6,
            tutorialGathering = 7,
            tutorialGodPoints = 8,
            tutorialLevelUp = 9,
            tutorialRecipe = 10,
            tutorialSettle = 11,
            tutorialDesignMode = 12,
            tutorialGodsChosen = 13,
            tutorialGroupInfo = 14,
            tutorialArtifacts = 15,
            tutorialEvent = 16,
            MAX = 17,

        }
        /// <summary>
        /// Profile name given at creation; CreateProfile rejects null or empty names.
        /// </summary>
        [ProtoMember(1)]
        public string name;
        [ProtoMember(2)]
        public int id;
        /// <summary>
        /// Currency spent on unlocks; raised by ApplyResult and set when free unlocks are
        /// generated.
        /// </summary>
        [ProtoMember(3)]
        public int godPoints;
        /// <summary>
        /// One entry per unlocked database object, keyed by dbName; Unlock keeps entries unique.
        /// </summary>
        [ProtoMember(4)]
        public List<PlayerProfileUnlocks> unlocks;
        [ProtoMember(5)]
        public string prefferedGod;
        /// <summary>
        /// Count of paid god unlocks so far, feeding GetNextGodCost.
        /// </summary>
        [ProtoMember(6)]
        public int nextUnlockCost;
        /// <summary>
        /// One flag per TutorialScreens value, true once that screen was shown;
        /// EnsureTutorialArrays fixes its length before every read or write.
        /// </summary>
        [ProtoMember(8)]
        public bool[] tutorialTrigerred;
        [ProtoMember(9)]
        public List<DBReference<DBDef.Trait>> prefferedTraits;
        [ProtoMember(10)]
        public string chosenSubrace;
        [ProtoMember(11)]
        public string chosenSex;
        [ProtoMember(12)]
        public string chosenImage;
        [ProtoMember(13)]
        public string chosenName;
        /// <summary>
        /// Results of finished games, at most one per gameID, used by ApplyResult to pay only the
        /// improvement on a replayed game.
        /// </summary>
        [ProtoMember(14)]
        public List<NOEndGame> uniqueGameIDsFinished;
        /// <summary>
        /// Achievement enum values stored as ints; MAX is never stored.
        /// </summary>
        [ProtoMember(15)]
        public HashSet<int> unlockedAchievements;

        /// <summary>
        /// Profile that the static tutorial and Save members operate on; it must be set before they
        /// are called.
        /// </summary>
        public static PlayerProfile selectedProfile;
        public PlayerProfile() {

        }
        /// <summary>
        /// Takes an object so it can be passed an untyped argument; anything that is not a
        /// non-empty string yields null and nothing is saved. A new profile gets its free unlocks
        /// and is written to disk immediately.
        /// </summary>
        public static PlayerProfile CreateProfile(object oName)
        {
            string name = oName as string;
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            PlayerProfile result = new PlayerProfile();
            result.name = name;
            result.GenerateFreeUnlocks();
            SaveManager.Get().SaveProfile(result);

            return result;
        }

        /// <summary>
        /// Cost grows linearly: with nextUnlockCost 0 the next god costs (0+1)*3 = 3, after one
        /// IncreaseNextGodCost it costs 6.
        /// </summary>
        public int GetNextGodCost()
        {
            return (nextUnlockCost + 1) * 3;
        }

        public void IncreaseNextGodCost()
        {
            nextUnlockCost++;
        }

        /// <summary>
        /// Replaces any existing unlock list, then unlocks two distinct random gods, drawing until
        /// two different picks are found and excluding TRIGLAV and NYIA, which are earned through
        /// ApplyResult.
        /// </summary>
        public void GenerateFreeUnlocks()
        {
            List<DBDef.God> all = Globals.GetTypeFromDB<DBDef.God>();
            HashSet<DBDef.God> already = new HashSet<DBDef.God>();
            unlocks = new List<PlayerProfileUnlocks>();
            // The casts go through System.Enum to turn the GOD enum values into their database God
            // instances for comparison.
            List<DBDef.God> possiblePicks = all.FindAll(o=>o != (DBDef.God)(System.Enum)DBDef.GOD.TRIGLAV && o != (DBDef.God)(System.Enum)DBDef.GOD.NYIA);
            while(already.Count<2)
            {
                int i = UnityEngine.Random.Range(0, possiblePicks.Count);
                if(!already.Contains(possiblePicks[i]))
                {
                    already.Add(possiblePicks[i]);
                    Unlock(possiblePicks[i]);
                }
            }

            // Demo mode sets a fixed 6 points, while normal mode adds the debug-configured amount
            // to any points already held.
            if(PrinoVio.HoneyDebug.Get().useDemoMode)
            {
                godPoints = 6;
            }
            else
            {
                godPoints += PrinoVio.HoneyDebug.Get().newProfileGodPoints;
            }
            // Traits with unlockCost 0 are free and unlocked for every new profile.
            List<DBDef.Trait> traits = Globals.GetTypeFromDB<DBDef.Trait>().FindAll(o=>o.unlockCost == 0);
            foreach(DBDef.Trait t in traits)
            {
                Unlock(t);
            }

        }
        /// <summary>
        /// Lazily builds the unlock list for profiles loaded without one.
        /// </summary>
        public List<PlayerProfileUnlocks> GetUnlocks()
        {
            if(unlocks == null)
            {
                GenerateFreeUnlocks();
            }
            return unlocks;
        }
        /// <summary>
        /// Returns false if an entry with the same dbName already exists, so repeated calls are
        /// harmless; expects unlocks to be non-null. Unlocking a god also unlocks each of its
        /// card-slot default traits whose unlockCost is -1 and then checks the ThePantheon
        /// achievement.
        /// </summary>
        public bool Unlock(DBDef.DBClass c)
        {
            int index = unlocks.FindIndex(o=>o.dbID == c.dbName);
            if(index>-1)
            {
                return false;
            }

            PlayerProfileUnlocks profileUnlock = new PlayerProfileUnlocks();
            profileUnlock.dbID = c.dbName;
            unlocks.Add(profileUnlock);
            if(c as DBDef.God != null)
            {
                DBDef.God asGod = c as DBDef.God;
                foreach(DBDef.CardSlot s in asGod.cardSlot)
                {
                    if(s.defTrait.unlockCost == -1)
                    {
                        // The recursion ends after one level because a trait is not a God.
                        Unlock(s.defTrait);
                    }
                }

            AchievementsManager.CheckAndTriggerClient(AchievementsManager.Achievement.ThePantheon);
            }
            return true;
        }
        /// <summary>
        /// Checks the character-creation choices step by step, each step running only if all
        /// earlier ones passed. The string casts turn stored names into database objects, and a
        /// null result counts as invalid. Unlocks that no longer resolve are removed and also mark
        /// the profile invalid. On any failure the god, traits, subrace, sex and image choices are
        /// all cleared together, leaving name, unlocks and points intact.
        /// </summary>
        public void ValidateProfile()
        {
            bool ok = !string.IsNullOrEmpty(chosenSubrace);
            if(ok)
            {
                ok = (DBDef.Subrace)chosenSubrace != null;
            }
            if(ok)
            {
                ok = (DBDef.Tag)chosenSex != null;
            }
            if(ok)
            {
                ok = !string.IsNullOrEmpty(chosenImage);
            }
            if(ok)
            {
                ok = (DBDef.God)prefferedGod != null;
            }
            if(ok)
            {
                ok = unlocks != null;
            }
            if(ok)
            {
                List<PlayerProfileUnlocks> remove = new List<PlayerProfileUnlocks>();
                foreach(PlayerProfileUnlocks u in unlocks)
                {
                    if(Globals.GetInstanceFromDB(u.dbID) == null)
                    {
                        remove.Add(u);
                    }
                }
                if(remove.Count > 0)
                {
                    ok = false;
                    Debug.LogWarning("Profile Unlocks are no longer valid, profile correction applied");
                    foreach(PlayerProfileUnlocks u in remove)
                    {
                        unlocks.Remove(u);
                    }
                }
            }
            if(ok)
            {
                ok = prefferedTraits != null;
            }
            if(ok)
            {
                // Every entry is checked; one missing reference is enough to fail.
                foreach(DBReference<DBDef.Trait> pt in prefferedTraits)
                {
                    if(pt == null || pt.Get() == null)
                    {
                        ok = false;
                    }
                }
            }

            if(!ok)
            {
                prefferedGod = null;
                prefferedTraits = null;
                chosenSubrace = null;
                chosenSex = null;
                chosenImage = null;
            }
           
        }

        /// <summary>
        /// Creates the flag array on first use and resizes it when TutorialScreens.MAX differs from
        /// the stored length; resizing keeps existing flags and the new slots start false.
        /// </summary>
        void EnsureTutorialArrays()
        {
            if(tutorialTrigerred == null)
            {
                tutorialTrigerred = new bool[(int)TutorialScreens.MAX];
            }
            else if(tutorialTrigerred.Length != (int)TutorialScreens.MAX)
            {
                Array.Resize(ref tutorialTrigerred, (int)TutorialScreens.MAX);
            }
        }

        /// <summary>
        /// When no god is stored, picks the first God found in unlock-list order and stores it; if
        /// no unlock is a God the stored value is returned unchanged.
        /// </summary>
        public string GetPrefferedGod()
        {
            if (string.IsNullOrEmpty(prefferedGod))
            {
                foreach (PlayerProfileUnlocks unlock in unlocks)
                {
                    DBDef.DBClass o = Globals.GetInstanceFromDB(unlock.dbID);
                    if (o as DBDef.God != null)
                    {
                        prefferedGod = unlock.dbID;
                        break;
                    }
                }
            }
            return prefferedGod;
        }

        /// <summary>
        /// Null or empty input is ignored. Choosing a different god drops the trait choices, and
        /// through SetPrefferedTraits(null) also the subrace, sex and image.
        /// </summary>
        public void SetPrefferedGod(string s)
        {
            if(!string.IsNullOrEmpty(s))
            {
                if(prefferedGod != s)
                {
                    prefferedGod = s;
                    SetPrefferedTraits(null);
                }
            }
        }

        /// <summary>
        /// Keeps the subrace, sex and image only when at least one chosen trait lists the current
        /// chosenSubrace in its addSubrace; a null list or no match clears all three, because those
        /// choices depend on a subrace the traits provide.
        /// </summary>
        public void SetPrefferedTraits(List<DBReference<DBDef.Trait>> traits)
        {
            prefferedTraits = traits;

            bool needToClearImgPreferences = true;
            if(prefferedTraits!=null)
            {
                foreach(DBReference<DBDef.Trait> t in prefferedTraits)
                {
                    if(t != null)
                    {
                        if(t.Get() != null)
                        {
                            if(t.Get().addSubrace!=null)
                            {
                                foreach(DBDef.Subrace r in t.Get().addSubrace)
                                {
                                    if(r.dbName == chosenSubrace)
                                    {
                                        needToClearImgPreferences = false;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if(needToClearImgPreferences)
            {
                chosenSubrace = null;
                chosenSex = null;
                chosenImage = null;
            }
        }

        /// <summary>
        /// Persists selectedProfile, which must be set.
        /// </summary>
        public static void Save()
        {
            SaveManager.Get().SaveProfile(selectedProfile);
        }


        public static bool TutorialState(TutorialScreens t)
        {
            selectedProfile.EnsureTutorialArrays();
            return selectedProfile.tutorialTrigerred[(int)t];
        }
         /// <summary>
         /// Marks the screen as shown in memory; Save must be called for the flag to persist.
         /// </summary>
         public static void TutorialDone(TutorialScreens t)
        {
            selectedProfile.EnsureTutorialArrays();
            selectedProfile.tutorialTrigerred[(int)t] = true;
        }
        
        /// <summary>
        /// Setting the array to null makes the next EnsureTutorialArrays recreate it with every
        /// flag false.
        /// </summary>
        public static void ResetTutorials()
        {
            selectedProfile.EnsureTutorialArrays();
            selectedProfile.tutorialTrigerred = null;
        }

        public static void MarkAsUsedTutorial(TutorialScreens t)
        {
            if(!TutorialState(t))
            {

                TutorialDone(t);
            }
        }



        /// <summary>
        /// Applies a finished game to the profile and returns the special gods earned by this
        /// result. A main-quest bonus grants NYIA and a finished god quest grants TRIGLAV; both are
        /// added to the returned list even when already unlocked. previousPoints reports the bonus
        /// recorded earlier for the same gameID, or 0.
        /// </summary>
        public List<DBDef.God> ApplyResult(NOEndGame end, out int previousPoints)
        {
            List<DBDef.God> unlockedNow = new List<DBDef.God>();
            if(uniqueGameIDsFinished == null)
            {
                uniqueGameIDsFinished = new List<NOEndGame>();
            }
            // Nyia
            if(end.mainQuestBonus>0)
            {
                DBDef.God nyia = (DBDef.God)(System.Enum)DBDef.GOD.NYIA;
                Unlock(nyia);
                unlockedNow.Add(nyia);
            }

            //Triglaf
            if(end.godQuestDone)
            {
                DBDef.God triglav = (DBDef.God)(System.Enum)DBDef.GOD.TRIGLAV;
                Unlock(triglav);
                unlockedNow.Add(triglav);
            }
            previousPoints = 0;
            // For a replayed game only the improvement counts: stored bonus 5 and new bonus 8 adds
            // 3 points and replaces the record, while a new bonus of 4 adds nothing and keeps the
            // old record.
            NOEndGame same = uniqueGameIDsFinished.Find(o => o.gameID == end.gameID);
            if(same != null)
            {
                previousPoints = same.godPointBonus;
                int difference = end.godPointBonus - same.godPointBonus;
                if(difference > 0)
                {
                    godPoints += difference;
                    uniqueGameIDsFinished.Remove(same);
                    uniqueGameIDsFinished.Add(end);
                }
            }
            else
            {
                godPoints += end.godPointBonus;
                uniqueGameIDsFinished.Add(end);
            }
            return unlockedNow;
        }

        /// <summary>
        /// The set is created on demand, and adding an existing value leaves it unchanged;
        /// achievements are sent to Steam on each valid call.
        /// </summary>
        public void UnlockAchievement(AchievementsManager.Achievement a)
        {
            if(unlockedAchievements == null)
            {
                unlockedAchievements = new HashSet<int>();
            }
            if(a == AchievementsManager.Achievement.MAX)
            {
                return;
            }
            unlockedAchievements.Add((int)a);
            SteamManager.Instance.SendAchievements();
        }

    }
}

namespace Thea2
{

    /// <summary>
    /// A single unlocked database entry, identified by its dbName.
    /// </summary>
    [ProtoContract]
    public class PlayerProfileUnlocks
    {
        [ProtoMember(1)]
        public string dbID;
        [ProtoMember(2)]
        public int extraInfo;

        public PlayerProfileUnlocks()
        {

        }

        /// <summary>
        /// Resolves dbID to the database object as type T.
        /// </summary>
        public T Get<T>() where T : DBDef.DBClass
        {
            return Globals.GetInstanceFromDB<T>(dbID);
        }

    }
}

namespace Thea2.Server.Save
{

    /// <summary>
    /// Lightweight save header serialized as XML, so save lists can show name, date, turn and
    /// players without loading a SaveBlock.
    /// </summary>
    public class SaveBlockMeta
    {
        [System.Xml.Serialization.XmlAttribute]
        public string saveName;
        [System.Xml.Serialization.XmlAttribute]
        public string saveDate;


        [System.Xml.Serialization.XmlAttribute]
        public int seed;
        [System.Xml.Serialization.XmlAttribute]
        public int turn;

        [System.Xml.Serialization.XmlAttribute]
        public int gameID;
        [System.Xml.Serialization.XmlAttribute]
        public int gameVersionID;


        /// <summary>
        /// Storage value of the database hash at save time, which lets a save be matched against
        /// the current game data.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute]
        public long databaseHash;

        /// <summary>
        /// Base64 of a protobuf-serialized NOEndGame.
        /// </summary>
        [System.Xml.Serialization.XmlElement]
        public string results;
        [System.Xml.Serialization.XmlElement]
        public string diffSettings;
        [System.Xml.Serialization.XmlElement("Player")]
        public List<string> players;

        public SaveBlockMeta()
        {

        }

        /// <summary>
        /// Copies identity fields and player names from the block, stamps the current local date as
        /// day/month/year, and stores a freshly initialized NOEndGame plus the current difficulty
        /// settings as Base64 protobuf strings.
        /// </summary>
        public static SaveBlockMeta GatherMeta(SaveBlock b, string appliedName)
        {
            SaveBlockMeta meta = new SaveBlockMeta();
            meta.seed = b.seed;
            meta.turn = b.turn;
            meta.gameID = b.gameUniqueID;
            meta.gameVersionID = b.gameVersionID;
            meta.databaseHash = b.databaseHash.storage;
            meta.saveDate = System.DateTime.Now.ToString("dd/MM/yyyy");
            meta.saveName = appliedName;
            meta.players = new List<string>();
            foreach (SPlayer p in b.players)
            {
                meta.players.Add(p.Name);
            }

            NOEndGame temp = new NOEndGame();
            temp.Initialize(false);
            NOGameDifficultySettings d = NOGameDifficultySettings.current;
            
            meta.results = ProtobufTools.CreateProtobufAsBase64(temp);
            meta.diffSettings = ProtobufTools.CreateProtobufAsBase64(d);

            return meta;
        }

    }



    /// <summary>
    /// Per-biome state: the biome's database name and its factions, matched back to a live biome by
    /// name on load.
    /// </summary>
    [ProtoContract]
    public class BiomeSaveBlock
    {
        [ProtoMember(1)]
        public string biomeDB;
        [ProtoMember(2)]
        public List<EntityReference<Faction>> factions;

        public BiomeSaveBlock()
        {

        }

    }

    /// <summary>
    /// Full game snapshot. Private members are still written because protobuf-net uses the
    /// ProtoMember attributes, not visibility.
    /// </summary>
    [ProtoContract]
    public class SaveBlock
    {
        [ProtoMember(1)]
        public MHHash databaseHash;
        [ProtoMember(2)]
        public int gameUniqueID;
        [ProtoMember(3)]
        public int gameVersionID;

        [ProtoMember(10)]
        public int seed;
        [ProtoMember(11)]
        public int turn;
        [ProtoMember(12)]
        public int minTaskID;
        [ProtoMember(13)]
        public int turnsTillNextEvent;

        [ProtoMember(20)]
        public Attributes sharedAttributes;
        [ProtoMember(21)]
        public List<SPlayer> players;
        [ProtoMember(22)]
        public EntityManager entityDatabase;
        [ProtoMember(23)]
        public ClientFoW discoveredArea;

        [ProtoMember(24)]
        public AdventureHistory adventreHistory;

        [ProtoMember(25)]
        public List<BiomeSaveBlock> biomes;

        [ProtoMember(26)]
        public NOGameDifficultySettings difficulty;


        /// <summary>
        /// Stored lists for lost characters and items; ApplySave replaces them with empty lists
        /// when a save has none.
        /// </summary>
        [ProtoMember(27)]
        private List<Multitype<string, EntityReference<Character>>> lostCharacters;

        [ProtoMember(28)]
        private List<Multitype<string, CountEntityBase>> lostItems;
        [ProtoMember(29)]
        private List<Multitype<Vector3i, int, DBReference<DBDef.Resource>>> resourceChangeMap;
        [ProtoMember(30)]
        private ResearchArtifactsManager researchArtifactsmanager;

        [ProtoMember(31)]
        public GameData gameData;

        public SaveBlock()
        {
        }

        /// <summary>
        /// Builds a snapshot of the running game; the list and manager fields reference the live
        /// objects rather than copies.
        /// </summary>
        public static SaveBlock Create()
        {
            SaveBlock block = new SaveBlock();
            block.GatheringData();
            return block;
        }

        private void GatheringData()
        {
            // An empty player list is only logged, and the snapshot is still taken.
            if(GameInstance.Get().players == null || GameInstance.Get().players.Count < 1)
            {
                Debug.LogWarning("Player list is empty!");
            }
            databaseHash = DataBase.databaseHash;
            seed = World.gameSeed;
            gameUniqueID = GameInstance.Get().gameUniqueID;
            gameVersionID = GameInstance.Get().gameVersionID;
            players = GameInstance.Get().players;
       
            difficulty = NOGameDifficultySettings.current;
            minTaskID = GroupTask.minTaskID;
            turnsTillNextEvent = GameInstance.Get().turnsTillNextEvent;
            gameData = GameInstance.Get().gameData;
            turn = ServerManager.GetTurnManager().tunrIndex;
            sharedAttributes = GameInstance.Get().sharedAttributes;
            entityDatabase = EntityManager.Get();
            discoveredArea = GameInstance.Get().GetCurentClientFoW();
            adventreHistory = GameInstance.Get().adventreHistory;
            resourceChangeMap = GameInstance.Get().resourceChangeMap;
            researchArtifactsmanager = GameInstance.Get().GetResearchArtifacts();
            biomes = new List<BiomeSaveBlock>();
            // Biomes are saved by database name so that ApplySave can find them in the world by
            // name.
            foreach(Biome b in World.worldBiomes)
            {
                BiomeSaveBlock block = new BiomeSaveBlock();
                block.biomeDB = b.source.dbName;
                block.factions = b.factions;
                biomes.Add(block);
            }
            lostCharacters = GameInstance.Get().lostCharacters;
            lostItems = GameInstance.Get().lostItems;
        }
        /// <summary>
        /// Restores only the world seed and difficulty, apart from the rest of the state.
        /// </summary>
        public void ApplyEarlySettings()
        {
            World.gameSeed = seed;
            NOGameDifficultySettings.current = difficulty;
        }
        /// <summary>
        /// Keeps the network identities of the players now connected: saved player i takes the
        /// Photon player of current player i, so the current list must be at least as long and in
        /// the same order. The saved list then replaces the live one, is broadcast to all players,
        /// and the LoadGame event is sent.
        /// </summary>
        public void ApplySettings()
        {
            SaveBlockMeta meta = Globals.GetDynamicData<SaveBlockMeta>("SaveBlockMeta");

            for (int i = 0; i < players.Count; i++)
            {
                players[i].UpdatePhotonPlayer(GameInstance.Get().players[i].GetPhotonPlayer());
            }
            GameInstance.Get().players = players;
            GameInstance.Get().gameUniqueID = gameUniqueID;
            GameInstance.Get().gameVersionID = gameVersionID;
            GameInstance.Get().gameData = gameData;
            GameInstance.Get().turnsTillNextEvent = turnsTillNextEvent;
            GroupTask.minTaskID = minTaskID;
            NOPLayerList nPlayers = NOPLayerList.Create();
            PhotonManager.SendToAllPlayers(nPlayers);
            
            GameFSM.SendEvent("LoadGame");
        }
        /// <summary>
        /// Writes the remaining world state back and needs World.worldBiomes already populated.
        /// Entities are applied before the post-load group registration and skill register rebuild,
        /// which run last.
        /// </summary>
        public void ApplySave()
        {
            GameInstance.Get().SetCurentClientFoW(discoveredArea);
            ServerManager.GetTurnManager().tunrIndex = turn;
            GameInstance.Get().sharedAttributes = sharedAttributes;
            GameInstance.Get().adventreHistory = adventreHistory;
            GameInstance.Get().researchArtifactsManager = researchArtifactsmanager;
            GameInstance.Get().RegenerateResourceChanges(resourceChangeMap);
            EntityManager.Apply(entityDatabase);
            foreach(BiomeSaveBlock block in biomes)
            {
                // The string converts to the biome database entry; entries that do not resolve are
                // skipped.
                DBDef.Biome s = block.biomeDB;
                if(s!=null)
                {
                    Biome b = World.worldBiomes.Find(o => o.source == s);
                    // A saved biome with no matching world biome is logged and skipped, so the
                    // other biomes still load.
                    if(b==null)
                    {
                        Debug.LogError("biome missing ! " + block.biomeDB + " in " + World.worldBiomes.Count + " biomes");
                        continue;
                    }
                    b.factions = block.factions;
                }   
            }

            // Saves without lost-character or lost-item data leave these null, so empty lists are
            // substituted before they are handed to GameInstance.
            if(lostCharacters == null)
            {
                lostCharacters = new List<Multitype<string, EntityReference<Character>>>();
            }

            if (lostItems == null)
            {
                lostItems = new List<Multitype<string, CountEntityBase>>();
            }
            GameInstance.Get().lostCharacters = lostCharacters;
            GameInstance.Get().lostItems = lostItems;

            EntityManager.Get().RegisterGroupsPostLoad();
            SkillManager.Get().RegenerateRegister();
        }
    }






}
