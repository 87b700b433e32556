/*
 * Keeps backups of the database under StreamingAssets/DataHistory, with one folder per database
 * hash. Each folder holds a protobuf info.data record, a copy of the DataBase folder and
 * database.xml. GetAvaliableVersions reads every folder's record once and caches the list in the
 * singleton. EnsureBackup writes a folder only when no cached record matches the current hash,
 * then clears the cache so the next read includes the new folder. RemoveRecord deletes a folder
 * and its list entry. The game version is read from ver.txt once and cached in a static field.
 */
using System.IO;
using UnityEngine;
using DBDef;
using System.Collections.Generic;
using ProtoBuf;
using PrinoVio;
using Thea2.Client;
using System;

namespace Thea2.Common
{
    /// <summary>
    /// Stored in info.data with protobuf field numbers 1, 2, 5 and 6. Renumbering a member makes
    /// files already written unreadable under that member.
    /// </summary>
    [ProtoContract]
    public class DBVersionRecord
    {
        [ProtoMember(1)]
        public string gameVersion;
        [ProtoMember(2)]
        public int creationTime;
        [ProtoMember(5)]
        public MHHash dbHash;
        [ProtoMember(6)]
        public bool abstractForDefault = false;
        /// <summary>
        /// creationTime is the value that EnsureBackup produced with GameplayUtils.TimeToSeconds.
        /// This method turns it back into text with SecondsToTimeString.
        /// </summary>
        public string GetCreationDate()
        {
            return GameplayUtils.SecondsToTimeString(creationTime);
        }
    }
    public class DBVersionControl
    {
        /// <summary>
        /// Created on the first call to Get and reused after that.
        /// </summary>
        static public DBVersionControl instance;
        static public string gameVersion;

        /// <summary>
        /// A null value means the history has not been read yet. EnsureBackup sets it back to null
        /// after writing a backup, which forces the next read to rescan the folders.
        /// </summary>
        private List<DBVersionRecord> versionHistory;

        static public DBVersionControl Get()
        {
            if (instance == null)
                instance = new DBVersionControl();
            return instance;
        }

        static public List<DBVersionRecord> GetAvaliableVersions()
        {
            if (Get().versionHistory == null)
            {
                Get().versionHistory = new List<DBVersionRecord>();
                
                string path = Application.streamingAssetsPath;
                path = Path.Combine(path, "DataHistory");

                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                string[] data_hist = Directory.GetDirectories(path);
                foreach (string dstr in data_hist)
                {
                    string folder = Path.Combine(path, dstr);
                    string filePath = Path.Combine(folder, "info.data");


                    // A history folder without info.data is skipped.
                    if (!File.Exists(filePath))
                        continue;

                    using (FileStream fs = File.OpenRead(filePath))
                    {
                        fs.Position = 0;

                        // The finally block adds dbr even when deserialization threw, so the list
                        // can hold null entries for unreadable records. Callers such as
                        // EnsureBackup skip those nulls.
                        DBVersionRecord dbr = null;
                        try
                        {
                            dbr = Serializer.Deserialize<DBVersionRecord>(fs);
                        }
                        catch
                        {
                            Debug.LogError("[ERROR] DB record is unreadable! " + filePath);
                        }
                        finally
                        {
                            Get().versionHistory.Add(dbr);
                        }
                    }

                }
            }
            return Get().versionHistory;
        }

        static public void EnsureBackup()
        {
            MHHash curHash = DataBase.databaseHash;

            // Null entries from unreadable records are skipped. If any record's hash equals the
            // current hash, a backup already exists and nothing is written.
            if (GetAvaliableVersions().Find(o => (o != null && o.dbHash == curHash)) != null)
                return;

            try
            {

                string path = Application.streamingAssetsPath;
                string dataFolder = Path.Combine(path, "DataHistory");

                if (!Directory.Exists(dataFolder))
                    Directory.CreateDirectory(dataFolder);

                DBVersionRecord record = new DBVersionRecord();
                record.dbHash = curHash;
                record.gameVersion = GetGameVersion();
                record.creationTime = GameplayUtils.TimeToSeconds(System.DateTime.Now);

                // The folder is named after the hash storage as text. RemoveRecord and
                // GetDBVersion build the same string.
                string backupFolder = Path.Combine(dataFolder, curHash.storage.ToString());
                if (!Directory.Exists(backupFolder))
                    Directory.CreateDirectory(backupFolder);

                // The record is serialized into memory first, then written to disk in one
                // WriteAllBytes call.
                using (var stream = new MemoryStream())
                {
                    Serializer.Serialize(stream, record);
                    string infoFile = Path.Combine(backupFolder, "info.data");
                    File.WriteAllBytes(infoFile, stream.ToArray());
                }


                string sourceFolder = Path.Combine(Application.streamingAssetsPath, "DataBase");
                string dbBackupFolder = Path.Combine(backupFolder, "DataBase");

                Directory.CreateDirectory(dbBackupFolder);

                //Now Copy
                foreach (var dirPath in Directory.GetDirectories(sourceFolder, "*", SearchOption.AllDirectories))
                    Directory.CreateDirectory(dirPath.Replace(sourceFolder, dbBackupFolder));

                //Copy all the files & Replaces any files with the same name
                foreach (var filePath in Directory.GetFiles(sourceFolder, "*.*", SearchOption.AllDirectories))
                {
                    // Unity .meta files are not copied into the backup.
                    if (filePath.EndsWith(".meta"))
                        continue;
                    File.Copy(filePath, filePath.Replace(sourceFolder, dbBackupFolder), true);
                }

                // This copy does not overwrite. If database.xml is already in the folder it
                // throws, and the exception goes to the catch below.
                File.Copy(Path.Combine(path, "database.xml"), Path.Combine(backupFolder, "database.xml"));
                Get().versionHistory = null;
            }
            catch (Exception e)
            {
                // Any failure in the backup steps shows this popup and logs the exception; the
                // method does not rethrow.
                PopupGeneral.OpenPopup(null, "UI_WARNING", "UI_WAS_NOT_ABLE_TO_CREATE_DB_BACKUP", "UI_OK", null, null, null, null, null);
                Debug.LogError(e);
            }          
        }

        /// <summary>
        /// Does nothing for a null record or when DataHistory is missing. The list entry is removed
        /// only when the hash folder existed and was deleted.
        /// </summary>
        internal static void RemoveRecord(DBVersionRecord r)
        {
            if (r == null)
                return;

            string path = Application.streamingAssetsPath;
            path = Path.Combine(path, "DataHistory");

            if (!Directory.Exists(path))
                return;

            path = Path.Combine(path, r.dbHash.storage.ToString());

            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
                Get().versionHistory.Remove(r);
            }
        }

        /// <summary>
        /// Takes the last dot-separated part of the version text as an integer. For example,
        /// "1.2.345" gives 345. If that part is not a number, the error is logged and 0 is
        /// returned.
        /// </summary>
        public static int GetGameVersionID()
        {
            // ver.txt is read only once. gameVersion is shared with GetGameVersion, so whichever
            // method runs first fills the cache for both.
            if (gameVersion == null)
            {
                string verFile = Path.Combine(Application.streamingAssetsPath, "ver.txt");
                gameVersion = File.ReadAllText(verFile);
            }

            string[] verStr = gameVersion.Split('.');
            int toReturn = 0;
            try
            {
                toReturn = Convert.ToInt32(verStr[verStr.Length - 1]);
            }
            catch
            {
                Debug.LogError("Cannot read game version!");

            }

            return toReturn;
        }

        public static string GetGameVersion()
        {
            if (gameVersion == null)
            {
                string verFile = Path.Combine(Application.streamingAssetsPath, "ver.txt");
                gameVersion = File.ReadAllText(verFile);
            }

            return gameVersion;
        }
        public static string GetDBVersion()
        {
            return DataBase.databaseHash.storage.ToString();
        }
        /// <summary>
        /// Returns AdventureLibrary's own list object, so changes made through the result affect
        /// that list.
        /// </summary>
        public static List<Multitype<string, int, int>> GetModulesVersion()
        {
            return AdventureLibrary.moduleHash;
        }

        /// <summary>
        /// Deletes every backup folder recursively.
        /// </summary>
        public static void ClearHistory()
        {
            string path = Application.streamingAssetsPath;
            path = Path.Combine(path, "DataHistory");
            if (Directory.Exists(path))
                Directory.Delete(path, true);
            Debug.Log("Data History Cleared");
        }
    }

}
