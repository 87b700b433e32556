/*
 * Runs the boot sequence as a coroutine. It shows the Splash scene additively and starts a news
 * download, then loads mods, scripts, the database, images, assets, optional items and skills,
 * sound effects and adventure events, updating splash progress between stages. A PlayerPrefs flag
 * marks a database load in progress, so a run that never clears it makes the next start drop the
 * preferred database. Finally it waits for the news request, stores its text, unloads the splash
 * and finishes.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HutongGames.PlayMaker;
using UnrealByte.EasyJira;
using Thea2.Common;
using PrinoVio;
using Thea2.General;
using Thea2.Server;

namespace Thea2.Client
{
	[ActionCategory(ActionCategory.StateMachine)]
	public class FSMGameStartup : StateBaseFSM
	{
		public override void OnEnter()
		{
			base.OnEnter();

			TLog log = TLog.Get(); //To Call the logger instance to use later

			StartCoroutine(Starting());
		}

		public IEnumerator Starting()
		{
			UnityEngine.SceneManagement.Scene splash = UnityEngine.SceneManagement.SceneManager.GetSceneByName("Splash");
			if (!splash.isLoaded)
			{
				UnityEngine.SceneManagement.SceneManager.LoadScene("Splash", UnityEngine.SceneManagement.LoadSceneMode.Additive);
			}

			UnityEngine.Networking.UnityWebRequest www = UnityEngine.Networking.UnityWebRequest.Get("https://news.example/thea2/changelog.txt");
			// The request runs alongside loading, and its result is only read near the end.
			www.SendWebRequest();

			LogUtils.LogMemoryUse("Stage 1");
			yield return Splash.Update(string.Empty, 0.1f, Splash.LoadingProcess.InitializingMods);
			ModManager.Get();

			LogUtils.LogMemoryUse("Stage 2");
			yield return Splash.Update(string.Empty, 0.1f, Splash.LoadingProcess.InitializingScripts);
			while (ScriptLoader.Get() == null) yield return null;

			LogUtils.LogMemoryUse("Stage 3");
			yield return ScriptLoader.Get().LoadScripts();

			yield return Splash.Update(string.Empty, 0.1f, Splash.LoadingProcess.LoadingDatabase);
			LogUtils.LogMemoryUse("Stage 4");
			{
				bool loadDefaultDB = false;
				// A positive flag left from the previous run means that run never cleared it, so
				// the preferred database choice is dropped.
				if (PlayerPrefs.HasKey("DBLoadingFailed"))
				{
					loadDefaultDB = PlayerPrefs.GetInt("DBLoadingFailed") > 0;
					if (loadDefaultDB)
					{
						PlayerPrefs.DeleteKey("PreferredDatabase");
					}
				}
				// The flag is set and saved before loading, so it stays on disk if loading never
				// completes. It is deleted only when no critical log was recorded.
				PlayerPrefs.SetInt("DBLoadingFailed", 1);

				PlayerPrefs.Save();

				DataBase db = DataBase.Load("database.xml");

				LogUtils.LogMemoryUse("Stage 5");

				db.InitializeDataBaseContent();
			}

			LogUtils.LogMemoryUse("Stage 6");
			yield return Splash.Update(string.Empty, 0.1f, Splash.LoadingProcess.InitializeImageLibrary);
			yield return ImageLibrary.Get().Initialize();

			LogUtils.LogMemoryUse("Stage 7");
			PrinoVio.AssetManager.InitializeManager();

			LogUtils.LogMemoryUse("Stage 8");
			// Needed to load ALL items from disk, when needed
			if (HoneyDebug.Get().initializeItemsAndSkills)
			{
				yield return SkillInstance.InitializeItems();
				yield return ItemBase.InitializeItems();
			}

			if (string.IsNullOrEmpty(TLog.firstCritical))
			{
				PlayerPrefs.DeleteKey("DBLoadingFailed");
				PlayerPrefs.Save();
			}

			LogUtils.LogMemoryUse("Stage 9");
			
			yield return AudioLibrary.Get().LoadingSFX();
			
			yield return Splash.Update(string.Empty, 1f, Splash.LoadingProcess.Finalizing);
			LogUtils.LogMemoryUse("Stage 10");
			PrinoVio.MHThreadingSideLineSystem th = AdventureLibrary.InitializeEvents();
			LogUtils.LogMemoryUse("Stage 11");
			// Polls the event thread's progress each frame. With max 0 the bar shows 0; for
			// example, 30 of 120 shows [30/120] at 0.25.
			while (th != null && !th.IsFinished())
			{
				int max = th.GetProgressTotal();
				int curent = th.GetProgress();
				float p = (max > 0) ? ((float)curent / (float)max) : 0f;
				yield return Splash.Update("[" + curent + "/" + max + "]", p, Splash.LoadingProcess.InitializeAdventureModules);
			}

			LogUtils.LogMemoryUse("Stage 12");

			if (SteamManager.Instance.steamInitialized)
				yield return SteamManager.Instance.CloudLoadProfiles();

			UIManager.Get().PostInitialize();

			Settings.ApplyVisualSettings();

			LogUtils.LogMemoryUse("Stage 13");

			// Finishing waits for the news request to complete, whatever its outcome.
			while (!www.isDone)
			{
				yield return null;
			}

			if (!www.isNetworkError && !www.isHttpError && www.isDone && www.downloadHandler != null)
			{
				string response = www.downloadHandler.text;
				Globals.SetDynamicData<string>("News", response);
			}
			else
			{
				Debug.Log("News impossible to download. " + www.error);
			}

			UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync("Splash");

			Finish();
			LogUtils.LogMemoryUse("Stage 14");
		}
	}
}
