/*
 * Lets the player choose a connection type, cloud region, server name, password and IP address,
 * saves those choices in PlayerPrefs and moves the game state machine on. Starting fills the
 * version label and the dropdowns, restores the last saved values through
 * RecoverSettingsFromPlayerPrefs, and then registers for connection-error and disconnect events.
 * On Continue, ButtonClick writes the settings back and makes cGroup non-interactable. The two
 * event handlers make it interactable again and show an error popup. Only a Join instance saves
 * and restores the IP field. The file also holds ExampleScreen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using PrinoVio;
using Thea2.Common;
using Thea2.General;
using UnityEngine.UI;

namespace Thea2.Client
{
    /// <summary>
    /// A screen whose only own member is a gridItemManager reference; any behaviour comes from
    /// ScreenBase.
    /// </summary>
    public class ExampleScreen : ScreenBase
    {
        public GridItemManager gridItemManager;
    }

    public class ConnectionScreen : ScreenBase
    {
        public DropDownFilters connectionType;
        public DropDownFilters region;
        public TMPro.TMP_InputField ipPort;
        public TMPro.TMP_InputField serverName;
        public TMPro.TMP_InputField serverPassword;

        protected bool host = false;
        
        /// <summary>
        /// Waits for base.Starting to finish before filling the widgets here; event listeners are
        /// registered last, after the saved settings have been restored.
        /// </summary>
        public override System.Collections.IEnumerator Starting()
        {
            yield return base.Starting();

            {
                TMPro.TextMeshProUGUI version = GameObjectUtils.FindByNameGetComponent<TMPro.TextMeshProUGUI>(gameObject, "Version");
                string ver = DBVersionControl.GetGameVersion();
                // Builds two lines: the localized build label with the game version, then the
                // localized DB label with the localized form of the "DB version" dynamic value.
                version.text = Localization.Get("UI_BUILD_VER") + ver + System.Environment.NewLine +
                               Localization.Get("UI_DB_VER") + " " + Localization.Get( Globals.GetDynamicData<string>("DB version"));
            }

            #region servers
            string[] names = null;

            // Debug builds offer two connection types and other builds only the first. Option 0 is
            // the same entry in both, and RecoverSettingsFromPlayerPrefs selects it.
            if (Debug.isDebugBuild)
            {
                names = new string[]
                {
                    Localization.Get("UI_MILETRO_PHOTON_CLOUD"),
                    Localization.Get("UI_SELF_HOSTED_SERVER")
                };
            }
            else
            {
                names = new string[]
                {
                    Localization.Get("UI_MILETRO_PHOTON_CLOUD"),
                };
            }

            connectionType.SetOptions(names, true);
            // The region options come from CloudRegionCode. ButtonClick parses the selected text
            // back with Enum.Parse, so these option texts have to stay the enum member names.
            region.SetOptions(typeof(CloudRegionCode), false, true, false);
            #endregion

            // Keeps the "Server Name" dynamic value in step with the field whenever the user
            // finishes editing it.
            serverName.onEndEdit.AddListener((string s) =>
            {
                Globals.SetDynamicData<string>("Server Name", serverName.text);
            });
            RecoverSettingsFromPlayerPrefs();


            MHEventSystem.RegisterListener(EventNames.ConnectionError, ConnectionError, this);
            MHEventSystem.RegisterListener(EventNames.DisconnectedFromPhoton, Disconnect, this);
            
            
       }

        private void RecoverSettingsFromPlayerPrefs()
        {
            Debug.Log("Host type NOT remembered: Set 0");
            // The connection type always starts at option 0; the HostType value saved on Continue
            // is not read back here.
            connectionType.SelectOption(0, false);

            if (PlayerPrefs.HasKey("HostRegion"))
            {
                // Continue writes HostRegion with SetInt, so it is read back as the enum's
                // integer value and turned into its name.
                region.SelectOption(((CloudRegionCode)PlayerPrefs.GetInt("HostRegion")).ToString(), false);
            }
            else
            {
                // With no saved region, the entry named after CloudRegionCode.none is selected.
                region.SelectOption(CloudRegionCode.none.ToString(), false);
            }

            if (PlayerPrefs.HasKey("HostName"))
            {
                string name = PlayerPrefs.GetString("HostName");
                serverName.text = name;
                // Assigning text from code does not raise onEndEdit, so the restored name is also
                // copied into the dynamic value here.
                Globals.SetDynamicData<string>("Server Name", name);
            }

            if (PlayerPrefs.HasKey("HostPass"))
            {
                serverPassword.text = PlayerPrefs.GetString("HostPass");
            }

            // Only a Join screen restores the saved IPJoin address; other screens load a key that
            // this class never writes.
            if (this is Join)
            {
                if (PlayerPrefs.HasKey("IPJoin"))
                {
                    ipPort.text = PlayerPrefs.GetString("IPJoin");
                }
            }
            else
            {
                ipPort.text = PlayerPrefs.GetString("IGNORE");
            }
        }

        protected override bool ButtonClick(Selectable s)
        {
            bool result = base.ButtonClick(s);

            // Matches on the GameObject name of the clicked control; for any other name, the
            // result of base.ButtonClick is returned unchanged.
            switch (s.name)
            {
                case "ButtonBack":
                    {
                        GameFSM.SendEvent("Back");
                        result = true;
                        break;
                    }

                case "ButtonContinue":
                    {
                        // An empty server name blocks Continue: a warning popup opens, nothing is
                        // saved and the state machine is not advanced.
                        if (string.IsNullOrEmpty(serverName.text))
                        {
                            PopupGeneral.OpenPopup(this,
                                "UI_WARNING",
                                "UI_SET_SERVER_NAME",
                                "UI_OK",
                                null,
                                null,
                                null,
                                null,
                                null);
                            result = true;
                        }
                        else
                        {
                            // Blocks further clicks; in this class only ConnectionError and
                            // Disconnect make cGroup interactable again.
                            cGroup.interactable = false;
                            int index = 0;
                            string cloudRegion = region.GetSelection();
                            // Converts the selected option text back into its CloudRegionCode
                            // value for SetInt; an empty selection stores 0.
                            if (!string.IsNullOrEmpty(cloudRegion))
                                index = (int)(CloudRegionCode)Enum.Parse(typeof(CloudRegionCode), cloudRegion);
                            
                            PlayerPrefs.SetInt("HostRegion", index);
                            PlayerPrefs.SetInt("HostType", connectionType.GetSelectionNR());
                            PlayerPrefs.SetString("HostName", serverName.text);
                            PlayerPrefs.SetString("HostPass", serverPassword.text);

                            if (this is Join)
                            {
                                PlayerPrefs.SetString("IPJoin", ipPort.text);
                            }

                            // Writes the preferences to disk now instead of waiting for the
                            // application to quit.
                            PlayerPrefs.Save();

                            GameFSM.SendEvent("Advance");
                            result = true;
                        }
                        break;
                    }
            }

            return result;
        }

        /// <summary>
        /// Handles EventNames.ConnectionError: unlocks the screen so the player can try again, and
        /// appends the event data to the popup message.
        /// </summary>
        private void ConnectionError(object go, object data)
        {
            cGroup.interactable = true;
            PopupGeneral.OpenPopup(
                null,
                "Error",
                "Photon Connection Error: " + data,
                "Ok",
                null,
                null,
                null,
                null,
                null);
        }

        /// <summary>
        /// Handles EventNames.DisconnectedFromPhoton: unlocks the screen and shows a fixed
        /// interruption message.
        /// </summary>
        private void Disconnect(object go, object data)
        {
            cGroup.interactable = true;
            PopupGeneral.OpenPopup(
                null,
                "Error",
                "Photon Connection Interrupted! ",
                "Ok",
                null,
                null,
                null,
                null,
                null);
        }
    }
}
