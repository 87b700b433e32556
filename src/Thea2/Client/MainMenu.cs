/*
 * Main menu that manages player profiles, the patch-notes window, and the entry points into
 * single-player, hosted, joined and tutorial games. Starting loads the profile ID stored in
 * PlayerPrefs, or opens the profile panel when none loads. It writes the build and DB version
 * text, starts retrying taskbar-flash setup, and deserializes the "News" dynamic-data XML into the
 * paged news window. ButtonClick routes clicks by object name. The profile actions all read the
 * selected row of the "Profiles" panel's grid and then refresh that panel through
 * UpdateProfileSelectionPopup. patchPage holds the news page shared by the prev/next listeners and
 * UpdateNewsWindow.
 */
using UnityEngine;
using System.Collections;
using System;
using UnityEngine.SceneManagement;
using Thea2.Common;
using PrinoVio;
using TMPro;
using UnityEngine.UI;
using Thea2.Server.Save;
using System.Collections.Generic;
using DBDef;
using Thea2.General;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace Thea2.Client
{
	public class MainMenu : ScreenBase
	{
		public Toggle tgPatchNotes;
		public Button btClosePatchNotes;
		public Button btPrevNotes;
		public Button btNextNotes;
		public Button btLanguage;

		public TextMeshProUGUI patchNotes;
		public GameObject newPatch;
		public GameObject patchWindow;
		public GameObject languageWindow;
		public GridItemManager  languagesGrid;
		public RawImage languageIcon;

		/// <summary>
		/// The save scan runs only on the first "ButtonSinglePlayer1" click; later clicks reuse
		/// these results.
		/// </summary>
		bool spSavesChecked;
		/// <summary>
		/// True when any save carries the current game version ID.
		/// </summary>
		bool spSaveToContinue;
		/// <summary>
		/// True when any save exists, whatever its version.
		/// </summary>
		bool spSaveToLoad;

		int patchPage;
		OnlineNews onlineNews;

		public override IEnumerator Starting()
		{
			yield return base.Starting();

			LoadSelectedProfile();

			TextMeshProUGUI tm = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(gameObject, "Version");
			tm.text = Localization.Get("UI_BUILD_VER") + DBVersionControl.GetGameVersion() + System.Environment.NewLine + Localization.Get("UI_DB_VER") + " " + DBVersionControl.GetDBVersion();
			
			DBDef.Tag tag = DBDef.TAG.ACTION_POINT_AVAILABLE;

			// Reset to 0 each time the menu starts; the tutorial buttons set 1, 2 or 3 just before
			// starting single player.
			Globals.SetDynamicData("Tutorial", 0);

			Debug.Log(tm.text);
			// The coroutine retries initialization once per frame until it reports success.
			StartCoroutine(InitializeTaskBarFlash());

			//patch notes window
			string news = Globals.GetDynamicData<string>("News");
			// No news text hides both the patch-notes toggle and its window.
			if (news == null || news.Length < 1)
			{
				tgPatchNotes.gameObject.SetActive(false);
				patchWindow.SetActive(false);
			}
			else
			{
				bool valid = false;
				try
				{
					XmlSerializer serializer = new XmlSerializer(typeof(OnlineNews));
					using (TextReader reader = new StringReader(news))
					using (XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
					{
						onlineNews = serializer.Deserialize(xmlReader) as OnlineNews;
					}

					// News counts as valid only if it deserialized and lists at least one build.
					if (onlineNews != null && onlineNews.builds != null && onlineNews.builds.Length > 0)
					{
						InitializeNewsWindow();
						valid = true;
					}
				}
				catch (Exception e)
				{
					Debug.LogWarning("Patch Notes/News failed to load: " + e);
				}

				if (!valid)
				{
					tgPatchNotes.gameObject.SetActive(false);
					patchWindow.SetActive(false);
				}
				
				// A stored 1 means show; a missing key reads as 0, so the toggle is off. The
				// persisting listener is attached after this, so restoring the value does not
				// write it back.
				bool show = PlayerPrefs.GetInt("tgPatchNotes") == 1;
				if (tgPatchNotes.isOn != show)
					tgPatchNotes.isOn = show;
			}

			// Saves the toggle state so it is restored the next time the menu starts.
			tgPatchNotes.onValueChanged.AddListener((b) =>
			{
				PlayerPrefs.SetInt("tgPatchNotes", b ? 1 : 0);
				PlayerPrefs.Save();
			});
		}

		public override void Activated()
		{
			base.Activated();

			if (HoneyDebug.Get().useDemoMode)
			{
				UIManager.Open<Welcome>(UIManager.Layer.Popup, this);
			}
			
			// In demo mode with no GameSettings in the DB, demo mode is switched off. Otherwise
			// demoMode defaults to the first entry's dbName, and the continue and load buttons are
			// disabled. The Welcome popup above opens before this check.
			if (HoneyDebug.Get().useDemoMode)
			{
				List<DBDef.GameSettings> settings = Globals.GetTypeFromDB<DBDef.GameSettings>();
				if (settings.Count == 0)
				{
					HoneyDebug.Get().useDemoMode = false;
					HoneyDebug.Get().demoMode = string.Empty;
					
				}
				else
				{
					if (string.IsNullOrEmpty(HoneyDebug.Get().demoMode))
					{
						HoneyDebug.Get().demoMode = settings[0].dbName;
					}

					Button bt = GetSelectable<Button>("ButtonContinueSP");
					bt.interactable = false;

					bt = GetSelectable<Button>("ButtonLoadSP");
					bt.interactable = false;
				}
			}

			DBVersionControl.EnsureBackup();
		}

		IEnumerator InitializeTaskBarFlash()
		{
			while (!PrinoVio.TaskBarFlash.IsInitialized())
			{
				PrinoVio.TaskBarFlash.TryToInitialize();
				
				yield return null;
			}
		}
	
		protected override bool ButtonClick(Selectable s)
		{
			// The routing below runs whatever the base class returned; only "ButtonQuit" changes
			// the returned value.
			bool handled = base.ButtonClick(s);

			PrinoVio.TaskBarFlash.FlashOn();
			if (s == btLanguage)
			{
				languageWindow.SetActive(!languageWindow.activeSelf);
			}
				

			switch (s.name)
			{
				case "ButtonChangeProfile":
					UpdateProfileSelectionPopup();
					break;
				case "ButtonNewProfile":
					PopupRename.OpenPopup("Player", CreateProfile);
					break;
				case "ButtonRenameProfile":
					RenameSelectedProfile();
					break;
				case "ButtonDeleteProfile":
					DeleteSelectedProfile();
					break;
				case "ButtonSelect":
					SelectProfile();
					break;
				case "ButtonSinglePlayer1":
					// Example: saves for an older version and for the current version enable both
					// buttons, while saves for only an older version enable Load but not Continue.
					if (!spSavesChecked)
					{
						spSavesChecked = true;
						List<Multitype<double, SaveBlockMeta>> saves = SaveManager.GetSaveDatas(true);
						if (saves != null && saves.Count > 0)
						{
							foreach (Multitype<double, SaveBlockMeta> meta in saves)
							{
								if (meta.t1.gameVersionID == DBVersionControl.GetGameVersionID())
								{
									spSaveToContinue = true;
								}
							}
							spSaveToLoad = true;
						}
						GetSelectable<Button>("ButtonContinueSP").interactable = spSaveToContinue;
						GetSelectable<Button>("ButtonLoadSP").interactable = spSaveToLoad;
					}
					break;
				case "ButtonContinueSP":
					List<Multitype<double, SaveBlockMeta>> savesSC = SaveManager.GetSaveDatas(true);
					
					if(savesSC != null)
					{
                        Globals.SetDynamicData("LoadSP", (bool)true);

                        bool loaded = false;
                        // Loads the first save, in list order, whose version ID matches the
                        // current game.
                        foreach (Multitype<double, SaveBlockMeta> o in savesSC)
                        {
                            if (o.t1.gameVersionID == DBVersionControl.GetGameVersionID())
                            {
                                SaveManager.Get().ManagedLoadSaveGame(o.t1, true);
                                loaded = true;
                                break;
                            }
                        }

                        // Disables the whole menu once a load has actually started, so no more
                        // clicks reach it.
                        if (loaded && SaveManager.Get().mode != SaveManager.Mode.None)
                        {
                            cGroup.interactable = false;
                        }
                    }
					break;
				case "ButtonLoadSP":
					Globals.SetDynamicData("LoadSP", (bool)true);
					GameFSM.SendEvent("GoToLoadSave");
					break;
				case "ButtonNewSPGame":
					// A stored "PreferredDatabase" brings up a warning. The player can start
					// anyway, clear the preference and quit, or go back.
					if (PlayerPrefs.HasKey("PreferredDatabase"))
					{
						PopupGeneral.OpenPopup(this, "UI_WARNING", "UI_CUSTOM_DB_IN_USE", "UI_START_ANYWAY", (o) => { PhotonManager.InitializeSinglePlayer(); }, "UI_SWITCH_AND_EXIT", (o) => { PlayerPrefs.DeleteKey("PreferredDatabase"); PlayerPrefs.Save(); Application.Quit(); }, "UI_BACK", null);
					}
					else
					{
						PhotonManager.InitializeSinglePlayer();
					}
					break;
				case "ButtonHostNew":
					if (PlayerPrefs.HasKey("PreferredDatabase"))
					{
						PopupGeneral.OpenPopup(this, "UI_WARNING", "UI_CUSTOM_DB_IN_USE", "UI_START_ANYWAY", (o) => {
							// Multiplayer hosting marks the session as not single player before
							// the server starts.
							Globals.SetDynamicData("Singleplayer Mode", (bool)false);
							PhotonManager.InitializeServer();
						}, "UI_SWITCH_AND_EXIT", (o) => { 
							PlayerPrefs.DeleteKey("PreferredDatabase"); 
							PlayerPrefs.Save(); 
							Application.Quit(); 
						}, "UI_BACK", null);
					}
					else
					{
						Globals.SetDynamicData("Singleplayer Mode", (bool)false);
						PhotonManager.InitializeServer();
					}
					break;
				case "ButtonHostLoad":
					// Same load screen as "ButtonLoadSP", but with LoadSP false so it loads for
					// hosting.
					Globals.SetDynamicData("LoadSP", (bool)false);
					GameFSM.SendEvent("GoToLoadSave");
					break;
				case "ButtonJoin":
					Globals.SetDynamicData("Singleplayer Mode", (bool)false);
					PhotonManager.InitializeClient();
					break;
				case "ButtonEventsEditor":
					UIManager.Open<EventEditor.EventEditorModules>(UIManager.Layer.Standard, null);
					break;
				case "ButtonSettings":
					GameFSM.SendEvent("GoToSettings");
					break;
				case "ButtonMods":
					UIManager.Open<Mods>(UIManager.Layer.Standard);
					break;
				case "ButtonQuit":
					Application.Quit();
					// Quit is the only case that reports the click as handled.
					handled = true;
					break;
				case "ButtonTut1":
					Globals.SetDynamicData("Tutorial", 1);
					PhotonManager.InitializeSinglePlayer();
					break;
				case "ButtonTut2":
					Globals.SetDynamicData("Tutorial", 2);
					PhotonManager.InitializeSinglePlayer();
					break;
				case "ButtonTut3":
					Globals.SetDynamicData("Tutorial", 3);
					PhotonManager.InitializeSinglePlayer();
					break;
			}

			return handled;
		}

		void UpdateProfileSelectionPopup()
		{
			//setup list with no profile selected
			List<Multitype<int, string>> nameList = SaveManager.Get().GetProfileNames();
			GameObject profileList = GameObjectUtils.FindByName(gameObject, "Profiles");
			GridItemManager grid = GameObjectUtils.FindByNameGetComponent<GridItemManager>(profileList, "Grid");
			if (grid == null)
				return;
			
			// Rebuilds the profile list. The argument chooses whether to preselect the stored
			// profile (true) or pass no selection (false).
			Callback cb = (o) =>
			{
				bool fullReset = (bool)o;
				// A full reset preselects the profile stored in PlayerPrefs; the reset callback
				// passed to the grid keeps the selected row.
				if (fullReset && nameList != null && PlayerPrefs.HasKey(SaveManager.PLAYER_PROFILE_ID_VAR_NAME))
				{
					int id = PlayerPrefs.GetInt(SaveManager.PLAYER_PROFILE_ID_VAR_NAME);
					Multitype<int, string> m = nameList.Find(k => k.t0 == id);
					grid.UpdateGrid(m, nameList);
				}
				else
				{
					grid.UpdateGrid(null, nameList);
				}

				// Select, rename and delete need a selected row. Close needs a profile to be
				// currently selected, so the panel cannot be dismissed without one.
				bool active = grid.Active() != null;
				GetSelectable<Button>("ButtonSelect").interactable = active;
				GetSelectable<Button>("ButtonRenameProfile").interactable = active;
				GetSelectable<Button>("ButtonDeleteProfile").interactable = active;
				GetSelectable<Button>("ButtonClosePanel").interactable = PlayerProfile.selectedProfile != null;
			};
			SimpleCallback reset = () => { cb(false); };

			// The grid receives the non-preselecting variant, while the first build below
			// preselects the stored profile.
			grid.SetMode(DynamicItem.MODE.ProfileSelection, reset);
			cb(true);
		}

		void CreateProfile(object oName)
		{
			PlayerProfile.CreateProfile(oName as string);
			UpdateProfileSelectionPopup();
		}

		void SelectProfile()
		{
			GameObject profileList = GameObjectUtils.FindByName(gameObject, "Profiles");
			GridItemManager grid = GameObjectUtils.FindByNameGetComponent<GridItemManager>(profileList, "Grid");
			if (grid != null && grid.Active() != null)
			{
				Multitype<int, string> m = grid.GetSelectedObject<Multitype<int, string>>();
				// Loads the profile by its numeric ID as a string and stores that ID as the last
				// selection. LoadSelectedProfile then reloads it and updates the greeting before
				// the panel is hidden.
				PlayerProfile.selectedProfile = SaveManager.Get().LoadProfile(m.t0.ToString());

				PlayerPrefs.SetInt(SaveManager.PLAYER_PROFILE_ID_VAR_NAME, m.t0);
				PlayerPrefs.Save();
				LoadSelectedProfile();

				profileList.SetActive(false);
			}
		}

		void LoadSelectedProfile()
		{
			//load last selected profile, if one exists
			if (PlayerPrefs.HasKey(SaveManager.PLAYER_PROFILE_ID_VAR_NAME))
			{
				int lastProfile = PlayerPrefs.GetInt(SaveManager.PLAYER_PROFILE_ID_VAR_NAME);
				PlayerProfile.selectedProfile = SaveManager.Get().LoadProfile(lastProfile.ToString());
			}

			//if no profile is selected, open profile selection popup
			if (PlayerProfile.selectedProfile == null)
			{
				GameObject profileList = GameObjectUtils.FindByName(gameObject, "Profiles");
				profileList.SetActive(true);
				UpdateProfileSelectionPopup();
				return;
			}
			else
			{
				//popup to warn of obsolete character
				if (PlayerProfile.selectedProfile.unlocks == null || PlayerProfile.selectedProfile.unlocks.FindAll(o => o.dbID.StartsWith("GOD-")).Count < 2)
				{
					PopupGeneral.OpenPopup(this, "UI_WARNING", "UI_OBSOLETE_PROFILE_PLEASE_CHANGE", "UI_OK", null);
				}

				TextMeshProUGUI tm = GetSelectable<Button>("ButtonChangeProfile").gameObject.GetComponent<TextMeshProUGUI>();
				tm.text = Localization.Get("UI_GREET_PLAYER");
			}

            // The debug flag resets tutorials every time a profile loads successfully.
            if (HoneyDebug.Get().restartTutorials)
            {
                PlayerProfile.ResetTutorials();
            }
		}

		void RenameSelectedProfile()
		{
			GameObject profileList = GameObjectUtils.FindByName(gameObject, "Profiles");
			GridItemManager grid = GameObjectUtils.FindByNameGetComponent<GridItemManager>(profileList, "Grid");
			if (grid != null && grid.Active() != null)
			{
				Multitype<int, string> m = grid.GetSelectedObject<Multitype<int, string>>();
				PlayerProfile p = SaveManager.Get().LoadProfile(m.t0.ToString());

				PopupRename.OpenPopup(p.name, ConfirmRename);
			}
		}

		void DeleteSelectedProfile()
		{
			GameObject profileList = GameObjectUtils.FindByName(gameObject, "Profiles");
			GridItemManager grid = GameObjectUtils.FindByNameGetComponent<GridItemManager>(profileList, "Grid");
			if (grid != null && grid.Active() != null)
			{
				Multitype<int, string> m = grid.GetSelectedObject<Multitype<int, string>>();
				PlayerProfile p = SaveManager.Get().LoadProfile(m.t0.ToString());
				// Stores the profile's name in dynamic data before the confirmation popup;
				// ConfirmDelete reads the grid selection again rather than this value.
				Globals.SetDynamicData("ProfileToDelete", p.name);
				PopupGeneral.OpenPopup(this, "UI_WARNING", "UI_YOU_ARE_ABOUT_TO_DELETE_PROFILE", "UI_CONFIRM", ConfirmDelete, "UI_CANCEL");
			}
		}

		void ConfirmRename(object oName)
		{
			string name = oName as string;
			// An empty or null name is rejected with a popup and nothing is saved.
			if (string.IsNullOrEmpty(name))
			{
				PopupGeneral.OpenPopup(this, "UI_WARNING", "UI_NAME_CANNOT_BE_EMPTY", "UI_OK");
				return;
			}

			GameObject profileList = GameObjectUtils.FindByName(gameObject, "Profiles");
			GridItemManager grid = GameObjectUtils.FindByNameGetComponent<GridItemManager>(profileList, "Grid");
			if (grid != null && grid.Active() != null)
			{
				Multitype<int, string> m = grid.GetSelectedObject<Multitype<int, string>>();
				PlayerProfile p = SaveManager.Get().LoadProfile(m.t0.ToString());
				p.name = name;
				SaveManager.Get().SaveProfile(p);

				// Renaming also makes the renamed profile the stored last selection.
				PlayerPrefs.SetInt(SaveManager.PLAYER_PROFILE_ID_VAR_NAME, p.id);
				PlayerPrefs.Save();

				UpdateProfileSelectionPopup();
			}
		}

		void ConfirmDelete(object o)
		{
			GameObject profileList = GameObjectUtils.FindByName(gameObject, "Profiles");
			GridItemManager grid = GameObjectUtils.FindByNameGetComponent<GridItemManager>(profileList, "Grid");
			if (grid != null && grid.Active() != null)
			{
				Multitype<int, string> m = grid.GetSelectedObject<Multitype<int, string>>();
				PlayerProfile p = SaveManager.Get().LoadProfile(m.t0.ToString());
				SaveManager.Get().DeleteProfile(p.id);

				// The stored ID is cleared only when it belongs to the deleted profile, but the
				// current selection is cleared in every case, so a profile has to be chosen again.
				if (PlayerPrefs.HasKey(SaveManager.PLAYER_PROFILE_ID_VAR_NAME) && PlayerPrefs.GetInt(SaveManager.PLAYER_PROFILE_ID_VAR_NAME) == p.id)
				{
					PlayerPrefs.DeleteKey(SaveManager.PLAYER_PROFILE_ID_VAR_NAME);
					PlayerPrefs.Save();
				}

				PlayerProfile.selectedProfile = null;

				UpdateProfileSelectionPopup();
			}
		}


		void InitializeNewsWindow()
		{
			if (onlineNews == null || onlineNews.builds == null || onlineNews.builds.Length == 0)
				return;

			// The new-patch badge shows when no "Patch ver" is stored or the stored value differs
			// from the first build's name.
			if (!PlayerPrefs.HasKey("Patch ver") || PlayerPrefs.GetString("Patch ver") != onlineNews.builds[0].build.name)
				newPatch.SetActive(true);
			else
				newPatch.SetActive(false);

			patchPage = 0;

			// Listeners are removed before being added, so calling this again does not stack
			// duplicate handlers.
			btPrevNotes.onClick.RemoveAllListeners();
			btPrevNotes.onClick.AddListener(() =>
			{
				// Paging stays within 0..builds.Length-1; with three builds, pages 0, 1 and 2 are
				// reachable.
				if (patchPage == 0)
					return;
				patchPage--;
				UpdateNewsWindow();
			});

			btNextNotes.onClick.RemoveAllListeners();
			btNextNotes.onClick.AddListener(() =>
			{
				if (patchPage == onlineNews.builds.Length - 1)
					return;
				patchPage++;
				UpdateNewsWindow();
			});

			UpdateNewsWindow();
		}

		void UpdateNewsWindow()
		{
			if (onlineNews != null && onlineNews.builds != null && onlineNews.builds.Length > 0)
			{
				patchNotes.text = onlineNews.builds[patchPage].Entry;

				// The first build's name is recorded as seen only while the toggle is on, which
				// hides the badge on the next start.
				if (tgPatchNotes.isOn)
				{
					PlayerPrefs.SetString("Patch ver", onlineNews.builds[0].build.name);
					PlayerPrefs.Save();
				}

				// Example: with three builds on page 2, Next is disabled and Prev is enabled.
				btNextNotes.interactable = patchPage < onlineNews.builds.Length - 1;
				btPrevNotes.interactable = patchPage > 0;
			}
			else
			{
				btNextNotes.interactable = false;
				btPrevNotes.interactable = false;
			}
		}
	}
}
