using System;
using System.Collections.Generic;
using PrinoVio;
using Thea2.Common;
using Thea2.General;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Thea2.Client
{
    /// <summary>
    /// Difficulty settings screen, and the base of Lobby. optionsGrid gets one row per option of
    /// DIFFICULTY-BASE: its "Title" label and a "Dropdown" (DropDownFilters) listing the option's
    /// settings, preselected from NOGameDifficultySettings.current. A choice is stored with
    /// NOGameDifficultySettings.SetValue; ButtonPreset1..3 apply the defaults of that difficulty
    /// level. scoreLabel shows the score multiplier. When the settings change on the master they
    /// are sent to every player. A player who is not the master only sees the settings (they come
    /// from the master, through DiffChanged), and LockDifficulyChanges freezes them for everyone
    /// (a loaded game keeps its own). Advance and Back (GameSMScreen) leave the screen.
    /// </summary>
    public class Difficulty : GameSMScreen
    {
        public GridItemManager optionsGrid;
        public TextMeshProUGUI scoreLabel;

        private bool locked;

        public override void OnStart()
        {
            base.OnStart();

            if (NOGameDifficultySettings.current == null)
            {
                NOGameDifficultySettings.Create();
            }

            // The server, and with it the settings in use, lives on the master.
            if (!PhotonManager.IsMaster())
            {
                locked = true;
            }

            if (optionsGrid != null)
            {
                optionsGrid.CustomDynamicItem(OptionItem);
            }

            UpdateScreen();
        }

        /// <summary>
        /// Listener for received NOGameDifficultySettings (which are already current), and the
        /// refresh called with (null, null) while none have arrived.
        /// </summary>
        protected void DiffChanged(object sender, object e)
        {
            if (NOGameDifficultySettings.current == null)
            {
                NOGameDifficultySettings.Create();
            }
            UpdateScreen();
        }

        /// <summary>Makes every setting read-only from now on.</summary>
        protected void LockDifficulyChanges()
        {
            if (locked)
            {
                return;
            }
            locked = true;
            UpdateScreen();
        }

        protected override bool ButtonClick(Selectable s)
        {
            if (base.ButtonClick(s))
            {
                return true;
            }

            switch (s.name)
            {
                case "ButtonPreset1":
                    ApplyPreset(1);
                    return true;
                case "ButtonPreset2":
                    ApplyPreset(2);
                    return true;
                case "ButtonPreset3":
                    ApplyPreset(3);
                    return true;
                default:
                    return false;
            }
        }

        private void ApplyPreset(int level)
        {
            if (locked || NOGameDifficultySettings.current == null)
            {
                return;
            }
            NOGameDifficultySettings.SetDefaults(level);
            UpdateScreen();
            SendSettings();
        }

        /// <summary>The master shares every change with the other players.</summary>
        private void SendSettings()
        {
            if (PhotonManager.IsMaster())
            {
                PhotonManager.SendToAllPlayers(NOGameDifficultySettings.current);
            }
        }

        private static global::DBDef.Difficulty GetBase()
        {
            return Globals.GetInstanceFromDB<global::DBDef.Difficulty>("DIFFICULTY-BASE");
        }

        private void UpdateScreen()
        {
            global::DBDef.Difficulty base_ = GetBase();
            if (base_ == null || base_.options == null || NOGameDifficultySettings.current == null)
            {
                Debug.LogError("[ERROR]DIFFICULTY-BASE not found in database");
                return;
            }

            if (optionsGrid != null)
            {
                optionsGrid.UpdateGrid(new List<global::DBDef.DifficultyOption>(base_.options));
            }

            UpdateScore();

            for (int i = 1; i <= 3; ++i)
            {
                Selectable preset;
                if (GetSelectables().TryGetValue("ButtonPreset" + i, out preset) && preset != null)
                {
                    preset.interactable = !locked;
                }
            }
        }

        private void UpdateScore()
        {
            if (scoreLabel != null && NOGameDifficultySettings.current != null)
            {
                // For example "Difficulty 75%".
                scoreLabel.text = Localization.Get("UI_DIFFICULTY") + " " + NOGameDifficultySettings.GetCurentScoreMultiplier() + "%";
            }
        }

        /// <summary>Fills one option row: its title and its dropdown of settings.</summary>
        private void OptionItem(GameObject item, object source, object data, int index)
        {
            global::DBDef.DifficultyOption option = source as global::DBDef.DifficultyOption;
            global::DBDef.Difficulty base_ = GetBase();
            if (option == null || base_ == null || NOGameDifficultySettings.current == null)
            {
                return;
            }
            int optionIndex = Array.IndexOf(base_.options, option);
            List<int> settings = NOGameDifficultySettings.current.settings;
            if (optionIndex < 0 || settings == null || optionIndex >= settings.Count)
            {
                return;
            }

            TextMeshProUGUI title = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "Title");
            if (title != null)
            {
                title.text = Localization.Get(option.title);
            }

            DropDownFilters dropdown = GameObjectUtils.FindByNameGetComponent<DropDownFilters>(item, "Dropdown");
            if (dropdown == null)
            {
                return;
            }

            // onChange is detached while the options are filled and preselected, so the
            // preselection is not taken for a choice.
            dropdown.onChange = null;
            List<string> names = new List<string>();
            if (option.setting != null)
            {
                foreach (var setting in option.setting)
                {
                    names.Add(setting != null ? Localization.Get(setting.title) : "");
                }
            }
            dropdown.SetOptions(names);
            dropdown.SelectOption(settings[optionIndex], true);

            foreach (Selectable s in item.GetComponentsInChildren<Selectable>(true))
            {
                s.interactable = !locked;
            }

            if (!locked)
            {
                dropdown.onChange = delegate (object o)
                {
                    int chosen = dropdown.GetSelectionNR();
                    List<int> now = NOGameDifficultySettings.current != null ? NOGameDifficultySettings.current.settings : null;
                    if (locked || chosen < 0 || now == null || optionIndex >= now.Count || now[optionIndex] == chosen)
                    {
                        return;
                    }
                    NOGameDifficultySettings.SetValue(option.title, chosen);
                    // Only the score changes; the rows already show the choice.
                    UpdateScore();
                    SendSettings();
                };
            }
        }
    }
}
