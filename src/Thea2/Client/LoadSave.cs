/*
 * A save-game browser that lists saved games, deletes them, loads one, or shows the stored
 * end-of-game results. PreStart collects the save metadata. Opened during a game with exactly one
 * player, it uses GetSaveDatas(true) and switches to in-game mode. Opened with no game running, it
 * passes the "LoadSP" flag instead. OnStart binds SaveRowItem as the grid's row filler and
 * UpdateContinueButton as the selection callback. Every list change goes through UpdateList, which
 * redraws the grid and then re-evaluates the buttons. The Load button checks the save's version
 * and database hash before calling SaveManager.ManagedLoadSaveGame. Deleting a save removes it
 * from disk and from saveData before the grid is redrawn.
 */
using System;
using System.Collections.Generic;
using PrinoVio;
using Thea2.Common;
using Thea2.General;
using Thea2.Server;
using Thea2.Server.Save;
using UnityEngine;
using UnityEngine.UI;

namespace Thea2.Client
{
    public class LoadSave : ScreenBase
    {
        public Button btCancel;
        public Button btLoad;
        public Button btSeeResults;

        public TMPro.TextMeshProUGUI gameVersion;
        public GridItemManager savesGrid;

        private List<string> savePaths;
        /// <summary>
        /// The list the grid displays. Each entry's t1 is the save's metadata, and rows are
        /// numbered by their position in this list.
        /// </summary>
        private List<Multitype<double, SaveBlockMeta>> saveData;

        /// <summary>
        /// Set only when the screen opens inside a single-player game. Its negation is passed as
        /// the second argument of every load call.
        /// </summary>
        private bool ingameMode = false;

        public static SaveBlock saveToLoad = null;

        public LoadSave()
        {
        }

        public override System.Collections.IEnumerator PreStart()
        {
            yield return base.PreStart();

            savePaths = SaveManager.GetSavesFullPaths();
            if (FSMCoreGame.Get() != null)
            {
                // In-game mode needs exactly one player, and with any other count ingameMode stays
                // false.
                if (GameInstance.Get().GetPlayers().Count == 1)
                {
                    ingameMode = true;
                    saveData = SaveManager.GetSaveDatas(true);
                }
            }
            else
            {
                // The "LoadSP" dynamic flag picks which set of saves GetSaveDatas returns when no
                // game is running.
                saveData = SaveManager.GetSaveDatas(Globals.GetDynamicData<bool>("LoadSP"));
            }
        }

        public override void OnStart()
        {
            base.OnStart();

            btSeeResults.gameObject.SetActive(false);
            gameVersion.text = Localization.Get("UI_BUILD_VER", true) + DBVersionControl.GetGameVersion() + Environment.NewLine + Localization.Get("UI_DB_VER", true) + " " + DBVersionControl.GetDBVersion();

            // SaveRowItem fills each row, and selection changes re-run UpdateContinueButton so the
            // buttons follow the selected save.
            savesGrid.CustomDynamicItem(SaveRowItem, UpdateList);
            savesGrid.onSelectionChange = UpdateContinueButton;

            UpdateList();
        }

        void UpdateList()
        {
            // The buttons are re-evaluated after each redraw because the selected row may no
            // longer exist, for example after a delete.
            savesGrid.UpdateGrid(saveData);
            UpdateContinueButton();
        }

        void UpdateContinueButton(object o = null)
        {
            var selData = savesGrid.GetSelectedObject<Multitype<double, SaveBlockMeta>>();

            // Load is enabled whenever any row is selected.
            btLoad.interactable = (selData != null);

            // Both the results and the difficulty settings must be present, because the See
            // Results button rebuilds the end screen from the two together.
            if (selData != null && !String.IsNullOrEmpty(selData.t1.results) && !String.IsNullOrEmpty(selData.t1.diffSettings))
            {
                // Show See Results if saved with that data
                btSeeResults.gameObject.SetActive(true);
            }
            else
            {
                btSeeResults.gameObject.SetActive(false);
            }
        }

        void SaveRowItem(GameObject item, object source, object data, int index)
        {
            var sourceData = source as Multitype<double, SaveBlockMeta>;
            // Row numbers are 1-based, so the first entry in saveData shows "1".
            int pos = saveData.IndexOf(sourceData) + 1;

            TMPro.TextMeshProUGUI tf = GameObjectUtils.FindByNameGetComponent<TMPro.TextMeshProUGUI>(item, "SaveNumber");
            tf.text = pos.ToString();

            tf = GameObjectUtils.FindByNameGetComponent<TMPro.TextMeshProUGUI>(item, "SaveName");
            tf.text = sourceData.t1.saveName;

            tf = GameObjectUtils.FindByNameGetComponent<TMPro.TextMeshProUGUI>(item, "SaveDate");
            tf.text = sourceData.t1.saveDate;

            tf = GameObjectUtils.FindByNameGetComponent<TMPro.TextMeshProUGUI>(item, "Turn");
            tf.text = sourceData.t1.turn.ToString();

            tf = GameObjectUtils.FindByNameGetComponent<TMPro.TextMeshProUGUI>(item, "GameVersion");
            tf.text = Localization.Get("UI_MADE_IN_GAME_VER", true) + sourceData.t1.gameVersionID;

            Button delete = GameObjectUtils.FindByNameGetComponent<Button>(item, "ButtonDelete");
            if (delete != null)
            {
                delete.gameObject.SetActive(true);
                // Clearing old listeners first means a row that is filled again still holds a
                // single delete handler.
                delete.onClick.RemoveAllListeners();
                delete.onClick.AddListener(() =>
                {
                    // The delete runs only from the confirm callback. It removes the save through
                    // SaveManager, drops it from saveData, and redraws the list.
                    PopupGeneral.OpenPopup(this, "UI_WARNING", "UI_SAVE_DELETE_WARNING", "UI_CONFIRM",
                    (o) =>
                    {
                        SaveManager.Get().DeleteSaveGame(sourceData.t1);
                        saveData.Remove(sourceData);
                        UpdateList();
                    },
                    "UI_CANCEL");
                });
            }
        }

        protected override bool ButtonClick(Selectable s)
        {
            // The base class gets the first chance to handle the click, and a true result from it
            // ends handling here.
            if (base.ButtonClick(s)) return true;

            if (s == btLoad)
            {
                var data = savesGrid.GetSelectedObject<Multitype<double, SaveBlockMeta>>();

                // Saves with a gameVersionID below 476 are refused outright, and the popup offers
                // only Cancel.
                if (data.t1.gameVersionID < 476)
                {
                    string message = Localization.Get("UI_SAVE_GAME_VER_INCOMPATIBLE", true);

                    PopupGeneral.OpenPopup(this, "UI_WARNING", message, "UI_CANCEL");
                    return true;
                }

                // A database hash mismatch only warns. The popup shows the save's hash and the
                // current one, and the player may still load anyway.
                if (data.t1.databaseHash != DataBase.databaseHash.storage)
                {
                    string message = Localization.Get("UI_SAVE_INCOMPATIBLE", true);
                    message += " " + data.t1.databaseHash + Environment.NewLine + Localization.Get("UI_DB_VER", true) + " " + DataBase.databaseHash.storage;

                    PopupGeneral.OpenPopup(this, "UI_WARNING", message, "UI_LOAD_ANYWAY", (o) =>
                    {
                        SaveManager.Get().ManagedLoadSaveGame(data.t1, (ingameMode != true));
                    }, "UI_CANCEL");
                }
                else
                {
                    // The second argument is true unless the screen was opened in in-game mode.
                    SaveManager.Get().ManagedLoadSaveGame(data.t1, (ingameMode != true));
                }
            }
            else if (s == btSeeResults)
            {
                var item = savesGrid.GetSelectedObject<Multitype<double, SaveBlockMeta>>();

                // Results and difficulty settings are stored as base64-encoded protobuf. If either
                // cannot be rebuilt, an unreadable-results popup is shown instead.
                NOEndGame results = ProtobufTools.ReconstructFromProtobufAsBase64<NOEndGame>(item.t1.results);
                var diffSettings = ProtobufTools.ReconstructFromProtobufAsBase64<NOGameDifficultySettings>(item.t1.diffSettings);

                if (results != null && diffSettings != null)
                {
                    // The local difficulty is applied to the results before they fill the EndGame
                    // screen.
                    results.SetLocalDiff(diffSettings);

                    EndGame screen = UIManager.GetOrOpen<EndGame>(UIManager.Layer.Popup, this);
                    screen.Fill(results);
                }
                else
                {
                    PopupGeneral.OpenPopup(this, "UI_WARNING", "UI_RESULTS_NOT_READABLE", "UI_OK");
                }
            }
            else if (s == btCancel)
            {
                UIManager.Close(this);
                // The screen closes first, then "Back" is sent to the game state machine.
                GameFSM.SendEvent("Back");
            }

            // Any button that reaches this point counts as handled, even one that matched no
            // branch.
            return true;
        }

        /// <summary>
        /// Deletes the selected save without asking for confirmation, using the same three steps as
        /// a row's delete button. A row must be selected.
        /// </summary>
        public void ClaimSelectedSave()
        {
            var selData = savesGrid.GetSelectedObject<Multitype<double, SaveBlockMeta>>();

            SaveManager.Get().DeleteSaveGame(selData.t1);
            saveData.Remove(selData);
            UpdateList();
        }
    }
}
