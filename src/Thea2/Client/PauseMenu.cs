/*
 * Runs the in-game pause menu. It shows the build and database versions, enables buttons by host
 * role, save setting and player count, and routes each button to closing, saving and quitting, or
 * opening another screen. On the host, quitting first saves under a slot chosen by player count,
 * then sends the exit event in every case.
 */
using Steamworks;
using PrinoVio;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Thea2.Server;
using Thea2.General;
using Thea2.Common;

namespace Thea2.Client
{
    public class PauseMenu : ScreenBase {

        public Button btResume;
        public Button btSettings;
        public Button btQuitToMenu;
        public Button btLoad;
        public Button btSave;
        public Button viewSummary;

        public override void OnStart()
        {
            base.OnStart();
            UnlockButtons();
            var ver = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(gameObject, "Version");
            ver.text = Localization.Get("UI_BUILD_VER") + (DBVersionControl.GetGameVersion()) + System.Environment.NewLine +
                Localization.Get("UI_DB_VER") + " " + (DBVersionControl.GetDBVersion());

            if (RootNetworkManager.IsMaster()) ////if your a client then your actually still running your own world ready for a fallback
                btQuitToMenu.gameObject.GetComponentInChildren<TextMeshProUGUI>().text = Localization.Get("UI_SAVE_AND_QUIT");
        }

        /// <summary>
        /// Only the quit path returns true; resume and the screen-opening buttons fall through to
        /// return false.
        /// </summary>
        protected override bool ButtonClick(Selectable s)
        {

            if(base.ButtonClick(s))return true;

            if (s == btResume)
            {
                UIManager.Close(this);
            }

            if (s == btQuitToMenu)
            {
                // The host saves before exiting: more than one player ID uses the SaveOnQuit_MP
                // slot, otherwise SaveOnQuit. If the player list or its IDs are null, no save runs
                // and an error popup opens instead; a save exception is shown the same way.
                if (RootNetworkManager.IsMaster())
                {
                    System.Exception ex = null;
                    if (ConnectionManager.GetPlayerList() != null && ConnectionManager.GetPlayerList().playerIDs != null)
                    {
                        if (ConnectionManager.GetPlayerList().playerIDs.Count > 1)
                        {
                            ex = SaveManager.Get().SaveGame(GameInstance.Get().gameUniqueID, "SaveOnQuit_MP");
                        }
                        else
                        {
                            ex = SaveManager.Get().SaveGame(GameInstance.Get().gameUniqueID, "SaveOnQuit");
                        }
                    }
                    else
                    {
                        PopupGeneral.OpenPopup(this, "UI_ERROR", "Saving errors", "UI_OK");
                    }

                    if (ex != null)
                    {
                        PopupGeneral.OpenPopup(this, "UI_ERROR", ex.ToString(), "UI_OK");
                    }
                    // The exit event is sent whether or not the save or the popup happened.
                    GameFSM.SendEvent("ExitToMM");
                }

                else
                {
                    // A non-host exits without saving.
                    GameFSM.SendEvent("ExitToMM");
                }

                return true;
            }
            if (s == btSettings)
            {
                UIManager.Open<Settings>(UIManager.Layer.Popup);
            }
            else if (s == btSave)
            {
                UIManager.Open<Save>(UIManager.Layer.Popup);
            }
            else if (s == btLoad)
            {
                UIManager.Open<LoadSave>(UIManager.Layer.Popup);
            }
            else if (s == viewSummary)
            {
                var ev = new NOCSRequestSummary();
                PhotonManager.SendToServer(ev);
            }

            return false;
        }

        private void LockButtons()
        {
            btResume.interactable = false;
            btSettings.interactable = false;
            btQuitToMenu.interactable = false;
            btLoad.interactable = false;
            btSave.interactable = false;
            viewSummary.interactable = false;
        }

        /// <summary>
        /// Resume, settings, quit and summary are always enabled. Save needs this side to be master
        /// and the difficulty value UI_ALLOW_SAVES to equal 0. Load also needs exactly one player,
        /// so a master with the value 0 and two players can save but not load.
        /// </summary>
        private void UnlockButtons()
        {
            btResume.interactable = true;
            btSettings.interactable = true;
            btQuitToMenu.interactable = true;
            var canManage = PhotonManager.IsMaster() && NOGameDifficultySettings.GetInt("UI_ALLOW_SAVES") == 0;
            btLoad.interactable = canManage && GameInstance.Get().GetPlayers().Count == 1;
            btSave.interactable = canManage;
            viewSummary.interactable = true;
        }
    }
}
