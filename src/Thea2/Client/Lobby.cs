/*
 * A multiplayer lobby screen, built on the Difficulty screen, that shows up to five players and
 * their compatibility with the host. OnStart hides all slots, registers for disconnects, screen
 * closes, player lists and lobby advance, then sends the local content hashes and a request for
 * the player list to the server. Each NOPLayerList that arrives redraws the slots. In a new game
 * it also sends the profile's preferred god if the player has none, and it locks buttons according
 * to the ready state. In a loaded game, god selection and difficulty changes stay locked. A player
 * counts as compatible when their game and database hashes match the host's. This drives the
 * ok/warning buttons and the status panel.
 */
using System;
using System.Collections.Generic;
using PrinoVio;
using Thea2.Common;
using Thea2.General;
using UnityEngine;
using UnityEngine.UI;

namespace Thea2.Client
{
    public class Lobby : Difficulty
    {
        public GameObject status;
        public GameObject gameOk;
        public GameObject gameWarning;
        public GameObject databaseOk;
        public GameObject databaseWarning;
        public GameObject modulesOk;
        public GameObject modulesWarning;
        public TMPro.TextMeshProUGUI gameVersion;
        public TMPro.TextMeshProUGUI dbVersion;
        public TMPro.TextMeshProUGUI modulesHash;

        public Button btPlayer1Ok;
        public Button btPlayer1Warning;

        public Button btPlayer2Ok;
        public Button btPlayer2Warning;

        public Button btPlayer3Ok;
        public Button btPlayer3Warning;

        public Button btClose;

        public override void OnStart()
        {
            base.OnStart();

            // Shows the build and database versions in the "Version" label.
            TMPro.TextMeshProUGUI versionTF = GameObjectUtils.FindByNameGetComponent<TMPro.TextMeshProUGUI>(this.gameObject, "Version");
            versionTF.text = Localization.Get("UI_BUILD_VER", true) + DBVersionControl.GetGameVersion() + Environment.NewLine + Localization.Get("UI_DB_VER", true) + " " + DBVersionControl.GetDBVersion();

            // A connection error and a Photon disconnect both end in the same disconnect popup.
            MHEventSystem.RegisterListener(EventNames.ConnectionError, Disconnect, this);
            MHEventSystem.RegisterListener(EventNames.DisconnectedFromPhoton, Disconnect, this);
            // Every screen close is checked, so the local choices are re-sent when the lobby is
            // back on top.
            MHEventSystem.RegisterListener(EventNames.UIScreenClose, ScreenClosed, this);

            // Hides Player1 to Player5 until a player list fills them.
            for (int i = 1; i <= 5; ++i)
            {
                GameObject player = GameObjectUtils.FindByName(this.gameObject, "Player" + i);
                player.SetActive(false);
            }

            // A list received before this screen opened is applied at once, and later lists arrive
            // through the listener below.
            if (ConnectionManager.GetPlayerList() != null)
            {
                RecivedPlayerList(ConnectionManager.GetPlayerList(), null);
            }

            MHEventSystem.RegisterListener<NOPLayerList>(RecivedPlayerList, this);
            MHEventSystem.RegisterListener<NOLobbyAdvance>(LobbyAdvance, this);

            if (!RootNetworkManager.IsMaster())
            {
                // Default settings for non-master until sync would arrive
                MHEventSystem.RegisterListener<NOGameDifficultySettings>(DiffChanged, this);
                DiffChanged(null, null);
            }

            // Send compat hashes
            NOCSGameContentHash hash = new NOCSGameContentHash();
            // Gathers the local content hashes and sends them to the server.
            hash.Gather();
            PhotonManager.SendToServer(hash);

            NOCSGetPlayers getPlayers = new NOCSGetPlayers();
            // Asks the server for the player list. The reply is handled by RecivedPlayerList.
            PhotonManager.SendToServer(getPlayers);

            GameObject modList = GameObjectUtils.FindByName(status, "ModulesList");
            GridItemManager grid = GameObjectUtils.FindByNameGetComponent<GridItemManager>(modList, "Grid");

            // Module rows show their source object as a string.
            grid.CustomDynamicItem(ModuleItem);
        }

        private void ModuleItem(GameObject item, object source, object data, int index)
        {
            TMPro.TextMeshProUGUI tf = GameObjectUtils.FindByNameGetComponent<TMPro.TextMeshProUGUI>(item, "Name");
            tf.text = source as string;
        }

        private void Disconnect(object sender, object e)
        {
            string message = "UI_YOU_HAVE_BEEN_DISCONNECTED";
            if (e != null)
            {
                // The event's text is appended after a space when one is given.
                message += " " + e.ToString();
            }

            // Pressing OK in the popup runs ExitToMM, which sends the "Back" event.
            PopupGeneral.OpenPopup(null, "UI_WARNING", message, "UI_OK", ExitToMM);
        }

        private void ExitToMM(object o)
        {
            GameFSM.SendEvent("Back");
        }

        protected override bool ButtonClick(Selectable s)
        {
            // The base result is kept, and the buttons named below set it to true.
            bool handled = base.ButtonClick(s);

            switch (s.name)
            {
                case "ButtonStart":
                    NOPLayerList pl = ConnectionManager.GetPlayerList();
                    if (pl != null)
                    {
                        // The local player must be in playerIDs, since IndexOf returning -1 would
                        // make the next index invalid.
                        int index = pl.playerIDs.IndexOf(RootNetworkManager.GetMyPlayerID());
                        // This is the toggled status, so a player who is already ready sends
                        // false.
                        bool ready = !pl.playersReady[index];
                        // Only on becoming ready in a new game are the god and perk choices sent,
                        // and god selection and leaving locked. Un-readying leaves them to be
                        // unlocked by the next player list.
                        if (ready && pl.loadMode == false)
                        {
                            NOCSChosenGodPerks order = NOCSChosenGodPerks.GetLocalChoices();
                            PhotonManager.SendToServer(order);
                            ((Button)GetSelectable<Button>("ButtonSelectGod")).interactable = false;
                            ((Button)GetSelectable<Button>("ButtonLeave")).interactable = false;
                        }
                        // The new ready status is sent in every case, including load mode.
                        PhotonManager.SendToServer(new NOCSLobbyReadyStatus(ready));
                    }

                    handled = true;
                    break;
                case "ButtonSelectGod":
                    GameFSM.SendEvent("SelectGod");
                    handled = true;
                    break;
                case "ButtonClose":
                    status.SetActive(false);
                    handled = true;
                    break;
            }

            return handled;
        }

        public void ScreenClosed(object e, object data)
        {
            // Only when the lobby is topmost for input, for example after the god-selection screen
            // closes, are the local choices sent again.
            if (UIManager.IsTopForInput(this))
            {
                NOCSChosenGodPerks order = NOCSChosenGodPerks.GetLocalChoices();
                PhotonManager.SendToServer(order);
            }
        }

        private void LobbyAdvance(object sender, object e)
        {
            // A lobby-advance message moves the game state machine on with "Advance".
            GameFSM.SendEvent("Advance");
        }

        private void RecivedPlayerList(object sender, object e)
        {
            // The list arrives as the event's sender. A list without playerIDs is ignored.
            NOPLayerList np = sender as NOPLayerList;
            if (np.playerIDs == null)
            {
                return;
            }

            PopulatePlayerList(np);

            if (!np.loadMode)
            {
                // New games apply the profile's god defaults before the buttons are set.
                EnsureDefaultSettings(np);

                int myIndex = np.playerIDs.IndexOf(RootNetworkManager.GetMyPlayerID());
                // God selection and Leave stay disabled for as long as the server lists the local
                // player as ready.
                if (myIndex > -1)
                {
                    ((Button)GetSelectable<Button>("ButtonSelectGod")).interactable = !np.playersReady[myIndex];
                    ((Button)GetSelectable<Button>("ButtonLeave")).interactable = !np.playersReady[myIndex];
                }
            }
            else
            {
                int myIndex = np.playerIDs.IndexOf(RootNetworkManager.GetMyPlayerID());
                if (myIndex > -1)
                {
                    ((Button)GetSelectable<Button>("ButtonLeave")).interactable = !np.playersReady[myIndex];
                }
                ((Button)GetSelectable<Button>("ButtonSelectGod")).interactable = false;
            }
        }

        private void EnsureDefaultSettings(NOPLayerList p)
        {
            // Set to defaults on join
            Multitype<DBDef.God, string> myGod = p.GetGod(RootNetworkManager.GetMyPlayerID());
            // A null t0 means the server has no god assigned for the local player yet.
            if (myGod.t0 == null)
            {
                // Dont have god - us default setting as a gentleman
                List<PlayerProfileUnlocks> godsList = PlayerProfile.selectedProfile.GetUnlocks().FindAll(o => o.dbID.StartsWith("GOD-"));

                string godName = PlayerProfile.selectedProfile.GetPrefferedGod();
                // If the preferred god is not among the unlocked gods, nothing is sent.
                if (godsList.Find(o => o.dbID == godName) == null)
                {
                    godName = null;
                    return;
                }

                // Choices are sent only when the profile has a chosen subrace.
                if (PlayerProfile.selectedProfile.chosenSubrace != null)
                {
                    NOCSChosenGodPerks chosenGodPerks = new NOCSChosenGodPerks();
                    chosenGodPerks.selectedGod = godName;
                    // Deep-cloning the preferred traits means the message carries its own copy,
                    // separate from the profile's list.
                    chosenGodPerks.selectedPerks = ProtoBuf.Serializer.DeepClone(PlayerProfile.selectedProfile.prefferedTraits);
                    chosenGodPerks.chosenSubrace = PlayerProfile.selectedProfile.chosenSubrace;
                    chosenGodPerks.chosenSex = PlayerProfile.selectedProfile.chosenSex;
                    chosenGodPerks.chosenName = PlayerProfile.selectedProfile.chosenName;
                    chosenGodPerks.chosenImage = PlayerProfile.selectedProfile.chosenImage;

                    PhotonManager.SendToServer(chosenGodPerks);
                }
            }
        }

        public void PopulatePlayerList(NOPLayerList np)
        {
            Debug.Log("Populate list with " + (np.playerNames == null ? "NULL" : np.playerNames.Count.ToString()) + " names");
            // There are five fixed slots, and slot i is "Player" + (i + 1). With three names,
            // Player4 and Player5 are hidden.
            for (int i = 0; i < 5; ++i)
            {
                int humanI = i + 1;
                GameObject player = GameObjectUtils.FindByName(this.gameObject, "Player" + humanI);
                if (np.playerNames == null || np.playerNames.Count <= i)
                {
                    player.SetActive(false);
                }
                else
                {
                    player.SetActive(true);
                    TMPro.TextMeshProUGUI tf = GameObjectUtils.FindByNameGetComponent<TMPro.TextMeshProUGUI>(player, "PlayerName");
                    tf.text = np.playerNames[i];

                    tf = GameObjectUtils.FindByNameGetComponent<TMPro.TextMeshProUGUI>(player, "ChosenGod");
                    tf.text = np.playerGods[i];

                    // The god is looked up even for an empty name, but its icon is used only when
                    // the name is non-empty.
                    DBDef.God god = Thea2.Common.Globals.GetInstanceFromDB<DBDef.God>(np.playerGods[i]);

                    GameObject host = GameObjectUtils.FindByName(player, "IsHost");
                    // The host marker shows only on the host's slot.
                    if (np.playerIDs[i] == np.host)
                    {
                        host.SetActive(true);
                    }
                    else
                    {
                        host.SetActive(false);
                    }

                    if (np.playerIDs[i] == RootNetworkManager.GetMyPlayerID())
                    {
                        Button startBt = GetSelectable<Button>("ButtonStart");
                        // Start needs a chosen god, at least two players, and either load mode or
                        // ChosenOnePossible. A player alone in the lobby cannot start.
                        startBt.interactable = !String.IsNullOrEmpty(np.playerGods[i]) && np.playerIDs.Count > 1 && (np.loadMode == true || ChosenOnePossible());
                    }

                    RawImage rawImage = GameObjectUtils.FindByNameGetComponent<RawImage>(player, "GodSymbol");
                    if (!String.IsNullOrEmpty(np.playerGods[i]))
                    {
                        rawImage.texture = AssetManager.GetTexture(god.descriptionInfo.iconName);
                    }
                    else
                    {
                        rawImage.texture = ImageLibrary.Get().missingTextureFallback;
                    }

                    Button kick = GameObjectUtils.FindByNameGetComponent<Button>(player, "ButtonKick");
                    // Only the master gets working kick buttons. The player ID is copied into a
                    // local so each button kicks its own slot's player.
                    if (PhotonManager.IsMaster())
                    {
                        int kickedPlayerID = np.playerIDs[i];
                        kick.interactable = true;
                        kick.onClick.RemoveAllListeners();
                        kick.onClick.AddListener(() =>
                        {
                            Thea2.Server.ServerManager.KickPlayer(kickedPlayerID);
                        });
                    }
                    else
                    {
                        kick.interactable = false;
                    }

                    Button pStart = player.GetComponent<Button>();
                    // A player's slot button is disabled once that player is ready.
                    pStart.interactable = !np.playersReady[i];

                    Button okBt = GameObjectUtils.FindByNameGetComponent<Button>(player, "ButtonP" + humanI + "Ok");
                    Button warningBt = GameObjectUtils.FindByNameGetComponent<Button>(player, "ButtonP" + humanI + "Warning");

                    // A copy of the loop index is needed because a for-loop variable is shared by
                    // all closures. Without it, every button would open the status for index 5.
                    int any = i;
                    // AllCorrect decides whether the ok or the warning button is shown, and either
                    // one opens that player's status.
                    bool correct = AllCorrect(np.playerIDs[i], np);
                    if (correct == true)
                    {
                        okBt.onClick.RemoveAllListeners();
                        okBt.onClick.AddListener(() =>
                        {
                            // The status panel uses the list captured when the slot was filled,
                            // not any later list.
                            OpenStatus(np, any);
                        });
                        okBt.gameObject.SetActive(true);
                        warningBt.gameObject.SetActive(false);
                    }
                    else
                    {
                        warningBt.onClick.RemoveAllListeners();
                        warningBt.onClick.AddListener(() =>
                        {
                            OpenStatus(np, any);
                        });
                        okBt.gameObject.SetActive(false);
                        warningBt.gameObject.SetActive(true);
                    }
                }
            }

            // Loaded games lock the difficulty settings.
            if (np.loadMode == true)
            {
                LockDifficulyChanges();
            }
        }

        /// <summary>
        /// Returns true only when the profile's chosen subrace is among the subraces added by its
        /// preferred traits. With no traits, or no chosen subrace, it returns false.
        /// </summary>
        private bool ChosenOnePossible()
        {
            string chosenSubrace = PlayerProfile.selectedProfile.chosenSubrace;
            if (String.IsNullOrEmpty(chosenSubrace))
            {
                return false;
            }

            List<DBDef.Subrace> possibleSubraces = new List<DBDef.Subrace>();
            if (PlayerProfile.selectedProfile.prefferedTraits != null)
            {
                foreach (var trait in PlayerProfile.selectedProfile.prefferedTraits)
                {
                    // Null traits, traits with no definition, and traits without added subraces
                    // are skipped.
                    if (trait != null && trait.Get() != null && trait.Get().addSubrace != null)
                    {
                        foreach (var s in trait.Get().addSubrace)
                        {
                            // Each subrace is added once, even if several traits add it.
                            if (!possibleSubraces.Contains(s))
                            {
                                possibleSubraces.Add(s);
                            }
                        }
                    }
                }
            }

            if (possibleSubraces.Count > 0 && !String.IsNullOrEmpty(chosenSubrace))
            {
                return possibleSubraces.Find(o => o.dbName == chosenSubrace) != null;
            }

            return false;
        }

        private void OpenStatus(NOPLayerList np, int i)
        {
            // Returns without opening the panel when the list is null, the index is out of range,
            // or the host or player is not in the list.
            if (np == null || np.playerIDs.Count <= i)
            {
                return;
            }

            int playerID = np.playerIDs[i];
            int hostI = np.playerIDs.IndexOf(np.host);
            if (hostI == -1)
            {
                return;
            }
            int playerI = np.playerIDs.IndexOf(playerID);
            if (playerI == -1)
            {
                return;
            }

            status.SetActive(true);

            TMPro.TextMeshProUGUI tf;
            GameObject ok;
            GameObject warning;

            tf = GameObjectUtils.FindByNameGetComponent<TMPro.TextMeshProUGUI>(status, "GameVersion");
            ok = GameObjectUtils.FindByName(status, "GameOk");
            warning = GameObjectUtils.FindByName(status, "GameWarning");

            // Shows the player's game hash, with ok when it equals the host's and warning
            // otherwise.
            tf.text = Localization.Get("UI_GAME_VERSION", true) + " " + np.gameHashes[playerI];

            if (np.gameHashes[hostI] == np.gameHashes[playerI])
            {
                ok.SetActive(true);
                warning.SetActive(false);
            }
            else
            {
                ok.SetActive(false);
                warning.SetActive(true);
            }

            tf = GameObjectUtils.FindByNameGetComponent<TMPro.TextMeshProUGUI>(status, "DatabaseVersion");
            ok = GameObjectUtils.FindByName(status, "DatabaseOk");
            warning = GameObjectUtils.FindByName(status, "DatabaseWarning");

            // Same comparison as above, for the database hash.
            tf.text = Localization.Get("UI_DB_VERSION", true) + " " + np.dbHashes[playerI];
            if (np.dbHashes[hostI] == np.dbHashes[playerI])
            {
                ok.SetActive(true);
                warning.SetActive(false);
            }
            else
            {
                ok.SetActive(false);
                warning.SetActive(true);
            }

            tf = GameObjectUtils.FindByNameGetComponent<TMPro.TextMeshProUGUI>(status, "Modules");
            ok = GameObjectUtils.FindByName(status, "ModulesOk");
            warning = GameObjectUtils.FindByName(status, "ModulesWarning");

            tf.text = Localization.Get("UI_MODULES_HASH", true) + " " + Localization.Get("UI_NOT_IMPLEMENTED", true);
            if (np.dbHashes[hostI] == np.dbHashes[playerI])
            {
                ok.SetActive(true);
                warning.SetActive(false);
            }
            else
            {
                ok.SetActive(false);
                warning.SetActive(true);
            }

            GameObject modList = GameObjectUtils.FindByName(status, "ModulesList");
            GridItemManager grid = GameObjectUtils.FindByNameGetComponent<GridItemManager>(modList, "Grid");

            // The modules grid is cleared by updating it with an empty list.
            grid.UpdateGrid<Multitype<string, string>>(new List<Multitype<string, string>>());
        }

        /// <summary>
        /// The host is always compatible. Any other player needs the host and themselves in the
        /// list, plus game and database hashes equal to the host's.
        /// </summary>
        private bool AllCorrect(int player, NOPLayerList np)
        {
            if (player == np.host)
            {
                // Always correct.
                return true;
            }

            int hostI = np.playerIDs.IndexOf(np.host);
            if (hostI == -1)
            {
                return false;
            }
            int playerI = np.playerIDs.IndexOf(player);
            if (playerI == -1)
            {
                return false;
            }

            if (np.gameHashes[hostI] != np.gameHashes[playerI])
            {
                return false;
            }

            if (np.dbHashes[hostI] != np.dbHashes[playerI])
            {
                return false;
            }

            return true;
        }
    }
}
