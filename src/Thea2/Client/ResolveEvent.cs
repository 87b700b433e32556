/*
 * Shows an adventure event on screen and lets the player answer it. A status passed to UpdateData
 * (an NOAdventureStatus) is matched to an AdvEvent in AdventureLibrary. For each visited node not
 * yet drawn, the screen appends to storyLayoutRoot the answer that led there, the story text,
 * panels for changes and rewards, and, for the latest node, answer buttons that send an
 * NOCSAdventureAction to the server. While fewer than two nodes have been visited, an invitation
 * panel lists other players and sends them invite, forbid and finished messages. Closing removes
 * the head of FSMCoreGame's waiting-adventure list, so the screen is expected to be showing that
 * entry.
 */
using System.Collections;
using System.Collections.Generic;
using System.Resources;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.IO;
using PrinoVio;
using Thea2.Common;
using Thea2.General;

namespace Thea2.Client
{
    /// <summary>
    /// Opened through UIManager as a screen. Its fields fall into three groups: prefabs
    /// instantiated under storyLayoutRoot, fixed UI references, and state that persists between
    /// UpdateScreen calls.
    /// </summary>
    public class ResolveEvent : ScreenBase
    {
        public GridItemManager invitesGrid = null;

        //prefabs
        public GameObject p_eventTextFirst = null;
        /// <summary>
        /// Used for every story block except an opening one that starts with a letter, which uses
        /// p_eventTextFirst for the drop cap.
        /// </summary>
        public GameObject p_eventText = null;
        /// <summary>
        /// Instantiated once per answer row, for both past chosen answers and live options. It must
        /// carry a Button and a child named "TextMeshPro Text".
        /// </summary>
        public GameObject p_eventAnswer = null;
        public GameObject p_eventItemRewards = null;
        public GameObject p_eventXPAndRPRewards = null;
        public GameObject p_eventStatusChanges = null;
        /// <summary>
        /// Chosen when every skill or tag change entry has exactly one stat change.
        /// </summary>
        public GameObject p_eventStatusChanges1 = null;
        /// <summary>
        /// Chosen when some change entry has two or three stat changes but none has more than
        /// three.
        /// </summary>
        public GameObject p_eventStatusChanges3 = null;
        /// <summary>
        /// Grid panel for character entries whose count is non-zero. CharacterCountChanges fills
        /// each item.
        /// </summary>
        public GameObject p_eventDeaths = null;
        public GameObject p_eventLoyaltyChanges = null;
        /// <summary>
        /// Shown at an end node only when artifactsFound is non-null.
        /// </summary>
        public GameObject p_eventResearchMaterialDrop = null;

        //main ui
        public GameObject invite = null;
        /// <summary>
        /// Holds the image of the most recently drawn node that names one; nodes without an image
        /// leave it unchanged.
        /// </summary>
        public RawImage eventImage = null; 
        /// <summary>
        /// Parent of all appended story content. Its child count decides whether the drop cap is
        /// used, and its parent must hold the ScrollRect that AnimateTo moves.
        /// </summary>
        public Transform storyLayoutRoot = null;
        
        //view group ui
        public TextMeshProUGUI groupName = null;
        
        //top row buttons
        public UnityEngine.UI.Button btReplayVO = null;
        /// <summary>
        /// Enabled only while the current status lists involved player groups.
        /// </summary>
        public UnityEngine.UI.Button btViewGroup = null;
        /// <summary>
        /// Hidden in OnStart and shown again only at an end node that does not navigate to another
        /// event.
        /// </summary>
        public UnityEngine.UI.Button btClose = null;
        public UnityEngine.UI.Button btGoToAnswers = null;
        //bottom row buttons
        public UnityEngine.UI.Button btStartEvent = null;

        public Toggle tgShowInvites = null;
        public Toggle tgShowParticipatingGroups = null;

        /// <summary>
        /// Latest adventure status. It stays null until UpdateData receives one, and every drawing
        /// method returns early or is skipped while it is null.
        /// </summary>
        NOAdventureStatus data = null;
        /// <summary>
        /// Event resolved from data.moduleName and data.advIndex. It is cached, and looked up again
        /// within the same module when advIndex changes.
        /// </summary>
        AdvEvent adventure = null;
        
        /// <summary>
        /// The running scroll coroutine. It is stopped before a new one starts, so only one
        /// coroutine moves the ScrollRect at a time.
        /// </summary>
        private Coroutine animateDown = null;
        /// <summary>
        /// Voice-over path for the current interactive node, or null. VoPlayed and StartNarration
        /// compare against it so clips from earlier nodes are ignored.
        /// </summary>
        private string voToPlay = null;
        /// <summary>
        /// Height of storyLayoutRoot measured just before live answers are appended. The next
        /// reconstructed node passes it to AnimateTo.
        /// </summary>
        private float allowToScrollTo = 0;
        private Texture2D curentImage = null;

        /// <summary>
        /// Maps digits 1 to 9 to the live answer buttons. It is cleared on every UpdateScreen and
        /// on any answer click, so only the latest node's options are bound.
        /// </summary>
        Dictionary<int, Button> keyBindingAsnwers = new Dictionary<int, Button>();

        /// <summary>
        /// Game objects of the live answer rows. They are destroyed when an answer is clicked or
        /// when the next node is reconstructed.
        /// </summary>
        List<GameObject> availableAnswers = new List<GameObject>();
        
        /// <summary>
        /// After the base closing, drops index 0 of the waiting list. If that entry is not this
        /// screen's data, an error is logged but the entry is still removed. Without an
        /// FSMCoreGame, the list is left untouched.
        /// </summary>
        public override IEnumerator Closing()
        {
            yield return base.Closing();

            if (FSMCoreGame.Get() == null)
                yield break;

            // Compares by reference, so an equal but separate status object still logs the error.
            if (data != FSMCoreGame.GetAdventuresWaiting()[0])
            {
                Debug.LogError("[ERROR]Adventure is invalid in adventure waiting list!");
            }

            FSMCoreGame.GetAdventuresWaiting().RemoveAt(0);
        }
        
        /// <summary>
        /// Once closed, asks the core game to re-evaluate its busy state. Nothing happens if no
        /// FSMCoreGame exists.
        /// </summary>
        public override IEnumerator PostClose()
        {
            yield return base.PostClose();
            
            if (FSMCoreGame.Get() == null)
                yield break;
            
            FSMCoreGame.Get().BusyStateTest();
        }

        /// <summary>
        /// Number of visited nodes already drawn. UpdateScreen draws only indexes from here to the
        /// end, so each node appears once. For example, after 3 nodes are drawn, a status with 5
        /// visited nodes draws indexes 3 and 4.
        /// </summary>
        private int historyNodeCount = 0;
        
        /// <summary>
        /// Holds the opening, checking once per frame, until ClientManager reports no groups
        /// moving. Only then does it register for AudioLibrary events.
        /// </summary>
        public override IEnumerator PreStart()
        {   
            yield return base.PreStart();
            while (ClientManager.GroupsMoving())
            {
                yield return null;
            }
            MHEventSystem.RegisterListener<AudioLibrary>(VoPlayed, this);
        }
        
        /// <summary>
        /// Enables replay only when the reported clip equals the current voToPlay. The replay
        /// button then requests that same clip again.
        /// </summary>
        void VoPlayed(object source, object data)
        {
            var alreadyPlayed = data as String;
            if (voToPlay == alreadyPlayed)
            {
                // Removing old listeners first keeps repeated playback reports from stacking
                // several requests on one click.
                btReplayVO.onClick.RemoveAllListeners();
                btReplayVO.interactable = true;
                btReplayVO.onClick.AddListener(delegate
                {
                    AudioLibrary.RequestVO(alreadyPlayed);
                });
                
            }
        }

        /// <summary>
        /// Hides close, draws any status that arrived before the screen was ready, and wires the
        /// close, invitation grid and view-group handlers.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();

            btClose.gameObject.SetActive(false);
            if (data != null)
            {
                Debug.Log("Update Event OnStart while data is awaiting " + stateStatus);
                // UpdateData skips drawing before StartedOpening, so this catches up with a status
                // stored earlier.
                UpdateScreen();
            }
            btClose.onClick.AddListener(delegate
            {
                UIManager.Close(this);
                
                // In tutorial mode, closing the event also sends ExitToMM to the game FSM.
                if (FSMCoreGame.Get().tutorialMode)
                    GameFSM.SendEvent("ExitToMM");
            });
            
            GridItemManager GIM = invite.FindByNameGetComponent<GridItemManager>("Grid", false);
            // Registers ListPlayersInvitations as the per-item builder. InvitationHandler later
            // supplies the items through UpdateGrid.
            GIM.CustomDynamicItem(ListPlayersInvitations);
            
            TaskBarFlash.FlashOn();

            if (data == null)
            {
                // With no status yet, the button stays disabled until UpdateScreen decides from
                // involvedPlayerGroups.
                btViewGroup.interactable = false;
            }
            btViewGroup.onClick.AddListener(delegate
            {
                ViewGroups vg = UIManager.GetOrOpen<ViewGroups>(UIManager.Layer.Popup, this);
                // data is read at click time, so the popup gets the groups of the latest status.
                vg.displayGroupList = data.involvedPlayerGroups;
                
            });
        }

        /// <summary>
        /// Runs each frame: first digit-key answer selection, then invitation updates during the
        /// first node.
        /// </summary>
        public override void UpdateState()
        {
            base.UpdateState();
            
            
            // Alpha1–Alpha9 and Keypad1–Keypad9 follow Alpha0 and Keypad0 consecutively in
            // KeyCode. Adding the digit to the base therefore gives its key; for example, i = 3
            // gives Alpha3 and Keypad3.
            int alphaBase = (int)KeyCode.Alpha0;
            int numpadBase = (int)KeyCode.Keypad0;
            for (int i = 1; i < 10; i++)
            {
                KeyCode key1 = (KeyCode)(alphaBase + i);
                KeyCode key2 = (KeyCode)(numpadBase + i);
                if ((Input.GetKeyUp(key1)||Input.GetKeyUp(key2)))
                {
                    if (keyBindingAsnwers.ContainsKey(i))
                    {
                        // While any popup is open, digit keys do not trigger answers.
                        if (UIManager.AnyPopupScreen()) continue;
                        keyBindingAsnwers[i].onClick.Invoke();
                        // Stops after one answer per frame. If several digits are released
                        // together, the lowest bound one wins.
                        break;
                    }
                }
            }

            if (data != null)
            {
                // Invitation messages are processed only while fewer than two nodes have been
                // visited, which is when the invite panel can be shown.
                if (data.visitedNodes == null || data.visitedNodes.Count < 2)
                {
                    // Handles NOAdventureInvitationMaster messages through MHEventSystem's bucket
                    // for FSMCoreGame, with InvitationHandler as the callback.
                    MHEventSystem.HandleBucket<NOAdventureInvitationMaster>(InvitationHandler, FSMCoreGame.Get());
                }
            }
        }
        
        /// <summary>
        /// Fills one invitation row. source is the player tuple: t0 is the player ID, t1 the size
        /// shown as group size, and t2 the invitation status. data is the invitation master passed
        /// to UpdateGrid. Every message sent carries that master's advIndex and identifierID.
        /// </summary>
        void ListPlayersInvitations(GameObject item, System.Object source, System.Object data, int index)
        {
            NOAdventureInvitationMaster ec = data as NOAdventureInvitationMaster;
            var player = source as Multitype<int, int, NOAdventureInvitationMaster.InvStatus>;

            var ui = item.GetComponent<EventInviteListItem>();
            var list = ConnectionManager.GetPlayerList();

            // GetGod returns a pair: t0's description supplies the icon, and t1 is shown as the
            // group name.
            ui.godIcon.texture = AssetManager.GetTexture(list.GetGod(player.t0).t0.descriptionInfo.iconName);
            ui.groupName.text = list.GetGod(player.t0).t1;
            ui.groupSize.text = player.t1.ToString();

            // Clearing listeners before adding keeps each rebuild of a row from leaving several
            // handlers on the same button.
            ui.btInvite.onClick.RemoveAllListeners();
            ui.btInvite.onClick.AddListener(delegate()
            {
                //here we are sending the server the event based on witch button we are pressing, via the messagetype enum in nocseventinvitationmater
                ui.btInvite.interactable = false;
                // After an invite is sent, the start button stays disabled until a later
                // InvitationHandler call re-enables it.
                PhotonManager.SendToServer(new NOCSEventInvitationMaster()
                {
                    message = NOCSEventInvitationMaster.MessageType.Invite,
                    targetPlayerID = player.t0,
                    advIndex = ec.advIndex,
                    identifierID = ec.identifierID
                });
                btStartEvent.interactable = false;
            });

            // btStartEvent is shared by all rows and rebound by each one. Every binding uses the
            // same master's IDs, so one click sends a single Finished message either way.
            btStartEvent.onClick.RemoveAllListeners();
            btStartEvent.onClick.AddListener(delegate()
            {
                PhotonManager.SendToServer(new NOCSEventInvitationMaster()
                {
                    message = NOCSEventInvitationMaster.MessageType.Finished,
                    advIndex = ec.advIndex,
                    identifierID = ec.identifierID
                });
            });
            
            ui.btCancelInvitation.onClick.RemoveAllListeners();
            ui.btCancelInvitation.onClick.AddListener(delegate()
            {
                ui.btInvite.interactable = false;
                PhotonManager.SendToServer(new NOCSEventInvitationMaster()
                {
                    message = NOCSEventInvitationMaster.MessageType.Forbid,
                    targetPlayerID = player.t0,
                    advIndex = ec.advIndex,
                    identifierID = ec.identifierID
                });
            });
            // Invite and cancel appear only when invitations may be ignored, and depend on the
            // row's status. The waiting, joined and refused markers mirror Invited, Confirmed and
            // Refused.
            ui.btInvite.gameObject.SetActive(ec.canIgnore && player.t2==NOAdventureInvitationMaster.InvStatus.NotInvited);
            ui.btCancelInvitation.gameObject.SetActive(ec.canIgnore && player.t2==NOAdventureInvitationMaster.InvStatus.Invited);
            ui.waiting.SetActive(player.t2==NOAdventureInvitationMaster.InvStatus.Invited);
            ui.joined.SetActive(player.t2==NOAdventureInvitationMaster.InvStatus.Confirmed);
            ui.refused.SetActive(player.t2==NOAdventureInvitationMaster.InvStatus.Refused);
        }

        /// <summary>
        /// Refreshes the invitation panel from a master message. Messages that are not masters, or
        /// whose identifierID differs from the current status, are rejected with an error.
        /// </summary>
        void InvitationHandler(object sender, object e)
        {
            var ec = sender as NOAdventureInvitationMaster;
            if (ec == null)
            {
                Debug.LogError("[ERROR] NOCSEventInvitationMaster is invalid when handled from bucket!");
                return;
            }

            if (ec.identifierID != data.identifierID)
            {
                Debug.LogError("[ERROR] ID " + ec.identifierID + " is not the same as invitation managers! " + data.identifierID);
                return;
            }

            // Shown whenever fewer than two nodes have been visited. This check does not repeat
            // UpdateScreen's main-player test.
            invite.SetActive(data.visitedNodes == null || data.visitedNodes.Count < 2);

            // && binds tighter than ||. When canIgnore is set, start is allowed once nobody is
            // still Invited; otherwise, only once everyone is Confirmed. For example, players
            // [Confirmed, Refused] enable start when canIgnore is set but disable it when it is
            // not.
            if (ec.canIgnore && ec.players.Find(o => o.t2 == NOAdventureInvitationMaster.InvStatus.Invited) == null ||
                !ec.canIgnore && ec.players.Find(o => o.t2 != NOAdventureInvitationMaster.InvStatus.Confirmed) == null)
            {
                btStartEvent.interactable = true;
            }
            else
            {
                btStartEvent.interactable = false;
            }

            GridItemManager GIM = invite.FindByNameGetComponent<GridItemManager>("Grid", false);
            // Passes the player list as items and the master as the data argument that
            // ListPlayersInvitations receives.
            GIM.UpdateGrid(ec.players, ec);

      
        }
        
        /// <summary>
        /// Stores the status and redraws if the screen is open. On the first non-null status, it
        /// also opens the event tutorial popup unless the module is "mChapter 1" or that tutorial
        /// state is already set.
        /// </summary>
        public void UpdateData(NOAdventureStatus data)
        {
            if (this.data == null && data != null && data.moduleName != "mChapter 1" && !PlayerProfile.TutorialState(PlayerProfile.TutorialScreens.tutorialEvent))
                UIManager.Open<TutorialEvent>(UIManager.Layer.Popup, this);

            // Compared by reference; a new status object replaces the stored one even if its
            // contents are equal.
            if (data != this.data)
            {
                this.data = data;
            }

            // The screen is redrawn right away from StartedOpening on while it is open. Before
            // that, OnStart draws it later from the stored data.
            if (stateStatus >= StateStatus.StartedOpening && stateStatus <= StateStatus.Running)
            {
                Debug.Log("Update Event while screen is ready");
                UpdateScreen();
            }
        }

        /// <summary>
        /// Brings the screen up to date with data. It sets the view-group and invite visibility,
        /// resolves the adventure, updates the image, then appends nodes from historyNodeCount
        /// onward. It returns early without drawing if the module or adventure cannot be found.
        /// </summary>
        public void UpdateScreen()
        {
            if (data == null)
            {
                return;
            }

            if (data.involvedPlayerGroups != null && data.involvedPlayerGroups.Count > 0)
            {
                btViewGroup.interactable = true;
            }
            else
            {
                btViewGroup.interactable = false; //needs to be changed if this button will have another function
            }
          
            // Bindings are added again only for the live answers created by this update.
            keyBindingAsnwers.Clear();

            if (data.visitedNodes == null || data.visitedNodes.Count < 2)
            {
                // During the first node, only the event's main player sees the invitation panel.
                invite.SetActive(data.mainPlayerID == RootNetworkManager.GetMyPlayerID());
            }
            else
            {
                invite.SetActive(false);
            }

            // The first lookup takes the first module whose name matches data.moduleName.
            if (adventure == null)
            {
                AdvModule module = null;
                foreach (var m in AdventureLibrary.modules)
                {
                    if (m.name == data.moduleName)
                    {
                        module = m;
                        break;
                    }
                }

                if (module == null)
                {
                    Debug.LogError("[ERROR]Missing module named: " + data.moduleName);
                    return;
                }

                
                // Array.Find yields null when no event has this uniqueID, which the check below
                // reports.
                adventure = Array.Find(module.events, o => o.uniqueID == data.advIndex);
            }
            else
            {
                // Later statuses are searched only within the cached adventure's module;
                // data.moduleName is not compared again.
                if (data.advIndex != adventure.uniqueID)
                {
                    adventure = Array.Find(adventure.module.events, o => o.uniqueID == data.advIndex);
                }
            }

            if (adventure == null)
            {
                Debug.LogError("[ERROR]Missing adventure");
                return;
            }


            // These checks only log; execution continues afterwards.
            if (data.visitedNodes == null || data.visitedNodes.Count == 0)
            {
                 Debug.LogError("[ERROR]no visited nodes provided! isNull: " + (data.visitedNodes == null));
            }
            
            if (data.visitedAdventuresPerNode == null || data.visitedAdventuresPerNode.Count == 0)
            {
                Debug.LogError("[ERROR]no visited nodes adventure IDs provided! isNull: " + (data.visitedAdventuresPerNode == null));
            }
            
            if (adventure.module == null)
            {
                //this should never ever happen
                Debug.LogError("[ERROR]Missing module to which adventure is connected (should never ever be possible)");
            }
            
            if (adventure.module.events == null)
            {
                Debug.LogError("[ERROR]Module missing events to which at least 1 adventure is connected (should never ever be possible)");
            }
           
            int currentNodeID = data.visitedNodes[data.visitedNodes.Count - 1];

            // Only sets the image, so the last new node with a non-empty image wins. For example,
            // if new nodes 2, 3 and 4 exist and only 2 and 3 name images, node 3's image stays.
            for (int i = historyNodeCount; i < data.visitedNodes.Count; i++)
            {
                // visitedAdventuresPerNode runs parallel to visitedNodes: the same index gives the
                // uniqueID of the event holding that node within the module.
                var chapterID = data.visitedAdventuresPerNode[i];
                var lastNode = Array.Find(adventure.module.events, o => o.uniqueID == chapterID);
                AdvNode node = Array.Find(lastNode.nodes, o => o.ID == data.visitedNodes[i]);
                
                if (!string.IsNullOrEmpty(node.image))
                {
                    curentImage = AssetManager.GetTexture(TextureAtlasses.Event, node.image);
                    eventImage.texture = curentImage;
                }
            }
            
            //the lazy rebuild of the nodes section. if we would want to optimize this, we could reuse the already created
            //elements in the list and edit them accordingly

            for (int i = historyNodeCount; i < data.visitedNodes.Count; i++)
            {
                // Only the last visited node is drawn with live answers; earlier ones are history.
                ReconstructHistoryNode(i, i == (data.visitedNodes.Count - 1));
            }
         
            historyNodeCount = data.visitedNodes.Count;
        }

        /// <summary>
        /// Appends one answer row for output o of node. selectedOption is o's index among
        /// node.outputs, and answerButtonIndex is the digit shown and bound. Non-interactive rows
        /// and rows seen by other players only show text.
        /// </summary>
        private void AddOutput(AdvEvent ev, AdvNode node, AdvOutput o, bool interactive, int selectedOption = -1, int answerButtonIndex = 0)
        {
            GameObject eventAnswer = GameObjectUtils.Instantiate(p_eventAnswer, storyLayoutRoot);
            TextMeshProUGUI text = eventAnswer.FindByNameGetComponentInChildren<TextMeshProUGUI>("TextMeshPro Text");

            // The node this answer leads to. Only a NodeChallenge target gets an icon and
            // difficulty prefix.
            AdvNode r = o.GetNextChallenge(ev, node);

            string imageName = null;
            int star = 0;
            if (r is NodeChallenge)
            {
                NodeChallenge nodeChallenge = (r as NodeChallenge);
                ClientGroupData versusGroupData = null;
                DBDef.Group versusDef = null;
                // The star comes first from the event owner's group rank via ConvertPowerToStar,
                // when versusEventOwner is set and the owner ID is positive. Otherwise the
                // versusGroup database definition supplies the level.
                if (nodeChallenge.versusEventOwner)
                {
                    if (data.eventOwnerID > 0)
                        versusGroupData = ClientGroupData.GetFor(data.eventOwnerID);
                }
                else if (!string.IsNullOrEmpty(nodeChallenge.versusGroup))
                {
                    versusDef = Globals.GetInstanceFromDB<DBDef.Group>(nodeChallenge.versusGroup);
                }

                int diffIncr = NOGameDifficultySettings.GetInt("UI_CHALLENGE_DIFFICULTY_INCREASE");
                // A difficulty setting above 15 adds one star to the database level, capped at 10.
                // For example, physical level 9 with setting 20 gives min(10, 10) = 10.
                int add = diffIncr > 15 ? 1 : 0;
                switch (nodeChallenge.challengeType)
                {
                    case DBDef.EChallengeType.TypePhysical:
                        if (nodeChallenge.versusConcept)
                        {
                            // Concept challenges skip the rank lookup, so their star can come only
                            // from the versusDef fallback below.
                            imageName = "PhysicalConceptChallengeIcon";
                        }
                        else
                        {
                            imageName = "ChallengePhysical";
                            star = versusGroupData == null
                                ? 0
                                : GameplayUtils.ConvertPowerToStar(versusGroupData.Get().pRank);
                        }

                        // Also falls back when the owner's rank converts to 0.
                        if (star == 0)
                        {
                            star = versusDef == null
                                ? 0
                                : Mathf.Min(10, versusDef.challengeLvl.physical + add);
                        }

                        break;
                    case DBDef.EChallengeType.TypeMental:
                        if (nodeChallenge.versusConcept)
                        {
                            imageName = "MentalConceptChallengeIcon";
                        }
                        else
                        {
                            imageName = "ChallengeMental";
                            star = versusGroupData == null
                                ? 0
                                : GameplayUtils.ConvertPowerToStar(versusGroupData.Get().mRank);
                        }

                        if (star == 0)
                        {
                            star = versusDef == null
                                ? 0
                                : Mathf.Min(10, versusDef.challengeLvl.mental + add);
                        }

                        break;
                    case DBDef.EChallengeType.TypeSpirit:
                        if (nodeChallenge.versusConcept)
                        {
                            imageName = "SpiritualConceptChallengeIcon";
                        }
                        else
                        {
                            imageName = "ChallengeSpiritual";
                            star = versusGroupData == null
                                ? 0
                                : GameplayUtils.ConvertPowerToStar(versusGroupData.Get().sRank);
                        }

                        if (star == 0)
                        {
                            star = versusDef == null
                                ? 0
                                : Mathf.Min(10, versusDef.challengeLvl.spirit + add);
                        }

                        break;
                }
            }

            // Builds a TextMeshPro sprite prefix, adding the difficulty sprite only for stars 1 to
            // 10. For example, ChallengeMental with star 4 gives "<sprite
            // name=ChallengeMental><sprite name=Difficulty4> ".
            if (imageName == null)
            {
                imageName = string.Empty;
            }
            else if (star >= 1 && star <= 10)
            {
                imageName = "<sprite name=" + imageName + "><sprite name=Difficulty" + star + "> ";
            }
            else
            {
                imageName = "<sprite name=" + imageName + "> ";
            }

            UnityEngine.UI.Button myButton = eventAnswer.GetComponent<UnityEngine.UI.Button>();

            // For history rows, or when this client is not the main player, the row shows text
            // with no number and gets no click listener.
            if (!interactive || data.mainPlayerID != RootNetworkManager.GetMyPlayerID())
            {
                text.text = imageName + Localization.Get(o.name);
                myButton.interactable = interactive;
                myButton.gameObject.SetActive(false);
                myButton.gameObject.SetActive(true);
            }
            else
            {
                // The leading number matches the digit key bound in keyBindingAsnwers.
                text.text = answerButtonIndex + ". " + imageName + Localization.Get(o.name);
                if (selectedOption == -1)
                {
                    // Returns after the text is set, so the row stays visible but unbound.
                    Debug.LogError("[ERROR]invalid option with selection -1");
                    return;
                }

                keyBindingAsnwers[answerButtonIndex] = myButton;
                availableAnswers.Add(eventAnswer);

                // A click clears the bindings, destroys every live row including this one,
                // disables replay, and sends the choice. The screen does not advance itself; it
                // waits for the next status through UpdateData.
                myButton.onClick.AddListener(() =>
                {
                    keyBindingAsnwers.Clear();
                   
                    foreach (var item in availableAnswers)
                    {
                        GameObject.Destroy(item);
                    }

                    //disable vo button
                    btReplayVO.interactable = false;

                    // send to server
                    var order = new NOCSAdventureAction()
                    {
                        selectedOption = selectedOption,
                        toNode = o.targetID,
                        fromNode = o.ownerID
                    };
                    PhotonManager.SendToServer(order);
                });
            }
        }

        /// <summary>
        /// Draws the visited node at orderIndex. It adds the answer chosen to reach the node in
        /// place of any live rows, then the story, the change panels and the scroll. If
        /// interactiveAnswers is set, it also adds narration and live options. End nodes add
        /// rewards and may reveal close.
        /// </summary>
        private void ReconstructHistoryNode(int orderIndex, bool interactiveAnswers)
        {
            if (data.visitedNodes.Count < orderIndex)
                return;
            int nodeID = data.visitedNodes[orderIndex];
            int evID = data.visitedAdventuresPerNode[orderIndex];

            // Stops the previous voice-over and forgets its path, so late playback reports for
            // older clips do not enable replay.
            if (interactiveAnswers)
            {
                voToPlay = null;
                AudioLibrary.KillPreviousVO();
            }

            // The node is looked up in the event recorded for this index, which can differ from
            // adventure.
            AdvEvent lastNode = Array.Find(adventure.module.events, o => o.uniqueID == evID);
            AdvNode currentNode = Array.Find(lastNode.nodes, o => o.ID == nodeID);

            if (currentNode == null)
            {
                Debug.LogError("[ERROR]node not found during ReconstructHistoryNode");
                return;
            }

            // Live rows exist only when the previous node's options were shown. When several nodes
            // are drawn in one update, only the first finds live rows, so only it gets the
            // chosen-answer row.
            if (availableAnswers.Count > 0)
            {
                foreach (var item in availableAnswers)
                {
                    GameObject.Destroy(item);
                }

                availableAnswers.Clear();

                int j = orderIndex;
                AdvNode previousNode = null;
                AdvOutput selectedO = null;
                // Walks back to the nearest NodeAdventure; its recorded output index names the
                // answer taken. For example, with visited [adventure, challenge, current], j = 1
                // is skipped and selectedOutputsNodes[0] is used.
                while (j > 0)
                {
                    --j;
                    int nodeIDPrev = data.visitedNodes[j];
                    previousNode = Array.Find(lastNode.nodes, o => o.ID == nodeIDPrev);
                    if (previousNode is NodeAdventure)
                    {
                        int selectedOutputIndex = data.selectedOutputsNodes[j];
                        selectedO = previousNode.outputs[selectedOutputIndex];
                        break;
                    }
                }

                if (selectedO != null)
                {
                    // Drawn non-interactive, so the default selectedOption of -1 never reaches the
                    // interactive branch.
                    AddOutput(lastNode, currentNode, selectedO, false);
                }
            }

            //instantiate current node content
            if (currentNode is NodeAdventure)
            {
                string story = (currentNode as NodeAdventure).story;
                if (story != null && story.Length > 0)
                {
                    // if this is the first node, show it with a different text with drop cap
                    GameObject eventText = null;
                    // The drop cap is used only when the story root is still empty and the first
                    // character is an ASCII letter (A–Z or a–z). For example, "Hello" shows a
                    // large "H" followed by "ello".
                    if (storyLayoutRoot.childCount == 0)
                    {
                        var first = story.Substring(0, 1);
                        char[] ar = first.ToCharArray();
                        var asciiFirst = (int)ar[0];
                        if ((asciiFirst >= 65 && asciiFirst <= 90) || (asciiFirst >= 97 && asciiFirst <= 122))
                        {
                            story = story.Substring(1);
                            eventText = GameObjectUtils.Instantiate(p_eventTextFirst, storyLayoutRoot);
                            var textFirst = eventText.FindByNameGetComponentInChildren<TextMeshProUGUI>("TextMeshPro Text");

                            textFirst.text = "<color=#a6998fff><font=\"PRECIOSA SDF\"><size=300%>" + first +
                                             "</size></font></color>" +
                                             story;
                            // Nulling story marks it as drawn, so the plain text block below is
                            // skipped.
                            story = null;
                        }
                    }

                    //if instantiated first node failed
                    if (story != null)
                    {
                        eventText = GameObjectUtils.Instantiate(p_eventText, storyLayoutRoot);
                        var text = eventText.FindByNameGetComponentInChildren<TextMeshProUGUI>("TextMeshPro Text");
                        text.text = story;
                    }
                }

                if (interactiveAnswers)
                {
                    // The path is built as moduleName/advIndex_nodeID.ogg with the platform
                    // separator. For example, module "M", advIndex 12 and node 7 give
                    // "M/12_7.ogg". It uses data.advIndex, not the node's own event ID.
                    string toPlay = System.IO.Path.Combine(data.moduleName,(data.advIndex + "_" + currentNode.ID + ".ogg"));
                    voToPlay = toPlay;
                    StartCoroutine(StartNarration(voToPlay));
                }
            }

            if (this.data.changes != null)
            {
                // Only the first change set whose nodeIndex equals this visit index is shown.
                var currentChanges = this.data.changes.Find(o => o.nodeIndex == orderIndex);
                 if (currentChanges != null && currentChanges.changes != null)
                 {
                     //DEATHS
                     var deathChanges = currentChanges.changes.FindAll(o=>o.character && o.count!=0);
                     // Character entries with a non-zero count are drawn here;
                     // CharacterCountChanges shows the dead marker when the count is negative.
                     if (deathChanges != null && deathChanges.Count > 0)
                     {
                         var changes = GameObjectUtils.Instantiate(p_eventDeaths, storyLayoutRoot);
                         var changeGrid = changes.GetComponent<GridItemManager>();
                         changeGrid.CustomDynamicItem(CharacterCountChanges);
                         changeGrid.UpdateGrid(deathChanges);

                     }
                     
                     //ITEMS
                     var changeItems = currentChanges.changes.FindAll(o=>!o.character && o.count!=0);
                     // Non-character entries with a non-zero count are drawn here.
                     if (changeItems != null && changeItems.Count > 0)
                     {
                         var changes = GameObjectUtils.Instantiate(p_eventItemRewards, storyLayoutRoot);
                         var changeGrid = changes.GetComponent<GridItemManager>();
                         changeGrid.CustomDynamicItem(ItemCountChanges);
                         changeGrid.UpdateGrid(changeItems);
                     }
                     
                     //SKILLS OR TAGS
                     var changeSkillsAndTags = currentChanges.changes.FindAll(o => o.advChanges != null && o.advChanges.Count > 0);
                     if (changeSkillsAndTags != null && changeSkillsAndTags.Count > 0)
                     {
                         // 1 when every entry has one stat change, 3 when some has more than one.
                         // For example, counts [1, 2] give 3 and [1, 4] give 7, which selects
                         // p_eventStatusChanges.
                         int type = changeSkillsAndTags.Find(o => o.advChanges != null && o.advChanges.Count > 1)!=null ? 3 : 1;
                         //if the current event item has more then one stat change, look if there are any other event items that also has more then one stat change
                         if (type == 3)
                         {
                             //if any of the other event item had more then 3 stat changes, set an other UI that disables stat image/border
                                 type = changeSkillsAndTags.Find(o => o.advChanges != null && o.advChanges.Count > 3) != null ? 7 : 3;                         
                         }

                         GameObject changes;
                         if (type == 1)
                         {
                             changes = GameObjectUtils.Instantiate(p_eventStatusChanges1, storyLayoutRoot);
                         }
                         else if (type == 3)
                         {
                             changes = GameObjectUtils.Instantiate(p_eventStatusChanges3, storyLayoutRoot);
                         }
                         else
                         {
                             changes = GameObjectUtils.Instantiate(p_eventStatusChanges, storyLayoutRoot);
                         }
                         
                         var changeGrid = changes.GetComponent<GridItemManager>();
                         changeGrid.CustomDynamicItem(TagOrSkillChanges);
                         changeGrid.UpdateGrid(changeSkillsAndTags);
                     }
                 }
            }

            //after an event has been created in the story box we need to animate the scroll to smoothly move down to the event;
            if (animateDown != null)
            {
                StopCoroutine(animateDown);
            }

            // Restarted after every node so the view follows the newest content.
            animateDown = StartCoroutine(AnimateTo(this.allowToScrollTo));

            //instantiate new choice content
            if (interactiveAnswers && this.data.availableOptions != null)
            {
                // Starting nodes never get answer rows.
                if (!(currentNode is NodeStarting))
                {
                    allowToScrollTo = (storyLayoutRoot.transform as RectTransform).rect.height;
                    // Numbering counts only offered outputs. For example, with four outputs and
                    // availableOptions {1, 3}, output 1 shows "1." and output 3 shows "2.", while
                    // the server receives indexes 1 and 3.
                    int optionIndexWithOffset = 0;
                    for (int k = 0; k < currentNode.outputs.Count; k++)
                    {
                        if (this.data.availableOptions.Contains(k))
                        {
                            optionIndexWithOffset++;
                            AddOutput(lastNode, currentNode, currentNode.outputs[k], true, k, optionIndexWithOffset);
                        }
                    }
                }
            }

            if (currentNode is NodeAdventureEnd)
            {
                NodeAdventureEnd end = (currentNode as NodeAdventureEnd);

                //INSTANTIATE SECONDARY REWARDS CONTENT
                if (this.data.grantedXP != 0 || this.data.grantedRP != 0)
                {
                    // Shown if either XP or RP was granted; a zero value hides the parent of its
                    // label.
                    var changes = GameObjectUtils.Instantiate(p_eventXPAndRPRewards, storyLayoutRoot);
                    TextMeshProUGUI changeText = changes.FindByNameGetComponent<TextMeshProUGUI>("XP");
                    if (this.data.grantedXP != 0)
                    {
                        changeText.text = "+" + this.data.grantedXP;
                    }
                    else
                    {
                        changeText.gameObject.transform.parent.gameObject.SetActive(false);
                    }

                    changeText = changes.FindByNameGetComponent<TextMeshProUGUI>("RP");
                    if (this.data.grantedRP != 0)
                    {
                        changeText.text = "+" + this.data.grantedRP;
                    }
                    else
                    {
                        changeText.gameObject.transform.parent.gameObject.SetActive(false);
                    }
                }

                if (this.data.artifactsFound != null)
                {
                    // One grid item per found research material. The icon uses the first male
                    // graphic when any exists, otherwise the first female one.
                    var changes = GameObjectUtils.Instantiate(p_eventResearchMaterialDrop, storyLayoutRoot);
                    TextMeshProUGUI changeText = changes.FindByNameGetComponent<TextMeshProUGUI>("Label", false);
                    changeText.text = Localization.Get("UI_RESEARCH_MATERIAL_ACQUIRED");
                    var changeGrid = changes.GetComponent<GridItemManager>();
                    changeGrid.CustomDynamicItem((item, source, data, index) =>
                    {
                        var ui = item.GetComponent<BasicListItem>();
                        var res = source as ResearchArtifactsCreatures;
                        if (res == null)
                            return;
                        if (res.subrace.Get().graphicsMale != null && res.subrace.Get().graphicsMale.Length > 0)
                        {
                            ui.icon.texture =
                                AssetManager.GetTexture(TextureAtlasses.CharacterIcon,
                                    res.subrace.Get().graphicsMale[0]);
                        }
                        else
                        {
                            ui.icon.texture =
                                AssetManager.GetTexture(TextureAtlasses.CharacterIcon,
                                    res.subrace.Get().graphicsFemale[0]);
                        }

                        ui.label.text = Localization.Get(res.subrace.Get().descriptionInfo.name);
                    });
                    changeGrid.UpdateGrid(this.data.artifactsFound);
                }

                if (this.data.loyalityChange != null)
                {
                    // Each entry is a faction tag with two fixed-point values, shown as integers
                    // in the form "t1(t2)", for example "5(2)".
                    var changes = GameObjectUtils.Instantiate(p_eventLoyaltyChanges, storyLayoutRoot);
                    TextMeshProUGUI changeText = changes.FindByNameGetComponent<TextMeshProUGUI>("Label", false);
                    changeText.text = Localization.Get("UI_FACTION_LOYALTY_CHANGED");
                    var changeGrid = changes.GetComponent<GridItemManager>();
                    changeGrid.CustomDynamicItem((item, source, data, index) =>
                    {
                        var ui = item.GetComponent<LoyaltyListItem>();
                        var res = source as Multitype<DBReference<DBDef.Tag>, FInt, FInt>;
                        if (res == null)
                            return;
                        ui.factionIcon.texture = AssetManager.GetTexture(res.t0.Get().descriptionInfo.iconName);
                        ui.factionName.text = Localization.Get(res.t0.Get().descriptionInfo.name);
                        ui.loyalty.text = res.t1.ToInt() + "(" + res.t2.ToInt() + ")";
                    });
                    changeGrid.UpdateGrid(this.data.loyalityChange);
                }

                //change to next;
                if (!end.NavigateToEvent())
                {
                    // Close appears only when the end node does not navigate on to another event.
                    btClose.gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Waits, checking once per frame, until neither the card game nor the view-group popup is
        /// open. It then plays the clip only if it is still the current one; a newer node that
        /// replaced voToPlay meanwhile drops it.
        /// </summary>
        private IEnumerator StartNarration(string s)
        {
            while (UIManager.IsOpen<CardGameUI>(UIManager.Layer.CardGameLayer) ||
                   UIManager.IsOpen<ViewGroups>(UIManager.Layer.Popup))
            {
                yield return null;
            }

            if (!string.IsNullOrEmpty(voToPlay) && s == voToPlay)
            {
                AudioLibrary.RequestVO(voToPlay);
            }
        }

        /// <summary>
        /// bugfix v8 -> wait for next frame to get proper values from layout
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private IEnumerator AnimateTo(float value)
        {
            yield return new WaitForEndOfFrame();
            // The ScrollRect must sit on the parent of storyLayoutRoot.
            var sr = storyLayoutRoot.parent.gameObject.GetComponent<ScrollRect>();
            int maxIterations = 5;
            // Halves the normalized position for five frames, then sets it to 0, the bottom. For
            // example, starting at 1, it goes 0.5, 0.25, 0.125, 0.0625, 0.03125, then 0.
            while (maxIterations > 0)
            {
                maxIterations--;

                float ROW_MOVEMENT = sr.verticalNormalizedPosition;
                sr.verticalNormalizedPosition = ROW_MOVEMENT / 2;
                yield return null;
            }

            sr.verticalNormalizedPosition = 0;
        }

        /// <summary>
        /// Grid item builder for character changes. It sets the name, the icon (from the character
        /// or item atlas, by the character flag) and the tooltip data. The dead marker shows when
        /// the count is negative.
        /// </summary>
        private void CharacterCountChanges(GameObject item, System.Object source, System.Object data, int itemIndex = 0)
        {
            var res = source as AdventureEventDataChange;

            TextMeshProUGUI txt = item.FindByNameGetComponent<TextMeshProUGUI>("Name", false);
            RawImage img = item.FindByNameGetComponent<RawImage>("CharacterImage", false);
            txt.text = Localization.Get(res.name);
            Texture2D tex = AssetManager.GetTexture(res.character ? TextureAtlasses.CharacterIcon: TextureAtlasses.Items, res.graphic);
            img.texture = tex;
            RolloverEntityTooltip cTooltip = item.GetOrAddComponent<RolloverEntityTooltip>();
            cTooltip.instanceData = res.ciData;

            item.FindByName("DeadIcon").SetActive(res.count < 0);

        }
        
        
        /// <summary>
        /// Grid item builder for item changes. The quantity is signed, so -2 shows "-2" and 3 shows
        /// "+3". The player color marker appears only in multiplayer when a color is found for
        /// res.playerID.
        /// </summary>
        private void ItemCountChanges(GameObject item, System.Object source, System.Object data, int itemIndex = 0)
        {
            var res = source as AdventureEventDataChange;
            
            RawImage img = item.FindByNameGetComponent<RawImage>("ItemImage", false);
            TextMeshProUGUI txt = item.FindByNameGetComponent<TextMeshProUGUI>("Quantity", false);
            txt.text = res.count<0 ? res.count.ToString() : "+"+res.count;
            Texture2D tex = AssetManager.GetTexture(res.character ? TextureAtlasses.CharacterIcon: TextureAtlasses.Items, res.graphic);
            img.texture = tex;
            RolloverEntityTooltip cTooltip = item.GetOrAddComponent<RolloverEntityTooltip>();
            cTooltip.instanceData = res.ciData;
            Image playerImg = item.FindByNameGetComponent<Image>("Player", false);
            NetColor playerColor = ConnectionManager.GetPlayerList().GetColor(res.playerID);
            if (playerColor != null && ConnectionManager.IsMultiplayer())
            {
                playerImg.gameObject.SetActive(true);
                playerImg.color = playerColor.GetColor();
            }
            else
            {
                playerImg.gameObject.SetActive(false);
            }
            
            item.FindByName("ItemLost").SetActive(res.count < 0);
            // Quality markers show when the item carries a positive masterpiece or trash
            // attribute.
            item.FindByName("MasterworkIcon").SetActive(res.ciData.GetAttribute(DBDef.TAG.MASTERPIECE_QUALITY) > 0);
            item.FindByName("TrashIcon").SetActive(res.ciData.GetAttribute(DBDef.TAG.TRASH_QUALITY) > 0);
        }

        /// <summary>
        /// Builds one row per change entry, with one stat item per advChanges element. The template
        /// StatItem is reused for the first change and cloned for each further one; for example,
        /// three changes use the template plus two clones.
        /// </summary>
        private void TagOrSkillChanges(GameObject item, System.Object source, System.Object data, int itemIndex = 0)
        {
            var res = source as AdventureEventDataChange;
            TextMeshProUGUI txt = item.FindByNameGetComponent<TextMeshProUGUI>("Name", false);
            RawImage img = item.FindByNameGetComponent<RawImage>("CharacterImage", false);
            txt.text = Localization.Get(res.name);
            Texture2D tex = AssetManager.GetTexture(res.character? TextureAtlasses.CharacterIcon: TextureAtlasses.Items, res.graphic);
            img.texture = tex;

            GameObject ciItem = item.FindByName("CharacterItem");
            RolloverEntityTooltip cTooltip = ciItem.GetOrAddComponent<RolloverEntityTooltip>();
            cTooltip.instanceData = res.ciData;
            
            int statIndex = 0;
            GameObject statItem = item.FindByName("StatItem");
            List<GameObject> statItems = new List<GameObject>();
            statItems.Add(statItem);
            for (int i = 0; i < res.advChanges.Count; i++)
            {
                if (i > 0)
                {
                    // Each clone is copied from the latest stat item and placed under the same
                    // parent, so the items line up in order.
                    statItem = GameObjectUtils.Instantiate(statItem, statItem.transform.parent);
                    statItems.Add(statItem);
                }
            }

            for (int i = 0; i < res.advChanges.Count; i++)
            {
                statItem = statItems[i];
                RawImage statImg = statItem.FindByNameGetComponent<RawImage>("StatImage", false);
                TextMeshProUGUI statTxt = statItem.FindByNameGetComponent<TextMeshProUGUI>("StatChange", false);

                DBDef.DBClass statDB = Globals.GetInstanceFromDB(res.advChanges[i].tagDBName);
                DBDef.DescriptionInfo statDI = null;
                string statValue = null;
                Texture2D statTex = null;
                // Tags show a signed value with a simple tooltip. Skills show the raw value with a
                // skill tooltip bound to the character.
                if (statDB is DBDef.Tag)
                {
                    statDI = (statDB as DBDef.Tag).descriptionInfo;
                    statValue = res.advChanges[i].changeValue > 0 ? "+"+res.advChanges[i].changeValue : res.advChanges[i].changeValue.ToString();
                    statTex = AssetManager.GetTexture(TextureAtlasses.Tags, statDI.iconName);
                    RolloverSimpleTooltip st = statItem.GetOrAddComponent<RolloverSimpleTooltip>();
                    st.title = statDI.name;
                    st.imageName = statDI.iconName;
                    st.description = statDI.description; 
                }
                else if (statDB is DBDef.Skill)
                {
                    statDI = (statDB as DBDef.Skill).descriptionInfo;
                    statValue = res.advChanges[i].changeValue.ToString();
                    statTex = AssetManager.GetTexture(TextureAtlasses.Skills, statDI.iconName);

                    RolloverSkillTooltip st = statItem.GetOrAddComponent<RolloverSkillTooltip>();
                    st.character = res.ciData as ClientEntityCharacter;
                    st.data = res.advChanges[i].skillData;
                }
             
                // The icon is set only when the database entry is a tag or skill. For any other
                // entry, the text becomes null and the image keeps the template's texture.
                if (statDI != null)
                {
                    statImg.texture = statTex;
                }
                statTxt.text = statValue;
            }
        }
    }
}
