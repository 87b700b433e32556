/*
 * Drives the in-game heads-up display for the local player. It listens for server messages and
 * busy-flag changes, then refreshes the selected-group panel, the warning and turn-summary grids,
 * the quest tracker, the research counters and the weather and day-cycle indicators. It also shows
 * the join-event and trade invitation popups. Setup is split between PreStart (listeners, grid
 * item builders, minimap component) and OnStart (god icon, radial menu lookup, first refresh,
 * unlock request). Input arrives through ButtonClick and Update, which send client-to-server
 * messages through PhotonManager or open other screens through UIManager. ClientManager busy flags
 * are the shared state: EndingTurn and EnemyTurn block most actions until NewTurn clears them, and
 * the screen, invitation and trade flags decide when popups may appear.
 */
namespace Thea2.Client
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.UI;
    using TMPro;

    using Common;
    using General;
    using PrinoVio;

    /// <summary>
    /// Overrides PreStart, OnStart, Activated and ButtonClick from ScreenBase, and each override
    /// lets the base implementation run first.
    /// </summary>
    public class HUD : ScreenBase
    {
        #region Properties
        //Top
        public GridItemManager groupAlertsGrid;

        ////Turn summary grid
        public GridItemManager turnInfoGrid;

        //Markers
        public GameObject MovementCostMarker;
        public GameObject AllyGroupMarker;
        public GameObject AllyCampMarker;
        public GameObject AllySettlementMarker;
        public GameObject FactionGroupMarker;
        public GameObject FactionSettlementMarker;
        public GameObject EnemyGroupMarker;
        public GameObject EnemySettlementMarker;
        public GameObject QuestMarker;
        public GameObject MainQuestMarker;

        //Popups
        public GameObject joinEventPopup;
        public GameObject tradePopup;

        // Quest Tracker
        public GameObject questContainer;
        public GameObject p_questTrackerListItem;

        //Bottom
        public GameObject selectedGroupInfo;
        public GameObject miniMap;

        //Icons
        public GameObject rainIcon;
        public GameObject snowIcon;
        public GameObject snowstormIcon;
        public GameObject windIcon;
        public GameObject fogIcon;
        public GameObject sunnydayIcon;
        public GameObject scorchIcon;
        public GameObject darknessIcon;
        public GameObject fuelWinterIcon;

        // Day cycle
        public Animator dayTimeIconAnimator;

        //Animations
        public Animator newTurnAnim;
        public Animator seasonAnim;

        //Buttons
        public Button btJoinEvent;
        public Button btIgnoreEvent;

        public Button btPrevGroup;
        public Button btNextGroup;

        public Button btOpenResearch;
        public Button btOpenDiplomacy;
        public Button btOpenGod;
        public Button btOpenQuestLog;
        public Button btOpenTheopedia;
        public Button btOpenDominationVictory;

        public Button btPauseMenu;
        public Button btBugReport;

        public Button btHelp;
        public Button btYes;
        public Button btNo;
        public Button btCancelEndTurn;

        public Button btSummer;
        public Button btAutumn;
        public Button btWinter;
        public Button btSpring;

        //Tg
        public MHToggle tgEndTurn;

        //Stats
        public RawImage groupFactionIcon;
        public RawImage godIcon;

        public Image researchProgress;

        public TextMeshProUGUI groupName;
        public TextMeshProUGUI groupSize;
        public TextMeshProUGUI groupEncumbrance;

        public TextMeshProUGUI groupMP;
        public TextMeshProUGUI groupQoL;
        public TextMeshProUGUI groupFoodSupplies;
        public TextMeshProUGUI groupFuelSupplies;

        public TextMeshProUGUI eventGroupName;
        public TextMeshProUGUI eventPopupText;
        public TextMeshProUGUI turnCounter;
        public TextMeshProUGUI advancementPoints;
        public TextMeshProUGUI newTurnText;
        public TextMeshProUGUI joinHeading;
        public TextMeshProUGUI researchPts;
        public TextMeshProUGUI seasonTurnTimer;

        //Bottom
        public Toggle tgGrid;
        public Toggle tgResources;
        public Toggle tgMinimapWorld;
        public Toggle tgMinimapIsland;
        public RawImage minimap;
        public Material minimapMaterial;

        public Color sampleColor;

        /// <summary>
        /// Found by the name "RadialMenu" in OnStart. Its direct children are matched by GameObject
        /// name in two places: when OpeningRadialMenu shows or hides buttons, and when ButtonClick
        /// dispatches clicks. Renaming a child breaks both.
        /// </summary>
        private GameObject radialMenu;
        private Animator radialMenuAnimator;
        /// <summary>
        /// Records the request to open, separately from the animator's IsOpen bool. It turns true
        /// as soon as opening starts, so a CloseRadialMenu call made while the camera is still
        /// moving cancels the pending open.
        /// </summary>
        private bool radialMenuOpen = false;

        private bool minimapInitialized;

        /// <summary>
        /// Built lazily on the first NewTurn from the children of "RadialLayout", then reused. It
        /// stays null until then.
        /// </summary>
        private Animator[] dayCycleDotsAnimators;

        /// <summary>
        /// Added as a component in PreStart. Activated and the two minimap toggles call
        /// MinimapDataSet on it, so it must exist before either runs.
        /// </summary>
        private MinimapManager minimapManager;

        #endregion

        #region Methods

        /// <summary>
        /// Looks the screen up through UIManager on every call, so the result depends on which HUD
        /// UIManager currently holds.
        /// </summary>
        public static HUD Get()
        {
            return UIManager.GetScreenByClass<HUD>();
        }

        /// <summary>
        /// Its click is handled in ButtonClick before the busy gate, so once shown the button stays
        /// usable while a turn is ending.
        /// </summary>
        public void EndTurnCancelAvaliable(bool v)
        {
            btCancelEndTurn.gameObject.SetActive(v);
        }

        /// <summary>
        /// Enabling also unchecks the toggle, so a new end-turn request starts from off. Disabling
        /// only blocks input and leaves isOn as it was, so a pressed toggle stays visibly pressed.
        /// </summary>
        public void EndTurnAvaliable(bool v)
        {
            if (v)
            {
                tgEndTurn.interactable = true;
                tgEndTurn.isOn = false;
            }
            else
            {
                tgEndTurn.interactable = false;
            }
        }

        /// <summary>
        /// Registers the grid item builders and event listeners, each listener with this screen as
        /// its owner. GroupAlertItem builds each warning cell and TurnInfoItem each summary cell,
        /// and UpdateTurnSummary is handed to the summary grid as its second callback. Most
        /// handlers below read their payload from the first (sender) argument and cast it to the
        /// message type.
        /// </summary>
        public override IEnumerator PreStart()
        {
            yield return base.PreStart();

            this.sampleColor = Globals.GetFactoryResult<Color>(DBDef.XML_COLOR.EDITOR_CURVE_1);

            this.groupAlertsGrid.CustomDynamicItem(GroupAlertItem, null);
            this.turnInfoGrid.CustomDynamicItem(TurnInfoItem, UpdateTurnSummary);

            MHEventSystem.RegisterListener<NOUnlocks>(UnlocksUpdate, this);
            MHEventSystem.RegisterListener<NOGroupDetails>(GroupUpdate, this);
            MHEventSystem.RegisterListener<NOVisibleMapGroups>(GroupUpdate, this);
            MHEventSystem.RegisterListener<NONewTurn>(NewTurn, this);
            MHEventSystem.RegisterListener(EventNames.TurnSummaryUpdate, UpdateTurnSummary, this);
            MHEventSystem.RegisterListener<NOLogbookData>(LogbookUpdate, this);
            MHEventSystem.RegisterListener<ClientManager.EBusy>(BusyChanged, this);

            this.minimapManager = this.gameObject.AddComponent<MinimapManager>();
        }

        /// <summary>
        /// Fills the parts that need the player list. The god icon comes from the local player's
        /// entry. The advancement points text starts empty until UnlocksUpdate fills it from the
        /// reply to the request sent below.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();

            Multitype<DBDef.God, string> godResult = ConnectionManager.GetPlayerList().GetGod(RootNetworkManager.GetMyPlayerID());

            godIcon.texture = AssetManager.GetTexture(godResult.t0.descriptionInfo);
            advancementPoints.text = string.Empty;

            // The radial menu and its animator must be found here before OpenRadialMenu,
            // IsRadialMenuOpen or CloseRadialMenu run, because those read radialMenuAnimator
            // directly.
            this.radialMenu = GameObjectUtils.FindByName(this.gameObject, "RadialMenu");
            radialMenuAnimator = radialMenu.GetComponent<Animator>();
            UpdateSelectedUnit();
            btCancelEndTurn.gameObject.SetActive(false);
            groupAlertsGrid.UpdateGrid(new List<ClientGroup>());	// Need to fetch data so perform a dummy update
            turnInfoGrid.UpdateGrid(new List<ClientGroup>());

            // The reply arrives as an NOUnlocks event and is handled by UnlocksUpdate, which
            // PreStart registered.
            PhotonManager.SendToServer(new NOCSGetUnlocks());

            // The multiplayer overlay opens only when the player list exists and holds more than
            // one player ID, so a one-player game gets no overlay.
            if (!NetType.IsNullOrEmpty(ConnectionManager.GetPlayerList()) &&
                ConnectionManager.GetPlayerList().playerIDs.Count > 1)
                UIManager.Open<MPOverlay>(UIManager.Layer.NonBlocking);
        }

        /// <summary>
        /// Runs each time the screen becomes active. The move/end-turn tutorial opens until the
        /// profile marks it done. The minimap is reset to the same mode the island toggle selects,
        /// MinimapDataSet(false).
        /// </summary>
        public override void Activated()
        {
            base.Activated();

            if (!Common.PlayerProfile.TutorialState(Common.PlayerProfile.TutorialScreens.tutorialMoveEndTurn))
            {
                UIManager.Open<TutorialMoveEndTurn>(UIManager.Layer.HUD, this);
            }

            this.minimapManager.MinimapDataSet(false);
        }

        /// <summary>
        /// Rebuilds the quest tracker from a logbook update. Only stories whose follower list
        /// contains the local player's ID count. A null story list is treated like an empty one and
        /// hides the tracker. The container is emptied and refilled on every update, so list items
        /// never pile up.
        /// </summary>
        void LogbookUpdate(object sender, object e)
        {
            NOLogbookData l = sender as NOLogbookData;

            List<AHStory> playerStories = new List<AHStory>();

            if (l.stories != null)
            {
                playerStories = l.stories.FindAll(o => o.playersFollowing != null && o.playersFollowing.Contains(RootNetworkManager.GetMyPlayerID()));
            }

            if (playerStories.Count > 0)
            {
                GameObjectUtils.FindByName(this.gameObject, "QuestTracker").SetActive(true);
                GameObjectUtils.RemoveChildren(questContainer.transform);

                // At most six followed stories are listed, in logbook order. With eight followed
                // stories the last two are left out.
                for (int i = 0; i < 6 && i < playerStories.Count; i++)
                {
                    AHStory story = playerStories[i];
                    GameObject listItem = GameObjectUtils.Instantiate(p_questTrackerListItem, questContainer.transform);
                    TextMeshProUGUI title = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(listItem, "TextMeshPro Text");
                    title.text = Localization.Get(story.identifier.Get().descriptionInfo.name);

                    Button btn = listItem.GetComponent<Button>();
                    btn.onClick.RemoveAllListeners();
                    // Each click moves the camera to the next map group whose quest reference is
                    // this story. Steps are collected in ClientGroupData.GetAll order, the step on
                    // the hex under the clicked world position is looked up, and the one after it
                    // is chosen, wrapping around at the end.
                    btn.onClick.AddListener(delegate
                    {
                        // If we're already at one step of the quest, go to the next
                        Vector3 currentPos = World.GetClickWorldPosition(true, false);
                        Vector3i curentPos3i = HexCoordinates.GetHexCoordAt(currentPos);
                        ClientGroupData cg = GroupSelectionManager.Get().GetSelectedGroup();
                        List<ClientGroupData> steps = new List<ClientGroupData>();
                        foreach (var c in ClientGroupData.GetAll())
                        {
                            if (c.Value.Get().questReference != null &&
                            c.Value.Get().questReference.Get() == story.identifier.Get())
                            {
                                steps.Add(c.Value);
                            }
                        }
                        if (steps.Count > 0)
                        {
                            // FindIndex gives -1 when no step lies on that hex, and Max turns it
                            // into 0, so the camera goes to the second step rather than the first.
                            // With three steps and the click on index 2, (1 + 2) % 3 = 0 wraps
                            // back to the first step. With a single step it is always chosen.
                            int currentIndex = Mathf.Max(0, steps.FindIndex(o => o.GetPos() == curentPos3i));
                            int stepCount = steps.Count;
                            ClientGroupData nextStep = steps[(1 + currentIndex) % stepCount];
                            Vector3i nextStepPos = nextStep.GetPos();
                            CameraControler.CenterAt(nextStepPos);
                        }
                    });
                }
            }
            else
            {
                GameObjectUtils.FindByName(this.gameObject, "QuestTracker").SetActive(false);
            }
        }

        /// <summary>
        /// The points show as a plain number. The research bar fill comes straight from
        /// unlockProgress, and Unity clamps fillAmount to 0..1. The counter reads, for example, "40
        /// / 120" from rpProgress and rpRequired.
        /// </summary>
        void UnlocksUpdate(object sender, object e)
        {
            NOUnlocks unlocks = sender as NOUnlocks;

            advancementPoints.text = unlocks.unlockPoints.ToString();
            researchProgress.fillAmount = unlocks.unlockProgress;
            researchPts.text = unlocks.rpProgress + " / " + unlocks.rpRequired;
        }

        /// <summary>
        /// Undoes DisplayInvitationIfCan. It hides the popup and clears the InvitationWaiting flag
        /// so BusyChanged can show the next popup. It also re-enables both buttons, which the click
        /// handlers disable after sending an answer.
        /// </summary>
        public void CloseInvitation()
        {
            joinEventPopup.SetActive(false);
            ClientManager.SetBusyFlag(ClientManager.EBusy.InvitationWaiting, false);
            btJoinEvent.interactable = true;
            btIgnoreEvent.interactable = true;
        }

        /// <summary>
        /// Shows the pending adventure invitation held by FSMCoreGame; with none it does nothing.
        /// An invitation with invite false is treated as finished and the popup is closed instead.
        /// Otherwise the message names the inviting player. Ignore is usable only when canIgnore is
        /// set, so a mandatory invitation can only be answered by joining.
        /// </summary>
        public void DisplayInvitationIfCan()
        {
            NOAdventureInvitation invitation = FSMCoreGame.GetInvitation();

            if (invitation != null)
            {
                if (!invitation.invite)
                {
                    this.CloseInvitation();
                    return;
                }

                TaskBarFlash.FlashOn();

                joinEventPopup.SetActive(true);
                joinHeading.text = Localization.Get("UI_JOIN_AN_EVENT");

                NOPLayerList pl = ConnectionManager.GetPlayerList();
                TextMeshProUGUI popupText = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(joinEventPopup, "PopupText");
                string message = invitation.canIgnore
                    ? Localization.Get("UI_OPTIONAL_EVENT_INVITE_GLOBAL")
                    : Localization.Get("UI_MANDATORY_EVENT_INVITE_GLOBAL");

                message = string.Format(message, pl.GetName(invitation.invitationSource));
                popupText.text = message;

                btIgnoreEvent.interactable = invitation.canIgnore;
                btJoinEvent.interactable = true;

                // While this flag is set, BusyChanged shows no other popup and skips the
                // turn-summary refresh. CloseInvitation clears it.
                ClientManager.SetBusyFlag(ClientManager.EBusy.InvitationWaiting, true);

                // The same two buttons serve every invitation. Clearing their listeners first
                // keeps one click from also sending answers for earlier invitations.
                btJoinEvent.onClick.RemoveAllListeners();
                // Joining leaves the popup open with both buttons disabled, so no second answer
                // can be sent. It closes only through CloseInvitation, for example when a later
                // DisplayInvitationIfCan finds invite false.
                btJoinEvent.onClick.AddListener(() =>
                {
                    NOCSEventInvitationSlave msg = new NOCSEventInvitationSlave();
                    msg.advIndex = invitation.advIndex;
                    msg.identifierID = invitation.identifierID;
                    msg.moduleName = invitation.moduleName;

                    msg.accept = true;
                    msg.targetPlayerID = RootNetworkManager.GetMyPlayerID();
                    btJoinEvent.interactable = false;
                    btIgnoreEvent.interactable = false;
                    PhotonManager.SendToServer(msg);
                });

                btIgnoreEvent.onClick.RemoveAllListeners();
                btIgnoreEvent.onClick.AddListener(() =>
                {
                    // Ignoring closes the popup at once. It then sends the same identifying fields
                    // as Join, with accept set to false.
                    this.CloseInvitation();

                    NOCSEventInvitationSlave msg = new NOCSEventInvitationSlave();
                    msg.advIndex = invitation.advIndex;
                    msg.identifierID = invitation.identifierID;
                    msg.moduleName = invitation.moduleName;

                    msg.accept = false;
                    msg.targetPlayerID = RootNetworkManager.GetMyPlayerID();
                    btJoinEvent.interactable = false;
                    btIgnoreEvent.interactable = false;
                    PhotonManager.SendToServer(msg);
                });
            }
        }

        /// <summary>
        /// Does nothing while the popup is hidden, so repeated calls neither clear the CoopTrade
        /// flag again nor touch the buttons.
        /// </summary>
        public void CloseTradeInvitation()
        {
            if (tradePopup.activeSelf)
            {
                this.tradePopup.SetActive(false);
                ClientManager.SetBusyFlag(ClientManager.EBusy.CoopTrade, false);
                btYes.interactable = true;
                btNo.interactable = true;
            }
        }

        /// <summary>
        /// Shows the pending trade request held by FSMCoreGame. A Cancelled status closes the popup
        /// instead. The CoopTrade busy flag is raised before the popup opens and stays set until
        /// CloseTradeInvitation.
        /// </summary>
        public void DisplayTradeInvitationIfCan()
        {
            NOTradeRequest invitation = FSMCoreGame.GetTradeInvitation();

            if (invitation != null)
            {
                if (invitation.status == NOTradeRequest.Status.Cancelled)
                {
                    CloseTradeInvitation();
                    return;
                }

                ClientManager.SetBusyFlag(ClientManager.EBusy.CoopTrade, true);

                this.tradePopup.SetActive(true);

                ClientGroupData tradeGroup = ClientGroupData.GetFor(invitation.tradeGroup);
                NOPLayerList pl = ConnectionManager.GetPlayerList();

                // refuse becomes true when the trading group is unknown on this client or belongs
                // to the local player. That side gets only a Cancel button and the second message.
                // Any other player gets Yes and No, and a message naming the group's owner.
                bool refuse = false;
                string message;
                if (tradeGroup != null && tradeGroup.GetOwnerID() != RootNetworkManager.GetMyPlayerID())
                {
                    message = Localization.Get("UI_TRADE_INVITATION1");
                    message = string.Format(message, pl.GetName(tradeGroup.GetOwnerID()));
                }
                else
                {
                    message = Localization.Get("UI_TRADE_INVITATION2");
                    refuse = true;
                }

                TextMeshProUGUI popupText = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(tradePopup, "PopupText");
                popupText.text = message;

                if (refuse)
                {
                    // In refuse mode Yes is hidden and No is relabelled Cancel. The other branch
                    // shows Yes again and restores the No label, because the same popup is reused
                    // for every request.
                    btYes.gameObject.SetActive(false);
                    TextMeshProUGUI btnText = btNo.GetComponentInChildren<TextMeshProUGUI>();
                    btnText.text = Localization.Get("UI_CANCEL");
                }
                else
                {
                    TaskBarFlash.FlashOn();

                    btYes.gameObject.SetActive(true);
                    btYes.onClick.RemoveAllListeners();
                    btYes.onClick.AddListener(() =>
                    {
                        NOCSTradeAnswer msg = new NOCSTradeAnswer();
                        msg.answer = NOCSTradeAnswer.Answer.Join;
                        msg.tradeGroup = invitation.tradeGroup;
                        msg.tradePosition = invitation.tradePosition;
                        msg.tradeTargetGroup = invitation.tradeTargetGroup;

                        btYes.interactable = false;
                        btNo.interactable = false;
                        PhotonManager.SendToServer(msg);
                    });

                    TextMeshProUGUI btnText = btNo.GetComponentInChildren<TextMeshProUGUI>();
                    btnText.text = Localization.Get("UI_NO");
                }
                // No is wired in both modes and always answers Refuse with the request's group,
                // position and target group, whether it is labelled No or Cancel.
                btNo.onClick.RemoveAllListeners();
                btNo.onClick.AddListener(() =>
                {
                    NOCSTradeAnswer msg = new NOCSTradeAnswer();
                    msg.answer = NOCSTradeAnswer.Answer.Refuse;
                    msg.tradeGroup = invitation.tradeGroup;
                    msg.tradePosition = invitation.tradePosition;
                    msg.tradeTargetGroup = invitation.tradeTargetGroup;

                    btYes.interactable = false;
                    btNo.interactable = false;
                    PhotonManager.SendToServer(msg);
                });
            }
        }

        /// <summary>
        /// Collects warnings for all of the local player's groups into one list. GetWarnings adds
        /// to the list it is given, so the grid shows every group's warnings together, in group
        /// order.
        /// </summary>
        private void UpdateWarnings()
        {
            List<ClientGroupData> player = ClientGroupData.GetPlayerGroups(RootNetworkManager.GetMyPlayerID());

            List<GroupWarnings> warnings = new List<GroupWarnings>();
            foreach (ClientGroupData g in player)
            {
                GroupWarnings.GetWarnings(g, warnings);
            }

            groupAlertsGrid.UpdateGrid(warnings);
        }

        /// <summary>
        /// Handles both NOGroupDetails and NOVisibleMapGroups, and refreshes the warnings and the
        /// selected-group panel for both. Only a NOVisibleMapGroups event with a positive
        /// openGatheringForGroup, arriving while no screen is open, opens the gathering screen. It
        /// also needs that group to be the local player's and to be camping.
        /// </summary>
        void GroupUpdate(object dataA, object clientGroup)
        {
            UpdateWarnings();
            if (ClientManager.BusyByFlag(ClientManager.EBusy.ScreenOpen) == false && dataA is NOVisibleMapGroups)
            {
                NOVisibleMapGroups MapGroupData = dataA as NOVisibleMapGroups;
                if (MapGroupData.openGatheringForGroup > 0)
                {
                    ClientGroupData cgdGathering = ClientGroupData.GetFor(MapGroupData.openGatheringForGroup);
                    if (cgdGathering != null &&
                        cgdGathering.Get().OwnerID == RootNetworkManager.GetMyPlayerID() &&
                        cgdGathering.Get().Camping == true)
                    {
                        NavBar.OpenWithChild<Gathering>();
                    }
                }
            }
            UpdateSelectedUnit();
        }

        /// <summary>
        /// sender is the busy flag that changed and e is its new value. Only changes to the screen,
        /// invitation or trade flags retry the pending popups and the summary refresh, and only
        /// while none of those three flags is set.
        /// </summary>
        void BusyChanged(object sender, object e)
        {
            ClientManager.EBusy b = (ClientManager.EBusy)sender;
            bool busy = (bool)e;
            if (b == ClientManager.EBusy.ScreenOpen || b == ClientManager.EBusy.InvitationWaiting || b == ClientManager.EBusy.CoopTrade)
            {
                if (!ClientManager.BusyByFlag(ClientManager.EBusy.ScreenOpen) && !ClientManager.BusyByFlag(ClientManager.EBusy.InvitationWaiting) && !ClientManager.BusyByFlag(ClientManager.EBusy.CoopTrade))
                {
                    DisplayInvitationIfCan();
                }
                // The check is repeated before each step because DisplayInvitationIfCan can set
                // InvitationWaiting. An invitation shown first therefore holds back the trade
                // popup and the summary refresh. Likewise, a trade popup that raises CoopTrade
                // holds back the summary refresh.
                if (!ClientManager.BusyByFlag(ClientManager.EBusy.ScreenOpen) && !ClientManager.BusyByFlag(ClientManager.EBusy.InvitationWaiting) && !ClientManager.BusyByFlag(ClientManager.EBusy.CoopTrade))
                {
                    DisplayTradeInvitationIfCan();
                }
                if (!ClientManager.BusyByFlag(ClientManager.EBusy.ScreenOpen) && !ClientManager.BusyByFlag(ClientManager.EBusy.InvitationWaiting) && !ClientManager.BusyByFlag(ClientManager.EBusy.CoopTrade))
                {
                    UpdateTurnSummary();
                }
            }
            // Runs on every busy-flag change, whichever flag changed.
            GroupSelectionManager.Get().EnsureSelectionValid();
        }

        /// <summary>
        /// Refreshes the summary grid from the list ClientManager keeps. BusyChanged calls it, and
        /// it serves as the grid's dynamic-update callback.
        /// </summary>
        public void UpdateTurnSummary()
        {
            List<ClientTurnSummaryData> datalist = ClientManager.GetTurnSummary();
            turnInfoGrid.UpdateGrid(datalist);
        }

        /// <summary>
        /// Event version for TurnSummaryUpdate. It refreshes the grid the same way, then opens the
        /// level-up tutorial if the profile has not seen it and the list holds a CharacterLevelUp
        /// entry.
        /// </summary>
        private void UpdateTurnSummary(object sender, object e)
        {
            List<ClientTurnSummaryData> datalist = ClientManager.GetTurnSummary();
            turnInfoGrid.UpdateGrid(datalist);

            if (!Common.PlayerProfile.TutorialState(Common.PlayerProfile.TutorialScreens.tutorialLevelUp))
            {
                ClientTurnSummaryData cgdLevelUp = datalist.Find(o => o.tsType == ClientTurnSummaryData.TSType.CharacterLevelUp);
                if (cgdLevelUp != null)
                {
                    UIManager.Open<TutorialLevelUp>(UIManager.Layer.TopLayer, this);
                }
            }
        }

        /// <summary>
        /// Applies a new turn, in this order: weather icons and effects, turn counter and banner,
        /// end-turn toggle reset, turn-based tutorials, day/night display. Last it clears
        /// EndingTurn and EnemyTurn, so ButtonClick, GroupAlertItem and the radial menu accept
        /// actions again.
        /// </summary>
        private void NewTurn(object sender, object e)
        {
            NONewTurn msg = (sender as NONewTurn);

            // weatherTag stays null when the turn has no weather. Every comparison below then
            // fails, all weather icons are hidden, and WeatherManager receives null.
            DBDef.Tag weatherTag = null;
            if (msg.gameData.weather != null && msg.gameData.weather.Get() != null)
                weatherTag = msg.gameData.weather.Get();

            rainIcon.SetActive(weatherTag == (DBDef.Tag)DBDef.TAG.RAIN);
            snowIcon.SetActive(weatherTag == (DBDef.Tag)DBDef.TAG.SNOW);
            snowstormIcon.SetActive(weatherTag == (DBDef.Tag)DBDef.TAG.SNOW_STORM);
            windIcon.SetActive(weatherTag == (DBDef.Tag)DBDef.TAG.WIND);
            fogIcon.SetActive(weatherTag == (DBDef.Tag)DBDef.TAG.FOG);
            sunnydayIcon.SetActive(weatherTag == (DBDef.Tag)DBDef.TAG.SUNNY_DAY);
            scorchIcon.SetActive(weatherTag == (DBDef.Tag)DBDef.TAG.SCORCH);
            darknessIcon.SetActive(weatherTag == (DBDef.Tag)DBDef.TAG.DARKNESS);

            WeatherManager.SetWeather(weatherTag);

            //Hardcoded windstorm for now

            if (weatherTag == (DBDef.Tag)DBDef.TAG.WIND)
            {
                // Every biome's foreground material gets a _WindStorm vector: +x for wind, -x for
                // a snowstorm, and zero for any other weather. The zero case clears a storm left
                // from the previous turn.
                Vector4 windDirection = new Vector4(1.0f, 0.0f, 0.0f, 0.0f);
                foreach (Biome b in World.worldBiomes)
                {
                    b.foregroundMaterial.SetVector("_WindStorm", windDirection);
                }
            }
            else if (weatherTag == (DBDef.Tag)DBDef.TAG.SNOW_STORM)
            {
                Vector4 snowWindDirection = new Vector4(-1.0f, 0.0f, 0.0f, 0.0f);
                foreach (Biome b in World.worldBiomes)
                {
                    b.foregroundMaterial.SetVector("_WindStorm", snowWindDirection);
                }
            }
            else
            {
                Vector4 noWindDirection = new Vector4(0.0f, 0.0f, 0.0f, 0.0f);
                foreach (Biome b in World.worldBiomes)
                {
                    b.foregroundMaterial.SetVector("_WindStorm", noWindDirection);
                }
            }

            turnCounter.text = msg.turnNumber.ToString();
            newTurnText.text = Localization.Get("UI_TURN2") + msg.turnNumber.ToString();
            // The "Animate" trigger plays the new-turn banner with the text set just above.
            newTurnAnim.SetTrigger("Animate");

            tgEndTurn.isOn = false;

            // Tutorials are tied to exact turns: camp on turn 2, artifacts on turn 6, settling on
            // turn 10. Each is skipped once the profile marks it done. A game first reaching this
            // handler past one of those turns never shows that tutorial from here.
            if (msg.turnNumber == 2 && !Common.PlayerProfile.TutorialState(Common.PlayerProfile.TutorialScreens.tutorialCamp))
            {
                UIManager.Open<TutorialCamp>(UIManager.Layer.HUD, this);
            }

            if (msg.turnNumber == 6 && !Common.PlayerProfile.TutorialState(Common.PlayerProfile.TutorialScreens.tutorialArtifacts))
            {
                UIManager.Open<TutorialArtifacts>(UIManager.Layer.HUD, this);
            }

            if (msg.turnNumber == 10 && !Common.PlayerProfile.TutorialState(Common.PlayerProfile.TutorialScreens.tutorialSettle))
            {
                UIManager.Open<TutorialSettle>(UIManager.Layer.HUD, this);
            }

            // In demo mode the end-demo popup opens on turn 50 exactly.
            if (HoneyDebug.Get().useDemoMode && msg.turnNumber == 50)
            {
                UIManager.Open<EndDemo>(UIManager.Layer.Popup, this);
            }

            // Update the light to day or night
            bool isDay = GameplayUtils.CalculateIsDay(msg.turnNumber);
            int daypartCurentDot = GameplayUtils.GetDayPartCurentDot(msg.turnNumber);

            dayTimeIconAnimator.SetBool("Day", isDay);

            // Runs on the first call only. Dots are children of "RadialLayout" named "1", "2" and
            // so on, and each is stored at index name-1, so a child named "3" lands at index 2. A
            // non-numeric name throws in Convert.ToInt32, and a number outside 1..childCount
            // throws on the array write.
            if (this.dayCycleDotsAnimators == null)
            {
                GameObject radialGO = GameObjectUtils.FindByName(dayTimeIconAnimator.gameObject, "RadialLayout");
                this.dayCycleDotsAnimators = new Animator[radialGO.transform.childCount];
                foreach (Transform child in radialGO.transform)
                {
                    int childIndex = Convert.ToInt32(child.name);
                    this.dayCycleDotsAnimators[childIndex - 1] = child.gameObject.GetComponent<Animator>();
                }
            }

            // Dot i is on while daypartCurentDot is greater than i. With daypartCurentDot 3, dots
            // 0, 1 and 2 are on and the rest are off. With 0, all dots are off.
            for (int i = 0; i < dayCycleDotsAnimators.Length; i++)
            {
                dayCycleDotsAnimators[i].SetBool("IsOn", daypartCurentDot > i);
            }

            ClientManager.SetBusyFlag(ClientManager.EBusy.EndingTurn, false);
            ClientManager.SetBusyFlag(ClientManager.EBusy.EnemyTurn, false);

            UpdateSelectedUnit();
        }

        /// <summary>
        /// Polled every frame for two hotkeys, both acting on key release.
        /// </summary>
        public void Update()
        {
            //check if can open dev menu and open it on demand
            if (Input.GetKeyUp(KeyCode.F2) && PhotonManager.IsMaster() && ClientManager.BusyByFlag(ClientManager.EBusy.ScreenOpen) == false)
            {
                // using GetOrOpen as opening the dev menu while it's open seems to throw off the system
                UIManager.GetOrOpen<DevMenu>(UIManager.Layer.Standard);
            }

            // With a group selected, Tab moves to the next group. Without one it selects the first
            // of the local player's groups, and does nothing when the player has none.
            if (UnityEngine.Input.GetKeyUp(KeyCode.Tab))
            {
                List<ClientGroupData> playerGroups = ClientGroupData.GetPlayerGroups(General.RootNetworkManager.GetMyPlayerID());

                if (GroupSelectionManager.Get().GetSelectedGroup() != null)
                {
                    GroupSelectionManager.Get().SelectNext();
                }
                else if (playerGroups != null && playerGroups.Count > 0)
                {
                    GroupSelectionManager.Get().Select(playerGroups[0]);
                }
                else
                {
                    return;
                }
            }
        }

        /// <summary>
        /// The base class gets the first chance at the click. The cancel-end-turn button and the
        /// resources toggle are handled before the busy gate, so they work while a turn is ending
        /// or the enemy moves. They do not return, so they still reach the gate and the checks
        /// after it. Past the gate, screen-opening buttons return true, and everything else ends in
        /// the name switch used by the radial menu.
        /// </summary>
        protected override bool ButtonClick(Selectable s)
        {
            bool handled = base.ButtonClick(s);
            if (handled)
            {
                return true;
            }

            // Sends the state machine a "Cancel" event and tells the server to withdraw the
            // end-turn request with EndTurnOff.
            if (s == btCancelEndTurn)
            {
                GameFSM.SendEvent("Cancel");
                NOCSClientMessage msg = new NOCSClientMessage(NOCSClientMessage.Message.EndTurnOff);
                PhotonManager.SendToServer(msg);
            }

            if (s == tgResources)
            {
                WorldUIMarkerManager.Get().ShowResources(tgResources.isOn);
            }


            if (ClientManager.BusyByFlag(ClientManager.EBusy.EndingTurn) || ClientManager.BusyByFlag(ClientManager.EBusy.EnemyTurn))
            {
                return false; //don't allow for new actions once turn has been triggered, unless one is above this
            }

            // Only switching the toggle on sends EndTurnOn. The EndingTurn flag set here blocks
            // further actions until NewTurn clears it. Switching the toggle off sends nothing here
            // but still counts as handled; withdrawal goes through btCancelEndTurn.
            if (s == tgEndTurn)
            {
                if (s is Toggle && (s as Toggle).isOn)
                {
                    NOCSClientMessage msg = new NOCSClientMessage(NOCSClientMessage.Message.EndTurnOn);

                    ClientManager.SetBusyFlag(ClientManager.EBusy.EndingTurn, true);
                    turnInfoGrid.UpdateGrid(new List<ClientGroup>());	// Need to fetch data so perform a dummy update
                    // The stored summary is emptied, so the next turn's summary starts from an
                    // empty list.
                    ClientManager.ClearTurnSummary();
                    PhotonManager.SendToServer(msg);
                }

                return true;
            }


            if (s == btOpenQuestLog)
            {
                UIManager.Open<Logbook>(UIManager.Layer.Standard, this);

                return true;
            }

            if (s == btOpenResearch)
            {
                UIManager.Open<Advancement>(UIManager.Layer.Standard, this);

                return true;
            }

            if (s == btOpenDiplomacy)
            {
                UIManager.Open<Factions>(UIManager.Layer.Standard, this);

                return true;
            }

            if (s == btOpenGod)
            {
                UIManager.Open<GodInfo>(UIManager.Layer.Standard, this);

                return true;
            }

            if (s == btOpenTheopedia)
            {
                UIManager.Open<Theopedia>(UIManager.Layer.Standard, this);

                return true;
            }

            if (s == btOpenDominationVictory)
            {
                UIManager.Open<DominationVictory>(UIManager.Layer.Standard, this);

                return true;
            }

            if (s == btSummer || s == btAutumn || s == btWinter || s == btSpring)
            {
                UIManager.Open<SeasonInfo>(UIManager.Layer.Standard, this);
                return true;
            }

            // Group cycling, pause menu, bug report and minimap mode do not return, so they still
            // pass through the name switch below, and the method ends by returning true.
            if (s == btNextGroup)
            {
                GroupSelectionManager.Get().SelectNext();
            }
            else if (s == btPrevGroup)
            {
                GroupSelectionManager.Get().SelectPrev();
            }
            else if (s == btPauseMenu)
            {
                PauseMenu pauseMenu = UIManager.Open<PauseMenu>(UIManager.Layer.Popup, this);
            }
            else if (s == btBugReport)
            {
                StartCoroutine(BugReportCatcher.OpenBugCatcher());
            }
            else if (s == tgMinimapWorld)
            {
                this.minimapManager.MinimapDataSet(true);
            }
            else if (s == tgMinimapIsland)
            {
                this.minimapManager.MinimapDataSet(false);
            }

            // These cases match the radial menu child names that OpeningRadialMenu shows. Camp,
            // Break camp, Trade and Interact read the selected group without a null check. They
            // rely on the menu opening only after OpeningRadialMenu found a selected group.
            switch (s.name)
            {
                case "ButtonMove":
                    FSMCoreGame g = FSMCoreGame.Get();
                    g.MoveMode(true);
                    break;
                case "ButtonCamp":
                    PhotonManager.SendToServer(new NOCSGroupAction()
                    {
                        group = GroupSelectionManager.Get().GetSelectedGroup().GetID(),
                        action = NOCSGroupAction.Action.SetupCamp
                    }
                );
                    break;
                case "ButtonBreakCamp":
                    PhotonManager.SendToServer(new NOCSGroupAction()
                    {
                        group = GroupSelectionManager.Get().GetSelectedGroup().GetID(),
                        action = NOCSGroupAction.Action.BreakCamp
                    });
                    break;
                case "ButtonInventory":
                    NavBar navBarInventory = UIManager.Open<NavBar>(UIManager.Layer.Popup);
                    navBarInventory.OpenChild<Inventory>();
                    break;
                case "ButtonEquip":
                    NavBar navBarEquip = UIManager.Open<NavBar>(UIManager.Layer.Popup);
                    navBarEquip.OpenChild<Equip>();
                    break;
                // Join merges the selected group with the first other group of the same owner
                // found on its hex. It sends nothing unless the selected group belongs to the
                // local player and such a partner exists.
                case "ButtonJoin":

                    ClientGroupData gr1 = GroupSelectionManager.Get().GetSelectedGroup();
                    if (gr1 == null || gr1.GetOwnerID() != RootNetworkManager.GetMyPlayerID())
                        break;
                    List<ClientGroupData> localGroups = ClientGroupData.FindByLocation(gr1.Get().Position);
                    ClientGroupData gr2 = localGroups.Find(o => o.Get().OwnerID == gr1.GetOwnerID() && o != gr1);
                    if (gr2 == null)
                        break;

                    NOCSJoinGroups msg = new NOCSJoinGroups();
                    msg.group1 = gr1.GetID();
                    msg.group2 = gr2.GetID();

                    PhotonManager.SendToServer(msg);
                    ClientManager.SetBusyPing();
                    break;

                case "ButtonTrade":

                    // The request carries the selected group's ID and its current hex, and that
                    // hex is searched for the target below.
                    NOCSTradeRequest tr = new NOCSTradeRequest();
                    ClientGroupData trsg = GroupSelectionManager.Get().GetSelectedGroup();
                    tr.tradeGroup = trsg.GetID();
                    tr.tradePosition = trsg.GetPos();

                    List<ClientGroupData> trsgl = ClientGroupData.FindByLocation(tr.tradePosition);
                    // The target is the first group on the hex with a positive owner ID, owned by
                    // a player other than the trading group's owner. If none is found,
                    // tradeTargetGroup keeps its default value.
                    foreach (ClientGroupData trg in trsgl)
                    {
                        if (trg.GetOwnerID() > 0 && trg.GetID() != trsg.GetID() && trg.GetOwnerID() != trsg.GetOwnerID())
                        {
                            tr.tradeTargetGroup = trg.GetID();
                            break;
                        }
                    }

                    PhotonManager.SendToServer(tr);
                    break;

                case "ButtonGroupInfo":
                    NavBar navBarGroupInfo = UIManager.Open<NavBar>(UIManager.Layer.Popup);
                    navBarGroupInfo.OpenChild<GroupInfo>();
                    break;
                case "ButtonInteract":
                    PhotonManager.SendToServer(new NOCSGroupAction()
                    {
                        group = GroupSelectionManager.Get().GetSelectedGroup().GetID(),
                        action = NOCSGroupAction.Action.TriggerLocalEvent
                    }
                );
                    break;
                case "ButtonGathering":
                    NavBar navBarGathering = UIManager.Open<NavBar>(UIManager.Layer.Popup);
                    navBarGathering.OpenChild<Gathering>();
                    break;
                case "ButtonCrafting":
                    NavBar navBarCrafting = UIManager.Open<NavBar>(UIManager.Layer.Popup);
                    navBarCrafting.OpenChild<Crafting>();
                    break;
                case "ButtonResearching":
                    NavBar navBarResearch = UIManager.Open<NavBar>(UIManager.Layer.Popup);
                    navBarResearch.OpenChild<Research>();
                    break;
                case "ButtonExploring":
                    NavBar navBarExploring = UIManager.Open<NavBar>(UIManager.Layer.Popup);
                    navBarExploring.OpenChild<Exploring>();
                    break;
                case "ButtonCooking":
                    NavBar navBarCooking = UIManager.Open<NavBar>(UIManager.Layer.Popup);
                    navBarCooking.OpenChild<Cooking>();
                    break;
                case "ButtonRituals":
                    NavBar navBarRitual = UIManager.Open<NavBar>(UIManager.Layer.Popup);
                    navBarRitual.OpenChild<Rituals>();
                    break;
                case "ButtonNext":
                    GroupSelectionManager.Get().ReselectPosition(true);
                    break;
                case "ButtonPrevious":
                    GroupSelectionManager.Get().ReselectPosition(false);
                    break;
            }
            return true;
        }

        /// <summary>
        /// Builds one warning cell. Its click is ignored while a turn is ending or the enemy moves;
        /// otherwise it lets the warning act on its group. Listeners are cleared first, so a reused
        /// item keeps only the handler for its current warning.
        /// </summary>
        void GroupAlertItem(GameObject item, object source, object data, int itemIndex = 0)
        {
            GroupWarnings gw = source as GroupWarnings;

            Button b = item.GetComponent<Button>();
            b.onClick.RemoveAllListeners();
            b.onClick.AddListener(delegate
            {
                if (ClientManager.BusyByFlag(ClientManager.EBusy.EndingTurn) || ClientManager.BusyByFlag(ClientManager.EBusy.EnemyTurn))
                {
                    return;
                }
                gw.ActivateFromWarning();
            });

            HUDAlertListItem itemComponent = item.GetComponent<HUDAlertListItem>();
            itemComponent.SwitchOn(gw.warning);
        }

        /// <summary>
        /// Maps the season tag to the animator's Season integer: summer 1, autumn 2, winter 3, and
        /// anything else, spring included, 0. It then fires FSMCoreGame.SeasonChanged on a season
        /// turn and updates the turns-left counter.
        /// </summary>
        internal void SetSeason(DBDef.Tag seasonTag)
        {
            int seasonInt = 0;

            if (seasonTag == (DBDef.Tag)DBDef.TAG.SUMMER)
            {
                seasonInt = 1;
            }
            else if (seasonTag == (DBDef.Tag)DBDef.TAG.AUTUMN)
            {
                seasonInt = 2;
            }
            else if (seasonTag == (DBDef.Tag)DBDef.TAG.WINTER)
            {
                seasonInt = 3;
            }

            int prevSeason = seasonAnim.GetInteger("Season");

            seasonAnim.SetInteger("Season", seasonInt);

            int currentTurn = FSMCoreGame.GetTurnData().turnNumber;

            // SeasonChanged fires only when three things hold. The turn is past the first, this
            // turn's computed season differs from the previous turn's, and the animator value
            // actually changed. The last condition keeps a second SetSeason call in the same turn
            // from firing it again.
            if (currentTurn > 1 &&
                GameplayUtils.CalculateSeason(currentTurn) != GameplayUtils.CalculateSeason(currentTurn - 1) &&
                prevSeason != seasonInt) // Check if its a season turn
            {
                FSMCoreGame.SeasonChanged();
            }

            // The counter counts down from the season length to 1. With a length of 10, turn 1
            // gives 10 - 0 = 10, turn 10 gives 10 - 9 = 1, and turn 11 gives 10 - 0 = 10 again.
            int turnsUntilSeasonChange = GameplayUtils.GetSeasonLength() - ((currentTurn - 1) % (GameplayUtils.GetSeasonLength()));
            seasonTurnTimer.text = turnsUntilSeasonChange.ToString();
        }

        void EventInvitationItem(GameObject item, object source, object data, int itemIndex = 0)
        {
            ClientGroup invitation = source as ClientGroup;

            Button b = item.GetComponent<Button>();
            b.onClick.RemoveAllListeners();
            b.onClick.AddListener(delegate
            {
                Debug.LogWarning("TODO: EventInvitationItem");
            });
        }

        /// <summary>
        /// Builds one turn-summary cell by passing the entry to the item's list component.
        /// </summary>
        void TurnInfoItem(GameObject item, object source, object data, int itemIndex = 0)
        {
            ClientTurnSummaryData g = source as ClientTurnSummaryData;

            TurnNotificationListItem itemComponent = item.GetComponent<TurnNotificationListItem>();
            itemComponent.UpdateMe(g);
        }

        /// <summary>
        /// Runs as a coroutine because opening waits for the camera to come to rest before deciding
        /// which buttons to show.
        /// </summary>
        public void OpenRadialMenu()
        {
            StartCoroutine(OpeningRadialMenu());
        }

        /// <summary>
        /// True only when an open was requested and the animator already shows the menu open. It
        /// stays false while OpeningRadialMenu is still waiting on the camera.
        /// </summary>
        public bool IsRadialMenuOpen()
        {
            return radialMenuOpen && radialMenuAnimator.GetBool("IsOpen");
        }

        /// <summary>
        /// Sets the open flag before waiting, then polls the camera once per frame. After the wait
        /// it closes and stops in five cases: a turn is ending or the enemy moves, CloseRadialMenu
        /// already cleared the flag, a screen is open, no group is selected, or the group has no
        /// characters. Otherwise it shows or hides each child by name and finally sets the
        /// animator's IsOpen.
        /// </summary>
        private IEnumerator OpeningRadialMenu()
        {
            radialMenuOpen = true;
            while (CameraControler.AtRest() == false)
                yield return null;

            if (ClientManager.BusyByFlag(ClientManager.EBusy.EndingTurn) || ClientManager.BusyByFlag(ClientManager.EBusy.EnemyTurn))
            {
                CloseRadialMenu();
                yield break;
            }

            if (radialMenuOpen == false)
                yield break;

            if (ClientManager.BusyByFlag(ClientManager.EBusy.ScreenOpen))
            {
                CloseRadialMenu();
                yield break;
            }

            ClientGroupData cg = GroupSelectionManager.Get().GetSelectedGroup();

            if (cg == null)
            {
                CloseRadialMenu();
                yield break;
            }

            bool anyCharacters = cg.GetCharacterCount() > 0;

            if (anyCharacters == false)
            {
                CloseRadialMenu();
                yield break;
            }

            // Every condition looks at the groups sharing the selected group's hex. The own-group
            // count includes the selected group itself, so more than one means there is a group to
            // join. Camping needs land and no camp or settlement already on the hex. Any group
            // with a non-positive owner ID on the hex enables Interact.
            List<ClientGroupData> localGroups = ClientGroupData.FindByLocation(cg.Get().Position);
            bool differentPlayerGroups = localGroups.FindAll(o => o.Get().OwnerID > 0 && o.GetOwnerID() != cg.GetOwnerID()).Count > 0;
            bool multipleOwnGroups = localGroups.FindAll(o => o.Get().OwnerID == cg.GetOwnerID()).Count > 1;
            bool canCamp = World.IsLand(cg.Get().Position) && localGroups.Find(o => o.Get().Settlement || o.Get().Camping) == null;

            // Check if the group is on a quest Position
            bool questLocation = (localGroups.Find(o => o.Get().OwnerID <= 0) != null);
            bool characters = cg.GetCharacterCount() > 0;

            if (cg != null)
            {
                foreach (Transform t in radialMenu.transform)
                {
                    switch (t.name)
                    {
                        // Move and Join are hidden for a camp or settlement. Gathering, crafting,
                        // research, rituals and cooking need one. Exploring is always hidden.
                        case "ButtonMove":
                            t.gameObject.SetActive(!cg.Get().Settlement && !cg.Get().Camping);
                            break;
                        case "ButtonCamp":
                            t.gameObject.SetActive(canCamp);
                            break;
                        case "ButtonBreakCamp":
                            t.gameObject.SetActive(cg.Get().Camping);
                            break;
                        case "ButtonInventory":
                            t.gameObject.SetActive(true);
                            break;
                        case "ButtonEquip":
                            t.gameObject.SetActive(characters);
                            break;
                        case "ButtonJoin":
                            t.gameObject.SetActive(!cg.Get().Settlement && !cg.Get().Camping && multipleOwnGroups);
                            break;
                        case "ButtonTrade":
                            t.gameObject.SetActive(differentPlayerGroups);
                            break;
                        case "ButtonGroupInfo":
                            t.gameObject.SetActive(true);
                            break;
                        case "ButtonInteract":
                            t.gameObject.SetActive(questLocation);
                            break;
                        case "ButtonGathering":
                            t.gameObject.SetActive(cg.Get().Camping || cg.Get().Settlement);
                            break;
                        case "ButtonCrafting":
                            t.gameObject.SetActive(cg.Get().Camping || cg.Get().Settlement);
                            break;
                        case "ButtonResearching":
                            t.gameObject.SetActive(cg.Get().Camping || cg.Get().Settlement);
                            break;
                        case "ButtonExploring":
                            t.gameObject.SetActive(false);
                            break;
                        case "ButtonRituals":
                            t.gameObject.SetActive(cg.Get().Camping || cg.Get().Settlement);
                            break;
                        case "ButtonCooking":
                            t.gameObject.SetActive(cg.Get().Camping || cg.Get().Settlement);
                            break;
                    }
                }
            }
            radialMenuAnimator.SetBool("IsOpen", true);
        }

        /// <summary>
        /// Acts only when an open was requested. Clearing the flag also makes a pending
        /// OpeningRadialMenu stop after its camera wait.
        /// </summary>
        public void CloseRadialMenu()
        {
            if (radialMenuOpen)
            {
                radialMenuAnimator.SetBool("IsOpen", false);
                radialMenuOpen = false;
            }
        }

        #region Update UI

        /// <summary>
        /// Refreshes the bottom panel for the selected group. No selection, a null entity list or
        /// an empty one hides the panel. Groups with a positive owner ID get full stats; any other
        /// group shows only its name and size, with "--" in the remaining fields.
        /// </summary>
        public void UpdateSelectedUnit()
        {
            ClientGroupData cg = GroupSelectionManager.Get().GetSelectedGroup();

            if (cg == null || cg.Entities == null || cg.Entities.Count == 0)
            {
                selectedGroupInfo.SetActive(false);

                return;
            }

            selectedGroupInfo.SetActive(true);


            // The name shows as empty when the network string is null or empty.
            groupName.text = NetType.IsNullOrEmpty(cg.Get().Name) ? string.Empty : cg.Get().Name.ToString();

            groupSize.text = cg.GetCharacterCount().ToString();

            if (cg.GetOwnerID() > 0)
            {
                groupMP.text = cg.Get().Mp.ToString();
                // Encumbrance reads as weight over limit, for example "35/60".
                groupEncumbrance.text = cg.TotalWeight() + "/" + cg.TotalCarryLimit();
                groupQoL.text = "100%";
                groupFuelSupplies.text = cg.ValidFuelCount().ToString();

                // The fuel warning icon shows only in winter, and only when the UI_SEASONS
                // difficulty setting is non-zero.
                DBDef.Tag season = GameplayUtils.CalculateSeasonClient();
                if (season == (DBDef.Tag)DBDef.TAG.WINTER && NOGameDifficultySettings.GetInt("UI_SEASONS") != 0)
                {
                    fuelWinterIcon.SetActive(true);
                }
                else
                {
                    fuelWinterIcon.SetActive(false);
                }

                int charCount = cg.GetCharacterCount();
                int totalFoodCount = cg.ValidFoodCount();

                // Food is shown per character using integer division: 17 food for 5 characters
                // shows 3. A group with no characters shows the raw total instead of dividing by
                // zero.
                groupFoodSupplies.text = (charCount > 0 ? (totalFoodCount / charCount) : totalFoodCount).ToString();
            }
            else
            {
                groupMP.text = "--";
                groupEncumbrance.text = "--";
                groupQoL.text = "--";
                groupFuelSupplies.text = "--";
                groupFoodSupplies.text = "--";
            }
        }
        #endregion
        #endregion
    }
}
