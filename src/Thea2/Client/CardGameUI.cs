/*
 * Runs the client screen for one card-game challenge. It waits for the server's battlefield
 * snapshot for cardGameID, builds the slot grid, hand, AP indicators and queue views from it, and
 * then turns server events into redraws and animations. Events are pulled from gStateCardGame only
 * while the screen is not busy. SetBusy(true) blocks input with mouseCover, and SetBusy(false)
 * pulls the next message or event, so animations, messages and timed pauses are handled strictly
 * one after another. Player choices (a hand card, a skill, a slot) become requests sent through
 * PhotonManager, and their outcome comes back as another BattlefieldUpdate. During resolve,
 * snapshots are collected into playbackStorage and stepped through automatically or with the
 * playback buttons.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DBDef;
using PrinoVio; 
using Thea2.Common;
using Thea2.General;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace Thea2.Client
{
	public class CardGameUI : ScreenBase
	{
		/// <summary>
		/// Values double as indices into battleField.Players and GetPlayerByOrder. Order 0 is the
		/// enemy side, and UpdateHand never shows its hand.
		/// </summary>
		public enum PlayerView
		{
			Enemy = 0,
			Friendly1 = 1,
			Friendly2 = 2,
			Friendly3 = 3
		}

        /// <summary>
        /// Key passed to gStateCardGame.GetWaitingBattleField to find the battlefield belonging to
        /// this screen.
        /// </summary>
        public int        cardGameID;

        /// <summary>
        /// PreStart replaces the inspector values of the valid, invalid, enough-AP and
        /// not-enough-AP colours with values from the XML colour table. targetSelected is fixed to
        /// blue.
        /// </summary>
        public Color                      targetValid;
		public Color                      targetInvalid;
		public Color                      targetSelected;

		public Color                      enoughAP;
		public Color                      notEnoughAP;

		// named in player prefs
		const string animSpeed = "CG EFFECT ANIMATION SPEED";


        public GameObject          backgroundPhysical;
		public GameObject          backgroundMental;
		public GameObject          backgroundSpiritual;
		
		public GameObject          actionsApAlly;
		public GameObject          actionsApEnemy;
		public GameObject          actionsFight;
		
		public Button              skipToResolution;
		public Animator            enemyTurnIndicator;
		public Animator            allyTurnIndicator;

		public GameObject          battlefieldPlayerMeleeBase;
		public GameObject          battlefieldPlayerDistanceBase;
		public GameObject          battlefieldEnemyMeleeBase;
		public GameObject          battlefieldEnemyDistanceBase;

		public GameObject          hand;
		public GameObject          p_cardHandCharacter;
		public GameObject          cardBattlefield;
		public GameObject          cardCastToBattlefield;
		public GameObject          cardBattlefieldZoom;

		public GameObject          hourglass;
		public GameObject          endTurnGlow;

		public GameObject          btForfeit;

		public GameObject          player1Stats;
		public GameObject          player2Stats;
		public GameObject          player3Stats;
		public GameObject          enemyStats;
		
		// Visual effects
		public GameObject          cardSkillEffect;
		public GameObject          p_cardDestroyEffect;
		public GameObject          cardHpChangeEffect;
		public GameObject          cardShieldingChangeEffect;

		public GameObject          mouseCover;
		public GameObject          targetingIndicator;
		public GameObject          targetingIndicatorSmall;
		public GameObject          skillTarget;
		public GameObject          skillTargetSelector;

		// Zoom Stuff
		public TextMeshProUGUI     zoomCharacterName;
		public TextMeshProUGUI     zoomHP;
		public TextMeshProUGUI     zoomShielding;
		public TextMeshProUGUI     zoomCABonus;
		public TextMeshProUGUI     zoomCAMultiplier;
		public GameObject          zoomHpPhysicalIcon;
		public GameObject          zoomHpMentalIcon;
		public GameObject          zoomHpSpiritualIcon;
		public GameObject          zoomShieldingIcon;
		public GameObject          zoomCharacterInfo;

		public GameObject          effectLayer;

        /// <summary>
        /// Turn-order indicators in display order, rebuilt by RebuildAPStones: eight AP nodes (list
        /// index equals turn number) followed by two fight nodes. UpdateAPStones animates the entry
        /// matching the current turn.
        /// </summary>
        List<GameObject>           apIndicators = new List<GameObject>();
		/// <summary>
		/// Maps a battlefield slot index to the card object drawn in that slot. DrawCardInSlot adds
		/// entries, UpdateBattleSlots and UnsummonCardAtSlot destroy and remove them, and
		/// FindRollOveredObject searches it in reverse to map a hovered object back to its slot.
		/// </summary>
		Dictionary<int, GameObject>   cardsInSlots = new Dictionary<int, GameObject>();
		
		/// <summary>
		/// FIFO of texts that CheckMessages shows one at a time; each shown message holds the busy
		/// flag until its animation ends.
		/// </summary>
		public Queue<string>       messagesToShow = new Queue<string>();

		public GridItemManager     actionQueue;
		public GridItemManager     actionEffectStack;

		public GridItemManager     legendGrid;
		/// <summary>
		/// Skill grid of the card in the casting slot, set by DisplayActionSkills only when bigZoom
		/// is false; SkillListUpdated reads the player's selection from it.
		/// </summary>
		GridItemManager            castingSkillSelectionGrid;
        
		public TextMeshProUGUI     apLeft;
		
		public FSMClientCardGameConnector gStateCardGame;

		public NetBattlefield      battleField;
		public GameObject[]        battlefieldSlots;
		/// <summary>
		/// Valid target slots of the spell last prepared by UpdateBattlefieldForSpellPlay;
		/// ClearCastingSlot empties it.
		/// </summary>
		List<int>                  skillTargetPositions;
		public Slider              animationSpeed;
		public GameObject          targetSelection;
		public Coroutine           castingCoroutine;
		/// <summary>
		/// Canvas group of the skill list shown most recently. ActiveCastingMode dims it while a
		/// skill is chosen, and UpdateState treats a non-interactable list as "skill chosen" so the
		/// first right click only leaves casting mode.
		/// </summary>
		CanvasGroup                canvasForlistOfSkills;
		/// <summary>
		/// Slots tinted by HighlightBFPosition; RemoveHighlightBFPosition restores them to white
		/// and sets this back to null.
		/// </summary>
		List<int>                  highlightedBFPosition;
		/// <summary>
		/// Limits the end-turn tutorial popups to one per friendly turn; FriendlyTurnStart resets
		/// it.
		/// </summary>
		bool                       tutorialShownThisTurn;

		/// <summary>
		/// While non-null, EventsAwaiting returns at once. WaitForPopups sets it back to null once
		/// no popup screen remains and restarts event handling.
		/// </summary>
		Coroutine     waitWithBFUpdatesForPopups;

		/// <summary>
		/// Queue that UpdateQueueItems compares against, with NetType.ValueEqual, to skip a redraw
		/// when the queue has not changed.
		/// </summary>
		NetType       lastQueueCollection;
		/// <summary>
		/// The FriendlyFirst value the AP indicators were last built for; a different value forces
		/// RebuildAPStones to rebuild them.
		/// </summary>
		bool          apIndicatorsStartFromFriendly;
		/// <summary>
		/// Slot objects whose HP or shield animation is running; StartAnimationIndependently adds
		/// them and AnimateHealthChange removes them when it finishes.
		/// </summary>
		List<GameObject> animatedStats = new List<GameObject>();
		/// <summary>
		/// Main gate of the event pump: while set, EventsAwaiting and CheckMessages start nothing
		/// new, and mouseCover blocks clicks.
		/// </summary>
		bool          busy;

		/// <summary>
		/// Card ID mapped to the skill ID the player picked as favourite. Each BattlefieldUpdate
		/// writes the pending skill into the incoming card until a snapshot already carries that
		/// FavSkillID, and then drops the entry.
		/// </summary>
		Dictionary<int, int> cardToFavoriteUpdatePending = new Dictionary<int, int>();

		/// <summary>
		/// Whose hand and AP the screen shows. BattlefieldUpdate sets it to the local player's
		/// index in Players on the first snapshot.
		/// </summary>
		public PlayerView viewHandForPlayer = PlayerView.Friendly1;

		/// <summary>
		/// Loads colours, sets up the queue grids, sends IniEnd to the server and then waits for
		/// this game's battlefield to choose the background. cGroup stays non-interactable until
		/// the first BattlefieldUpdate enables it.
		/// </summary>
		public override IEnumerator PreStart()
		{ 
			yield return base.PreStart();
            delayedAnimateIn = true; 

			targetValid    = Globals.GetFactoryResult<Color>(XML_COLOR.VALID_TARGET);
			targetInvalid  = Globals.GetFactoryResult<Color>(XML_COLOR.INVALID_TARGET);
			targetSelected = Color.blue;
			enoughAP       = Globals.GetFactoryResult<Color>(XML_COLOR.ENOUGH_AP);
			notEnoughAP    = Globals.GetFactoryResult<Color>(XML_COLOR.NOT_ENOUGH_AP);

            cGroup.interactable=false;
			actionQueue.CustomDynamicItem(CGDynamicItem.QueueItem, null);
			// Paging the action queue redraws it from the current battlefield. UpdateQueueItems
			// still returns early if the queue equals lastQueueCollection.
			actionQueue.onPageChange = (_) => { 
				UpdateQueueItems(battleField); 
			};
			actionEffectStack.CustomDynamicItem(CGDynamicItem.EffectStackItem, null);
				
			PhotonManager.SendToServer(new TSEvent(TSEvent.Events.IniEnd));

			// Gameplay part
			NetBattlefield bt = null;
			// Polls once per frame with no timeout, so PreStart does not finish until
			// gStateCardGame holds a battlefield for cardGameID.
			while(true)
			{
				bt = gStateCardGame.GetWaitingBattleField(cardGameID);
				if(bt != null)
					break;
				
				yield return null;
			}

			// Each challenge type turns on exactly one background; a type outside these three
			// leaves the backgrounds as they were.
			switch(bt.ChallengeType)
			{
				case EChallengeType.TypePhysical:
				{
					backgroundPhysical.SetActive(true);
					backgroundMental.SetActive(false);
					backgroundSpiritual.SetActive(false);
				}
				break;

				case EChallengeType.TypeMental:
				{
					backgroundPhysical.SetActive(false);
					backgroundMental.SetActive(true);
					backgroundSpiritual.SetActive(false);
				}
				break;

				case EChallengeType.TypeSpirit:
				{
					backgroundPhysical.SetActive(false);
					backgroundMental.SetActive(false);
					backgroundSpiritual.SetActive(true);
				}
				break;        
			}
		}

		CUI_VisualiseTarget visualiseTargets;

		/// <summary>
		/// Adds a single CUI_VisualiseTarget to this object on first use and links it back, so
		/// listeners, rollover previews and target selection all share one instance.
		/// </summary>
		CUI_VisualiseTarget GetTargetVisualizer()
		{
			if(visualiseTargets == null)
			{
				visualiseTargets = gameObject.AddComponent<CUI_VisualiseTarget>();
				visualiseTargets.parent = this;
			}
			return visualiseTargets;
		}
		/// <summary>
		/// Resets the end-turn buttons, subscribes to target-selection, favourite and rollover
		/// events, opens any due tutorial, starts the event pump and restores the saved animation
		/// speed.
		/// </summary>
		public override void Activated()
		{
			base.Activated();

			SwitchEndTurnButton(false);

			MHEventSystem.RegisterListener(EventNames.SelectTargetsForSpellOnStack, GetTargetVisualizer().OpenTargetSelectionInfo, this);
			MHEventSystem.RegisterListener(EventNames.AnotherPlayerSelectingTargetsMessage, GetTargetVisualizer().AnotherPlayerSelectingTargetsMessage, this);
			MHEventSystem.RegisterListener(EventNames.CardGameCastFromFavorite, CastFromFavoriteShortcut, this);
			MHEventSystem.RegisterListener(EventNames.CardGameChangeFavorite, ChangeFavoriteSkill, this);
			
			MHEventSystem.RegisterListener(EventNames.ComponentRollOver, ShowCastingOptions, this);

			// A "Tutorial" value of 1, 2 or 3 selects a scripted challenge tutorial by the "Tut"
			// area (Chal1 to Chal5). A value of 0 falls back to the per-profile tutorial flags
			// below.
			int tut = Globals.GetDynamicData<int>("Tutorial");
			if(tut == 1)
			{
				string area = Globals.GetDynamicData<string>("Tut");
				if(area == "Chal1")
				{
					UIManager.Open<TutChallenge1>(UIManager.Layer.TopLayer, this);
				}
				else if(area == "Chal2")
				{
					UIManager.Open<TutChallenge2>(UIManager.Layer.TopLayer, this);
				}
			}
			if(tut == 2)
			{
				string area = Globals.GetDynamicData<string>("Tut");
				if(area == "Chal3")
				{
					UIManager.Open<TutChallenge3>(UIManager.Layer.TopLayer, this);
				}
				else if(area == "Chal4")
				{
					UIManager.Open<TutChallenge4>(UIManager.Layer.TopLayer, this);
				}
			}
			if(tut == 3)
			{
				string area = Globals.GetDynamicData<string>("Tut");
				if(area == "Chal5")
				{
					UIManager.Open<TutChallenge5>(UIManager.Layer.TopLayer, this);
				}
			}

            // The cards tutorial opens only if the battlefield has already arrived; the cast
            // tutorial below does not wait for it.
            if (tut == 0 && !PlayerProfile.TutorialState(PlayerProfile.TutorialScreens.tutorialCards))
            {
                NetBattlefield bf = gStateCardGame.GetWaitingBattleField(this.cardGameID);
                if (bf != null)
                {
                    UIManager.Open<TutorialCards>(UIManager.Layer.TopLayer, this);
                }
            }

            if (tut == 0 && !PlayerProfile.TutorialState(PlayerProfile.TutorialScreens.tutorialCast))
            {
                UIManager.Open<TutorialCast>(UIManager.Layer.TopLayer, this);
            }

            // checkBFNull is false so the pump can run before battleField is set; this is how the
            // first BattlefieldUpdate gets handled.
            EventsAwaiting(false);

			// Load speed settings
			if(PlayerPrefs.HasKey(animSpeed))
			{
				// PreClose stores the slider rounded to an int, so a restored speed is always a
				// whole slider step.
				int shifted = PlayerPrefs.GetInt(animSpeed);
				animationSpeed.value = shifted;
			}
		}
		/// <summary>
		/// Saves the speed slider when the screen closes. Mathf.RoundToInt turns a position of 2.6
		/// into 3.
		/// </summary>
		public override IEnumerator PreClose()
		{
			yield return base.PreClose();

			// Save settings
			int speedMode = Mathf.RoundToInt(animationSpeed.value);
			PlayerPrefs.SetInt(animSpeed, speedMode);
			PlayerPrefs.Save();
		}

		/// <summary>
		/// Turns the slider into a duration multiplier. df is the slider position scaled to 0..1,
		/// and the result is 0.1 + (1 - df) * 3: the left end gives 3.1, the middle gives 1.6 and
		/// the right end gives 0.1. A higher slider means faster effects, because every effect
		/// duration and wait below is multiplied by this value.
		/// </summary>
		public float GetSpeedAnimation()
		{
			float min = animationSpeed.minValue;
			float max = animationSpeed.maxValue;
			float val = animationSpeed.value - min;
			float d   = max - min;

			float df = val / d;

			return 0.1f + (1f - df) * 3f;
		}
		/// <summary>
		/// The skip button only opens a confirmation popup and returns false instead of the base
		/// result; every other control is dispatched by its GameObject name.
		/// </summary>
		protected override bool ButtonClick(Selectable s)
		{
			bool b = base.ButtonClick(s); 
	
			if(s == skipToResolution)
			{
				PopupGeneral.OpenPopup(this,
					"UI_WARNING", "UI_ARE_YOU_SURE_SKIP_TO_RESOLUTION",
					"UI_SKIP_TO_RESOLUTION", ConfirmSkipToResolution,
					"UI_CANCEL");
				return false;
			}

            switch (s.name)
			{
				// While the target-selection panel is visible, End Turn does nothing. Otherwise,
				// if the player still has enough AP for some hand card, one tutorial popup may be
				// shown instead of ending the turn: the breaks inside skip the request at the
				// bottom.
				case "ButtonEndTurn":
				{
					if(IsVisibleMessage())
						break;
                    
					if(!PlayerProfile.TutorialState(PlayerProfile.TutorialScreens.tutorialCast) ||
						!PlayerProfile.TutorialState(PlayerProfile.TutorialScreens.tutorialAPLeft))
					{
						NetCardPlayerData ncp = battleField.GetPlayerByOrder((int) viewHandForPlayer);
						if(ncp != null && RootNetworkManager.GetMyPlayerID() == ncp.Id)
						{
							if(ncp.ApLeft > 0)
							{
								if(!battleField.BattlefieldPositions.IsNullOrEmpty() &&
									!ncp.HandCards.IsNullOrEmpty())
								{
									// Cheapest casting cost in the hand. For example, ApLeft 2
									// with hand costs 3 and 1 gives 1, and since 2 >= 1 the player
									// could still cast, so a tutorial may interrupt.
									int smallestCastingCost = int.MaxValue;
									foreach(int i in ncp.HandCards.value)
									{
										NetCard nc = battleField.GetCardByID(i);
										if(nc.GetCastingCost() < smallestCastingCost)
											smallestCastingCost = nc.GetCastingCost();
									}

									if(ncp.ApLeft >= smallestCastingCost)
									{
										if(!tutorialShownThisTurn)
										{
											if(!PlayerProfile.TutorialState(PlayerProfile.TutorialScreens.tutorialCast))
											{
												// The cast tutorial shows only when the player has
												// no living card on the battlefield; otherwise the
												// AP-left tutorial is considered.
												List<int> bfPositions = battleField.GetOwnLivingCardsBFPositions(ncp.Id);
												if(bfPositions.Count < 1)
												{
													UIManager.Open<TutorialCast>(UIManager.Layer.Popup, this);
													tutorialShownThisTurn = true;
													break;
												}
											}

											if(!PlayerProfile.TutorialState(PlayerProfile.TutorialScreens.tutorialAPLeft))
											{ 
												UIManager.Open<TutorialAPLeft>(UIManager.Layer.Popup, this);
												tutorialShownThisTurn = true;
												break;
											}
										}
									}
								}
							}
						}
					}

					// The button is disabled and the selection is cleared before the request is
					// sent, so the request cannot be sent twice from this screen.
					SwitchEndTurnButton(false);
					ClearCastingSlot();
					ClearBFMarkersAndHighlights();
					PhotonManager.SendToServer(new TSESimpleBool(TSEvent.Events.EndTurnRequest, true));
				}
				break;

				case "ButtonForfeit":
				{
					PopupGeneral.OpenPopup(this,
						"UI_FORFEIT_HEADING", "UI_FORFEIT_CHALLENGE",
						"UI_CONFIRM", Surrender,
						"UI_CANCEL");
				}
				break;

				case "ButtonConfirm":
				{
					GetTargetVisualizer().TargetSelectingMessage(null, true);
				}
				break;

				// Each playback button first switches Pause on, so automatic stepping
				// (AdvancePlayback stops when Pause is on and playbackTo is null) cannot move past
				// the chosen snapshot. It then sets playbackTo, which AdvancePlayback draws
				// directly. idindex > 0 means the shown snapshot is stored and is not the first
				// one.
				case "ButtonBeginning":
				{
					if(playbackStorage == null)
						break;

					Toggle tgl = GetSelectable<Toggle>("ButtonPause");
					if(!tgl.isOn)
					{
						tgl.isOn = true;
					}

					int idindex = playbackStorage.IndexOf(battleField);
					if(idindex > 0)
					{
						this.playbackTo = playbackStorage[0];
						this.AdvancePlayback();
					}
				}
				break;

				// Jumps back to the nearest earlier snapshot whose queue holds more items than the
				// current one. For example, with a current queue of 2 and earlier snapshots
				// holding 2 and then 3, it lands on the one with 3. The loop never checks index 0,
				// but goTo starts at 0, so without a match it returns to the first snapshot.
				case "ButtonQueueStepBack":
				{
					if(playbackStorage == null)
						break;

					Toggle tgl = this.GetSelectable<Toggle>("ButtonPause");
					if(!tgl.isOn)
					{
						tgl.isOn = true;
					}

					int idindex = this.playbackStorage.IndexOf(this.battleField);
					if(idindex > 0)
					{
						int o = 0;
						if(NetTypeAtomic.IsValid(battleField.Queue))
							o = battleField.Queue.value.Count;

						int goTo = 0;
						for(int i = idindex - 1; i > 0; i--)
						{
							NetBattlefield bf = this.playbackStorage[i];

							if(NetTypeAtomic.IsValid(bf.Queue))
							{
								int ct = bf.Queue.value.Count;
								if(ct > o)
								{
									goTo = i;
									break;
								}
							}
						}

						if(goTo != idindex)
						{
							this.playbackTo = this.playbackStorage[goTo];
							this.AdvancePlayback();
						}
					}
				}
				break;

				// Same pattern as the queue step, but it compares the sorted local stack. If the
				// current stack is null or empty, the first earlier snapshot already counts as
				// different.
				case "ButtonStackStepBack":
				{
					if(playbackStorage == null)
						break;

					Toggle tgl = GetSelectable<Toggle>("ButtonPause");
					if(!tgl.isOn)
					{
						tgl.isOn = true;
					}

					int idindex = playbackStorage.IndexOf(battleField);
					if(idindex > 0)
					{
						int cqsize = 0;
						if(NetTypeAtomic.IsValid(battleField.Queue))
							cqsize = battleField.Queue.value.Count;

						List<NetQueueItem> currentSE = battleField.GetSortedLocalStackEffects();
						// Walks back to the nearest snapshot whose local stack differs in size or
						// in its first entry. If none is found, goTo stays 0, the first snapshot.
						int goTo = 0;
						for(int i = idindex - 1; i > 0; i--)
						{
							NetBattlefield bf = playbackStorage[i];
							List<NetQueueItem> sportSE = bf.GetSortedLocalStackEffects();
							if(currentSE == null ||
								sportSE == null ||
								currentSE.Count != sportSE.Count ||
								currentSE.Count < 1 ||
								currentSE[0].UniqueInstanceID != sportSE[0].UniqueInstanceID)
							{
								goTo = i;
								break;
							}
						}

						if(goTo != idindex)
						{
							this.playbackTo = this.playbackStorage[goTo];
							this.AdvancePlayback();
						}
					}
				}
				break;

				// Turning Pause off resumes automatic playback at once. Turning it on needs no
				// action, because AdvancePlayback checks the toggle itself.
				case "ButtonPause":
				{
					Toggle tgl = s as Toggle;
					if(!tgl.isOn)
					{
						this.AdvancePlayback();
					}
				}
				break;

				// Moves to the nearest later snapshot whose local stack differs in size or first
				// entry; without a match it goes to the last stored snapshot. The bounds check
				// guarantees that a later snapshot exists.
				case "ButtonStackStepForward":
				{
					if(playbackStorage == null)
						break;

					Toggle tgl = this.GetSelectable<Toggle>("ButtonPause");
					if(!tgl.isOn)
					{
						tgl.isOn = true;
					}

					int idindex = playbackStorage.IndexOf(battleField);
					if(idindex >= 0 && idindex < playbackStorage.Count - 1)
					{
						int cqsize = 0;
						if(NetTypeAtomic.IsValid(battleField.Queue))
							cqsize = battleField.Queue.value.Count;

						List<NetQueueItem> currentSE = battleField.GetSortedLocalStackEffects();
						// The search stops before the last index because goTo already defaults to
						// it.
						int goTo = playbackStorage.Count - 1;
						for(int i = idindex + 1; i < playbackStorage.Count - 1; i++)
						{
							NetBattlefield bf = playbackStorage[i];
							List<NetQueueItem> sportSE = bf.GetSortedLocalStackEffects();
							if(currentSE == null ||
								sportSE == null ||
								currentSE.Count != sportSE.Count ||
								currentSE.Count < 1 ||
								currentSE[0].UniqueInstanceID != sportSE[0].UniqueInstanceID)
							{
								goTo = i;
								break;
							}
						}

						if(goTo != idindex)
						{
							this.playbackTo = this.playbackStorage[goTo];
							this.AdvancePlayback();
						}
					}
				}
				break;

				// Moves to the nearest later snapshot whose queue is shorter than now, that is,
				// one where an item has resolved. For example, with a current queue of 3 and later
				// snapshots holding 3, 3 and 2, it lands on the one with 2, or on the last
				// snapshot if none is shorter.
				case "ButtonQueueStepForward":
				{
					if(playbackStorage == null)
						break;

					Toggle tgl = GetSelectable<Toggle>("ButtonPause");
					if(!tgl.isOn)
					{
						tgl.isOn = true;
					}

					int idindex = playbackStorage.IndexOf(battleField);
					if(idindex >= 0 && idindex < playbackStorage.Count - 1)
					{
						int o = 0;
						if(NetTypeAtomic.IsValid(battleField.Queue))
							o = battleField.Queue.value.Count;

						int goTo = playbackStorage.Count - 1;
						for(int i = idindex + 1; i < playbackStorage.Count - 1; i++)
						{
							NetBattlefield bf = this.playbackStorage[i];
							if(NetTypeAtomic.IsValid(bf.Queue))
							{
								int ct = bf.Queue.value.Count;
								if(ct < o)
								{
									goTo = i;
									break;
								}
							}
						}

						if(goTo != idindex)
						{
							this.playbackTo = this.playbackStorage[goTo];
							this.AdvancePlayback();
						}
					}
				}
				break;
				
				// Jumps straight to the last collected snapshot, unless it is already shown.
				case "ButtonEnd":
				{
					if(playbackStorage == null)
						break;

					Toggle tgl = GetSelectable<Toggle>("ButtonPause");
					if(!tgl.isOn)
					{
						tgl.isOn = true;
					}

					if(playbackStorage == null)
						break;

					int idindex = this.playbackStorage.IndexOf(this.battleField);
					if(idindex >= 0 && idindex < this.playbackStorage.Count - 1)
					{
						this.playbackTo = this.playbackStorage[this.playbackStorage.Count - 1];
						this.AdvancePlayback();
					}
				}
				break;

				// Hand cards are buttons named Card0 to Card8. Clicking one stops any running cast
				// animation, clears the slot highlights and flies that card into the casting slot.
				default:
				{
					if(s.name.StartsWith("Card"))
					{
						UpdateBattlefieldNoCasting();

						castingCoroutine = StartCoroutine(AnimateToCast(s.gameObject));
					}
				}
				break;
			}
			
			return b;
		}

		/// <summary>
		/// Popup callback; the argument is ignored and only the request is sent. The result arrives
		/// as later server events.
		/// </summary>
		void ConfirmSkipToResolution(object o)
		{
			PhotonManager.SendToServer(new TSESimpleBool(TSEvent.Events.SkipToResolveRequest, true));
		}

		void Surrender(object o)
		{
			PhotonManager.SendToServer(new TSESimpleBool(TSEvent.Events.SurrenderRequest, true));
		}
		
		/// <summary>
		/// True from FriendlyTurnStart until an enemy turn, a resolve or
		/// SwitchEndTurnButton(false). It gates the number-key shortcuts and the end-turn glow.
		/// </summary>
		bool playerTurn;
		/// <summary>
		/// Dispatches one server event. Events are ignored unless the screen is active, and the
		/// method always returns false.
		/// </summary>
		public bool HandleGameplayEvent(object o)
		{
			if(stateStatus != State.StateStatus.Active)
				return false;

			TSEvent ev = o as TSEvent;
			if(ev != null)
			{
				switch(ev.name)
				{
					case TSEvent.Events.RollStart:
					{
						// The client picks which side starts, 50/50, unless a HoneyDebug flag
						// forces it, and reports the choice back with RollEnd.
						bool friendlyFirst = UnityEngine.Random.Range(0, 2) == 0;

						if(HoneyDebug.Get().playerPlayFirst)
							friendlyFirst = true;
						else if(HoneyDebug.Get().aiPlayFirst)
							friendlyFirst = false;

						Debug.Log("Friendly first: " + friendlyFirst);
						PhotonManager.SendToServer(new TSESimpleBool(TSEvent.Events.RollEnd, friendlyFirst));
					}
					break;
					
					case TSEvent.Events.BattlefieldUpdate:
					{
						BattlefieldUpdate(ev);
					}
					break;

					case TSEvent.Events.EnemyTurnStart:
					{
                        enemyTurnIndicator.SetBool("Animate", true);

                        // On purpose a bit drawn version to create some interplay space with player
                        StartCoroutine(SetTimedBusy(2f));

						// Any running hourglass fade is stopped first, so the fade in and fade out
						// never run at the same time.
						if(hourglass != null)
						{
							if(hourglassAnim != null)
								StopCoroutine(hourglassAnim);

							hourglassAnim = StartCoroutine(SetHourglass(true));
						}

						this.playerTurn = false;
					}
					break;

					case TSEvent.Events.FriendlyTurnStart:
					{
						// Allows one end-turn tutorial popup again for the new friendly turn.
						tutorialShownThisTurn = false;

						allyTurnIndicator.SetBool("Animate", true);
                        this.SwitchEndTurnButton(true);

                        // On purpose a bit drawn version to create some interplay space with computer
                        StartCoroutine(SetTimedBusy(2f));

                        if (hourglass != null)
						{
							if(hourglassAnim != null)
								StopCoroutine(hourglassAnim);

							hourglassAnim = StartCoroutine(SetHourglass(false));
						}

						this.playerTurn = true;
					}
					break;

					// Resolve carries an int. 1 starts collecting playback snapshots, 2 pulls in
					// more of them, and other values do nothing here.
					case TSEvent.Events.Resolve:
					{
						this.playerTurn = false;

						TSESimpleInt v = o as TSESimpleInt;
						
						if(v.value < 0)
						{
						}
						else
						if(v.value == 1)
						{
                            if (hourglass != null)
						    {
							    if(hourglassAnim != null)
								    StopCoroutine(hourglassAnim);

							    hourglassAnim = StartCoroutine(SetHourglass(false));
						    }

							AddMessageToDisplay(Localization.Get("UI_BATTLE_RESOLVE"));

							// A non-null playbackStorage puts the screen in playback mode:
							// EventsAwaiting stops handling events itself, and snapshots flow
							// through StorePlaybackContent and AdvancePlayback instead.
							if(playbackStorage == null)
							{
								Debug.Log("[PLAY]Resolve");
								playbackStorage = new List<NetBattlefield>();
								StorePlaybackContent();
							}
							else
							{
								Debug.LogError("[ERROR]When starting resolve playback storage was already up!");
							}
						}
						else if(v.value == 2)
						{
							StorePlaybackContent();
						}
					}
					break;

					case TSEvent.Events.Kill:
					{
						gStateCardGame.Off();
					}
					break;

					default:
					{
						Debug.LogWarning("Unhandled event on card game: " + ev.name);
					}
					break;
				}
			}
		
			return false;
		}

		/// <summary>
		/// Resolve-stage snapshots in arrival order; null outside playback.
		/// </summary>
		public List<NetBattlefield> playbackStorage;
		/// <summary>
		/// Snapshot to draw next. The step buttons and AdvancePlayback set it, and
		/// BattlefieldUpdate clears it once drawn.
		/// </summary>
		NetBattlefield playbackTo;
		/// <summary>
		/// Set when a Kill or negative-int event is peeked; the last AdvancePlayback then calls
		/// FinishPlayback.
		/// </summary>
		bool playbackFullyCollected;
		/// <summary>
		/// Drains events from the front of the queue by peeking first. BattlefieldUpdates at turn 9
		/// or later are consumed and stored, int events are consumed, and Kill only marks the
		/// collection complete and stays queued for normal handling after playback. Any other
		/// event, or an earlier-turn update, ends the drain and stays queued.
		/// </summary>
		void StorePlaybackContent()
		{
			if(playbackStorage != null)
			{
				while(true)
				{
					TSEvent ev = gStateCardGame.GetAsPeekAtEvent();

					if(ev != null && !playbackFullyCollected)
					{
						if(ev.name == TSEvent.Events.Kill)
						{
							playbackFullyCollected = true;
							break;
						}
						else if(ev.name == TSEvent.Events.BattlefieldUpdate)
						{
							TSEData tse = ev as TSEData;
							NetBattlefield bt = tse.data as NetBattlefield;
							
							// The resolve stage uses turn 9, as the logs in BattlefieldUpdate
							// label it; an earlier-turn snapshot is left for normal event
							// handling.
							if(bt.CurentTurn >= 9)
							{
								gStateCardGame.GetEvent();

								playbackStorage.Add(bt);
								// When the displayed battlefield is not one of the stored
								// snapshots, playbackTo points at the first stored one so playback
								// starts from the beginning.
								if(!playbackStorage.Contains(battleField))
								{
									playbackTo = playbackStorage[0];
								}
								
								// Called for every stored snapshot. AdvancePlayback returns early
								// while busy, so snapshots pile up and are shown one at a time as
								// the animations finish.
								AdvancePlayback();
							}
							else
							{
								break;
							}

							continue;
						}
						else
						{
							// Every int event is consumed here; a negative value marks the end of
							// collection.
							TSESimpleInt v = ev as TSESimpleInt;
							if(v != null)
							{
								if(v.value < 0)
								{
									playbackFullyCollected = true;
								}

								gStateCardGame.GetEvent();
							}
							else
							{
								break;
							}

							continue;
						}
					}

					break;
				}
			}
		}

		/// <summary>
		/// Event pump. Paused while a popup wait is running; during playback it only collects
		/// snapshots. Otherwise, when not busy, queued messages go first (CheckMessages sets busy),
		/// and only then is one event taken and handled.
		/// </summary>
		public void EventsAwaiting(bool checkBFNull = true)
		{
			if( stateStatus != State.StateStatus.Active)
				return;

			if( waitWithBFUpdatesForPopups != null)
				return;

			TSEvent ev = gStateCardGame.GetAsPeekAtEvent();

			if( playbackStorage != null)
				StorePlaybackContent();

			if( playbackStorage != null)
				return;

			// With checkBFNull false, an event can be handled even before the first battlefield
			// exists.
			if( !IsBusy(checkBFNull) )
			{
				mouseCover.SetActive(false);
			
                CheckMessages();
				if( busy )
					return;

				ev = gStateCardGame.GetEvent();
				if(ev != null)
				{
					HandleGameplayEvent(ev);
				}
			}
		}

		/// <summary>
		/// Releasing busy is where the pump moves on. The target-selection message closes unless a
		/// local queue item still needs targets. Playback advances if active. Otherwise the next
		/// message or event is handled, and if nothing took busy again the turn may end
		/// automatically.
		/// </summary>
		public void SetBusy(bool value)
		{
			if(value)
			{
				busy = true;
				mouseCover.SetActive(true);
			}
			else
			{
                // The first local queue item with TargetsSelected false means the player is still
                // picking targets, so the message stays open.
                if(battleField == null || battleField.TemporaryLocalQueue.IsNullOrEmpty() || 
                    (battleField.TemporaryLocalQueue.value[0] as NetQueueItem).TargetsSelected)
                {
                    GetTargetVisualizer().TargetSelectingMessage(null, true);
                }

				busy = false;
				mouseCover.SetActive(false);
                
                // AdvancePlayback may call FinishPlayback, which nulls playbackStorage; in that
                // case the pump falls through to normal events.
                if(playbackStorage != null)
                {
                    this.AdvancePlayback();

                    if(playbackStorage != null)
						return;
                }
				
                CheckMessages();
                if (busy)
                    return;
                
				TSEvent ev = gStateCardGame.GetEvent();
				if(ev != null)
				{
					HandleGameplayEvent(ev);
				}

				if(busy)
					return;

				// Auto End Turn
				if(GetSelectable<Button>("ButtonEndTurn").interactable)
				{
					// The turn ends automatically when AutoEndTurn (default 1) is above 0, it is a
					// friendly non-resolve turn, the hand is not empty, and ApLeft is below the
					// cheapest hand card. For example, ApLeft 1 with costs 2 and 4 sends
					// EndTurnRequest. An empty hand never ends the turn automatically.
					if(!battleField.IsNullOrEmpty() && battleField.IsFriendlyTurn() && !battleField.IsResolveTurn() && Settings.GetIntegral(Settings.Setting.AutoEndTurn, 1) > 0)
					{
						NetCardPlayerData ncp = battleField.GetPlayerByOrder((int) viewHandForPlayer);
						if(ncp != null && RootNetworkManager.GetMyPlayerID() == ncp.Id)
						{
							if(!ncp.HandCards.IsNullOrEmpty())
							{
								int smallestCastingCost = int.MaxValue;
								foreach(int i in ncp.HandCards.value)
								{
									NetCard nc = battleField.GetCardByID(i);
									if(nc.GetCastingCost() < smallestCastingCost)
										smallestCastingCost = nc.GetCastingCost();
								}

								if(ncp.ApLeft < smallestCastingCost)
								{
									Debug.Log(ncp.ApLeft + " < " + smallestCastingCost + " for " + RootNetworkManager.GetMyPlayerID());

									SwitchEndTurnButton(false);
									ClearCastingSlot();
									ClearBFMarkersAndHighlights();
									PhotonManager.SendToServer(new TSESimpleBool(TSEvent.Events.EndTurnRequest, true));
								}
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Busy also counts as true while no battlefield exists, unless the caller passes false.
		/// </summary>
		public bool IsBusy(bool checkBFNull = true)
		{
			if(checkBFNull && battleField == null)
				return true;
			
			return busy;
		}
		
		/// <summary>
		/// Runs every frame: right-click cancel, rollover previews, card zoom by scroll wheel or
		/// middle button, and number-key casting.
		/// </summary>
		public override void UpdateState()
		{
			base.UpdateState();

			// A right click while a skill is chosen (list dimmed) only brings the list back; the
			// next right click removes the casting card and all highlights.
			if( Input.GetMouseButtonUp(1) && !IsVisibleMessage())
			{
				if( canvasForlistOfSkills != null &&
					!canvasForlistOfSkills.interactable)
				{
					ActiveCastingMode(false);
				}
				else
				{
					ClearCastingSlot();

					UpdateBattlefieldNoCasting();
				}
			}

			// Process rollovers
			int bfPositionRollover = -1;
			List<NetQueueItem> qItems = null;
			NetCard card = null;
			FindRollOveredObject(out bfPositionRollover, out card, out qItems);

			// Previews refresh only when the hovered slot or the hovered card changes; the card is
			// compared by reference.
			bool refreshRollover = ( bfPositionRollover != rolledOverPosition || !( (object)card == (object)rolledOverCard) );
			rolledOverPosition = bfPositionRollover;
			rolledOverCard = card;
			rolloveredQItems = qItems;

			// Scrolling down closes the zoom. A middle click toggles it. Scrolling up only opens
			// it, because an open zoom closes only when the scroll delta is 0.
			if(Input.mouseScrollDelta.y < 0)
			{
				if(cardBattlefieldZoom.activeSelf)
				{
					ZoomOutCard();
				}
			}
			else if(Input.GetMouseButtonUp(2) || Input.mouseScrollDelta.y > 0)
			{
				if(cardBattlefieldZoom.activeSelf)
				{
					if(Input.mouseScrollDelta.y == 0)
					{
						ZoomOutCard();
					}
				}
				else if(rolledOverCard != null)
				{
					ZoomInCard(rolledOverCard);
				}
			}

			// Over a slot with no queue item, the active skill's expected damage is previewed at
			// that slot; over a slot with one item, that item is previewed. Off the slots (hand or
			// queue), each item's casting slot is tinted, and a single item is also previewed.
			if(refreshRollover)
			{
				GetTargetVisualizer().HideTargetIndicators();
				RemoveHighlightBFPosition();
				if(rolledOverPosition > -1)
				{
					if(rolloveredQItems == null || rolloveredQItems.Count == 0)
					{
						if(activeSkill != null)
						{
							GetTargetVisualizer().VisualiseExpectedDamages(activeSkill, rolledOverPosition);
						}
					}
					else if(rolloveredQItems.Count == 1)
					{
						NetQueueItem q = rolloveredQItems[0];
						GetTargetVisualizer().VisualiseExpectedDamages(q);
					}
				}
				else
				{
					if(rolloveredQItems != null)
					{
						if(rolloveredQItems.Count > 0)
						{
							if(rolloveredQItems.Count == 1)
							{
								GetTargetVisualizer().VisualiseExpectedDamages(rolloveredQItems[0]);
							}

							foreach(NetQueueItem q in rolloveredQItems)
							{
								HighlightBFPosition(q.CastingPosition);
							}
						}
					}
				}
			}

			// Keys 1 to 9 count only active hand cards: first Card8, Card6 and so on down to
			// Card0, then Card1, Card3, Card5 and Card7. With all nine active, key 1 picks Card8,
			// key 5 picks Card0 and key 6 picks Card1. The favourite-cast button is clicked only
			// if it is interactable.
			if(playerTurn)
			{
				int targetPos = -1;

				if(Input.GetKeyUp(KeyCode.Keypad1) || Input.GetKeyUp(KeyCode.Alpha1))
					targetPos = 1;
				else if(Input.GetKeyUp(KeyCode.Keypad2) || Input.GetKeyUp(KeyCode.Alpha2))
					targetPos = 2;
				else if(Input.GetKeyUp(KeyCode.Keypad3) || Input.GetKeyUp(KeyCode.Alpha3))
					targetPos = 3;
				else if(Input.GetKeyUp(KeyCode.Keypad4) || Input.GetKeyUp(KeyCode.Alpha4))
					targetPos = 4;
				else if(Input.GetKeyUp(KeyCode.Keypad5) || Input.GetKeyUp(KeyCode.Alpha5))
					targetPos = 5;
				else if(Input.GetKeyUp(KeyCode.Keypad6) || Input.GetKeyUp(KeyCode.Alpha6))
					targetPos = 6;
				else if(Input.GetKeyUp(KeyCode.Keypad7) || Input.GetKeyUp(KeyCode.Alpha7))
					targetPos = 7;
				else if(Input.GetKeyUp(KeyCode.Keypad8) || Input.GetKeyUp(KeyCode.Alpha8))
					targetPos = 8;
				else if(Input.GetKeyUp(KeyCode.Keypad9) || Input.GetKeyUp(KeyCode.Alpha9))
					targetPos = 9;

				// IsTopForInput keeps the shortcuts from firing while another screen is on top.
				if(targetPos > 0 && UIManager.IsTopForInput(this))
				{
					for(int i = 8; i >= 0; i -= 2)
					{
						GameObject cardObj = hand.gameObject.FindByName("Card" + i);
						if(cardObj.activeSelf)
						{
							targetPos -= 1;
							if(targetPos == 0)
							{
								Button castBT = cardObj.FindByNameGetComponent<Button>("ButtonCastFav");
								if(castBT.IsInteractable())
									castBT.onClick.Invoke();
								break;
							}
						}
					}

					if(targetPos > 0)
					{
						for(int i = 1; i <= 7; i += 2)
						{
							GameObject cardObj = hand.gameObject.FindByName("Card" + i);
							if(cardObj.activeSelf)
							{
								targetPos -= 1;
								if(targetPos == 0)
								{
									Button castBT = cardObj.FindByNameGetComponent<Button>("ButtonCastFav");
									if(castBT.IsInteractable())
										castBT.onClick.Invoke();
									break;
								}
							}
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Restores every recorded slot background to white and forgets the list; slots that are no
		/// longer battle slots are skipped.
		/// </summary>
		void RemoveHighlightBFPosition()
		{
			if(battleField != null && highlightedBFPosition != null)
			{
				foreach(int i in highlightedBFPosition)
				{
					if(battleField.IsBattleSlot(i))
					{
						Image img = battlefieldSlots[i].FindByNameGetComponent<Image>("CardBg");
						if(img != null)
						{
							img.color = Color.white;
						}
					}
				}
				highlightedBFPosition = null;
			}
		}
		
		/// <summary>
		/// Tints a slot background 20% of the way from white toward targetSelected and records it
		/// so it can be restored.
		/// </summary>
		void HighlightBFPosition(int castingPosition)
		{
			if(battleField != null && battleField.IsBattleSlot(castingPosition))
			{
				Image img = battlefieldSlots[castingPosition].FindByNameGetComponent<Image>("CardBg");
				if(img != null)
				{
					img.color = Color.Lerp(Color.white, targetSelected, 0.2f);
					if(highlightedBFPosition == null)
						highlightedBFPosition = new List<int>();
					highlightedBFPosition.Add(castingPosition);
				}
			}
		}
		
		/// <summary>
		/// Uses the Selectable under the mouse, and whether it sits under "Slots", "Hand" or
		/// "Queue", to report the hovered slot index, card and related queue items. Outputs stay -1
		/// and null when nothing matches.
		/// </summary>
		void FindRollOveredObject(out int bfPosition, out NetCard nc, out List<NetQueueItem> qItems)
		{
			bfPosition = -1;
			nc = null;
			qItems = null;
			if(battleField == null || battleField.Players.IsNullOrEmpty())
				return;

			Selectable setectatbleUnder = GameObjectUtils.GetUIComponentAtPosition<Selectable>(Input.mousePosition);
			if(setectatbleUnder != null)
			{
				// bfPosition is set even for an empty slot. The card and its queue item are found
				// only if the slot's CardContainer holds a drawn card, by matching that child
				// against cardsInSlots.
				if(GameObjectUtils.FindByNameParent(setectatbleUnder.gameObject, "Slots") != null)
				{
					// BF Card
					GameObject slot = GameObjectUtils.FindParentAtDepth(setectatbleUnder.gameObject, "Slots", 2);
					GameObject container = GameObjectUtils.FindByName(slot, "CardContainer");
					bfPosition = Array.IndexOf(battlefieldSlots, slot);

					if(container == null)
					{
						GameObjectUtils.PrintHierarchy(setectatbleUnder.gameObject.transform);
						GameObjectUtils.PrintHierarchy(slot.transform);
					}

					if(container.transform.childCount > 0)
					{
						GameObject card = container.transform.GetChild(0).gameObject;
						foreach(KeyValuePair<int, GameObject> kvp in cardsInSlots)
						{
							if(kvp.Value == card)
							{
								nc = battleField.GetCardFromBattleSlot(kvp.Key);

								qItems = new List<NetQueueItem>();
								qItems.Add(battleField.GetNetQItemFromBFPosition(kvp.Key));

								return;
							}
						}
					}
				}
				else if(GameObjectUtils.FindByNameParent(setectatbleUnder.gameObject, "Hand") != null)
				{
					// Hand object Card i shows HandCards[i], as UpdateHand fills them. The related
					// queue items are those whose skill owner has the same CardID.
					GameObject card = GameObjectUtils.FindParentAtDepth(setectatbleUnder.gameObject, "Hand", 2);
					for(int i = 0; i < 9; i++)
					{
						GameObject go = GameObjectUtils.FindByName(hand, "Card" + i);
						NetCardPlayerData ncc = battleField.Players.value[(int) viewHandForPlayer] as NetCardPlayerData;

						if(go == card && ncc.HandCards.value.Count > i)
						{
							nc = battleField.GetCardByID(ncc.HandCards.value[i]);
							if(!battleField.Queue.IsNullOrEmpty())
							{
								qItems = new List<NetQueueItem>();
								foreach(NetType nt in battleField.Queue.value)
								{
									NetQueueItem q = nt as NetQueueItem;
									if(q.GetNetSkill(battleField).GetOwner(battleField).CardID == nc.CardID)
									{
										qItems.Add(q);
									}
								}
							}
							return;
						}
					}
				}
				else if(GameObjectUtils.FindByNameParent(setectatbleUnder.gameObject, "Queue") != null)
				{
					// The grid's data item for the hovered entry gives the queue item; its skill's
					// owner is the card.
					GameObject queueItem = GameObjectUtils.FindParentAtDepth(setectatbleUnder.gameObject, "Queue", 2);
					object item = actionQueue.GetDataForGameObject(queueItem);
					if(item is NetQueueItem)
					{
						NetQueueItem q = item as NetQueueItem;
						nc = q.GetNetSkill(battleField).GetOwner(battleField);

						qItems = new List<NetQueueItem>();
						qItems.Add(q);
						return;
					}
				}
			}
		}

		/// <summary>
		/// Unwraps the event payload; a non-data event is logged and ignored.
		/// </summary>
		void BattlefieldUpdate(TSEvent e)
		{
			TSEData tse = e as TSEData;
			if(tse == null)
			{
				Debug.LogError("[ERROR]TSEData in BattlefieldUpdate is null");
				return;
			}

			NetBattlefield bf = tse.data as NetBattlefield;
			
			BattlefieldUpdate(bf);
		}

		/// <summary>
		/// Applies one snapshot: takes busy, logs the queue, reapplies pending favourites, builds
		/// the layout on the first call, redraws everything, and then either animates the local
		/// stack or releases busy at once. Every path past the SetBusy(true) call releases busy,
		/// directly or through StackSequenceActions.
		/// </summary>
		void BattlefieldUpdate(NetBattlefield bf)
		{
			// Snapshots without player 0's ApOrder are dropped before anything changes, because
			// RebuildAPStones reads it.
			if(bf.GetPlayerByOrder(0).ApOrder == null ||
				bf.GetPlayerByOrder(0).ApOrder.value == null)
				return;

			if(bf == null)
			{
				Debug.LogError("[ERROR]NetBattlefield in BattlefieldUpdate is null");
				return;
			}

			// Unfreeze from playbackmode
			if(playbackTo != null)
				playbackTo = null;

			// Busy is held from here until the redraw path below releases it, so no other event is
			// handled while this snapshot is drawn.
			SetBusy(true);
			
			// at this point - the content is yet to be animated
			// i.e. projected damage usualy shows real damage
			// until this point is reached
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("BF Updated: " + bf.DebugInfo + " / " + bf.CurentTurn);
			if(!bf.Queue.IsNullOrEmpty())
			{
				List<NetQueueItem> sorted = bf.GetSortedQueueItems();
				foreach(NetQueueItem nqi in sorted)
				{
					if(nqi == null)
					{
						Debug.Log("Null element on queue list!");
					}
					try
					{
						sb.AppendLine("- " + nqi.GetNetSkill(bf).GetOwner(bf).ToString() + " - " + nqi.GetNetSkill(bf).SkillDbName + "(" + nqi.Delay.ToString(true) + ")");
					}
					catch(Exception e)
					{
						Debug.Log(e);
					}
				}
			}

			Debug.Log(sb.ToString());

			// For example, picking skill 12 for card 5 records {5: 12}. A snapshot still showing 7
			// is overwritten to 12 locally, and the first snapshot showing 12 removes the entry.
			if(cardToFavoriteUpdatePending.Count > 0)
			{
				List<int> toRemove = new List<int>();
				foreach(var kvp in cardToFavoriteUpdatePending)
				{
					NetCard nc = bf.GetCardByID(kvp.Key);
					int i = nc.FavSkillID;
					if(kvp.Value != i)
					{
						nc.FavSkillID = kvp.Value;
					}
					else
					{
						toRemove.Add(kvp.Key);
					}
				}

				foreach(int i in toRemove)
				{
					cardToFavoriteUpdatePending.Remove(i);
				}
			}

			// Enables the input that PreStart switched off.
			this.cGroup.interactable = true;
			NetBattlefield prevBF = this.battleField;
			
			if(battleField == null)
			{
				SetVisible(true, true);

				battleField = bf;

				// Four rows of BattlefieldSize slots, with index = column + size * row: row 0
				// enemy distance, row 1 enemy melee, row 2 player melee, row 3 player distance.
				// With size 3, slots 0-2 are enemy distance and 9-11 player distance. Column 0
				// reuses the scene templates and the other columns are clones under the same
				// parents.
				battlefieldSlots = new GameObject[(bf.BattlefieldSize * 4)];
				for(int i = 0; i < bf.BattlefieldSize; i++)
				{
					if(i == 0)
					{
						battlefieldSlots[(i + bf.BattlefieldSize * 0)] = battlefieldEnemyDistanceBase;
						battlefieldSlots[(i + bf.BattlefieldSize * 1)] = battlefieldEnemyMeleeBase;
						battlefieldSlots[(i + bf.BattlefieldSize * 2)] = battlefieldPlayerMeleeBase;
						battlefieldSlots[(i + bf.BattlefieldSize * 3)] = battlefieldPlayerDistanceBase;
					}
					else
					{
						battlefieldSlots[(i + bf.BattlefieldSize * 0)] = GameObjectUtils.Instantiate(battlefieldEnemyDistanceBase, battlefieldEnemyDistanceBase.transform.parent);
						battlefieldSlots[(i + bf.BattlefieldSize * 1)] = GameObjectUtils.Instantiate(battlefieldEnemyMeleeBase, battlefieldEnemyMeleeBase.transform.parent);
						battlefieldSlots[(i + bf.BattlefieldSize * 2)] = GameObjectUtils.Instantiate(battlefieldPlayerMeleeBase, battlefieldPlayerMeleeBase.transform.parent);
						battlefieldSlots[(i + bf.BattlefieldSize * 3)] = GameObjectUtils.Instantiate(battlefieldPlayerDistanceBase, battlefieldPlayerDistanceBase.transform.parent);
					}
				}

				// Each of the nine hand slots gets its "Character" child once, on the first
				// snapshot.
				for(int i = 0; i < 9; i++)
				{
					GameObject go = GameObjectUtils.FindByName(hand, "Card" + i);
					GameObject character = GameObjectUtils.Instantiate(p_cardHandCharacter, go.transform);
					character.name = "Character";
				}

				for(int i = 0; i < battlefieldSlots.Length; i++)
				{
					Button bt = battlefieldSlots[i].GetComponent<Button>();
					if(bt != null)
					{
						// Copied per iteration so each listener keeps its own slot index.
						int idx = i;

						bt.onClick.AddListener(
							()=>{ PlayCardToSlot(bt, idx); }
						);
					}
				}

				// If the local player is not found in Players, the view stays Friendly1.
				int myPlayerID = RootNetworkManager.GetMyPlayerID();
				for(int i = 0; i < bf.Players.value.Count; i++)
				{
					NetCardPlayerData ncp = bf.Players.value[i] as NetCardPlayerData;
					if(ncp.Id == myPlayerID)
					{ 
						viewHandForPlayer = (PlayerView) i;
						break;
					}
				}

				// Builds the AP indicators once here; later updates rebuild them only when the
				// starting side changes.
				RebuildAPStones(true);
			}
			else
			{
				battleField = bf;
			}

			UpdateHand();
			UpdateBatlefieldCentrals();
			
			UpdateBattleSlots(true, true);
			UpdateAPStones();
			UpdateCardInfo();

			// On turn 9 the local stack is animated against the previous stored snapshot. A
			// non-empty previous local queue within the same turn is animated against prevBF.
			// Anything else redraws the queue and stack at once and releases busy.
			if(battleField.CurentTurn == 9)
			{
				Debug.Log("---- Update during resolve stage");
				// Actions from the stack are added with 200ms timeframe but CurentTurn of BF does not. 
				// If sequence is played upon last event it will not finish before 
				// local stack which could be dependent on effects of played cards effect (silencing)
				// is drawn which creates results like spell from stack is not visible on gamefield yet card is invalid.
				this.StartCoroutine(StackSequenceActions(null));
			}
			else if(prevBF != null && !prevBF.TemporaryLocalQueue.IsNullOrEmpty() &&
				prevBF.CurentTurn == this.battleField.CurentTurn)
			{
				Debug.Log("---- Update with prevBF when resolve stage starts or stack is created outside of resolve stage");
				// in this case localstack can be animated separately
				this.StartCoroutine(StackSequenceActions(prevBF));
			}
			else
			{
				Debug.Log("---- Update by fast override");
				UpdateQueueItems(battleField);
				UpdateLocalStackItems(battleField);
				SetBusy(false);
			}
		}

		/// <summary>
		/// The hand has nine fixed objects, Card0 to Card8. Object i shows HandCards[i]; objects
		/// without a card are hidden, and cards past the ninth are not shown.
		/// </summary>
		void UpdateHand()
		{
			// The enemy's hand is never shown; the view falls back to Friendly1.
			if(viewHandForPlayer == PlayerView.Enemy)
				viewHandForPlayer = PlayerView.Friendly1;

			NetCardPlayerData ncc = battleField.Players.value[(int) viewHandForPlayer] as NetCardPlayerData;
			int cardCt = (ncc.HandCards.IsNullOrEmpty() ? 0 : ncc.HandCards.value.Count);
			for(int i = 0; i < 9; i++)
			{
				GameObject go = GameObjectUtils.FindByName(hand, "Card" + i);
				if(cardCt > i)
				{
					go.SetActive(true);
					PopulateHandCard(go, battleField.GetCardByID(ncc.HandCards.value[i]));
				}
				else
				{
					go.SetActive(false);
				}
			}
		}

		/// <summary>
		/// The AP counter shows a number only when the viewed player is the local player, and "-"
		/// otherwise. The glow prompts ending the turn when that player's turn has no AP left. The
		/// checks afterwards only log layout mismatches.
		/// </summary>
		void UpdateBatlefieldCentrals()
		{
			TextMeshProUGUI tmp = GameObjectUtils.FindByNameGetComponentInChildren<TextMeshProUGUI>(gameObject, "ActionsThisTurn");
			NetCardPlayerData ncc = battleField.GetPlayerByOrder((int) viewHandForPlayer);

			if(ncc != null && RootNetworkManager.GetMyPlayerID() == ncc.Id)
			{
				tmp.text = ncc.ApLeft.ToString();
			}
			else
			{
				tmp.text = "-";
			}

            if( playerTurn && ncc != null && RootNetworkManager.GetMyPlayerID() == ncc.Id && ncc.ApLeft == 0)
            {
                endTurnGlow.SetActive(true);
            }
			else
			{
				endTurnGlow.SetActive(false);
			}

			// Each check logs and returns; nothing runs after them, so the returns only stop
			// further checks.
			if(battleField.BattlefieldPositions == null)
			{
				Debug.LogError("[ERROR]Battlefield setup is incorrect [1] " + battleField.BattlefieldPositions);

				return;
			}

			if(battleField.BattlefieldPositions.value == null)
			{
				Debug.LogError("[ERROR]Battlefield setup is incorrect [2] " + battleField.BattlefieldPositions + " " + battlefieldSlots);
				return;
			}

			if(battlefieldSlots == null)
			{
				Debug.LogError("[ERROR]Battlefield setup is incorrect [3] " + battlefieldSlots);
				return;
			}
				
			// A valid layout has BattlefieldSize * 4 slots, one for each battlefield position.
			if(battlefieldSlots.Length != battleField.BattlefieldPositions.value.Count)
			{
				Debug.LogError("[ERROR]Battlefield setup is incorrect [4] " + battlefieldSlots.Length + " vs " + battleField.BattlefieldPositions.value.Count);
				return;
			}
		}

		/// <summary>
		/// Positions holding a card ID below 1 are empty. unsummonings removes any drawn card from
		/// those, and existingAndNew draws or refreshes cards in filled positions.
		/// </summary>
		void UpdateBattleSlots(bool existingAndNew, bool unsummonings)
		{
			for(int i = 0; i < battleField.BattlefieldPositions.value.Count; i++)
			{
				int cardID = battleField.BattlefieldPositions.value[i];
				if(cardID < 1)
				{
					if(unsummonings)
					{
						if(cardsInSlots.ContainsKey(i))
						{
							Destroy(cardsInSlots[i]);
							cardsInSlots.Remove(i);
						}
					}
					continue;
				}

				if(existingAndNew)
				{
					NetCard nc = battleField.GetCardByID(cardID);
					if(nc != null)
					{
						DrawCardInSlot(i, nc);
					}
				}
			}
		}

		/// <summary>
		/// The first draw of a slot instantiates the card, strips its EventTrigger and hides its
		/// Skills panel; later draws only refresh the existing object's data.
		/// </summary>
		void DrawCardInSlot(int slotIndex, NetCard nc)
		{
			int i = slotIndex;
			if(!cardsInSlots.ContainsKey(i))
			{
				GameObject container = battlefieldSlots[i].FindByName("CardContainer");
				GameObject card = cardBattlefield.Instantiate(container.transform);
				
				CGDynamicItem.CardBattlefield(card, nc,
					new Multitype<NetBattlefield, NetSkill, int>(battleField, battleField.GetSkillUsedFromBattleSlot(i), i));

				EventTrigger et = card.GetComponent<EventTrigger>();
				Destroy(et);

				GameObject skillsPanel = card.FindByName("Skills");
				if(skillsPanel != null)
				{
					skillsPanel.SetActive(false);
				}

				cardsInSlots[i] = card;
			}
			else
			{
				GameObject card = cardsInSlots[i];
				CGDynamicItem.CardBattlefield(card, nc,
					new Multitype<NetBattlefield, NetSkill, int>(battleField, battleField.GetSkillUsedFromBattleSlot(i), i));
			}
		}
		
		/// <summary>
		/// Rebuilds only on the first call or when FriendlyFirst changed. Clones are destroyed,
		/// while the three template objects are kept and reused.
		/// </summary>
		void RebuildAPStones(bool first)
		{
			if(first || apIndicatorsStartFromFriendly != battleField.FriendlyFirst)
			{
				foreach(GameObject indicator in apIndicators)
				{
					if( indicator != actionsApAlly && 
						indicator != actionsApEnemy &&
						indicator != actionsFight)
					{
						Destroy(indicator);
					}
				}
				apIndicators.Clear();

				// The starting side's template is moved first, so indicator 0 always belongs to
				// whoever acts first.
				if(battleField.FriendlyFirst)
				{
					actionsApAlly.transform.SetAsFirstSibling();
					apIndicators.Add(actionsApAlly);
					apIndicators.Add(actionsApEnemy);
					apIndicatorsStartFromFriendly = true;
				}
				else
				{
					actionsApEnemy.transform.SetAsFirstSibling();
					apIndicators.Add(actionsApEnemy);
					apIndicators.Add(actionsApAlly);
					apIndicatorsStartFromFriendly = false;
				}

				GameObject go;
				// Adds six clones for turns 2 to 7, alternating sides. With FriendlyFirst the
				// final order is ally, enemy, ally, enemy and so on for eight nodes.
				for(int i = 2; i < 8; i++)
				{
					bool friend = battleField.FriendlyFirst ? i % 2 == 0 : i % 2 == 1;

					if(friend)
					{
						go = GameObjectUtils.Instantiate(actionsApAlly, actionsApAlly.transform.parent);
						apIndicators.Add(go);
					}
					else
					{
						go = GameObjectUtils.Instantiate(actionsApEnemy, actionsApEnemy.transform.parent);
						apIndicators.Add(go);
					}
				}

				// Two fight nodes follow the AP nodes: the template and one clone, at list indices
				// 8 and 9.
				actionsFight.transform.SetAsLastSibling();
				apIndicators.Add(actionsFight);

				go = GameObjectUtils.Instantiate(actionsFight, actionsApEnemy.transform.parent);
				apIndicators.Add(go);

				// Node i belongs to round rs = i / 2. A friendly node gets one stone per AP in
				// ApOrder[rs] for every friendly player (orders 1 and up), each in that player's
				// colour; an enemy node uses player 0. For example, with FriendlyFirst, i = 3 is
				// an enemy node of round 1, and ApOrder[1] = 2 gives two stones.
				for(int i = 0; i < 8; i++)
				{
					List<Color> colors = new List<Color>();
					int rs = i / 2;

					// The same parity rule as above: true marks a friendly node.
					bool first2 = battleField.FriendlyFirst ? i % 2 == 0 : i % 2 == 1;
					if(first2)
					{ 
						for(int j = 1; j < battleField.Players.value.Count; j++)
						{
							NetCardPlayerData ncp = battleField.GetPlayerByOrder(j);
							Color c = GameplayManager.GetPlayerColor(ncp.Id);
							for(int k = 0; k < ncp.ApOrder.value[rs]; k++)
							{
								colors.Add(c);
							}
						}
					}
					else
					{
						NetCardPlayerData ncp = battleField.GetPlayerByOrder(0);
						Color c = GameplayManager.GetPlayerColor(ncp.Id);
						for(int k = 0; k < ncp.ApOrder.value[rs]; k++)
						{
							colors.Add(c);
						}
					}
					
					UpdateAPNode(apIndicators[i], i, colors);
				}
			}
		}

        /// <summary>
        /// AP nodes 0-7 animate when CurentTurn equals their index. On turn 9 the first fight node
        /// animates, or the second one when SecondFight is set.
        /// </summary>
        void UpdateAPStones()
        {
			RebuildAPStones(false);
			for(int i = 0; i < apIndicators.Count; i++)
            {
				if( ( battleField.CurentTurn != 9 && battleField.CurentTurn == i) ||
					( battleField.CurentTurn == 9 && 
						( i == apIndicators.Count - 2 && !battleField.SecondFight ||
							i == apIndicators.Count - 1 && battleField.SecondFight ))
				  )
                {
                    apIndicators[i].GetComponent<Animator>().SetBool("Animate", true);
                }
                else
                {
                    apIndicators[i].GetComponent<Animator>().SetBool("Animate", false);
                }
            }
        }

		/// <summary>
		/// Redraws the action queue unless it has not changed. While a non-instant skill is chosen,
		/// a fake item for it is inserted at delay CurentTurn + skill delay, so the player sees
		/// where the cast would land.
		/// </summary>
		void UpdateQueueItems(NetBattlefield bf)
		{
			if(lastQueueCollection != null && NetType.ValueEqual(bf.Queue, lastQueueCollection))
			{
				return;
			}

			if(bf.Queue == null)
			{
				lastQueueCollection = null;
			}
			else
			if(bf.Queue.value == null)
			{
				lastQueueCollection = bf.Queue.Clone();
			}
			
			int queueSize = 0;

			if(bf.Queue != null && bf.Queue.value != null)
			{
				queueSize = bf.Queue.value.Count;
			}

			// An instant spell, or no chosen skill, shows the queue as the battlefield sorts it.
			if(activeSkill == null || activeSkill.IsInstantSpell())
			{
				actionQueue.UpdateGrid(bf.GetSortedQueueItems(), bf);
			}
			else
			{
				List<NetQueueItem> sorted = null;
				if(!bf.Queue.IsNullOrEmpty())
				{
					sorted = new List<NetQueueItem>(bf.Queue.value.Count);
					bf.Queue.value.ForEach((NetType o) => {
						sorted.Add(o as NetQueueItem);
					});

					// Create fake element
					NetBattlefield positiveTurnBF = bf.CloneAndRemember(); 
					NetQueueItem q = new NetQueueItem(
						positiveTurnBF,
						activeSkill,
						null,
						null,
						
						activeSkill.GetSkillDelay(positiveTurnBF) + positiveTurnBF.CurentTurn,
						-1);
					q.Fake = true;
					sorted.Add(q);

					Debug.Log("Queue " + sorted.Count);
					// Sorted by delay and then UniqueInstanceID: delays 3 and 5 put the 3 first,
					// and equal delays keep a stable order by ID.
					sorted.Sort((NetQueueItem q1, NetQueueItem q2)=> {
						if(q1 == null || q2 == null)
							return 0;
						
						int result = q1.Delay.storage.CompareTo(q2.Delay.storage);
						if(result != 0)
							return result; 

						return q1.UniqueInstanceID.CompareTo(q2.UniqueInstanceID);
					});
				}
				actionQueue.UpdateGrid(sorted, bf);
			}
		}
		List<NetQueueItem> rolloveredQItems;

		/// <summary>
		/// Shows the local effect stack: the portrait of the first sorted entry (character icon or
		/// skill icon) and the full stack grid. Only for the displayed battlefield does it also
		/// open target selection, when the first entry has no targets, none are selected, and its
		/// card belongs to a player (PlayerOwnerID &gt; 0).
		/// </summary>
		public void UpdateLocalStackItems(NetBattlefield bf)
		{
			GameObject queueGO = GameObjectUtils.FindByName(this.gameObject, "Queue");
			if(!bf.TemporaryLocalQueue.IsNullOrEmpty())
			{
				List<NetQueueItem> sorted = bf.GetSortedLocalStackEffects(true);
				
				GameObject card = GameObjectUtils.FindByName(queueGO, "CurrentCard");
				card.SetActive(true);
				RawImage rimg = card.FindByNameGetComponent<RawImage>("CurrentCharPortrait");
				NetQueueItem next = sorted[0];
				NetCard nc = next.GetNetSkill(bf).GetOwner(bf);
				if(nc.CharacterType)
				{
					rimg.texture = ImageLibrary.GetTexture(TextureAtlasses.CharacterIcon, nc.Graphic.value);
				}
				else
				{
					rimg.texture = ImageLibrary.GetTexture(TextureAtlasses.Skills, nc.Graphic.value);
				}

				GameObjectUtils.FindByName(this.gameObject, "EffectStack").SetActive(true);

				Multitype<NetBattlefield, bool> data;
				// The grid flag is true only when bf is the very last stored playback snapshot,
				// compared by reference.
				if(this.playbackStorage != null && (object)this.playbackStorage[this.playbackStorage.Count - 1] == (object)bf)
				{
					data = new Multitype<NetBattlefield, bool>(bf, true);
				}
				else
				{
					data = new Multitype<NetBattlefield, bool>(bf, false);
				}
				actionEffectStack.UpdateGrid(sorted, data);

				if((object)bf != (object)battleField)
					return;

				if(!next.TargetsSelected && next.Targets.IsNullOrEmpty()&&
					next.GetNetSkill(bf).GetOwner(bf).PlayerOwnerID > 0)
				{
					Multitype<NetBattlefield, NetQueueItem> data2 = new Multitype<NetBattlefield, NetQueueItem>(battleField, next);

					GetTargetVisualizer().OpenTargetSelectionInfo(null, data2);
					GetTargetVisualizer().UpdateTargetSelection(bf, next);
				}
			}
			else
			{
				GameObjectUtils.FindByName(this.gameObject, "EffectStack").SetActive(false);
				GameObjectUtils.FindByName(queueGO, "CurrentCard").SetActive(false);
			}
		}

		/// <summary>
		/// Hand cards are drawn with the current battlefield and the flag true; a missing card is
		/// logged and left as it was.
		/// </summary>
		void PopulateHandCard(GameObject go, NetCard c)
		{
			if(c == null)
			{
				Debug.LogError("[ERROR]no card data!");
				return;
			}

			Multitype<NetBattlefield, bool> data = new Multitype<NetBattlefield, bool>(battleField, true);
			CGDynamicItem.CardHand(go, c, data);
		}

		/// <summary>
		/// Labels the node "+index" and shows one stone per colour, cloning the first stone as
		/// needed and hiding extras. For example, 3 colours and 2 existing stones clone one more;
		/// an empty list hides all stones.
		/// </summary>
		void UpdateAPNode(GameObject go, int index, List<Color> colors)
		{
			TextMeshProUGUI tmp = go.FindByNameGetComponent<TextMeshProUGUI>("Delay");
			tmp.text = "+" + index;

			GameObject container = go.FindByName("Container");
			
			if(colors == null || colors.Count == 0)
			{
				foreach(Transform t in container.transform)
				{
					t.gameObject.SetActive(false);
				}
				return;
			}

			GameObject child = container.transform.GetChild(0).gameObject;
			for(int i = 0; i < colors.Count; i++)
			{
				if(container.transform.childCount <= i)
				{
					GameObjectUtils.Instantiate(child, child.transform.parent);
				}

				GameObject stone = container.transform.GetChild(i).gameObject;
				stone.SetActive(true);
				stone.GetComponent<Image>().color = colors[i];
			}

			for(int i = colors.Count; i < container.transform.childCount; i++)
			{
				container.transform.GetChild(i).gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// Fills a card view's SpellsGrid with its casting skills and shows the casting cost in
		/// valid or invalid colour. For the casting-slot card (bigZoom false) the grid also becomes
		/// the selection source. The custom-item callback refreshes the grid with the same data.
		/// </summary>
		void DisplayActionSkills(GameObject go, NetCard nc, bool bigZoom)
		{
			GameObject spellsGrid = go.FindByName("SpellsGrid");
			if(spellsGrid != null && nc.CastingSkills != null && nc.CastingSkills.value != null)
			{
				spellsGrid.SetActive(true);
				GridItemManager gm = spellsGrid.GetComponent<GridItemManager>();
				gm.CustomDynamicItem(CGDynamicItem.CardAttackOption, ()=>
				{
					gm.UpdateGrid(nc.CastingSkills.value, new Multitype<NetBattlefield, GameObject>(battleField, go));
				});
				gm.UpdateGrid(nc.CastingSkills.value, new Multitype<NetBattlefield, GameObject>(battleField, go));

				if(!bigZoom)
				{
					castingSkillSelectionGrid = gm;

					gm.onSelectionChange = this.SkillListUpdated;
				}

				canvasForlistOfSkills = spellsGrid.GetComponent<CanvasGroup>();
                RollOverOutEvent roo = go.GetComponent<RollOverOutEvent>();
                // The "casting" identifier lets ShowCastingOptions recognise a rollover on this
                // card.
                roo.identifier = "casting";

                GameObject apIcon = go.FindByName("CastingCostIcon");
                TextMeshProUGUI castingCostTMP = go.FindByNameGetComponent<TextMeshProUGUI>("CastingCost");

                NetCardPlayerData ncc = battleField.GetPlayerByOrder((int) viewHandForPlayer);
				int apLeft = 0;
				if(ncc != null && RootNetworkManager.GetMyPlayerID() == ncc.Id)
				{
					apLeft = ncc.ApLeft;
				}
				int current = battleField.GetCardCastingCostFast(nc.CardID);

                apIcon.SetActive(true);
                // The cost is shown valid when the local player's AP covers it. A non-local view
                // counts as 0 AP, so any positive cost shows as invalid.
                apIcon.GetComponent<Image>().color = apLeft >= current ? targetValid : targetInvalid;
                castingCostTMP.gameObject.SetActive(true);
                castingCostTMP.text = current.ToString();
                castingCostTMP.color = apLeft >= current ? targetValid : targetInvalid;
            }
		}

        /// <summary>
        /// Rolling over the casting card brings the dimmed skill list back, so the player can pick
        /// another skill.
        /// </summary>
        void ShowCastingOptions(object owner, object data)
        {
            if (owner is RollOverOutEvent)
            {
                RollOverOutEvent roo = owner as RollOverOutEvent;
                if (roo.identifier == "casting")
                {
                    this.ActiveCastingMode(false);
                }
            }
        }

		/// <summary>
		/// While a skill is active the list fades to 20% and ignores clicks and raycasts; inactive
		/// restores it.
		/// </summary>
		void ActiveCastingMode(bool active)
		{
			if(canvasForlistOfSkills != null)
			{
				canvasForlistOfSkills.interactable = !active;
				canvasForlistOfSkills.blocksRaycasts = !active;
                canvasForlistOfSkills.alpha = active ? 0.2f : 1f;
			}
		}

		/// <summary>
		/// The skill chosen to cast. It drives the fake queue entry, the damage previews on
		/// rollover and the request sent by PlayCardToSlot.
		/// </summary>
		public NetSkill activeSkill;
		void SetActiveSkill(NetSkill ns)
		{
			activeSkill = ns;
			
			ActiveCastingMode(ns != null);

            UpdateQueueItems(battleField);
        }

		/// <summary>
		/// Turns the grid selection into the active skill and highlights where it can go: target
		/// slots for spells, free own slots for character skills. Deselecting clears all slot
		/// markers.
		/// </summary>
		void SkillListUpdated(object o)
		{
			GridItemManager gm = castingSkillSelectionGrid;
			if(gm != null)
			{
				NetSkill ns = gm.GetSelectedObject<NetSkill>();
				this.SetActiveSkill(ns);
				if(ns != null)
				{
					if(ns.IsCastingSpell())
					{
						UpdateBattlefieldForSpellPlay(ns);
					}
					else
					{
						UpdateBattlefieldForCharacterPlay(ns);
					}
				}
				else
				{
					ClearBFMarkersAndHighlights();
				}
			}
		}

		/// <summary>
		/// Same as SkillListUpdated, but takes the skill directly; used by the favourite shortcut.
		/// </summary>
		void SkillPreparedToCast(NetSkill ns)
		{
			this.SetActiveSkill(ns);
			if(ns != null)
			{
				if(ns.IsCastingSpell())
				{
					UpdateBattlefieldForSpellPlay(ns);
				}
				else
				{
					UpdateBattlefieldForCharacterPlay(ns);
				}
			}
		}

		/// <summary>
		/// Target picking for a queued item. Valid targets are highlighted and already chosen ones
		/// are blue. A click toggles the slot in q.Targets, checking it again against
		/// FindValidTargets before adding, then clears the markers and refreshes the
		/// target-selection view. Other slots are disabled.
		/// </summary>
		public void UpdateBattlefieldForSkillCast(NetBattlefield bf, NetQueueItem q)
		{
			NetSkill skill = q.GetNetSkill(bf);
			List<int> targets = skill.FindValidTargets(bf, q.CastingPosition);
			if(castingCoroutine != null)
			{
				StopCoroutine(castingCoroutine);
			}

			int currentCastingCost = battleField.GetCardCastingCostFast(skill.OwnerCardID);
			int apLeft = 0;

			NetCardPlayerData ncc = battleField.GetPlayerByOrder((int) viewHandForPlayer);
			if(ncc != null && RootNetworkManager.GetMyPlayerID() == ncc.Id)
			{
				apLeft = ncc.ApLeft;
			}

			for(int i = 0; i < battlefieldSlots.Length; i++)
			{
				Image overlay = battlefieldSlots[i].FindByNameGetComponent<Image>("BFHighlight");

				if(targets != null && targets.Contains(i))
				{
					overlay.gameObject.SetActive(true);

					#region Target selector
					if(NetTypeAtomic.IsValid(q.Targets) && q.Targets.value.Contains(i))
					{
						overlay.color = targetSelected;
						GetTargetVisualizer().ShowSelectedTargets();
					}
					else
					{
						overlay.color = targetValid;
						
						// Cost labels appear only before turn 9 and only for a positive cost.
						if(battleField.CurentTurn < 9 && currentCastingCost > 0)
						{
							GameObject castingCost = battlefieldSlots[i].FindByName("CastingCost");
							castingCost.SetActive(true);
							TextMeshProUGUI currentCC = battlefieldSlots[i].FindByNameGetComponent<TextMeshProUGUI>("Cost");
							currentCC.text = "<sprite name=APIcon>" + currentCastingCost;
                            currentCC.color = apLeft >= currentCastingCost ? targetValid : targetInvalid;
                        }
					}
					#endregion

					int idx = i;
					Button toggle = battlefieldSlots[i].GetComponent<Button>();
					toggle.interactable = true;
					toggle.onClick.RemoveAllListeners();
					// idx is a per-slot copy; q and bf are the item and battlefield this view was
					// opened for.
					toggle.onClick.AddListener(()=>{
						if(NetTypeAtomic.IsValid(q.Targets) && q.Targets.value.Contains(idx))
						{
							q.Targets.value.Remove(idx);
						}
						else
						{
							List<int> newTargets = q.GetNetSkill(bf).FindValidTargets(bf, q.CastingPosition);
							if(newTargets.Contains(idx))
							{
								q.EnsureTargetsField();
								q.Targets.value.Add(idx);
							}
						}
						UpdateBattlefieldNoCasting();
						GetTargetVisualizer().UpdateTargetSelection(bf, q);
					});
				}
				else
				{
					overlay.gameObject.SetActive(false);

					Button toggle = battlefieldSlots[i].GetComponent<Button>();
					toggle.interactable = false;

					GameObject castingCost = battlefieldSlots[i].FindByName("CastingCost");
					castingCost.SetActive(false);
				}
			}
		}
		
		/// <summary>
		/// Each valid target slot becomes clickable. A click builds a local fake queue item holding
		/// only that target (CastingPosition -1, TargetsSelected false) and opens target-selection
		/// info for it; nothing is sent to the server here.
		/// </summary>
		void UpdateBattlefieldForSpellPlay(NetSkill ns)
		{
			if(ns == null)
			{
				return;
			}

			List<int> targets = ns.FindValidTargets(battleField, -1);
			skillTargetPositions = targets;
			
			int currentCastingCost = battleField.GetCardCastingCostFast(ns.OwnerCardID);
			int apLeft = 0;

			NetCardPlayerData ncc = battleField.GetPlayerByOrder((int) viewHandForPlayer);
			if(ncc != null && RootNetworkManager.GetMyPlayerID() == ncc.Id)
			{
				apLeft = ncc.ApLeft;
			}

			for(int i = 0; i < battleField.BattlefieldSize * 4; i++)
			{
				Image overlay = battlefieldSlots[i].FindByNameGetComponent<Image>("BFHighlight");

				if(targets != null && targets.Contains(i))
				{
					overlay.gameObject.SetActive(true);

					Button toggle = battlefieldSlots[i].GetComponent<Button>();
					toggle.onClick.RemoveAllListeners();
					toggle.interactable = true;
					int idx = i;
					overlay.color = targetValid;
					toggle.onClick.AddListener(()=>{
						NetQueueItem nqi = new NetQueueItem();

						nqi.UniqueInstanceID = battleField.ProduceID();
						nqi.SkillID = ns.SkillInBattleID;
						nqi.CastingPosition = -1;
						nqi.TargetsSelected = false;
						nqi.Targets = new NetListInt(new List<int>(), 0);
						nqi.Targets.value.Add(idx);
						nqi.Fake = true;

						Multitype<NetBattlefield, NetQueueItem> data = new Multitype<NetBattlefield, NetQueueItem>(battleField, nqi);
						GetTargetVisualizer().OpenTargetSelectionInfo(this, data);
					});

                    if (battleField.CurentTurn < 9 && currentCastingCost > 0)
                    {
                        GameObject castingCost = battlefieldSlots[i].FindByName("CastingCost");
                        castingCost.SetActive(true);
                        TextMeshProUGUI currentCC = battlefieldSlots[i].FindByNameGetComponent<TextMeshProUGUI>("Cost");
                        currentCC.text = "<sprite name=APIcon>" + currentCastingCost;
                        currentCC.color = apLeft >= currentCastingCost ? targetValid : targetInvalid;
                    }
                }
				else
				{
					overlay.gameObject.SetActive(false);

					Button toggle = battlefieldSlots[i].GetComponent<Button>();
					toggle.interactable = false;

					GameObject castingCost = battlefieldSlots[i].FindByName("CastingCost");
					castingCost.SetActive(false);
				}
			}
		}

		/// <summary>
		/// Enemy rows (indices below size * 2) are disabled. The player melee row opens for melee
		/// skills and the distance row for ranged ones. An occupied slot (card ID &gt; 0) shows
		/// invalid and gets no click handler but stays interactable; a free slot calls
		/// PlayCardToSlot.
		/// </summary>
		void UpdateBattlefieldForCharacterPlay(NetSkill ns)
		{
			if(ns == null)
			{
				return;
			}

			bool meleeSkill = ns.IsMeleeType();
			bool rangedSkill = ns.IsRangedType();

			int playerMelee = battleField.BattlefieldSize * 2;
			int playerDistance = battleField.BattlefieldSize * 3;

			List<int> targets = new List<int>();
			for(int i = 0; i < playerMelee; i++)
			{
				Image overlayE = battlefieldSlots[i].FindByNameGetComponent<Image>("BFHighlight");
				overlayE.gameObject.SetActive(false);
				Button overlayB = battlefieldSlots[i].GetComponent<Button>();
				overlayB.interactable = false;
			}

			int currentCastingCost = battleField.GetCardCastingCostFast(ns.OwnerCardID);
			int apLeft = 0;

			NetCardPlayerData ncc = battleField.GetPlayerByOrder((int) viewHandForPlayer);
			if(ncc != null && RootNetworkManager.GetMyPlayerID() == ncc.Id)
			{
				apLeft = ncc.ApLeft;
			}

			for(int i = playerMelee; i < playerDistance; i++)
			{
				Image overlay = battlefieldSlots[i].FindByNameGetComponent<Image>("BFHighlight");

				Button toggle = battlefieldSlots[i].GetComponent<Button>();
				toggle.onClick.RemoveAllListeners();

				int idx = i;
				if(meleeSkill)
				{
					overlay.gameObject.SetActive(true);

					// A position value above 0 is a card ID, so the slot is taken.
					if(battleField.BattlefieldPositions.value[i] > 0)
					{
						overlay.color = targetInvalid;
					}
					else
					{
						overlay.color = targetValid;
						toggle.onClick.AddListener(()=>{ PlayCardToSlot(toggle, idx); });

						targets.Add(idx);

                        if (battleField.CurentTurn < 9 && currentCastingCost > 0)
                        {
                            GameObject castingCost = battlefieldSlots[i].FindByName("CastingCost");
                            castingCost.SetActive(true);
                            TextMeshProUGUI currentCC = battlefieldSlots[i].FindByNameGetComponent<TextMeshProUGUI>("Cost");
                            currentCC.text = "<sprite name=APIcon>" + currentCastingCost;
                            currentCC.color = apLeft >= currentCastingCost ? targetValid : targetInvalid;
                        }

                    }
					toggle.interactable = true;
				}
				else
				{
					overlay.gameObject.SetActive(false);
					toggle.interactable = false;
					GameObject castingCost = battlefieldSlots[i].FindByName("CastingCost");
					castingCost.SetActive(false);
				}
			}

			for(int i = playerDistance; i < battlefieldSlots.Length; i++)
			{
				Image overlay = battlefieldSlots[i].FindByNameGetComponent<Image>("BFHighlight");

				Button toggle = battlefieldSlots[i].GetComponent<Button>();
				toggle.onClick.RemoveAllListeners();

				int idx = i;
				if(rangedSkill)
				{
					overlay.gameObject.SetActive(true);

					if(battleField.BattlefieldPositions.value[i] > 0)
					{
						overlay.color = targetInvalid;
					}
					else
					{
						overlay.color = targetValid;
						toggle.onClick.AddListener(()=>{ PlayCardToSlot(toggle, idx); });

						targets.Add(idx);

                        if (battleField.CurentTurn < 9 && currentCastingCost > 0)
                        {
                            GameObject castingCost = battlefieldSlots[i].FindByName("CastingCost");
                            castingCost.SetActive(true);
                            TextMeshProUGUI currentCC = battlefieldSlots[i].FindByNameGetComponent<TextMeshProUGUI>("Cost");
                            currentCC.text = "<sprite name=APIcon>" + currentCastingCost;
                            currentCC.color = apLeft >= currentCastingCost ? targetValid : targetInvalid;
                        }
                    }
					toggle.interactable = true;
				}
				else
				{
					overlay.gameObject.SetActive(false);
					toggle.interactable = false;
					GameObject castingCost = battlefieldSlots[i].FindByName("CastingCost");
					castingCost.SetActive(false);
				}
			}
		}

		/// <summary>
		/// Stops a running cast-card flight before clearing the markers. castingCoroutine keeps its
		/// old handle here.
		/// </summary>
		public void UpdateBattlefieldNoCasting()
		{
			if(castingCoroutine != null)
			{
				StopCoroutine(castingCoroutine);
			}
			
			ClearBFMarkersAndHighlights();
		}
		
		/// <summary>
		/// Hides every highlight and cost label, removes all runtime click listeners and makes
		/// every slot interactable. This also removes the PlayCardToSlot listeners added when the
		/// slots were created, so later slot clicks act only through listeners added again by the
		/// UpdateBattlefieldFor methods.
		/// </summary>
		void ClearBFMarkersAndHighlights()
		{
			for(int i = 0; i < battlefieldSlots.Length; i++)
			{
				Image overlay = battlefieldSlots[i].FindByNameGetComponent<Image>("BFHighlight");
				overlay.gameObject.SetActive(false);

				Button toggle = battlefieldSlots[i].GetComponent<Button>();
				toggle.onClick.RemoveAllListeners();
				toggle.interactable = true;

				GameObject castingCost = battlefieldSlots[i].FindByName("CastingCost");
				castingCost.SetActive(false);
			}
		}

		/// <summary>
		/// Clears the active skill, which also redraws the queue without the fake entry and
		/// restores the skill list, then fades out and destroys whatever sits in the casting slot.
		/// </summary>
		public void ClearCastingSlot()
		{
			SetActiveSkill(null);

			if(skillTargetPositions != null)
				skillTargetPositions.Clear();
			GameObject slot = GameObjectUtils.FindByName(this.gameObject, "CastingCardSlot");
			foreach(Transform t in slot.transform)
			{
				StartCoroutine(AnimateToRemove(t.gameObject));
			}
		}

		/// <summary>
		/// Shows hand, library and grave counts for player 0, then enables the single stats panel
		/// that matches the player count: 2 players use PlayerStats1, 3 use PlayerStats2 and 4 use
		/// PlayerStats3.
		/// </summary>
		void UpdateCardInfo()
		{
			NetCardPlayerData ncc = battleField.GetPlayerByOrder(0);
			TextMeshProUGUI textField = gameObject.FindByNameGetComponent<TextMeshProUGUI>("CardsInHandE");
			if(ncc.HandCards.IsNullOrEmpty())
			{
				textField.text = "0";
			}
			else
			{
				textField.text = ncc.HandCards.value.Count.ToString();
			}
			
			textField = gameObject.FindByNameGetComponent<TextMeshProUGUI>("CardsInLibraryE");
			if(ncc.DeckCards.IsNullOrEmpty())
			{
				textField.text = "0";
			}
			else
			{
				textField.text = ncc.DeckCards.value.Count.ToString();
			}
			
			textField = gameObject.FindByNameGetComponent<TextMeshProUGUI>("CardsInGraveyardE");
			if(ncc.GraveCards.IsNullOrEmpty())
			{
				textField.text = "0";
			}
			else
			{
				textField.text = ncc.GraveCards.value.Count.ToString();
			}

			// Each panel has fields suffixed with the player order, so PlayerStats3 is filled for
			// orders 1, 2 and 3.
			int playerCt = battleField.Players.value.Count;
			GameObject go = gameObject.FindByName("PlayerStats1");
			if(playerCt == 2)
			{
				go.SetActive(true);
				PopulatePlayerCardInfo(go, 1);
			}
			else
			{
				go.SetActive(false);
			}
			
			go = gameObject.FindByName("PlayerStats2");
			if(playerCt == 3)
			{
				go.SetActive(true);
				PopulatePlayerCardInfo(go, 1);
				PopulatePlayerCardInfo(go, 2);
			}
			else
			{
				go.SetActive(false);
			}
			
			go = gameObject.FindByName("PlayerStats3");
			if(playerCt == 4)
			{
				go.SetActive(true);
				PopulatePlayerCardInfo(go, 1);
				PopulatePlayerCardInfo(go, 2);
				PopulatePlayerCardInfo(go, 3);
			}
			else
			{
				go.SetActive(false);
			}
		}

		/// <summary>
		/// Empty or missing lists show "0"; the fields looked up end in the player's order number.
		/// </summary>
		void PopulatePlayerCardInfo(GameObject go, int i)
		{
			NetCardPlayerData ncc = battleField.GetPlayerByOrder(i);
			TextMeshProUGUI textField = go.FindByNameGetComponent<TextMeshProUGUI>("CardsInHandP" + i);
			if(ncc.HandCards.IsNullOrEmpty())
			{
				textField.text = "0";
			}
			else
			{
				textField.text = ncc.HandCards.value.Count.ToString();
			}

			textField = go.FindByNameGetComponent<TextMeshProUGUI>("CardsInLibraryP" + i);
			if(ncc.DeckCards.IsNullOrEmpty())
			{
				textField.text = "0";
			}
			else
			{
				textField.text = ncc.DeckCards.value.Count.ToString();
			}
			
			textField = go.FindByNameGetComponent<TextMeshProUGUI>("CardsInGraveyardP" + i);
			if(ncc.GraveCards.IsNullOrEmpty())
			{
				textField.text = "0";
			}
			else
			{
				textField.text = ncc.GraveCards.value.Count.ToString();
			}
		}

		/// <summary>
		/// Fades the card to alpha 0 over 0.5 s with input disabled, then destroys it. An object
		/// without a CanvasGroup is destroyed at once.
		/// </summary>
		IEnumerator AnimateToRemove(GameObject cardGo)
		{
			if(cardGo != null)
			{
				CanvasGroup cg = cardGo.GetComponent<CanvasGroup>();
				if(cg != null)
				{
					cg.interactable = false;

					float animTime = 0.5f;
					float time = 0;
					float startAlpha = cg.alpha;
					while(time < animTime && cg != null && cg.alpha > 0)
					{
						time = Mathf.Min(animTime, time + Time.deltaTime);

						float progress = time / animTime;

						// Mathf.Min keeps an alpha that is already lower from rising again.
						cg.alpha = Mathf.Min(cg.alpha, Mathf.Lerp(startAlpha, 0, progress));
						yield return null;
					}
				}
			}

			if(cardGo != null)
			{
				Destroy(cardGo);
			}
		}

		/// <summary>
		/// Finds which hand card was clicked, replaces any card in the casting slot with a copy of
		/// it, flies that copy to the slot over 0.4 s while rotating and scaling it to 1.5x, then
		/// shows its skill list so the player can choose a skill.
		/// </summary>
		IEnumerator AnimateToCast(GameObject go)
		{
			NetCardPlayerData ncc = battleField.Players.value[(int) viewHandForPlayer] as NetCardPlayerData;

			NetCard nc = null;
			// The clicked object is matched by reference against Card0 to Card8; its index selects
			// the hand card ID.
			for(int i = 0; i < 9; i++)
			{
				GameObject handCard = GameObjectUtils.FindByName(hand, "Card" + i);
				if(handCard == go && ncc.HandCards.value.Count > i)
				{
					nc = battleField.GetCardByID(ncc.HandCards.value[i]);
					break;
				}
			}
			
			if(nc != null)
			{
				ClearCastingSlot();

				GameObject castingSlot = GameObjectUtils.FindByName(this.gameObject, "CastingCardSlot");
				GameObject card = cardCastToBattlefield.Instantiate(castingSlot.transform);
				card.SetActive(true);
				CGDynamicItem.CardBattlefield(card, nc,
					new Multitype<NetBattlefield, NetSkill, int>(battleField, null, -1));

				Button bt = card.GetComponent<Button>();
				CanvasGroup cg = card.GetComponent<CanvasGroup>();
				if(cg == null)
				{
					cg = card.AddComponent<CanvasGroup>();
				}
				cg.alpha = 1f;

				GameObject skillsPanel = card.FindByName("Skills");
				if(skillsPanel != null)
				{
					skillsPanel.SetActive(false);
				}

				RectTransform fromRT = go.transform as RectTransform;
				RectTransform toRT = castingSlot.transform as RectTransform;

				bt.interactable = false;
				Vector3 startPosition      = fromRT.position;
				Quaternion startRotation  = fromRT.rotation;
				Vector3    startScale     = fromRT.localScale; 

				float targetScale           = 1.5f; 
				// The offset is half the card's size times the final scale. For a 200 x 300 card
				// it is (150, 225), subtracted from the slot position.
				Vector3 sizeOffsetBecauseCastCardIsBigger = new Vector3(fromRT.rect.width * 0.5f * targetScale, fromRT.rect.height * 0.5f * targetScale);

				Vector3 targetPosition     = toRT.position - sizeOffsetBecauseCastCardIsBigger;
				Quaternion targetRotation  = toRT.rotation;
				Vector3    targetScale2    = Vector3.one * targetScale; 

				Transform ct = card.transform;
				float animTime              = 0.4f;

				float time                  = 0;

				Vector3 middle = new Vector3(Screen.width / 2, Screen.height / 2);
				// Both middle points of the curve are the screen centre, so the path bends toward
				// it.
				Bezier moveAlongCurve = new Bezier( startPosition, middle, middle, targetPosition);
				while (time < animTime && ct != null)
				{
					time = Mathf.Min(animTime, time + Time.deltaTime);

					float progress = time / animTime;
					
					ct.position = moveAlongCurve.GetValueAt(progress);
					ct.rotation = Quaternion.Lerp(startRotation, targetRotation, progress);
					ct.localScale = Vector3.Lerp(startScale, targetScale2, progress);
					
					yield return null;
				}

				DisplayActionSkills(card, nc, false);
			}
			
			// Clearing the handle tells UpdateBattlefieldForSkillCast and
			// UpdateBattlefieldNoCasting that no flight is running.
			castingCoroutine = null;
		}

		/// <summary>
		/// Sends the cast request for the active skill at the clicked slot, then clears the casting
		/// card. Nothing happens without an active skill, and the outcome comes back as a
		/// BattlefieldUpdate.
		/// </summary>
		void PlayCardToSlot(Button bt, int triggeredSlot)
		{
			this.UpdateBattlefieldNoCasting();
			Debug.Log("Selected slot " + triggeredSlot);

			if(activeSkill != null && this.battleField != null)
			{ 
				// Character skills need an empty slot; a taken slot shows a message and cancels
				// the cast.
				if(!activeSkill.IsCastingSpell())
				{
					NetCard nc = this.battleField.GetCardFromBattleSlot(triggeredSlot);
					if(nc != null)
					{
						string msg = Localization.Get("UI_NOT_A_FREE_SLOT");
						AddMessageToDisplay(msg);

						this.ClearCastingSlot();
                        return;
                    }
				}

				PhotonManager.SendToServer(
					new TSECastRequest(TSEvent.Events.CastSkillRequest, activeSkill.SkillInBattleID, triggeredSlot, null));
				this.ClearCastingSlot();
			}
		}
		
		/// <summary>
		/// The end-turn, forfeit and skip buttons share one state. Enabling is refused when the
		/// local player (order 1 to 3) has already asked to skip to resolve. Disabling also ends
		/// playerTurn.
		/// </summary>
		void SwitchEndTurnButton(bool mode)
		{
			if(mode && this.battleField != null)
			{
				// Starts at 1 because order 0 is the enemy; p1, p2 and p3 match orders 1, 2 and 3.
				for(int i = 1; i < this.battleField.Players.value.Count; i++)
				{
					NetCardPlayerData ncc = this.battleField.GetPlayerByOrder(i);
					if(ncc.Id == RootNetworkManager.GetMyPlayerID())
					{
						switch(i)
						{
							case 1:
							{
								if(this.battleField.p1SkipToResolve)
									mode = false;
							}
							break;

							case 2:
							{
								if(this.battleField.p2SkipToResolve)
									mode = false;
							}
							break;

							case 3:
							{
								if(this.battleField.p3SkipToResolve)
									mode = false;
							}
							break;
						}
						
						break;
					}
				}
			}

			GetSelectable<Button>("ButtonEndTurn").interactable = mode;
			GetSelectable<Button>("ButtonForfeit").interactable = mode;
			skipToResolution.interactable = mode;
			
			if(!mode)
			{
				playerTurn = false;
			}
		}
		
		public Coroutine messageCoroutine;
		/// <summary>
		/// Queues the text and starts it now if nothing else holds the screen.
		/// </summary>
		public void AddMessageToDisplay(string message)
		{
			this.messagesToShow.Enqueue(message);
			this.CheckMessages();
		}
		
		/// <summary>
		/// Starts one message only when Pause is off, nothing is busy (a missing battlefield also
		/// counts as busy), a message is queued and none is playing. It takes busy first, so the
		/// event pump waits for the message.
		/// </summary>
		public void CheckMessages()
		{
			if(!this.GetSelectable<Toggle>("ButtonPause").isOn &&
				!this.IsBusy() &&
				this.messagesToShow.Count > 0 &&
				this.messageCoroutine == null)
			{
				this.SetBusy(true);
				this.messageCoroutine = StartCoroutine(this.MessageAnimation(this.messagesToShow.Dequeue()));
			}
		}

		public bool IsVisibleMessage()
		{
			return targetSelection.activeSelf;
		}
		
		/// <summary>
		/// Fades in over 0.5 s, holds 2 s and fades out; a left click skips the remaining phases.
		/// At the end it hides the panel and calls SetBusy(false), which continues the pump.
		/// </summary>
		IEnumerator MessageAnimation(string message)
		{
			CanvasGroup cg = gameObject.FindByNameGetComponent<CanvasGroup>("Message");
			TextMeshProUGUI tmp = cg.gameObject.FindByNameGetComponent<TextMeshProUGUI>("MessageText");
			tmp.text = message;
			cg.gameObject.SetActive(true);
			
			bool playAnim = true;
			float animInOut = 0.5f;
			float animVisible = 2f;
			
			float time = 0;
			
			// Each phase checks the click before adding time, so a click ends the phase on that
			// frame.
			while(playAnim && time < animInOut)
			{
				if(Input.GetMouseButtonDown(0))
				{
					playAnim = false;
				}
				else
				{
					time += Time.deltaTime;
				}

				time = Mathf.Min(time, animInOut);
				cg.alpha = (time / animInOut);
				yield return null;
			}
			cg.alpha = 1;
			
			time = 0;
			while(playAnim && time < animVisible)
			{
				if(Input.GetMouseButtonDown(0))
				{
					playAnim = false;
				}
				else
				{
					time += Time.deltaTime;
				}

				time = Mathf.Min(time, animVisible);
				yield return null;
			}
			
			time = 0;
			while(playAnim && time < animInOut)
			{
				if(Input.GetMouseButtonDown(0))
				{
					playAnim = false;
				}
				else
				{ 
					time += Time.deltaTime;
				}

				time += Time.deltaTime;
				time = Mathf.Min(time, animInOut);
				cg.alpha = 1f - (time / animInOut);
				yield return null;
			}
			this.messageCoroutine = null;

			cg.alpha = 0;
			cg.gameObject.SetActive(false);
			
			SetBusy(false);
		}
		
		/// <summary>
		/// False without playback or when the last stored snapshot is already shown.
		/// </summary>
		bool CanAdvancePlayback()
		{
			if(this.playbackStorage == null)
				return false;

			int idindex = this.playbackStorage.IndexOf(this.battleField);
			if(idindex == this.playbackStorage.Count - 1)
				return false; 
			
			return true;
		}
		/// <summary>
		/// Draws playbackTo if set, otherwise the snapshot after the current one, unless busy, a
		/// message is pending or Pause is on. When nothing is left and collection has finished, it
		/// ends playback.
		/// </summary>
		bool AdvancePlayback()
		{
			if(IsBusy()) 
				return false;
			
			this.CheckMessages();
			if(IsBusy()) 
				return false;
			
			if(CanAdvancePlayback())
			{
				// When the current battlefield is not stored, IndexOf gives -1, so the first
				// snapshot comes next.
				if(this.playbackTo == null)
				{
					if(this.GetSelectable<Toggle>("ButtonPause").isOn)
						return false;
					
					int idindex = this.playbackStorage.IndexOf(this.battleField);
					idindex++;

					playbackTo = this.playbackStorage[idindex];

					// Entering the second fight first shows a message and returns. playbackTo
					// stays set, so when the message releases busy, SetBusy(false) calls
					// AdvancePlayback again and draws that snapshot.
					if(this.playbackTo.SecondFight && !this.battleField.SecondFight)
					{ 
						this.AddMessageToDisplay(Localization.Get("UI_BATTLE_RESOLVE_2"));
						return true;
					}
				}
				BattlefieldUpdate(this.playbackTo);

				return true;
			}

			// Finish last playback
			if(this.playbackFullyCollected)
			{
				// Busy is taken so FinishPlayback's release runs the normal pump afterwards.
				this.SetBusy(true);
				this.FinishPlayback(null);
			}

			return true;
		}


		/// <summary>
		/// Nulling storage leaves playback mode; the SetBusy(false) that follows hands control back
		/// to normal event handling.
		/// </summary>
		void FinishPlayback(object o)
		{
			this.playbackStorage = null;
			this.playbackFullyCollected = false;
			
			Debug.Log("[PLAY]playbackFullyCollected");

			this.SetBusy(false);
		}

		/// <summary>
		/// Animates the step from previous to the current battlefield: it shows the previous queue
		/// and stack, starts HP and shield changes, plays skill effects, shows stat changes,
		/// finishes the HP animations, removes dead cards and finally shows the current stack. With
		/// previous null, the stored snapshot before the current one is used.
		/// </summary>
		IEnumerator PlayEffectsOfTemporalStack(NetBattlefield previous)
		{
			// Local copy
			NetBattlefield curent = this.battleField;
			// Without playback there is nothing to compare; with fewer than two snapshots the
			// current state is just drawn.
			if(previous == null)
			{
				if(playbackStorage == null)
				{
					yield break;
				}

				if(playbackStorage.Count < 2)
				{
					UpdateQueueItems(battleField);
					UpdateLocalStackItems(battleField);
					yield break;
				}

				int i = playbackStorage.IndexOf(battleField);
				if(i < 1)
				{
					yield break;
				}

				previous = playbackStorage[i - 1];
			}

			// The first sorted entry of the previous stack is the skill whose effect is shown.
			List<NetQueueItem> localQPrev = previous.GetSortedLocalStackEffects();
			NetQueueItem skillActivated = null;
			if(localQPrev != null && localQPrev.Count > 0)
			{
				skillActivated = localQPrev[0];
			}
			List<NetQueueItem> localQCur = curent.GetSortedLocalStackEffects();


			// No skill on the previous stack means there is nothing to animate, so the current
			// state is drawn and the method ends.
			if(skillActivated == null)
			{ 
				UpdateQueueItems(curent);
				UpdateLocalStackItems(curent);
				yield break;
			}

			// Freeze
			UpdateQueueItems(previous);
			UpdateLocalStackItems(previous);

			// These enumerators are only created here; ManualProgressionOfMultipleEnumerats steps
			// them.
			List<IEnumerator> hpShieldAnimations = new List<IEnumerator>();
			// In order to get damage the BF is requrired to not be immune to magic. If it was, it is unknown right now
			// and spell effect and damage effect will be diverged
			
			for(int i = 0; i < curent.BattlefieldSize * 4; i++)
			{
				NetCard ncPrev = previous.GetCardFromBattleSlot(i);
				if(ncPrev == null)
					continue;

				NetCard ncCurr = curent.GetCardFromBattleSlot(i);
				if(ncCurr == null)
					continue;


				if(!NetTypeAtomic.IsValid(ncPrev.Attributes) || !NetTypeAtomic.IsValid(ncCurr.Attributes))
				{ 
					Debug.LogError("[ERROR]attributes on card " + ncPrev.Name + " are invalid");
				}
				else
				{
					IEnumerator anim = StartAnimationIndependently(battlefieldSlots[i], ncPrev, ncCurr);
					if(anim != null)
						hpShieldAnimations.Add(anim);
				}
			}

			// One step each: AnimateHealthChange shows its start values and yields, and the rest
			// of each animation runs after the skill effects.
			yield return ManualProgressionOfMultipleEnumerats(hpShieldAnimations, true);

			// With several previous entries, those missing from the current stack are animated
			// together, or all of them if the current stack is empty; with one entry, that one is
			// animated.
			if(localQPrev != null)
			{
				
				if(localQPrev.Count > 1)
				{ 
					List<NetQueueItem> diff = localQPrev;
					if(localQCur != null && localQCur.Count > 0)
					{
						diff = localQPrev.FindAll(o => (localQCur.Find(k=>k.UniqueInstanceID == o.UniqueInstanceID) == null));
					}

					// There might be simultaneous spells (doppleware)
					List<IEnumerator> anims = new List<IEnumerator>();
					if(diff != null && diff.Count > 0)
					{
						yield return PlayCardSkillEffect(diff);
					}
				}
				else
				{
					if(skillActivated != null)
					{
						yield return PlayCardSkillEffect(skillActivated);
					}
				}
			}
			else
			{
				if(skillActivated != null)
				{
					yield return PlayCardSkillEffect(skillActivated);
				}
			}
			
			for(int i = 0; i < curent.BattlefieldSize * 4; i++)
			{
				NetCard ncPrev = previous.GetCardFromBattleSlot(i);
				if(ncPrev == null)
					continue;

				NetCard ncCurr = curent.GetCardFromBattleSlot(i);
				if(ncCurr == null)
					continue;

				if(!NetTypeAtomic.IsValid(ncPrev.Attributes) || !NetTypeAtomic.IsValid(ncCurr.Attributes))
				{ 
					Debug.LogError("[ERROR]attributes on card " + ncPrev.Name + " are invalid");
				}
				else
				{
					// Health and shield are skipped because the HP animations show them. A removed
					// attribute shows minus its old value and a changed one shows the difference:
					// STR 3 to 5 shows +2, and a removed tag of 4 shows -4.
					foreach(NetStringFloat nsf in ncPrev.Attributes.value)
					{
						if(nsf.name == "TAG-CA_HEALTH" || nsf.name == "TAG-CA_SHIELD")
							continue;

						NetStringFloat tag = (NetStringFloat) ncCurr.Attributes.value.Find( o => ( o as NetStringFloat).name == nsf.name);
						if(tag == null)
						{
							this.CardStatChange(i, nsf.name, -1 * nsf.value);
						}
						else
						{
							if( nsf.value != tag.value)
							{
								this.CardStatChange(i, nsf.name, tag.value - nsf.value);
							}
						}
					}

					// Attributes present only on the current card show their full value.
					foreach(NetStringFloat nsf in ncCurr.Attributes.value)
					{
						NetStringFloat tag = (NetStringFloat) ncPrev.Attributes.value.Find( o => ( o as NetStringFloat).name == nsf.name);
						if(tag == null)
						{
							this.CardStatChange(i, nsf.name, nsf.value);
						}
					}
				}
			}
			
			// Runs the HP and shield animations to the end.
			yield return ManualProgressionOfMultipleEnumerats(hpShieldAnimations, false);

			// If queues differ in emptiness or size, or the local stack is empty, then card could have unsommoned
			if(previous.Queue.IsNullOrEmpty() != curent.Queue.IsNullOrEmpty() ||
				localQCur == null || localQCur.Count == 0 ||
				!previous.Queue.IsNullOrEmpty() && curent.Queue.value.Count != previous.Queue.value.Count)
			{ 
				List<IEnumerator> unsummons = null;
				for(int i = 0; i < curent.BattlefieldSize * 4; i++)
				{
					NetCard ncCurr = curent.GetCardFromBattleSlot(i);
					// Cards whose health has reached 0 or below are removed, all at the same time.
					if(ncCurr == null || ncCurr.GetCA_HEALTH() > 0)
						continue;

					if(unsummons == null)
						unsummons = new List<IEnumerator>();

					unsummons.Add(UnsummonCardAtSlot(i));
				}

				if(unsummons != null)
				{
					yield return ManualProgressionOfMultipleEnumerats(unsummons, false);
				}
			}

			// Before turn 9 the stack is drawn here; on turn 9 StackSequenceActions draws it
			// afterwards.
			if(curent.CurentTurn < 9)
			{
				UpdateLocalStackItems(curent);
			}
		}
		
		/// <summary>
		/// Spawns a popup with the tag's icon and the signed change in the slot's
		/// SkillEffectContainer; positions that are not battle slots get nothing.
		/// </summary>
		void CardStatChange(int pos, string attribute, FInt change)
		{
			if(battleField.IsBattleSlot(pos))
			{
				GameObject go = battlefieldSlots[pos];
				GameObject container = go.FindByName("SkillEffectContainer");

				GameObject effect = this.cardSkillEffect.Instantiate(container.transform);
				Tag tag = Globals.GetInstanceFromDB<Tag>(attribute);
				if(tag == null)
				{
					Debug.LogError("[ERROR]Tag: " + attribute + " does not exists");
				}

				RawImage ri = effect.FindByNameGetComponent<RawImage>("StatIcon");
				ri.texture = ImageLibrary.GetTexture(TextureAtlasses.Tags, tag.descriptionInfo.iconName);
				
				TextMeshProUGUI tmp = effect.FindByNameGetComponent<TextMeshProUGUI>("StatChange");
				tmp.text = change.ToString();
			}
		}
		
		/// <summary>
		/// Plays the destroy effect on the slot; its AnimatorTools callback destroys the drawn card
		/// and removes it from cardsInSlots.
		/// </summary>
		IEnumerator UnsummonCardAtSlot(int i)
		{
			if(!battleField.IsBattleSlot(i))
			{
				yield break;
			}

			GameObject slot = battlefieldSlots[i];
			GameObject skillEffectSlot = slot.FindByName("TargetContainer");
			GameObject effect = this.p_cardDestroyEffect.Instantiate(skillEffectSlot.transform);

			AnimatorTools at = effect.GetComponent<AnimatorTools>();
			at.onCallback = (o) => {
				if(cardsInSlots.ContainsKey(i) && cardsInSlots[i] != null)
				{
					Destroy(cardsInSlots[i]);
					cardsInSlots.Remove(i);
				}
			};

			// Unity's overloaded null check turns true once the effect object is destroyed, so the
			// coroutine ends when the effect is gone.
			while(effect != null)
			{
				yield return null;
			}
		}

		/// <summary>
		/// Effects for several items that resolve together. Arrows fly from each casting position
		/// to each target, then one effect is placed per target position and each item's sound
		/// plays. Secondary targets of the first item are then reached from the nearest primary
		/// target.
		/// </summary>
		IEnumerator PlayCardSkillEffect(List<NetQueueItem> sources)
		{
			if(sources == null || sources.Count == 0)
			{
				yield break;
			}

			// A single null or target-less item ends the whole sequence before anything is shown.
			foreach(NetQueueItem q in sources)
			{
				if(q == null || q.Targets.IsNullOrEmpty())
				{
					yield break;
				}
			}

			List<IEnumerator> allAnimations = new List<IEnumerator>();
			// Effect position mapped to the first item that targets it, so a position shared by
			// two items shows a single effect.
			Dictionary<Vector2, NetQueueItem> used = new Dictionary<Vector2, NetQueueItem>();
			foreach(NetQueueItem q in sources)
			{
				NetSkill ns = q.GetNetSkill(battleField);
				Vector2 posCast = ConvertCardPositionIntoEffectPosition(ns, q.CastingPosition);

				if(q.TargetsSelected && !q.Targets.IsNullOrEmpty())
				{
					foreach(int target in q.Targets.value)
					{
						Vector2 posTarget = ConvertCardPositionIntoEffectPosition(ns, target);

						allAnimations.Add(AnimateSingleTarget(posCast, posTarget));
						if(!used.ContainsKey(posTarget))
							used[posTarget] = q;
					}
				}
			}

			yield return ManualProgressionOfMultipleEnumerats(allAnimations);
			allAnimations.Clear();
			
			// Removes the arrow indicators, which AnimateSingleTarget leaves in place.
			effectLayer.transform.RemoveChildren();

			foreach(NetQueueItem q in sources)
			{ 
				string animation = q.GetNetSkill(battleField).GetSubSkill().animation;
				string sound = q.GetNetSkill(battleField).GetSubSkill().sound;


				GameObject effect = CardEffectsLibrary.GetEffect(animation);
				if(effect != null)
				{
					foreach(var kvp in used)
					{ 
						if((object)kvp.Value == (object)q)
						{
							GameObject go = effect.Instantiate(effectLayer.transform);
							go.transform.position = kvp.Key;
						}
					}
				}

				AudioLibrary.RequestSFX(sound);
			}
			yield return new WaitForSeconds(0.2f * GetSpeedAnimation());

			// Only the first item's secondary targets are animated.
			if(NetType.IsNullOrEmpty(sources[0].SecondaryTargets) || sources[0].SecondaryTargets.value.Count == 0)
			{
				yield break;
			}

			List<Vector2> targets2 = new List<Vector2>();
			foreach(int secondaryTarget in sources[0].SecondaryTargets.value)
			{
				NetSkill ns = sources[0].GetNetSkill(battleField);
				Vector2 posSecondaryCast = ConvertCardPositionIntoEffectPosition(ns, secondaryTarget);

				if(targets2.Contains(posSecondaryCast))
					continue;

				targets2.Add(posSecondaryCast);
				// Chooses the primary position nearest to the secondary target. With primaries at
				// (0,0) and (10,0) and a secondary at (8,0), the distances are 8 and 2, so the
				// arrow starts at (10,0).
				Vector2 selectedPositionCast = used.First().Key;
				foreach(var kvp in used)
				{
					if(kvp.Key != selectedPositionCast) 
					{
						if((kvp.Key - posSecondaryCast).magnitude < (selectedPositionCast - posSecondaryCast).magnitude) 
						{
							selectedPositionCast = kvp.Key;
						}
					}
				}

				allAnimations.Add(AnimateSingleTarget(selectedPositionCast, posSecondaryCast, true));
			}

			yield return ManualProgressionOfMultipleEnumerats(allAnimations);
			allAnimations.Clear();
			
			effectLayer.transform.RemoveChildren();

			string animationSecondary = sources[0].GetNetSkill(battleField).GetSubSkill().animation;
			string soundSecondary = sources[0].GetNetSkill(battleField).GetSubSkill().sound;

			GameObject effect2 = CardEffectsLibrary.GetEffect(animationSecondary);
			if(effect2 != null)
			{
				foreach(Vector2 v in targets2)
				{ 
					GameObject go = effect2.Instantiate(effectLayer.transform);
					go.transform.position = v;
				}
			} 
			yield return new WaitForSeconds(0.2f * GetSpeedAnimation());
		}

		/// <summary>
		/// Single-item version. The positions come from CastingPosition and Targets; repeated
		/// positions are animated once. Secondary targets reuse the primary effect object.
		/// </summary>
		IEnumerator PlayCardSkillEffect(NetQueueItem source)
		{
			if(source.Targets.IsNullOrEmpty() || source.Targets.value.Count == 0)
			{
				yield break;
			}
			NetSkill ns = source.GetNetSkill(battleField);
			Vector2 posCast = ConvertCardPositionIntoEffectPosition(ns, source.CastingPosition);
			List<Vector2> targets = new List<Vector2>();
			List<IEnumerator> allAnimations = new List<IEnumerator>();
			foreach(int target in source.Targets.value)
			{
				Vector2 posTarget = ConvertCardPositionIntoEffectPosition(ns, target);

				if(targets.Contains(posTarget))
					continue;

				targets.Add(posTarget);
				allAnimations.Add(AnimateSingleTarget(posCast, posTarget));
			}

			yield return ManualProgressionOfMultipleEnumerats(allAnimations);
			allAnimations.Clear();
			
			effectLayer.transform.RemoveChildren();

			string animation = source.GetNetSkill(battleField).GetSubSkill().animation;
			string sound = source.GetNetSkill(battleField).GetSubSkill().sound;

			GameObject effect = CardEffectsLibrary.GetEffect(animation);
			if(effect != null)
			{
				foreach(Vector2 v in targets)
				{ 
					GameObject go = effect.Instantiate(effectLayer.transform);
					go.transform.position = v;
				}
			}

			AudioLibrary.RequestSFX(sound);
			yield return new WaitForSeconds(0.2f * GetSpeedAnimation());

			// No secondary targets ends the sequence after the primary effect and its 0.2 x speed
			// pause.
			if(NetType.IsNullOrEmpty(source.SecondaryTargets) || source.SecondaryTargets.value.Count == 0)
			{
				yield break;
			}

			List<Vector2> targets2 = new List<Vector2>();
			foreach(int secondaryTarget in source.SecondaryTargets.value)
			{
				Vector2 posSecondaryCast = ConvertCardPositionIntoEffectPosition(ns, secondaryTarget);

				if(targets2.Contains(posSecondaryCast))
					continue;

				targets2.Add(posSecondaryCast);
				// Nearest primary target, chosen as in the list version.
				Vector2 selectedPositionCast = targets[0];
				foreach(Vector2 v2 in targets)
				{
					if(v2 != selectedPositionCast) 
					{
						if((v2 - posSecondaryCast).magnitude < (selectedPositionCast - posSecondaryCast).magnitude) 
						{
							selectedPositionCast = v2;
						}
					}
				}

				allAnimations.Add(AnimateSingleTarget(selectedPositionCast, posSecondaryCast, true));
			}

			yield return ManualProgressionOfMultipleEnumerats(allAnimations);
			allAnimations.Clear();
			
			effectLayer.transform.RemoveChildren();

			if(effect != null)
			{
				foreach(Vector2 v in targets2)
				{ 
					GameObject go = effect.Instantiate(effectLayer.transform);
					go.transform.position = v;
				}
			} 
			yield return new WaitForSeconds(0.2f * GetSpeedAnimation());
		}

		/// <summary>
		/// Steps all enumerators together, one MoveNext each per frame, until every one has
		/// finished. Finished entries are set to null in the caller's list. With justOnce, each is
		/// stepped once and the method returns after that frame. Yielded values are ignored, so a
		/// nested wait inside an item is not honoured.
		/// </summary>
		IEnumerator ManualProgressionOfMultipleEnumerats(List<IEnumerator> items, bool justOnce = false)
        {
			if(items == null)
				yield break;

			bool animating = true;
			while(animating)
			{
				animating = false;

				for(int i = 0; i < items.Count; i++)
				{
					IEnumerator cur = items[i];
					if(cur == null)
						continue;

					// A false MoveNext means the item has finished; it is nulled so it is skipped
					// from then on.
					if(!cur.MoveNext())
					{
						items[i] = null;
					}
					else
					{
						if(!justOnce)
							animating = true;
					}
				}

				yield return null;
			}
        }

		/// <summary>
		/// Moves a small indicator from source to target over 0.5 x speed seconds, then holds it
		/// for 0.2 s. The indicator is not destroyed here; callers clear effectLayer. Secondary
		/// arrows are half size.
		/// </summary>
		IEnumerator AnimateSingleTarget(Vector2 from, Vector2 to, bool secondary = false)
        {
            GameObject go = targetingIndicatorSmall.Instantiate(effectLayer.transform);

			if(secondary)
			{
				go.transform.localScale *= 0.5f;
			}

            float maxTime = 0.5f * GetSpeedAnimation();
            float time = maxTime;
            while(time > 0)
            {
                if(go == null)
					break;

                go.transform.position = Vector2.Lerp(from, to, 1 - (time / maxTime));
                // The rotation is set once, on the first frame. Atan2(x, y) measures from the
                // local up axis, so a target straight to the right gives 90 degrees and a z
                // rotation of -90.
                if(time == maxTime)
                {
                    Vector3 relative = go.transform.InverseTransformPoint(to);
                    float angle = Mathf.Atan2(relative.x, relative.y) * Mathf.Rad2Deg;
                    go.transform.rotation = Quaternion.Euler(0, 0, -angle);
                }

                time = Mathf.Max(0, time - Time.deltaTime);
                yield return null;
            }

            // The fixed 0.2 s hold does not scale with the speed setting.
            time = 0.2f;
            while(time > 0)
            {
                time = Mathf.Max(0, time - Time.deltaTime);
                yield return null;
            }
        }

		/// <summary>
		/// A battle slot maps to its slot's position. Any other number is looked up as a card ID: a
		/// player-owned card maps to the bottom screen edge, anything else to the top edge, both a
		/// third of the way across.
		/// </summary>
		Vector2 ConvertCardPositionIntoEffectPosition(NetSkill ns, int position)
		{
			Vector2 result;

			if(battleField.IsBattleSlot(position))
			{
				Transform t = battlefieldSlots[position].transform;
				result = t.position;
			}
			else
			{
				NetCard nc = battleField.GetCardByID(position);
				if(nc != null && nc.PlayerOwnerID > 0)
				{
					result = new Vector2(Screen.width / 3, 0);
				}
				else
				{
					result = new Vector2(Screen.width / 3, Screen.height);
				}
			}

			return result;
		}

		/// <summary>
		/// Returns the animation, not yet started, only when shield or HP differ; otherwise null,
		/// which the caller skips.
		/// </summary>
		IEnumerator StartAnimationIndependently(GameObject go, NetCard from, NetCard to)
		{
			FInt shieldFrom = from.GetCA_SHIELD();
			FInt shieldTo = to.GetCA_SHIELD();
			FInt hpFrom = from.GetCA_HEALTH();
			FInt hpTo = to.GetCA_HEALTH();

			if(shieldFrom != shieldTo || hpFrom != hpTo)
			{
				FInt maxHP = to.GetCA_MAX_HEALTH();
				animatedStats.Add(go);
				return AnimateHealthChange(go, shieldFrom, shieldTo, hpFrom, hpTo, maxHP);
			}

			return null;
		}

		/// <summary>
		/// Picks the HP widgets matching the challenge type. The first step shows the start values
		/// and yields. Later steps show popups for losses only (10 to 6 shows -4) and interpolate
		/// over 0.9 x speed seconds.
		/// </summary>
		IEnumerator AnimateHealthChange(GameObject go, FInt shieldFrom, FInt shieldTo, FInt hpFrom, FInt hpTo, FInt maxHP)
		{
			float animationTime = 0.9f * GetSpeedAnimation();

			float progress = 0;

			TextMeshProUGUI tfShield = null;
			GameObject goSh = go.FindByName("ShieldingIcon");
			tfShield = goSh.FindByNameGetComponent<TextMeshProUGUI>("Shielding");

			TextMeshProUGUI tfHealth = null;
			Image imgHealth = null;

			if(battleField.ChallengeType == EChallengeType.TypePhysical)
			{
				GameObject iconHp = go.FindByName("PhysicalHpIcon");
				tfHealth = iconHp.FindByNameGetComponent<TextMeshProUGUI>("PhysicalHpCurrent");
				imgHealth = iconHp.FindByNameGetComponent<Image>("PhysicalHpProgress");
			}
			else if(battleField.ChallengeType == EChallengeType.TypeMental)
			{
				GameObject iconHp = go.FindByName("MentalHpIcon");
				tfHealth = iconHp.FindByNameGetComponent<TextMeshProUGUI>("MentalHpCurrent");
				imgHealth = iconHp.FindByNameGetComponent<Image>("MentalHpProgress");
			}
			else if(battleField.ChallengeType == EChallengeType.TypeSpirit)
			{
				GameObject iconHp = go.FindByName("SpiritualHpIcon");
				tfHealth = iconHp.FindByNameGetComponent<TextMeshProUGUI>("SpiritualHpCurrent");
				imgHealth = iconHp.FindByNameGetComponent<Image>("SpiritualHpProgress");
			}

			// The shield icon shows if the start shield is positive, then if either end is
			// positive, and at the end only if the final shield is positive.
			goSh.SetActive(shieldFrom > 0);

			UpdateHpShield(0, shieldFrom, shieldTo, hpFrom, hpTo, maxHP, tfShield, tfHealth, imgHealth);
			
			// The first yield ends the one step that PlayEffectsOfTemporalStack runs before the
			// skill effects.
			yield return null;

			if(goSh != null)
			{ 
				goSh.SetActive(shieldFrom > 0 || shieldTo > 0);
			}

			// Only decreases spawn a popup; gains animate silently.
			if(shieldFrom > shieldTo)
			{
				GameObject slotEffectsContainer = go.FindByName("ShieldingChangeContainer");
				if(slotEffectsContainer != null)
				{
					GameObject effect = this.cardShieldingChangeEffect.Instantiate(slotEffectsContainer.transform);
					TextMeshProUGUI tmp = effect.FindByNameGetComponent<TextMeshProUGUI>("ShieldingChange");
					tmp.text = (shieldTo - shieldFrom).ToInt().ToString();
				}
				else
				{
					Debug.Log("Missing shield effect container at " + go.name);
				}
			}

			if(hpFrom > hpTo)
			{
				GameObject slotEffectsContainer = go.FindByName("HealthChangeContainer");
				if(slotEffectsContainer != null)
				{
					GameObject effect = this.cardHpChangeEffect.Instantiate(slotEffectsContainer.transform);
					TextMeshProUGUI tmp = effect.FindByNameGetComponent<TextMeshProUGUI>("HealthChange");
					tmp.text = (hpTo - hpFrom).ToInt().ToString();
				}
				else
				{
					Debug.Log("Missing hp effect container at " + go.name);
				}
			}

			// progress is clamped to animationTime, so the last frame lands exactly on the end
			// values.
			while(progress < animationTime)
			{
				progress += Time.deltaTime;
				if(progress > animationTime)
					progress = animationTime;
				float t = progress / animationTime;

				UpdateHpShield(t, shieldFrom, shieldTo, hpFrom, hpTo, maxHP, tfShield, tfHealth, imgHealth);

				yield return null;
			}
			
			if(goSh != null)
			{ 
				goSh.SetActive(shieldTo > 0);
			}
			
			if(animatedStats.Contains(go))
			{
				animatedStats.Remove(go);
			}
		}

		/// <summary>
		/// Writes the interpolated shield and HP into whichever widgets exist. The bar fill is
		/// current HP over max HP: 7 of 20 gives 0.35.
		/// </summary>
		void UpdateHpShield(float progress, FInt shieldFrom, FInt shieldTo, FInt hpFrom, FInt hpTo, FInt maxHP,
			TextMeshProUGUI tfShield, TextMeshProUGUI tfHealth, Image imgHealth)
		{
			FInt calcShield = FInt.Lerp(shieldFrom, shieldTo, progress);
			FInt calcHP = FInt.Lerp(hpFrom, hpTo, progress);

			if(tfShield)
			{
				tfShield.text = calcShield.ToString(false);
			}

			if(tfHealth)
			{
				tfHealth.text = calcHP.ToString(false);
			}
			
			if(imgHealth)
			{
				imgHealth.fillAmount = calcHP.ToFloat() / maxHP.ToFloat();
			}
		}
		
		/// <summary>
		/// sender is the favourite skill. A previous selection is cleared unless the
		/// target-selection panel is showing, then the favourite is prepared like a list selection.
		/// </summary>
		void CastFromFavoriteShortcut(object sender, object data)
		{
			if(this.activeSkill != null && !this.IsVisibleMessage())
			{
				this.ClearCastingSlot();
			}

			SkillPreparedToCast(sender as NetSkill);
		}

		/// <summary>
		/// Records the new favourite as pending so incoming snapshots keep showing it, then clears
		/// the battlefield caches and redraws the hand.
		/// </summary>
		void ChangeFavoriteSkill(object sender, object data)
		{
			NetSkill nsPrev = sender as NetSkill;
			NetCard nc = nsPrev.GetOwner(this.battleField);
			cardToFavoriteUpdatePending[nc.CardID] = nsPrev.SkillInBattleID;
			this.battleField.CleanupCacheBuffers();
			UpdateHand();
		}

		int rolledOverPosition;
		NetCard rolledOverCard = null;
		/// <summary>
		/// Acts as a toggle: an open or animating zoom closes instead. Builds an enlarged card with
		/// its skill list (not the selection grid) and, for characters only, name, CA bonus, CA
		/// multiplier, HP and shield, with the HP icon matching the challenge type.
		/// </summary>
		void ZoomInCard(NetCard nc)
		{
			if(cardBattlefieldZoom.activeSelf || zoomCardAnimation != null)
			{
				ZoomOutCard();
				return;
			}

			Debug.Log(" Zoom in card " + nc.Name);

			GameObject container = GameObjectUtils.FindByName(cardBattlefieldZoom, "CardZoomContainer");
			GameObject card = cardCastToBattlefield.Instantiate(container.transform);
			CGDynamicItem.CardBattlefield(card, nc,
				new Multitype<NetBattlefield, NetSkill, int>(battleField, null, -1));

			DisplayActionSkills(card, nc, true);
			if(nc.CharacterType)
			{
				zoomCharacterInfo.SetActive(true);
				zoomCharacterName.text = Localization.SimpleGet(nc.Name.ToString());
				// A plus sign is added only above 0: 3 shows "+3", 0 shows "0" and -2 shows "-2".
				zoomCABonus.text = (nc.CAAdd> 0 ? "+" : string.Empty) + nc.CAAdd;
				// CAScale is shown as a rounded percentage: 1.25 shows "125%".
				zoomCAMultiplier.text = Mathf.RoundToInt(nc.CAScale * 100) + "%";
				zoomHP.text = nc.GetCA_HEALTH().ToInt() + "/" + nc.GetCA_MAX_HEALTH().ToInt();
				zoomShielding.text = nc.GetCA_SHIELD().ToString();
				switch(battleField.ChallengeType)
				{
					case EChallengeType.TypePhysical:
					{
						zoomHpPhysicalIcon.SetActive(true);
						zoomHpMentalIcon.SetActive(false);
						zoomHpSpiritualIcon.SetActive(false);
					}
					break;
					case EChallengeType.TypeMental:
					{
						zoomHpPhysicalIcon.SetActive(false);
						zoomHpMentalIcon.SetActive(true);
						zoomHpSpiritualIcon.SetActive(false);
					}
					break;
					case EChallengeType.TypeSpirit:
					{
						zoomHpPhysicalIcon.SetActive(false);
						zoomHpMentalIcon.SetActive(false);
						zoomHpSpiritualIcon.SetActive(true);
					}
					break;
				}
			}
			else
			{
				zoomCharacterInfo.SetActive(false);
			}


			cardBattlefieldZoom.SetActive(true);

			zoomCardAnimation = StartCoroutine(AnimateZoomIn());
		}

		/// <summary>
		/// Stops any zoom fade and, if the zoom is visible, fades it out from its current alpha.
		/// </summary>
		void ZoomOutCard()
		{
			if(zoomCardAnimation != null)
			{
				StopCoroutine(zoomCardAnimation);
				zoomCardAnimation = null;
			}

			if(cardBattlefieldZoom.activeSelf)
			{
				zoomCardAnimation = StartCoroutine(AnimateZoomOut());
			}
		}

		Coroutine zoomCardAnimation;

		/// <summary>
		/// Raises alpha by 1/0.3 per second from its current value, so a full fade-in from 0 takes
		/// 0.3 s.
		/// </summary>
		IEnumerator AnimateZoomIn()
		{
			float fullTransition = 0.3f;
			CanvasGroup cg = cardBattlefieldZoom.GetComponent<CanvasGroup>();
			while(cg.alpha < 1)
			{
				cg.alpha = Mathf.Clamp01(cg.alpha + Time.deltaTime / fullTransition);
				yield return null;
			}
			zoomCardAnimation = null;
		}

		/// <summary>
		/// After the fade-out, the zoom is hidden and its card removed, ready for the next zoom.
		/// </summary>
		IEnumerator AnimateZoomOut()
		{
			float fullTransition = 0.3f;
			CanvasGroup cg = cardBattlefieldZoom.GetComponent<CanvasGroup>();
			while(cg.alpha > 0)
			{
				cg.alpha = Mathf.Clamp01(cg.alpha - Time.deltaTime / fullTransition);
				yield return null;
			}

			cardBattlefieldZoom.SetActive(false);

			GameObject container = GameObjectUtils.FindByName(cardBattlefieldZoom, "CardZoomContainer");
			container.transform.RemoveChildren();

			zoomCardAnimation = null;
		}

		/// <summary>
		/// Continues the event pump once no popup screen remains open.
		/// </summary>
		IEnumerator WaitForPopups()
		{
			while(UIManager.AnyPopupScreen())
			{
				yield return null;
			}
			this.waitWithBFUpdatesForPopups = null;

			EventsAwaiting(false);
		}

		/// <summary>
		/// Hides target-selection info and slot markers, plays the stack effects, redraws the queue
		/// and stack, then releases the busy flag that BattlefieldUpdate took.
		/// </summary>
		IEnumerator StackSequenceActions(NetBattlefield prevBF)
		{
			GetTargetVisualizer().TargetSelectingMessage(null, true);
			ClearBFMarkersAndHighlights();

			yield return PlayEffectsOfTemporalStack(prevBF);
			
			UpdateQueueItems(battleField);
			UpdateLocalStackItems(battleField);

			SetBusy(false);
		}

		public Coroutine hourglassAnim;

		/// <summary>
		/// Holds busy for f seconds. An error is logged if something already holds busy, because
		/// the end of this wait clears busy regardless.
		/// </summary>
		IEnumerator SetTimedBusy(float f)
		{
            if (this.IsBusy())
                Debug.LogError("[ERROR]Busy before setting up timed busy!");

            this.SetBusy(true);

            yield return new WaitForSeconds(f);

			this.SetBusy(false);
		}

		/// <summary>
		/// Fades the hourglass in or out over 1 s and deactivates it after a fade-out. Callers stop
		/// the previous fade first, so only one runs.
		/// </summary>
		IEnumerator SetHourglass(bool visible)
		{
			CanvasGroup cg = hourglass.GetComponent<CanvasGroup>();
			float maxTime = 1f;
			float time = maxTime;

			if(visible)
			{
				hourglass.SetActive(true);
				cg.alpha = 0f;
			}
			else
			{
				cg.alpha = 1f;
			}

			while(time > 0)
			{
				time -= Time.deltaTime;
				time = Mathf.Max(0, time);

				if(visible)
				{
					cg.alpha = 1f - (time / maxTime);
				}
				else
				{
					cg.alpha = time / maxTime;
				}

				yield return null;
			}

			if(visible)
			{
				cg.alpha = 1f;
			}
			else
			{
				cg.alpha = 0f;
				hourglass.SetActive(false);
			}
		}
	}
}
