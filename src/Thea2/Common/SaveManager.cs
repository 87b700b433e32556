/*
 * Stores player profiles and save games on disk and restores them. Profiles are ProtoBuf files
 * under Application.dataPath/Profiles/<id>, and each save is a folder under the active profile's
 * Save directory holding a binary <name>.sav plus an XML <name>.sav.txt metadata file used for
 * listing. Instance methods run through the single component captured in Start and reached via
 * Get. Loading runs as a coroutine that hands the SaveBlock through Globals dynamic data and waits
 * while other code moves the shared mode field through the Loading states.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Thea2.Client;
using Thea2.Server.Save;
using UnityEngine;
using PrinoVio;
using ProtoBuf;
using UDB;
using Thea2.Common;

namespace Thea2.Common
{
    public class SaveManager : MonoBehaviour
    {
        public const int COMPATIBILITY = /*"91X"*/476;

        public static string PLAYER_PROFILE_ID_VAR_NAME = "PlayerProfileID";
        public const string PLAYER_PROFILE = "PlayerProfile.ppsav";

        /// <summary>
        /// Folder names come from ToString on these members, so renaming a member renames the
        /// directory on disk.
        /// </summary>
        enum DirName
        {
            Profiles,
            Save,
            Storage
        }

        /// <summary>
        /// Load waits for Loading_Connected, Loading_WorldGenerated and Loading_PlayersInitialized
        /// to be set by other code; it sets Loading_InitializePlayerTurn itself and returns to None
        /// at the end.
        /// </summary>
        public enum Mode
        {
            None,
            Loading,
            Loading_Connected,
            Loading_WorldGenerated,
            Loading_InitializePlayerTurn,
            Loading_PlayersInitialized,
            Saving
        }

        /// <summary>
        /// Assigned only in Start, so Get returns null until this component has started.
        /// </summary>
        static SaveManager instance;

        /// <summary>
        /// Set by Load when it leaves to the main menu; the coroutine waits until something else
        /// clears it.
        /// </summary>
        public static bool loadingStall = false;

        public Mode mode = Mode.None;

        // Use this for initialization
        void Start()
        {
            instance = this;
        }

        public static SaveManager Get()
        {
            return instance;
        }

        /// <summary>
        /// With ensure false the path is returned even if the folder does not exist.
        /// </summary>
        public static string GetProfilePath(bool ensure = false)
        {
            string path = Application.dataPath;
            path = Path.Combine(path, DirName.Profiles.ToString());
            if (ensure && !Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return path;
        }

        /// <summary>
        /// Reads PlayerProfile.selectedProfile, so a profile must be selected before this or any
        /// save path is requested.
        /// </summary>
        public static string GetActiveProfilePath(bool ensure = false)
        {
            string path = GetProfilePath();
            path = Path.Combine(path, PlayerProfile.selectedProfile.id.ToString());
            if (ensure && !Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return path;
        }

        public void SaveProfile(PlayerProfile pp)
        {
            //player profiles will be saved to directory Profiles
            string dirPath = GetProfilePath(true);

            //if id is new and 0 we assign it a random unique id
            string profileDirPath;
            // An id of 0 marks a profile that has never been written, so it gets a new id and
            // folder here.
            if (pp.id == 0)
            {
                string[] ppNames = Directory.GetDirectories(dirPath);
                int tries = 10000;
                // Unity's integer Random.Range excludes the upper bound, so ids fall in 1 to
                // int.MaxValue - 1 and are never 0.
                int newId = UnityEngine.Random.Range(1, int.MaxValue);
                string sID = newId.ToString();
                // Redraws while the lookup in ppNames finds the id string, at most 10000 times.
                while (tries > 0 && ppNames != null && Array.Find(ppNames, (o) => o == sID) != null)
                {
                    newId = UnityEngine.Random.Range(1, int.MaxValue);
                    sID = newId.ToString();
                    tries -= 1;
                }
                // Running out of tries returns before the id is assigned or anything is written,
                // so the profile keeps id 0.
                if (tries == 0)
                {
                    Debug.LogError("[ERROR]for some reason 10000 tries to produce new profile id failed... that should NEVER happen in any realistic scenario as even producing new profiles so that random 10000 number hit all of them would take lifetime");
                    return;
                }

                pp.id = newId;
                profileDirPath = Path.Combine(dirPath, sID);
                Directory.CreateDirectory(profileDirPath);

            }
            else
            {
                profileDirPath = Path.Combine(dirPath, pp.id.ToString());
            }

            using (MemoryStream ms = new MemoryStream())
            {
                Serializer.Serialize(ms, pp);
                ms.Position = 0;
                string path = Path.Combine(profileDirPath, PLAYER_PROFILE);
                // WriteAllBytes overwrites any earlier profile file in this folder.
                File.WriteAllBytes(path, ms.ToArray());
            }

            // Called only after the file is written, with the profile id as a string.
            SteamManager.SaveProfile(pp.id.ToString());
        }

        public PlayerProfile LoadProfile(string id)
        {
            string path = GetProfilePath(true);
            string profilePath = Path.Combine(path, id.ToString());
            // A missing folder only logs; the file check below is what returns null.
            if (!Directory.Exists(profilePath))
            {
                Debug.LogWarning("No root profile path :" + profilePath + " available during load");
            }
            string filePath = Path.Combine(profilePath, PLAYER_PROFILE);
            if (!File.Exists(filePath))
            {
                Debug.LogWarning("Profile " + filePath + " not found!");
                return null;
            }
            FileStream fileStream;
            fileStream = File.OpenRead(filePath);
            fileStream.Position = 0;
            PlayerProfile pp = null;
            // Any deserialization failure is caught and leaves pp null, so the caller gets null
            // rather than an exception.
            try { pp = Serializer.Deserialize<PlayerProfile>(fileStream); }
            catch { Debug.LogError("[ERROR]Player Profile incompatible with the game!"); }
            fileStream.Close();

            if (pp == null)
            {
                return null;
            }

            //check for all future added traits!

            if (pp.unlocks != null) //0.8.0 and after unlocks init
            {
                IEnumerable<DBDef.Trait> dbTraits = Globals.GetTypeFromDB<DBDef.Trait>();
                foreach(DBDef.Trait t in dbTraits)
                {
                    if (t.unlockCost == 0 && pp.unlocks.Find(o => o.dbID == t.dbName) == null)
                    {
                        pp.Unlock(t);
                    }
                }
            }

            // Runs on every loaded profile, after the free traits are added.
            pp.ValidateProfile();

            return pp;
        }

        /// <summary>
        /// Deletes the folder with all contents and does nothing if it is absent; the profile id is
        /// still passed to SteamManager either way.
        /// </summary>
        public void DeleteProfile(int id)
        {
            string path = GetProfilePath(true);
            string filePath = Path.Combine(path, id.ToString());
            if (Directory.Exists(filePath))
            {
                Directory.Delete(filePath, true);
            }

            SteamManager.SaveProfile(id.ToString());
        }

        public List<Multitype<int, string>> GetProfileNames()
        {
            string path = GetProfilePath(true);
            
            // GetDirectories returns full paths, and Path.Combine with an absolute second argument
            // returns that argument unchanged, so LoadProfile reads the right folder.
            string[] files = Directory.GetDirectories(path);

            List<Multitype<int, string>> ppNames = new List<Multitype<int, string>>();
            foreach (string profilePath in files)
            {
                // Each profile is fully loaded, including trait unlocking and validation, just to
                // read its id and name.
                PlayerProfile pp = LoadProfile(profilePath);
                if (pp != null)
                {
                    ppNames.Add(new Multitype<int, string>(pp.id,pp.name));
                }
                else
                {
                    Debug.LogWarning("profile " + profilePath + " failed to be loaded!");
                }
            }
            return ppNames;
        }

        /// <summary>
        /// Lives under streamingAssetsPath rather than the profile folders, so it is shared by all
        /// profiles.
        /// </summary>
        public static string GetStorageDataPath(bool ensure = false)
        {
            string path = Application.streamingAssetsPath;
            path = Path.Combine(path, DirName.Storage.ToString());
            if (ensure && !Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return path;
        }

        public static string GetActiveProfileSavePath(bool ensure = false)
        {
            // The active profile folder is always created; ensure only controls the Save
            // subfolder.
            string path = GetActiveProfilePath(true);

            path = Path.Combine(path, DirName.Save.ToString());

            if (ensure && !Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        /// <summary>
        /// Looks one folder deep only: metadata files lying directly in Save are not returned.
        /// </summary>
        public static List<string> GetSavesFullPaths()
        {
            List<string> getFullPaths = new List<string>();
            string path = GetActiveProfileSavePath(true);
            
            string[] dirs = Directory.GetDirectories(path);
            if (dirs != null && dirs.Length > 0)
            {
                foreach(string subDir in dirs)
                {

                    // subDir is already a full path, so this Combine yields subDir itself.
                    string fPath = Path.Combine(path, subDir);

                    // Only the .sav.txt metadata files are collected; the binary .sav files next
                    // to them are not listed.
                    string[] files = Directory.GetFiles(fPath, "*.sav.txt");

                    //add if file length > 0
                    if (files != null && files.Length > 0)
                    {
                        foreach (string file in files)
                        {
                            getFullPaths.Add(Path.Combine(fPath, file));
                        }
                    }
                }
                
            }

            return getFullPaths;
        }

        /// <summary>
        /// Any failure, including a missing folder, is logged and swallowed, so callers cannot tell
        /// whether the file was written.
        /// </summary>
        public static void SaveXMLData<T>(T data, string name, string path)
        {
            try
            {
                XmlSerializer xmlSer = new XmlSerializer(typeof(T));
                string filePath = Path.Combine(path, name);

                //write
                using (TextWriter tr = new StreamWriter(filePath))
                {
                    xmlSer.Serialize(tr, data);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError(ex);
            }
        }

        /// <summary>
        /// errorLogLevel 2 logs failures as errors, 1 as warnings, any other value stays silent;
        /// every failure returns null.
        /// </summary>
        public static T LoadXMLData<T>(string path, bool checkExistance = false, int errorLogLevel = 1) where T : class
        {

            try
            {
                byte[] data = null;
                // With checkExistance false a missing file makes ReadAllBytes throw, which the
                // catch turns into a null result.
                if (!checkExistance || File.Exists(path))
                {
                    data = File.ReadAllBytes(path);
                }
                else
                    return null;

                XmlSerializer xmlSer = new XmlSerializer(typeof(T));

                using (TextReader reader = new StreamReader(new MemoryStream(data), Encoding.Default))
                {
                    object objectOut = xmlSer.Deserialize(reader);
                    // A document that deserializes to a type other than T also yields null through
                    // the as cast.
                    return objectOut as T;
                }
            }
            catch (Exception ex)
            {
                if(errorLogLevel == 2)
                    Debug.LogError(ex);
                if (errorLogLevel == 1)
                    Debug.LogWarning(ex);
            }

            return null;
        }

        /// <summary>
        /// The hash is taken over the same byte array written to the file; with getHash false the
        /// default MHHash is returned. Serialization and write errors are not caught.
        /// </summary>
        public static MHHash SaveData<T>(T data, string name, string path, bool getHash)
        {
            using (MemoryStream ms = new MemoryStream())
            {

                Serializer.Serialize(ms, data);
                ms.Position = 0;
                path = Path.Combine(path, name);
                byte[] dataArray = ms.ToArray();

                File.WriteAllBytes(path, dataArray);
                if (getHash)
                {
                    return MHHash.Get(dataArray);
                }
            }
            return default(MHHash);
        }

        /// <summary>
        /// A missing file returns default(T) with hash left as a fresh MHHash; a read failure logs
        /// and also returns default(T).
        /// </summary>
        public static T LoadData<T>(string name,string path, bool getHash, out MHHash hash)
        {
            path = Path.Combine(path, name);

            hash = new MHHash();

            if (!File.Exists(path))
            {
                Debug.LogWarning("File " + name + " not found!");
                return default(T);
            }

            FileStream fileStream = File.OpenRead(path);
            fileStream.Position = 0;
            T data=default(T);
            try {
                data = Serializer.Deserialize<T>(fileStream);
                if (getHash)
                {
                    // Rewinds after deserializing so the hash covers the whole file, not just what
                    // the deserializer consumed.
                    fileStream.Position = 0;
                    hash = MHHash.GetFromStream(fileStream);
                }
            }

            catch (Exception ex)
            {
                Debug.LogError("[ERROR]Data incompatible with the game! " + fileStream.Length + " with " + ex); fileStream.Close(); return default(T);
            }
            fileStream.Close();

            return data;
        }

        /// <summary>
        /// Each entry pairs the seconds since the metadata file was last written with its contents;
        /// a file written 90 seconds ago gets 90.
        /// </summary>
        public static List<Multitype<double, SaveBlockMeta>> GetSaveDatas(bool singlePlayer)
        {
            List<string> path = GetSavesFullPaths();
            List<Multitype<double, SaveBlockMeta>> ret = new List<Multitype<double, SaveBlockMeta>>();
            DateTime dt = DateTime.Now;
            if (path != null && path.Count > 0)
            {
                foreach (string p in path)
                {
                    // errorLogLevel 0 keeps unreadable or missing metadata silent; such entries
                    // are skipped.
                    var data = LoadXMLData<SaveBlockMeta>(p, true, 0);
                    if (data == null)
                    {
                        continue;
                    }

                    FileInfo fi = new FileInfo(p);
                    DateTime lastWrite = fi.LastWriteTime;
                    Multitype<double, SaveBlockMeta> add = new Multitype<double, SaveBlockMeta>((dt - lastWrite).TotalSeconds, data);

                    // Single player takes exactly one player and multiplayer more than one, so
                    // metadata with zero players appears in neither list.
                    if (singlePlayer && add.t1.players.Count == 1)
                        ret.Add(add);
                    else if (!singlePlayer && add.t1.players.Count > 1)
                        ret.Add(add);
                }
            }
            // Ascending age, so the most recently written save comes first.
            ret.Sort((a, b) => a.t0.CompareTo(b.t0));

            ret = ret.ToList();

            return ret;
        }

        

        /// <summary>
        /// Returns the exception instead of throwing and resets mode to None on both paths. Errors
        /// while writing the metadata are swallowed inside SaveXMLData, so only binary save
        /// failures come back here.
        /// </summary>
        public Exception SaveGame(int gameID, string appliedName)
        {
            mode = Mode.Saving;

            try
            {
                string path = GetActiveProfileSavePath(true);
                path = Path.Combine(path, appliedName);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                // The binary file is written before the metadata, and GetSavesFullPaths only finds
                // saves whose .sav.txt exists.
                SaveBlock sb = SaveBlock.Create();

                MHHash hash = SaveData<SaveBlock>(sb, appliedName + ".sav", path, false);


                SaveBlockMeta sbMeta = SaveBlockMeta.GatherMeta(sb, appliedName);

                SaveXMLData(sbMeta, appliedName + ".sav.txt", path);

                SteamManager.SaveProfile(PlayerProfile.selectedProfile.id.ToString());
            }
            catch(Exception ex)
            {
                mode = Mode.None;
                return ex;
            }
            mode = Mode.None;

            return null;
        }

        /// <summary>
        /// Looks for the folder named after saveName first and falls back to one named by gameID;
        /// if neither exists nothing is deleted.
        /// </summary>
        public void DeleteSaveGame(SaveBlockMeta info)
        {
            string path = GetActiveProfileSavePath(true);
            string p = Path.Combine(path, info.saveName);
            if (Directory.Exists(p))
            {
                Directory.Delete(p, true);
            }
            else
            {
                p = Path.Combine(path, info.gameID.ToString());
                if (Directory.Exists(p))
                    Directory.Delete(p, true);
            }

            SteamManager.SaveProfile(PlayerProfile.selectedProfile.id.ToString());
        }

        public void ManagedLoadSaveGame(SaveBlockMeta info, bool mainMenuMode = true)
        {
            // Runs Load on this component, so the sequence stops if this object is disabled or
            // destroyed.
            StartCoroutine(Load(info, mainMenuMode));
        }

        public IEnumerator Load(SaveBlockMeta info, bool mainMenuMode = true)
        {
            mode = Mode.Loading;
            // When called from inside a running game it first sends ExitToMM and waits for
            // loadingStall to be cleared before reading anything.
            if (!mainMenuMode) //load from saved later
            {
                GameFSM.SendEvent("ExitToMM");
                loadingStall = true;
                while (loadingStall)
                {
                    yield return null;
                }
            }

            // Published before the file is read; the failure branch below removes it again.
            Globals.SetDynamicData<SaveBlockMeta>("SaveBlockMeta", info);
            //read save
            

            string path = GetActiveProfileSavePath(true);
            // Same lookup order as DeleteSaveGame: saveName folder, then gameID folder.
            string p = Path.Combine(path, info.saveName);
            if (Directory.Exists(p))
            {
                path = p;
            }
            else
            {
                p = Path.Combine(path, info.gameID.ToString());
                if (Directory.Exists(p))
                {
                    path = p;
                }
                else
                {
                    // Path is left at the Save root here, so the LoadData call below finds no
                    // file, warns and returns null.
                    Debug.LogError("Save does not exists!");
                }
            }


            MHHash hash;
            // The file name always comes from saveName, even when the folder was found through
            // gameID.
            SaveBlock save = LoadData<SaveBlock>(info.saveName + ".sav", path, false, out hash);

            if (save == null)
            {
                Globals.RemoveDynamicData<SaveBlockMeta>("SaveBlockMeta");
                mode = Mode.None;
                yield break;
            }

            if(save!=null)
                Globals.SetDynamicData<SaveBlock>("SaveBlock", save);


            // The LoadSP dynamic flag chooses the single player setup; otherwise a server is
            // started.
            if (Globals.GetDynamicData<bool>("LoadSP"))
                PhotonManager.InitializeSinglePlayer();
            else
                PhotonManager.InitializeServer();
            
            // A missing or unreadable save has already ended the load above, so save is set here.
            save.ApplyEarlySettings();

            // Each wait has no timeout, so if the expected mode is never set the coroutine waits
            // indefinitely.
            while (mode != Mode.Loading_Connected)
            {
                yield return null;
            }

            save.ApplySettings();

            while (mode != Mode.Loading_WorldGenerated)
            {
                yield return null;
            }
            // Settings are applied after connecting and the save contents only after the world is
            // generated.
            save.ApplySave();

            // Signals other code to set up player turns; the loop then waits for it to report
            // Loading_PlayersInitialized.
            mode = Mode.Loading_InitializePlayerTurn;

            while(mode!= Mode.Loading_PlayersInitialized)
            {
                yield return null;
            }
            // Both dynamic entries are removed only after players are initialized, so the
            // handed-over data stays available for the whole load.
            Globals.RemoveDynamicData<SaveBlock>("SaveBlock");
            Globals.RemoveDynamicData<SaveBlockMeta>("SaveBlockMeta");
            mode = Mode.None;
        }
    }
}
