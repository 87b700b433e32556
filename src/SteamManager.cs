/*
 * Connects the game to Steam when it is launched with -ConnectToSteam, mirrors profile and save
 * files to Steam Remote Storage, merges cloud and local copies at load, and pushes achievements.
 * Saving and loading share a few pieces of state: the cached list of cloud file names, the
 * filePreservation mode, and the lastResult flag that each send or read helper sets for its caller
 * to check. A "cloud.hsh" file holds an 8-byte timestamp that is written both locally and in the
 * cloud. CloudLoadProfiles compares the two copies to decide whether a merge is needed.
 * SaveProfile only uploads once CloudLoadProfiles has moved the mode away from NotDecided.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Steamworks;
using Thea2.Common;
using Thea2.Client;
using UnityEngine;


public class SteamManager : MonoBehaviour
{
	/// <summary>
	/// Lazily creates a GameObject that hosts the component when no instance is registered yet.
	/// </summary>
	public static SteamManager Instance
	{
		get
		{
			if (SteamManager.instance == null)
			{
				SteamManager.instance = new GameObject("SteamManager").AddComponent<SteamManager>();
			}
			return SteamManager.instance;
		}
	}

	/// <summary>
	/// Clears the static reference only if this object is the registered one, so destroying a
	/// duplicate leaves the live instance in place.
	/// </summary>
	private void OnDestroy()
	{
		if (SteamManager.instance != this)
		{
			return;
		}
		SteamManager.instance = null;
	}

	/// <summary>
	/// Registers itself on Awake, so the most recently awakened component becomes the instance.
	/// </summary>
	private void Awake()
	{
		SteamManager.instance = this;
	}

	private void Start()
	{
		bool connectToSteam = false;
		// The loop builds text such as "0: game.exe1: -ConnectToSteam" for the log and also looks
		// for the opt-in flag.
		string[] commandLineArgs = Environment.GetCommandLineArgs();
		string argsText = string.Empty;
		for (int i = 0; i < commandLineArgs.Length; i++)
		{
			argsText = string.Concat(new object[]
			{
				argsText,
				i,
				": ",
				commandLineArgs[i]
			});
			if (commandLineArgs[i] == "-ConnectToSteam")
			{
				connectToSteam = true;
			}
		}
		Debug.Log("ARGS: " + argsText);
		if (!connectToSteam)
		{
			Debug.Log("Steam IS NOT Running, lack or parameter: -ConnectToSteam");
			return;
		}
		// steamInitialized becomes true only after SteamAPI.Init succeeds, and every cloud and
		// achievement path checks it.
		if (SteamAPI.IsSteamRunning())
		{
			if (!SteamAPI.Init())
			{
				Debug.Log("Steam API init failed");
				return;
			}
			this.appID = SteamUtils.GetAppID();
			Debug.Log("SteamRunning " + SteamRemoteStorage.IsCloudEnabledForAccount().ToString() + " " + SteamRemoteStorage.IsCloudEnabledForApp().ToString());
			int fileCount = SteamRemoteStorage.GetFileCount();
			Debug.Log("GetFileCount " + fileCount);
			this.steamInitialized = true;
			SteamRemoteStorage.EnumerateUserPublishedFiles(0U);
			return;
		}
		Debug.Log("Steam IS NOT Running");
	}

	/// <summary>
	/// The private field is read first so the getter cannot create a new GameObject here. Cloud
	/// upload also needs a decided mode, which stays NotDecided until CloudLoadProfiles has run or
	/// while its popup is open, plus cloud enabled for both app and account.
	/// </summary>
	public static void SaveProfile(string profileNameId)
	{
		if (SteamManager.instance != null && Instance.steamInitialized && Instance.filePreservation != Mode.NotDecided && SteamRemoteStorage.IsCloudEnabledForApp() && SteamRemoteStorage.IsCloudEnabledForAccount())
		{
			Instance.CloudSaveProfiles(profileNameId);
			return;
		}
		// Fallback: only the local cloud.hsh gets a new timestamp. The local and cloud hashes then
		// differ, so the next CloudLoadProfiles will merge instead of skipping.
		string profilePath = SaveManager.GetProfilePath(true);
		long fileTimeUtc = DateTime.Now.ToFileTimeUtc();
		byte[] bytes = BitConverter.GetBytes(fileTimeUtc);
		string hashPath = Path.Combine(profilePath, "cloud.hsh");
		try
		{
			File.WriteAllBytes(hashPath, bytes);
		}
		catch (Exception)
		{
			Debug.Log("Saving " + hashPath + " to drive failed");
		}
	}

	/// <summary>
	/// Returns null until the cache is first filled by CloudSaveProfiles or CloudLoadProfiles.
	/// </summary>
	private HashSet<string> GetCloudFileNames()
	{
		return this.cloudFileNames;
	}

	/// <summary>
	/// Synchronises one profile: deletes cloud files of this profile that no longer exist locally,
	/// then uploads the hash and the local files changed since startup.
	/// </summary>
	private void CloudSaveProfiles(string profile)
	{
		int fileCount = SteamRemoteStorage.GetFileCount();
		HashSet<string> localFileNames = new HashSet<string>();
		Debug.Log("Files in cloud count:" + fileCount);
		// The cache holds lowercased cloud names without the hash file and is built only once.
		// After that, uploads and deletes keep it current.
		if (this.GetCloudFileNames() == null)
		{
			this.cloudFileNames = new HashSet<string>();
			if (fileCount > 0)
			{
				for (int i = 0; i < fileCount; i++)
				{
					int fileSize = 0;
					string cloudFileName = SteamRemoteStorage.GetFileNameAndSize(i, out fileSize).ToLower();
					if (cloudFileName != "cloud.hsh")
					{
						this.cloudFileNames.Add(cloudFileName);
					}
				}
			}
		}
		// Local names cover only this profile's PlayerProfile.ppsav and the files one directory
		// level under its Save folder. They are stored relative to the Profiles folder and
		// lowercased, so they can be compared with cloud names.
		string profilePath = SaveManager.GetProfilePath(true);
		string profileFolder = Path.Combine(profilePath, profile);
		if (Directory.Exists(profileFolder))
		{
			string profileFilePath = Path.Combine(profileFolder, "PlayerProfile.ppsav");
			if (File.Exists(profileFilePath))
			{
				string relativeName = this.CutToRelative(profileFilePath);
				localFileNames.Add(relativeName.ToLower());
				Debug.Log("Profile file " + relativeName);
				string saveRoot = Path.Combine(profileFolder, "Save");
				if (Directory.Exists(saveRoot))
				{
					string[] directories = Directory.GetDirectories(saveRoot);
					foreach (string saveDirectory in directories)
					{
						string saveFolder = Path.Combine(saveRoot, saveDirectory);
						string[] files = Directory.GetFiles(saveFolder);
						if (files != null)
						{
							if (files.Length != 0)
							{
								foreach (string file in files)
								{
									string filePath = Path.Combine(saveFolder, file);
									relativeName = this.CutToRelative(filePath);
									localFileNames.Add(relativeName.ToLower());
								}
							}
						}
					}
				}
			}
		}
		int filesRemoved = 0;
		// Iterates over a copy because entries are removed from cloudFileNames inside the loop.
		HashSet<string>.Enumerator cloudNameEnumerator = new HashSet<string>(this.GetCloudFileNames()).GetEnumerator();
		while (cloudNameEnumerator.MoveNext())
		{
			string cloudFileName = cloudNameEnumerator.Current;
			// Prefix match on the profile folder name followed by its separator, so only files of
			// this profile match.
			if (cloudFileName.StartsWith(profile + "/"))
			{
				if (!localFileNames.Contains(cloudFileName))
				{
					filesRemoved++;
					SteamRemoteStorage.FileDelete(cloudFileName);
					this.cloudFileNames.Remove(cloudFileName);
				}
			}
		}
		Debug.Log("Files removed count: " + filesRemoved);
		int filesSaved = 0;
		string profilesPath = SaveManager.GetProfilePath(true);
		string localFilePath = null;
		int errorCount = 0;
		long fileTimeUtc = DateTime.Now.ToFileTimeUtc();
		// The timestamp is written locally only after the cloud write succeeds, so both copies end
		// up holding the same value.
		byte[] bytes = BitConverter.GetBytes(fileTimeUtc);
		// The hash is sent before the files. SendFileToCloud_2 sets lastResult to Failed when the
		// stream cannot be opened, written or closed.
		this.SendFileToCloud_2("cloud.hsh", bytes);
		if (this.lastResult == SteamManager.LastResult.Failed)
		{
			Debug.LogWarning("Writing file cloud.hsh failed ");
			errorCount++;
		}
		else
		{
			try
			{
				localFilePath = Path.Combine(profilesPath, "cloud.hsh");
				File.WriteAllBytes(localFilePath, bytes);
			}
			catch (Exception)
			{
				Debug.Log("Saving " + localFilePath + " to drive failed");
			}
		}
		// The reference times are taken once so every file is judged against the same moment.
		DateTime utcNow = DateTime.UtcNow;
		double realtimeSinceStartup = Time.realtimeSinceStartup;
		foreach (string localFileName in localFileNames)
		{
			localFilePath = Path.Combine(profilesPath, localFileName);
			byte[] fileData = null;
			try
			{
				DateTime lastWriteTimeUtc = File.GetLastWriteTimeUtc(localFilePath);
				TimeSpan sinceLastWrite = utcNow.Subtract(lastWriteTimeUtc);
				double secondsSinceWrite = sinceLastWrite.TotalSeconds;
				// A file is uploaded only if it was written after the game started and its write
				// time differs from the one recorded at its last submit. For example, if the game
				// started 600 s ago and the file was written 120 s ago, 120 < 600 qualifies. The
				// marker is stored before the read and upload, so a file whose upload fails is not
				// resent until its write time changes.
				if (secondsSinceWrite < realtimeSinceStartup && this.ManagedChangeFileRequiresSubmit(localFilePath, lastWriteTimeUtc))
				{
					this.lastSubmitMarker[localFilePath] = lastWriteTimeUtc;
					Debug.LogWarning("Make save of file " + localFilePath);
				}
				else
				{
					Debug.LogWarning("Skip save of file " + localFilePath);
					continue;
				}
				fileData = File.ReadAllBytes(localFilePath);
			}
			catch (Exception ex)
			{
				Debug.LogWarning(ex);
			}
			// A null array means the read failed, and empty files are never uploaded.
			if (fileData != null)
			{
				if (fileData.Length > 0)
				{
					this.SendFileToCloud_2(localFileName, fileData);
					if (this.lastResult == SteamManager.LastResult.Failed)
					{
						Debug.LogWarning("Writing file " + localFileName + " failed ");
						errorCount++;
					}
					else
					{
						filesSaved++;
					}
				}
			}
		}
		Debug.Log("Files saved to cloud: " + filesSaved + " files and had error count: " + errorCount);
	}

	/// <summary>
	/// True when the path has no recorded submit or its recorded write time differs from the given
	/// one.
	/// </summary>
	private bool ManagedChangeFileRequiresSubmit(string name, DateTime lastChangedUTC)
	{
		return !this.lastSubmitMarker.ContainsKey(name) || this.lastSubmitMarker[name] != lastChangedUTC;
	}

	/// <summary>
	/// Leaves bytes null when the file under the profile path cannot be read.
	/// </summary>
	private void ReadLocalFile(string file, out byte[] bytes)
	{
		bytes = null;
		string profilePath = SaveManager.GetProfilePath(true);
		string path = Path.Combine(profilePath, file);
		try
		{
			bytes = File.ReadAllBytes(path);
		}
		catch (Exception ex)
		{
			Debug.LogWarning(ex);
		}
	}

	/// <summary>
	/// Writes a fresh timestamp to disk first and then to the cloud. A failure on either side is
	/// only logged.
	/// </summary>
	private void CloudCreateHash()
	{
		string profilePath = SaveManager.GetProfilePath(true);
		string path = null;
		long fileTimeUtc = DateTime.Now.ToFileTimeUtc();
		byte[] bytes = BitConverter.GetBytes(fileTimeUtc);
		try
		{
			path = Path.Combine(profilePath, "cloud.hsh");
			File.WriteAllBytes(path, bytes);
		}
		catch (Exception)
		{
			Debug.Log("Writing " + path + " to drive failed");
		}
		this.SendFileToCloud_2("cloud.hsh", bytes);
		if (this.lastResult == SteamManager.LastResult.Failed)
		{
			Debug.LogWarning("Writing file cloud.hsh to cloud failed ");
		}
	}

	/// <summary>
	/// Coroutine that decides whether local and cloud data differ and merges them, asking the
	/// player when a file's contents disagree.
	/// </summary>
	public IEnumerator CloudLoadProfiles()
	{
		if (!this.steamInitialized)
		{
			yield break;
		}
		if (!SteamRemoteStorage.IsCloudEnabledForApp() || !SteamRemoteStorage.IsCloudEnabledForAccount())
		{
			yield break;
		}
		int filesInCloud = SteamRemoteStorage.GetFileCount();
		Dictionary<string, long> gameFiles = new Dictionary<string, long>();
		Debug.Log("Files in cloud count:" + filesInCloud);
		bool hashIdentical = false;
		string prof = SaveManager.GetProfilePath(true);
		if (!SteamRemoteStorage.FileExists("cloud.hsh"))
		{
			Debug.LogWarning("cloud hash does not exists");
		}
		// A cloud hash of size zero counts as identical, so the load ends early without a merge.
		uint size = (uint)SteamRemoteStorage.GetFileSize("cloud.hsh");
		if (size > 0U)
		{
			byte[] data = new byte[size];
			yield return this.GetFileFromCloud("cloud.hsh", data);
			long cloudInt = BitConverter.ToInt64(data, 0);
			string path = Path.Combine(prof, "cloud.hsh");
			try
			{
				data = File.ReadAllBytes(path);
				if (data != null && data.Length > 0)
				{
					long localInt = BitConverter.ToInt64(data, 0);
					// The merge is skipped only when both stored timestamps are equal. A missing
					// or unreadable local hash leaves hashIdentical false.
					hashIdentical = (localInt == cloudInt);
				}
			}
			catch (Exception)
			{
				Debug.Log("Loading " + path + " from drive failed");
			}
		}
		else
		{
			hashIdentical = true;
		}
		if (hashIdentical)
		{
			this.filePreservation = Mode.KeepLocalVersion;
			yield break;
		}
		if (this.GetCloudFileNames() == null)
		{
			this.cloudFileNames = new HashSet<string>();
			if (filesInCloud > 0)
			{
				for (int i = 0; i < filesInCloud; i++)
				{
					int fileSize = 0;
					string cloudFileName = SteamRemoteStorage.GetFileNameAndSize(i, out fileSize).ToLower();
					if (cloudFileName != "cloud.hsh")
					{
						this.cloudFileNames.Add(cloudFileName);
					}
				}
			}
		}
		// Unlike the save path, this scans every profile folder. The dictionary is used as a set,
		// since its values are always 0.
		string profilesPath = SaveManager.GetProfilePath(true);
		string[] directories = Directory.GetDirectories(profilesPath);
		foreach (string profileDirectory in directories)
		{
			string profileFolder = Path.Combine(profilesPath, profileDirectory.ToString());
			if (!Directory.Exists(profileFolder))
			{
				Debug.LogWarning("No root profile path :" + profileFolder + " available during load");
			}
			string profileFilePath = Path.Combine(profileFolder, "PlayerProfile.ppsav");
			if (File.Exists(profileFilePath))
			{
				string relativeName = this.CutToRelative(profileFilePath);
				string gameFileName = relativeName.ToLower();
				gameFiles[gameFileName] = 0L;
				string saveRoot = Path.Combine(profileFolder, "Save");
				if (Directory.Exists(saveRoot))
				{
					string[] saveDirectories = Directory.GetDirectories(saveRoot);
					foreach (string saveDirectory in saveDirectories)
					{
						string saveFolder = Path.Combine(saveRoot, saveDirectory);
						string[] files = Directory.GetFiles(saveFolder);
						if (files != null)
						{
							if (files.Length != 0)
							{
								foreach (string file in files)
								{
									string filePath = Path.Combine(saveFolder, file);
									relativeName = this.CutToRelative(filePath);
									gameFileName = relativeName.ToLower();
									gameFiles[gameFileName] = 0L;
								}
							}
						}
					}
				}
			}
		}
		// KeepLocalVersion is the default here. It becomes NotDecided only if a file present on
		// both sides has different bytes.
		this.filePreservation = Mode.KeepLocalVersion;
		Dictionary<string, byte[]> cloudContent = new Dictionary<string, byte[]>();
		foreach (string cloudFileName in this.GetCloudFileNames())
		{
			if (!cloudFileName.Equals("cloud.hsh"))
			{
				Debug.Log("Load file " + cloudFileName + " from cloud ");
				uint fileSize = (uint)SteamRemoteStorage.GetFileSize(cloudFileName);
				// Zero-size cloud files are deleted and not downloaded, so they never reach
				// cloudContent.
				if (fileSize == 0U)
				{
					SteamRemoteStorage.FileDelete(cloudFileName);
				}
				else
				{
					byte[] cloudData = new byte[fileSize];
					cloudContent[cloudFileName] = cloudData;
					yield return this.GetFileFromCloud(cloudFileName, cloudData);
				}
			}
		}
		Dictionary<string, byte[]> localContent = new Dictionary<string, byte[]>();
		foreach (KeyValuePair<string, long> file in gameFiles)
		{
			if (!file.Key.Equals("cloud.hsh"))
			{
				byte[] localData = null;
				this.ReadLocalFile(file.Key, out localData);
				if (localData != null)
				{
					localContent[file.Key] = localData;
				}
			}
		}
		foreach (KeyValuePair<string, byte[]> cloudKeyValue in cloudContent)
		{
			if (localContent.ContainsKey(cloudKeyValue.Key))
			{
				byte[] cloudData = cloudKeyValue.Value;
				byte[] localData = localContent[cloudKeyValue.Key];
				// Stops at the first difference, because a single conflict is enough to ask the
				// player.
				if (!cloudData.SequenceEqual(localData))
				{
					this.filePreservation = Mode.NotDecided;
					break;
				}
			}
		}
		if (this.filePreservation == Mode.NotDecided)
		{
			// The mode stays NotDecided while the popup is open, so the wait loop below holds the
			// merge until one of the button callbacks sets the choice.
			PopupGeneral.OpenPopup(null, "UI_WARNING", "UI_LOCAL_AND_CLOUD_IS_DIFFERENT", "UI_USE_CLOUD", delegate(object o)
			{
				this.filePreservation = Mode.KeepCloudVersion;
			}, "UI_USE_LOCAL", delegate(object o)
			{
				this.filePreservation = Mode.KeepLocalVersion;
			}, null, null);
			// Yields one frame at a time until a button callback sets the mode.
			while (this.filePreservation == Mode.NotDecided)
			{
				yield return null;
			}
		}
		int filesLoaded = 0;
		foreach (KeyValuePair<string, byte[]> cloudKeyValue in cloudContent)
		{
			// AddFile sets errorDuringMerge when a write fails, which stops any further local
			// writes.
			if (this.errorDuringMerge)
			{
				break;
			}
			// Cloud files are written to disk when the player chose cloud or when no local copy
			// exists.
			if (this.filePreservation == Mode.KeepCloudVersion || !gameFiles.ContainsKey(cloudKeyValue.Key))
			{
				Debug.Log("Save to game " + cloudKeyValue.Key + " from cloud ");
				this.AddFile(cloudKeyValue.Key, cloudContent[cloudKeyValue.Key]);
				Debug.Log("Save complete ");
				filesLoaded++;
			}
		}
		// A new timestamp is written to both sides, so the next load finds matching hashes and
		// skips the merge.
		this.CloudCreateHash();
		foreach (KeyValuePair<string, byte[]> localKeyValue in localContent)
		{
			if (!localKeyValue.Key.Equals("cloud.hsh"))
			{
				// Local files are uploaded unless the player chose cloud and the cloud already has
				// that name.
				if (this.filePreservation != Mode.KeepCloudVersion || !this.GetCloudFileNames().Contains(localKeyValue.Key))
				{
					if (localKeyValue.Value != null)
					{
						if (localKeyValue.Value.Length > 0)
						{
							this.SendFileToCloud_2(localKeyValue.Key, localKeyValue.Value);
						}
					}
				}
			}
		}
		Debug.Log("Files Loaded from Cloud " + filesLoaded.ToString());
		// Resets to KeepLocalVersion so SaveProfile may upload again.
		this.filePreservation = Mode.KeepLocalVersion;
		yield break;
	}

	/// <summary>
	/// Makes a path relative to the first "Profiles" folder, matched case-sensitively, and switches
	/// separators to '/'. For example, "C:\Game\Profiles\Hero\Save\s1\a.sav" becomes
	/// "Hero/Save/s1/a.sav". Without that folder the whole path is kept, with only the separators
	/// changed.
	/// </summary>
	private string CutToRelative(string path)
	{
		if (string.IsNullOrEmpty(path))
		{
			return path;
		}
		string profilesFolder = "Profiles";
		int profilesIndex = path.IndexOf(profilesFolder);
		string relativePath = path;
		if (profilesIndex > -1)
		{
			relativePath = path.Substring(profilesIndex + profilesFolder.Length + 1);
		}
		relativePath = relativePath.Replace("\\", "/");
		return relativePath;
	}

	/// <summary>
	/// Rebuilds a '/'-separated cloud name under the profile path, creating each missing directory
	/// level, then overwrites the file. For "hero/save/s1/a.sav" it creates hero, hero/save and
	/// hero/save/s1.
	/// </summary>
	private void AddFile(string name, byte[] data)
	{
		try
		{
			string profilePath = SaveManager.GetProfilePath(true);
			string[] nameParts = name.Split(new char[]
			{
				'/'
			});
			string path = profilePath;
			for (int i = 0; i < nameParts.Length - 1; i++)
			{
				path = Path.Combine(path, nameParts[i]);
				if (!Directory.Exists(path))
				{
					Directory.CreateDirectory(path);
				}
			}
			path = Path.Combine(path, nameParts[nameParts.Length - 1]);
			using (Stream stream = File.Open(path, FileMode.Create))
			{
				stream.Write(data, 0, data.Length);
			}
		}
		catch (Exception ex)
		{
			// Flags the merge so CloudLoadProfiles stops writing, and shows the failure to the
			// player.
			this.errorDuringMerge = true;
			Debug.LogWarning("Loading from cloud error " + ex);
			PopupGeneral.OpenPopup(null, "UI_WARNING", "UI_LOADING_FILES_FROM_CLOUD_FAILED", "UI_OK", null, null, null, null, null);
		}
	}

	/// <summary>
	/// Synchronous upload through a write stream: open, write one chunk, close. lastResult is reset
	/// first so the caller sees only this call's outcome.
	/// </summary>
	private void SendFileToCloud_2(string name, byte[] data)
	{
		this.lastResult = SteamManager.LastResult.None;
		UGCFileWriteStreamHandle_t streamHandle = SteamRemoteStorage.FileWriteStreamOpen(name);
		if (streamHandle == UGCFileWriteStreamHandle_t.Invalid)
		{
			this.lastResult = SteamManager.LastResult.Failed;
			return;
		}
		// A failed write cancels the stream rather than closing it.
		if (!SteamRemoteStorage.FileWriteStreamWriteChunk(streamHandle, data, data.Length))
		{
			SteamRemoteStorage.FileWriteStreamCancel(streamHandle);
			this.lastResult = SteamManager.LastResult.Failed;
			return;
		}
		if (!SteamRemoteStorage.FileWriteStreamClose(streamHandle))
		{
			this.lastResult = SteamManager.LastResult.Failed;
			return;
		}
		// On success the name joins the cache. The hash file is kept out of it.
		if (name != "cloud.hsh")
		{
			this.cloudFileNames.Add(name);
		}
	}

	/// <summary>
	/// Asynchronous upload that polls the API call once per frame and sets lastResult or updates
	/// the cache like the synchronous version.
	/// </summary>
	private IEnumerator SendFileToCloud(string name, byte[] data)
	{
		this.lastResult = SteamManager.LastResult.None;
		bool errorIO;
		SteamAPICall_t apiCall = SteamRemoteStorage.FileWriteAsync(name, data, (uint)data.Length);
		Debug.Log("Cloud writing call: " + apiCall.ToString());
		while (!SteamUtils.IsAPICallCompleted(apiCall, out errorIO))
		{
			yield return null;
		}
		Debug.Log("Cloud error: " + errorIO.ToString());
		if (errorIO)
		{
			this.lastResult = SteamManager.LastResult.Failed;
		}
		else if (name != "cloud.hsh")
		{
			this.cloudFileNames.Add(name);
		}
		yield break;
	}

	/// <summary>
	/// Requests data.Length bytes from offset 0 and, once the call completes without an IO error,
	/// copies them into the caller's array.
	/// </summary>
	private IEnumerator GetFileFromCloud(string name, byte[] data)
	{
		this.lastResult = SteamManager.LastResult.None;
		uint size = (uint)data.Length;
		SteamAPICall_t apiCall = SteamRemoteStorage.FileReadAsync(name, 0U, size);
		Debug.Log("Cloud reading call: " + apiCall.ToString());
		bool errorIO;
		while (!SteamUtils.IsAPICallCompleted(apiCall, out errorIO))
		{
			yield return null;
		}
		Debug.Log("Cloud error: " + errorIO.ToString());
		if (errorIO)
		{
			this.lastResult = SteamManager.LastResult.Failed;
		}
		else
		{
			SteamRemoteStorage.FileReadAsyncComplete(apiCall, data, size);
		}
		yield break;
	}

	public void SendAchievements()
	{
		if (!this.steamInitialized)
		{
			return;
		}
		// Each stored id is cast to the achievement enum, and the enum name is used as the Steam
		// achievement name.
		HashSet<int> unlockedAchievements = PlayerProfile.selectedProfile.unlockedAchievements;
		if (unlockedAchievements == null)
		{
			return;
		}
		foreach (int achievementId in unlockedAchievements)
		{
			AchievementsManager.Achievement achievement = (AchievementsManager.Achievement)achievementId;
			bool achieved;
			SteamUserStats.GetAchievement(achievement.ToString(), out achieved);
			// Only achievements Steam does not already report are set, and the stats are stored
			// once after the loop.
			if (!achieved)
			{
				SteamUserStats.SetAchievement(achievement.ToString());
			}
		}
		SteamUserStats.StoreStats();
	}

	public void ForceClearAchievements()
	{
		if (!this.steamInitialized)
		{
			return;
		}
		// Walks every enum value below MAX and clears those Steam reports as achieved. It then
		// empties the profile's set so SendAchievements will not set them again.
		for (int i = 0; i < (int)AchievementsManager.Achievement.MAX; i++)
		{
			AchievementsManager.Achievement achievement = (AchievementsManager.Achievement)i;
			bool achieved;
			SteamUserStats.GetAchievement(achievement.ToString(), out achieved);
			if (achieved)
			{
				SteamUserStats.ClearAchievement(achievement.ToString());
			}
		}
		PlayerProfile.selectedProfile.unlockedAchievements = new HashSet<int>();
		SteamUserStats.StoreStats();
	}

	private bool debugSteamMode;

	public bool steamInitialized;

	/// <summary>
	/// The enum's default is NotDecided, so cloud upload in SaveProfile stays off until
	/// CloudLoadProfiles sets a mode.
	/// </summary>
	private SteamManager.Mode filePreservation;

	private bool errorDuringMerge;

	private const string fileHash = "cloud.hsh";

	private SteamManager.LastResult lastResult;

	private AppId_t appID;

	/// <summary>
	/// Lowercased relative cloud names, excluding cloud.hsh.
	/// </summary>
	private HashSet<string> cloudFileNames;

	/// <summary>
	/// Keyed by full local path. Holds the write time recorded when the file was last picked for
	/// upload.
	/// </summary>
	private Dictionary<string, DateTime> lastSubmitMarker = new Dictionary<string, DateTime>();

	private static SteamManager instance;

	private enum LastResult
	{
		None,
		Failed
	}

	/// <summary>
	/// NotDecided means no mode has been set yet or the conflict popup is waiting for the player.
	/// The other two values record which side wins in a merge.
	/// </summary>
	private enum Mode
	{
		NotDecided,
		KeepLocalVersion,
		KeepCloudVersion
	}
}
