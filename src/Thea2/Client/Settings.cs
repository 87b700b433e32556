/*
 * Options screen for audio, video and gameplay settings, plus a picker for the preferred game
 * database. Each setting is stored in PlayerPrefs under its Setting enum name and read through
 * static caches, so a value loads once and every write saves at once. OnStart binds the controls
 * through the Configure overloads and the vsync and FPS dropdowns. The database list writes the
 * chosen hash to "PreferredDatabase" and offers to quit when it changes. Closing applies the
 * anti-aliasing and supersampling choices, and UpdateState holds key combinations that unlock or
 * clear achievements.
 */
using UnityEngine;
using UnityEngine.UI;

using System.Collections;
using System.Collections.Generic;

using PrinoVio;
using Thea2.Common;
using Thea2.General;

using PlayerProfile = Thea2.Common.PlayerProfile;

namespace Thea2.Client {
    public class Settings : GameSMScreen {
        /// <summary>
        /// The value is used as QualitySettings.vSyncCount: OFF=0, VSYNC_2=2 frames per sync,
        /// VSYNC_1=1. The dropdown lists them by value, so its index is the value too.
        /// </summary>
        private enum VSync {
            UI_OFF,
            UI_VSYNC_2 = 2,
            UI_VSYNC_1 = 1,
        }
        /// <summary>
        /// Each value is assigned to Application.targetFrameRate and stored as the FPSLimit
        /// setting.
        /// </summary>
        private enum FPSLimit {
            UI_OFF = 0,
            UI_60 = 60,
            UI_30 = 30,
        }

        /// <summary>
        /// ToString of each member is the PlayerPrefs key for that setting.
        /// </summary>
        public enum Setting {
            MasterAudio,
            MusicAudio,
            SFXAudio,
            VOAudio,
            AmbienOcclusion,
            AntiAliasing,
            SuperSampling,
            VSync,
            FPSLimit,
            AutoEndTurn,
            MAX
        }

        public Slider masterVolume;
        public Slider musicVolume;
        public Slider sfxVolume;
        public Slider voiceoverVolume;

        public Toggle ambientOcclusion;
        public Toggle antiAliasing;
        public Toggle superSampling;
        public DropDownFilters vsync;
        public DropDownFilters limitFPS;
        public Toggle challengeAutoEndTurn;
        public DropDownFilters language;

        public Slider foodAlertThreshold;
        public Slider fuelAlertThreshold;
        public Slider hpAlertThreshold;

        public TMPro.TextMeshProUGUI foodAlertThresholdLabel;
        public TMPro.TextMeshProUGUI fuelAlertThresholdLabel;
        public TMPro.TextMeshProUGUI hpAlertThresholdLabel;

        public Button resetHelp;

        public GridItemManager dbItems;

        public Toggle forceOldCache;
        public Toggle enableDevConsole;

        public Toggle tabGameplay;
        public Toggle tabAudio;
        public Toggle tabVideo;

        static bool loaded = false;
        /// <summary>
        /// Static caches shared by every Settings instance; a key that is missing is filled from
        /// PlayerPrefs or the default on first read.
        /// </summary>
        static Dictionary<Setting, float> settingsF = new Dictionary<Setting, float>();
        static Dictionary<Setting, int> settingsI = new Dictionary<Setting, int>();

        string gameVer;

        public override void OnStart() {
            base.OnStart();

            // Volumes are stored as fractions and shown multiplied by 100: a stored 0.8 shows as
            // 80, and moving the slider to 50 stores 0.5. When nothing is saved, GetFloat's
            // default of 1 shows 100.
            Configure(masterVolume, Setting.MasterAudio, 100);
            Configure(musicVolume, Setting.MusicAudio, 100);
            Configure(sfxVolume, Setting.SFXAudio, 100);
            Configure(voiceoverVolume, Setting.VOAudio, 100);

            // Toggles are stored as 1 or 0; auto end turn defaults to off, the others to on.
            Configure(antiAliasing, Setting.AntiAliasing, 1);
            Configure(superSampling, Setting.SuperSampling, 1);
            Configure(challengeAutoEndTurn, Setting.AutoEndTurn, 0);

			UpdateVSync ();

			UpdateRefreshrate ();
			// The FPS limit row, which is the dropdown's parent, is visible only while vsync is
			// off. VSync defaults to 1, so the row is hidden when nothing is saved.
			limitFPS.transform.parent.gameObject.SetActive(GetIntegral(Setting.VSync, 1) == (int)VSync.UI_OFF);

            // A close button handler is added only when the HUD layer is open.
            if (UIManager.IsOpen<HUD>(UIManager.Layer.HUD))
            {
                Button close = GameObjectUtils.FindByNameGetComponent<Button>(gameObject, "ButtonClose");
                close.onClick.AddListener(() =>
                {
                    UIManager.Close(this);
                });
            }
            dbItems.CustomDynamicItem(DBItem, UpdateDatabaseGrid);
            // After confirmation, the default entry deletes the "PreferredDatabase" key and any
            // other entry stores its hash string. A restart is offered only when the stored value
            // actually changes.
            dbItems.onSelectionChange += (object obj) => {
                DBVersionRecord target = dbItems.GetObjectForSelectable<DBVersionRecord>(obj as Toggle);

                PopupGeneral.OpenPopup(this, "UI_WARNING", "UI_CONFIRM_DB_SWITCH", "UI_CONFIRM", (o) => {
                    bool requiredRestart = false;

                    if (target.abstractForDefault)
                    {
                        // Defult
                        if (PlayerPrefs.HasKey("PreferredDatabase"))
                        {
                            PlayerPrefs.DeleteKey("PreferredDatabase");
                            requiredRestart = true;
                        }
                    } else {
                        // DatabaseVersion
                        string dbHash = target.dbHash.storage.ToString();
                        if (!PlayerPrefs.HasKey("PreferredDatabase") || PlayerPrefs.GetString("PreferredDatabase") != dbHash)
                        {
                            PlayerPrefs.SetString("PreferredDatabase", dbHash);
                            requiredRestart = true;
                        }
                    }

                    if (requiredRestart)
                    {
                        // Saved before the quit prompt so the choice persists if the player exits.
                        PlayerPrefs.Save();
                        PopupGeneral.OpenPopup(this, "UI_WARNING", "UI_THIS_CHANGE_REQUIRES_RESTART", "UI_EXIT_GAME", (k) => {
                            Application.Quit();
                        }, "UI_STAY_IN_GAME");
                    }
                    else
                    {
                        PopupGeneral.OpenPopup(this, "UI_INFO", "UI_CURENT_DB_NO_CHANGE_NEEDED", "UI_OK");
                    }

                }, "UI_CANCEL");
            };


            // gameVer is read before UpdateDatabaseGrid because DBItem shows it on the default
            // row.
            gameVer = DBVersionControl.GetGameVersion();
            UpdateDatabaseGrid();


            // Existing listeners are cleared so only one reset handler is attached.
            resetHelp.onClick.RemoveAllListeners();
            resetHelp.onClick.AddListener(() => {
                PlayerProfile.ResetTutorials();
                PopupGeneral.OpenPopup(this, "UI_INFORMATION", "UI_TUTORIALS_RESET", "UI_OK");
            });
        }

        public override void UpdateState() {
            base.UpdateState();

            // Holding F2, F3 or F4 picks the base 0, 10 or 20, and releasing digit i unlocks
            // achievement base + i; F4 wins over F3. F3 with 5 unlocks 15, and ids of 28 or more
            // stop the loop. Holding F2, F3 and F4 while releasing F5 clears achievements through
            // Steam.
            bool f2Held = Input.GetKey(KeyCode.F2);
            bool f3Held = Input.GetKey(KeyCode.F3);
            bool f4Held = Input.GetKey(KeyCode.F4);

            if (f2Held || f3Held || f4Held) {
                for (int i = 0; i < 10; ++i) {
                    KeyCode kc = KeyCode.Alpha0 + i;
                    if (Input.GetKeyUp(kc)) {
                        int ach = 0;
                        ach = f3Held ? 10 : ach;
                        ach = f4Held ? 20 : ach;
                        ach = ach + i;
                        if (ach >= 28) break;
                        PlayerProfile.selectedProfile.UnlockAchievement((AchievementsManager.Achievement)ach);
                    }
                }
            }

            if (f2Held && f3Held && f4Held && Input.GetKeyUp(KeyCode.F5)) {
                SteamManager.Instance.ForceClearAchievements();
            }
        }

        public override IEnumerator Closing() {

            ApplyVisualSettings();
            yield return base.Closing();
        }

        /// <summary>
        /// The toggle is on only when the stored value is exactly 1, and every change writes 1 or 0
        /// at once.
        /// </summary>
        public void Configure(Toggle toggle, Setting s, int def = 1) {
            toggle.isOn = (GetIntegral(s, def) == 1);
            toggle.onValueChanged.AddListener((v) => {
                SetFromInteger(s, (v) ? 1 : 0);
            });
        }

        public void Configure(Slider slider, Setting s, int scale) {
            slider.value = GetFloat(s) * scale;
            // The slider value is divided by scale, so the stored value stays a fraction.
            slider.onValueChanged.AddListener((v) => {
                SetFromFloat(s, v / scale);
            });
        }

		/// <summary>
		/// Updates the cache and PlayerPrefs together and saves on every call.
		/// </summary>
		static void SetFromFloat (Setting s, float v) {
			settingsF [s] = v;
			PlayerPrefs.SetFloat (s.ToString (), v);
			PlayerPrefs.Save ();
		}

		static void SetFromInteger (Setting s, int v) {
			settingsI [s] = v;
			PlayerPrefs.SetInt (s.ToString (), v);
			PlayerPrefs.Save ();
		}

		/// <summary>
		/// The first call for a key caches either the saved value or def, but def is not written to
		/// PlayerPrefs. Later calls return the cached value whatever def they pass.
		/// </summary>
		public static float GetFloat (Setting s, float def = 1f) {
			if (!settingsF.ContainsKey (s)) {
				if (PlayerPrefs.HasKey (s.ToString ())) {
					settingsF [s] = PlayerPrefs.GetFloat (s.ToString ());
				} else {
					settingsF [s] = def;
				}
			}
			return settingsF [s];
		}

		public static int GetIntegral (Setting s, int def = 1) {
			if (!settingsI.ContainsKey (s)) {
				if (PlayerPrefs.HasKey (s.ToString ())) {
					settingsI [s] = PlayerPrefs.GetInt (s.ToString ());
				} else {
					settingsI [s] = def;
				}
			}
			return settingsI [s];
		}

		/// <summary>
		/// Supersampling toggles the SSAA component on the main camera. The stored anti-aliasing
		/// flag times 4 sets MSAA, so 1 gives 4 samples and 0 disables it.
		/// </summary>
		public static void ApplyVisualSettings () {
			var ssaa = Camera.main.GetComponent<MadGoat_SSAA.MadGoatSSAA> ();
			ssaa.enabled = (GetIntegral (Setting.SuperSampling, 1) == 1);
			QualitySettings.antiAliasing = GetIntegral (Setting.AntiAliasing, 1) * 4;
		}

        void UpdateDatabaseGrid()
        {
            // Versions are sorted oldest first by creation time, and a synthetic default record is
            // placed at index 0.
            var versions = new List<DBVersionRecord>(DBVersionControl.GetAvaliableVersions());
            versions.Sort((a,b) => a.creationTime.CompareTo(b.creationTime));
            DBVersionRecord defaultOption = new DBVersionRecord();
            defaultOption.abstractForDefault = true;
            versions.Insert(0, defaultOption);
            dbItems.UpdateGrid<DBVersionRecord>(versions);
        }
        void UpdateVSync() {
			vsync.SetOptions (typeof (VSync), true, true, true);
			vsync.SelectOption (GetIntegral (Setting.VSync, 1));
			// The option text is parsed back to a VSync name, so the dropdown options must be the
			// enum member names.
			vsync.onChange += (o) => {
				VSync selected = (VSync)System.Enum.Parse(typeof(VSync), o.ToString());
				QualitySettings.vSyncCount = (int)selected;
                limitFPS.transform.parent.gameObject.SetActive(selected == VSync.UI_OFF);
				SetFromInteger(Setting.VSync, (int)selected);
			};
		}

		void UpdateRefreshrate() {
			limitFPS.SetOptions(typeof (FPSLimit), true, true, true);
			// Unlike vsync, the stored integer is cast to FPSLimit and the option is selected by
			// enum value.
			limitFPS.SelectOption((FPSLimit)GetIntegral(Setting.FPSLimit, 1));
			limitFPS.onChange += (o) => {
				FPSLimit selected = (FPSLimit)System.Enum.Parse(typeof(FPSLimit), o.ToString());
				Application.targetFrameRate = (int)selected;
				SetFromInteger(Setting.FPSLimit, (int)selected);
			};
		}

        /// <summary>
        /// The default row shows the running game version and a localized default label with no
        /// delete button. Other rows show the hash ID and creation date, and their delete button
        /// confirms, removes the record and rebuilds the grid.
        /// </summary>
        void DBItem(GameObject item, object source, object data, int index)
        {
            DBVersionRecord meta = source as DBVersionRecord;
            DBListItem listItem = item.GetComponent<DBListItem>();

            if (meta.abstractForDefault) {
                listItem.gameVersion.text = gameVer;
                listItem.databaseVersion.text = Localization.Get("UI_DEFAULT");
                listItem.databaseDate.text = string.Empty;
                listItem.deleteEntry.onClick.RemoveAllListeners();
                listItem.deleteEntry.gameObject.SetActive(false);
            } else {
                listItem.gameVersion.text = meta.gameVersion;
                listItem.databaseVersion.text = "ID: " + meta.dbHash.storage.ToString();
                listItem.databaseDate.text = meta.GetCreationDate();

                listItem.deleteEntry.gameObject.SetActive(true);
                // Listeners are cleared before adding, so a row rendered again carries only one
                // delete handler.
                listItem.deleteEntry.onClick.RemoveAllListeners();
                listItem.deleteEntry.onClick.AddListener(() => {
                    PopupGeneral.OpenPopup(this, "UI_WARNING", "UI_CONFIRM_DB_DELETE","UI_CONFIRM", (o) => {
                        DBVersionControl.RemoveRecord(meta);
                        UpdateDatabaseGrid();
                    }, "UI_CANCEL");
                });
            }
        }
    }
}
