/*
 * Runs the server side of the player-turn phase as a state of the turn state machine (SMTM).
 * Starting either replays turn state to clients after a load, or runs a full new turn: group
 * upkeep, random adventure events, turn increment, day/night and season attributes, broadcasts,
 * research conversion, end-game checks and achievements. Activated then fires the opening chapter
 * event on turn 1 and autosaves every fourth turn. HandleEvent collects end-turn votes and opens
 * SMTM_EnemyTurn once every player has voted. PreClose fires the end-of-turn skill triggers.
 * ClientTurnSummaryData collects from Starting until PreClose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Thea2.Client;
using Thea2.Common;
using Thea2.General;
using PrinoVio;
using Thea2;
using UnityEngine;

namespace Thea2.Server
{
	public class SMTM_PlayerTurn : State
	{
		private const bool allowGroupEvents = true;
		private const bool allowEndTurnEvents = true;

		/// <summary>
		/// Senders of EndTurnOn orders. Being a HashSet, a repeated vote from the same sender is
		/// counted once, so its Count can be compared with the player count.
		/// </summary>
		public HashSet<int> playersWhoEndTurn = new HashSet<int>();
		/// <summary>
		/// Set only on the load path and cleared at the end of Activated, so it suppresses the
		/// opening event and the autosave for just the first activation after a load.
		/// </summary>
		private bool skipFirstTurnEvent = false;

		public SMTM_PlayerTurn()
		{
		}

		public override IEnumerator Starting()
		{
			// The base state runs first, then summary collection starts, so every event registered
			// by the turn code below is captured until PreClose stops it.
			yield return base.Starting();

			Debug.Log("SMTM_PlayerTurn Starting");

			ClientTurnSummaryData.StartCollectingData();

			//If load game apply only to disable extra events
			if (SaveManager.Get().mode == SaveManager.Mode.Loading_InitializePlayerTurn)
			{
				// A loaded save resumes an already started turn, so the turn is not advanced
				// again. Activated checks this flag so the opening event and the autosave do not
				// repeat on that turn.
				skipFirstTurnEvent = true;

				PostLoadPlayerTrun();
			}
			else
			{
				yield return NormalPlayerTrun();
			}
		}

		/// <summary>
		/// Rebuilds client state after a load without advancing the turn: group attributes, visible
		/// groups, unit details, the current turn number and pending level-ups. It then marks the
		/// save mode as players initialized.
		/// </summary>
		private void PostLoadPlayerTrun()
		{
			List<Group> gs = GameInstance.Get().GetValidPlayerGroups();
			foreach (Group group in gs)
			{
				group.EnsureAttributes();
			}

			//Visibility
			NOVisibleMapGroups vmg = new NOVisibleMapGroups();
			vmg.AddGroups(GameInstance.Get().GetVisibleGroups());
			PhotonManager.SendToAllPlayers(vmg);

			//Send Unit Data
			NOCSRequestGroupDetails.ServerSelfRequestAllPlayersOwnGroups();

			//Other NONewTurn just send immidiately
			PhotonManager.SendToAllPlayers(new NONewTurn
			{
				turnNumber = (stateMachine as SMTM).tunrIndex,
				gameData = GameInstance.Get().gameData
			});

			foreach (Group group in gs)
			{
				if (group.characters != null)
				{
					foreach (EntityReference<Character> character in group.characters)
					{
						// A character whose XP has reached the requirement for its current level
						// is reported as a level-up event in the turn summary.
						if (character.Get().Xp >= GameplayUtils.XPRequiredForNextLevel(character.Get().level))
						{
							ClientTurnSummaryData.RegisterEvent(character.Get(), group);
						}
					}
				}
			}

			ClientTurnSummaryData.Send();

			SaveManager.Get().mode = SaveManager.Mode.Loading_PlayersInitialized;

			//Gameplay starting
			NOGameplayPlayersStatus playerStatus = NOGameplayPlayersStatus.Create();
			PhotonManager.SendToAllPlayers(playerStatus);

			// Reseeds Unity's random generator from the time since startup, scaled by 100 and cast
			// to int, so rolls after a load differ between sessions.
			UnityEngine.Random.InitState((int)(Time.realtimeSinceStartup * 100));
		}

		/// <summary>
		/// Gets its result by doing the steps in order. Upkeep and events run against the old turn
		/// index, and the index is incremented only after that. Environment, broadcasts, research,
		/// end-game checks and achievements all see the new index.
		/// </summary>
		private IEnumerator NormalPlayerTrun()
		{
			//Initial values
			if ((stateMachine as SMTM).tunrIndex == 0)
			{
				// Before the first increment the shared world attributes start as day and spring.
				// Both are rewritten after the increment below.
				GameInstance.Get().sharedAttributes.SetBaseTo(DBDef.TAG.DAY, FInt.ONE, true);
				GameInstance.Get().sharedAttributes.SetBaseTo(DBDef.TAG.SPRING, FInt.ONE, true);
			}

			//Update Groups
			List<Group> gs = GameInstance.Get().GetValidPlayerGroups();
			foreach (Group group in gs)
			{
				group.EnsureAttributes();

				//Not first time
				if ((stateMachine as SMTM).tunrIndex > 0)
				{
					// Upkeep (fuel, tasks, food, quality of life, healing) is skipped on turn
					// index 0, so a new game does not charge costs before any turn has been
					// played. UpdateQoLMembers still runs on every turn.
					group.ConsumeFuel();

					group.AdvanceAllTasks();

					group.ConsumeFood();
					group.UpdateQoL();

					group.HealAndRegenerate();
				}
				group.UpdateQoLMembers();
			}

			//Process Events for non-abstract groups
			if ((stateMachine as SMTM).tunrIndex > 0)
			{
				GameInstance.ClearFilteredEvents((stateMachine as SMTM).tunrIndex);

				// From here on, gs holds only non-abstract groups that are a settlement or have at
				// least one character. The later NewTurnRefresh and level-up loops therefore cover
				// only these groups on turns after the first, and all valid groups on turn 0.
				gs = GameInstance.Get().GetPlayerGroups().FindAll(o => !o.abstractGroup && (o.settlement || (o.characters != null && o.characters.Count > 0)));

				// The coroutine does not go on until every triggered adventure has resolved,
				// because ProcessEvents loops while AdventureManager.eventOwners is non-empty.
				yield return ProcessEvents(gs);
			}

			Debug.Log("-= Turn Start =-");
			//Start two turn cycles for this turn
			(stateMachine as SMTM).tunrIndex++;

			//Day night
			if (GameplayUtils.CalculateIsDay((stateMachine as SMTM).tunrIndex))
			{
				GameInstance.Get().sharedAttributes.SetBaseTo(DBDef.TAG.DAY, FInt.ONE, true);
				GameInstance.Get().sharedAttributes.SetBaseTo(DBDef.TAG.NIGHT, FInt.ZERO, true);
			}
			else
			{
				GameInstance.Get().sharedAttributes.SetBaseTo(DBDef.TAG.DAY, FInt.ZERO, true);
				GameInstance.Get().sharedAttributes.SetBaseTo(DBDef.TAG.NIGHT, FInt.ONE, true);
			}

			DBDef.Tag season = GameplayUtils.CalculateSeason((stateMachine as SMTM).tunrIndex);
			// All four seasons are zeroed before the computed one is set to one. This way exactly
			// one season tag is active whatever season was active before.
			GameInstance.Get().sharedAttributes.SetBaseTo(DBDef.TAG.SPRING, FInt.ZERO, true);
			GameInstance.Get().sharedAttributes.SetBaseTo(DBDef.TAG.SUMMER, FInt.ZERO, true);
			GameInstance.Get().sharedAttributes.SetBaseTo(DBDef.TAG.AUTUMN, FInt.ZERO, true);
			GameInstance.Get().sharedAttributes.SetBaseTo(DBDef.TAG.WINTER, FInt.ZERO, true);
			GameInstance.Get().sharedAttributes.SetBaseTo(season, FInt.ONE, true);

			//SKILL TRIGGERING PER TURN
			SkillManager.SkillTrigger(DBDef.ETriggerGroupType.OnStartTurn);
			SkillManager.SkillTrigger(DBDef.ETriggerGroupType.GroupOnStartTurn);

			//Environment
			GameInstance.Get().gameData.EnvironmentUpdate((stateMachine as SMTM).tunrIndex);

			// Must come after the skill triggers and the environment update for the new index and
			// before the visibility and NONewTurn broadcasts, so clients receive refreshed groups.
			foreach (Group group in gs)
			{
				group.NewTurnRefresh();
			}

			//Visibility
			NOVisibleMapGroups vmg = new NOVisibleMapGroups();
			vmg.AddGroups(GameInstance.Get().GetVisibleGroups());
			PhotonManager.SendToAllPlayers(vmg);

			//Send Unit Data
			NOCSRequestGroupDetails.ServerSelfRequestAllPlayersOwnGroups();

			//Other NONewTurn just send immidiately
			PhotonManager.SendToAllPlayers(new NONewTurn
			{
				turnNumber = (stateMachine as SMTM).tunrIndex,
				gameData = GameInstance.Get().gameData
			});

			foreach (Group group in gs)
			{
				if (group.characters != null)
				{
					foreach (EntityReference<Character> character in group.characters)
					{
						if (character.Get().Xp >= GameplayUtils.XPRequiredForNextLevel(character.Get().level))
						{
							ClientTurnSummaryData.RegisterEvent(character.Get(), group);
						}
					}
				}
			}

			foreach (SPlayer player in GameInstance.Get().GetPlayers())
			{
				// Turns stored research progress into whole advancement points. The requirement is
				// re-read on each pass from totalUnlockedPoints. For example, with progress 250
				// and a requirement of 100, two points are granted and 50 is carried over.
				int rpCount = 0;
				while (true)
				{
					int reqRP = GameplayUtils.RPRequiredForAdvancement(player.totalUnlockedPoints);
					if (player.researchProgress >= reqRP)
					{
						player.AddAdvancementPoints(1);
						player.researchProgress -= reqRP;
						rpCount++;
					}
					else
					{
						break;
					}
				}

				if (rpCount > 0)
				{
					ClientTurnSummaryData.RegisterRPAdvancementEvent(rpCount, player.ID);
				}

				NOCSGetUnlocks getUnlocks = new NOCSGetUnlocks();
				// Each player gets its unlock list with an order made out under that player's own
				// identity.
				getUnlocks.Activate(new NONetworkOrder(player));
			}

			ClientTurnSummaryData.Send();

			//Send a message for end game by timer
			bool endGameGranted = false;
			// The end-game checks run in priority order: timer (END attribute), then a player with
			// no character-bearing group left, then the main quest, then domination.
			// endGameGranted stops the later checks once one of them has fired.
			if (GameInstance.Get().sharedAttributes.GetBase(DBDef.TAG.END) > 0)
			{
				NOEndGame endGameOrder = new NOEndGame();
				endGameOrder.Initialize(false);
				PhotonManager.SendToAllPlayers(endGameOrder);
				endGameGranted = true;
			}

			//Send a message for game end on player defeat
			if (!endGameGranted)
			{
				foreach (SPlayer player in GameInstance.Get().GetPlayers())
				{
					// A player is defeated when none of their groups has any characters. The
					// timer-style NOEndGame (Initialize(false)) is then broadcast.
					Group groupFound = GameInstance.Get().GetPlayerGroups().Find(o => o.ownerID == player.ID && (o.characters != null) && (o.characters.Count > 0));
					if (groupFound == null)
					{
						NOEndGame endGameOrder = new NOEndGame();
						endGameOrder.Initialize(false);
						PhotonManager.SendToAllPlayers(endGameOrder);
						endGameGranted = true;
					}
				}
			}

			//Main Quests
			if (!endGameGranted && !GameInstance.Get().gameData.endGameByMainQuestGranted && (GameInstance.Get().sharedAttributes.GetBase(DBDef.TAG.CHONEEND2) > 0))
			{
				GameInstance.Get().gameData.endGameByMainQuestGranted = true;
				NOEndGame endGameOrder = new NOEndGame();
				endGameOrder.Initialize(true);
				PhotonManager.SendToAllPlayers(endGameOrder);
				endGameGranted = true;

				AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.Unshaken, -1);
				AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.Wanderer, -2);
			}

			if (!endGameGranted && !GameInstance.Get().gameData.endGameByDominationGranted)
			{
				NODominationVictory dominationVictoryOrder = new NODominationVictory();
				// The order is built only to test for a winner. A non-null dVictoryProgress after
				// Initialize(true) grants the domination ending and sets its once-per-game flag.
				dominationVictoryOrder.Initialize(true);

				if (dominationVictoryOrder.dVictoryProgress != null)
				{
					GameInstance.Get().gameData.endGameByDominationGranted = true;

					NOEndGame endGameOrder = new NOEndGame();
					endGameOrder.Initialize(true);
					PhotonManager.SendToAllPlayers(endGameOrder);

					endGameGranted = true;
				}

				AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.Wanderer, -2);
			}

			//Gameplay starting
			NOGameplayPlayersStatus playerStatus = NOGameplayPlayersStatus.Create();
			PhotonManager.SendToAllPlayers(playerStatus);

			//Refresh all Group details (QoL changes so on). We just aggregate this into one message
			NOCSRequestGroupDetails.ServerSelfRequestAllPlayersOwnGroups();

			//Achievements
			foreach (SPlayer player in GameInstance.Get().GetPlayers())
			{
				// The turn-count achievements are tied to exact indices (100 per player, 500
				// below). They are checked only on the turn when the incremented index equals that
				// value.
				if ((stateMachine as SMTM).tunrIndex == 100) AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.Kindergarten, player.ID);
				if (player.ratStart) AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.RatOfDestiny, player.ID);
				AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.Traveler, player.ID);
				AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.BtwIma, player.ID);
				AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.RowYourBoat, player.ID);
				AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.CrazyChef, player.ID);
				AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.PartyNight, player.ID);
				AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.RedRidgeRedemption, player.ID);
			}
			if ((stateMachine as SMTM).tunrIndex == 500) AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.WhoaLookAtTheTime, -1);

			AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.Enlightened, -1);
		}

		/// <summary>
		/// Runs three event passes in sequence: location events (village or expedition) every few
		/// turns, one generic event per group, then generic per-player events. Each pass yields
		/// until no adventure owners remain, so players resolve one adventure before the next is
		/// offered.
		/// </summary>
		public IEnumerator ProcessEvents(List<Group> gs)
		{
			List<AdvEvent> village = GameInstance.GetFilteredEvents(AdventureLibrary.EventType.Village).ToList();
			List<AdvEvent> expeditions = GameInstance.GetFilteredEvents(AdventureLibrary.EventType.Expedition).ToList();
			List<AdvEvent> groupTurnEvents = AdventureLibrary.listOfEvents[AdventureLibrary.EventType.GenericPerGroupEvents];

			// turnsTillNextEvent counts down once per turn, and location events run only when the
			// countdown reaches exactly 0. For example, a stored 1 becomes 0, so events run and a
			// new delay is drawn. A stored 0 becomes -1, so no events run and a new delay is drawn
			// at once.
			int waitForGroupEvents = GameInstance.Get().turnsTillNextEvent;
			waitForGroupEvents--;
			if (waitForGroupEvents == 0)
			{
				//Group Events
				List<int> groups = new List<int>(gs.Count);
				gs.ForEach(o => groups.Add(o.ID));

				// Groups whose owner is busy stay in the list and are retried after the
				// half-second wait. The loop ends only when all groups have been taken out and no
				// adventure is open.
				while (AdventureManager.eventOwners.Count > 0 || groups.Count > 0)
				{
					for (int i = 0; i < groups.Count; ++i)
					{
						Group group = EntityManager.Get(groups[i]) as Group;
						if (group == null)
						{
							groups.RemoveAt(i);
							i--;
							continue;
						}

						if (AdventureManager.IsPlayerBusyByEvent(group.ownerID))
						{
							continue;
						}

						//Remove groups that try to trigger events
						groups.RemoveAt(i);
						i--;

						List<AdvEvent> availableEvents = null;

						// Range(1, 100) returns 1 to 99. Only rolls at or below interruptDelay go
						// on, so an interruptDelay of 30 lets about 30 in 99 groups try an event.
						if (UnityEngine.Random.Range(1, 100) > NOGameDifficultySettings.current.interruptDelay)
						{
							continue;
						}

						if (group.settlement)
						{
							availableEvents = village;
						}
						else if (!group.settlement)
						{
							availableEvents = expeditions;
						}

						if (availableEvents == null || availableEvents.Count == 0) continue;

						//Filter events by difficulty
						Vector3i pos = group.position;
						int maxDiff = World.GetDifficulty(pos);
						// Integer halving sets the accepted band. A position difficulty of 7 gives
						// events valid between 3 and 7.
						int minDiff = maxDiff / 2;

						int oldEventCount = availableEvents.Count;
						availableEvents = availableEvents.FindAll(o => o.IsValidByDifficulty(minDiff, maxDiff));

						UnityEngine.Debug.Log($"[EVENTS] Group {group.groupName} tried to trigger event among {availableEvents.Count} options of {oldEventCount} total with difficulty range from {minDiff} to {maxDiff}");

						AdventureLibrary.EventType eventType = group.settlement ? AdventureLibrary.EventType.Village : AdventureLibrary.EventType.Expedition;
						availableEvents = GameInstance.FilterEvents(availableEvents, eventType).ToList();

						//Trigger
						ListUtils.Shuffle(availableEvents);
						if (availableEvents.Count > 0)
						{
							//Dont allow too many choices from filter
							availableEvents = availableEvents.Take(Mathf.Min(availableEvents.Count, 5)).ToList();

							AdventureManager newAdv = AdventureManager.TriggerEvent(availableEvents, group, null);
							if (newAdv != null)
							{
								GameInstance.RegisterFilteredEvent(newAdv.data.GetEvent());
							}
						}
					}

					//Let the events be triggered and HUD can pick them up
					if (AdventureManager.eventOwners.Count > 0 || groups.Count > 0)
					{
						yield return new WaitForSeconds(0.5f);
					}
				}
			}
			if (waitForGroupEvents <= 0)
			{
				// Range(1, 4) gives 1 to 3 and Range(0, 3) gives 0 to 2, so the new countdown is 1
				// to 5 turns.
				waitForGroupEvents = UnityEngine.Random.Range(1, 4) + UnityEngine.Random.Range(0, 3);
			}
			GameInstance.Get().turnsTillNextEvent = waitForGroupEvents;

			Dictionary<int, Queue<AdvEvent>> groupToEvents = new Dictionary<int, Queue<AdvEvent>>();
			foreach (Group group in gs)
			{
				//Filter events by difficulty
				Vector3i pos = group.position;
				int maxDiff = World.GetDifficulty(pos);
				// Generic group events use a narrower band than location events: difficulty 7
				// accepts events valid from 5 to 7.
				int minDiff = maxDiff - 2;

				List<AdvEvent> groupEvents = groupTurnEvents.FindAll(o => o.IsValidByDifficulty(minDiff, maxDiff));
				UnityEngine.Debug.Log($"[EVENTS] Group {group.groupName} processed {groupEvents.Count} generic events of {groupTurnEvents.Count} total with world difficulty {minDiff} to {maxDiff}");

				groupToEvents[group.ID] = new Queue<AdvEvent>(groupEvents);
			}

			// On each frame, every group whose owner is free tries the next event from its queue.
			// A group finishes on the first successful trigger, on an empty queue, or when its
			// entity no longer exists. If a trigger does not start, the next queued event is tried
			// on the following pass.
			while (AdventureManager.eventOwners.Count > 0 || groupToEvents.Count > 0)
			{
				List<int> finishedGroups = new List<int>();
				foreach (KeyValuePair<int, Queue<AdvEvent>> e in groupToEvents)
				{
					Group group = EntityManager.Get(e.Key) as Group;
					if (group == null || e.Value.Count == 0)
					{
						finishedGroups.Add(e.Key);
					}
					else if (!AdventureManager.IsPlayerBusyByEvent(group.ownerID) && e.Value.Count > 0)
					{
						AdventureManager man = AdventureManager.TriggerEvent(group.ownerID, e.Value.Dequeue(), group);
						if (man)
						{
							finishedGroups.Add(e.Key);
						}
					}
				}

				// Finished keys are collected first and removed afterwards because the dictionary
				// cannot be changed while foreach is enumerating it.
				foreach (int gP in finishedGroups)
				{
					if (groupToEvents.ContainsKey(gP))
					{
						groupToEvents.Remove(gP);
					}
				}

				yield return null;
			}

			List<AdvEvent> turnevents = AdventureLibrary.listOfEvents[AdventureLibrary.EventType.GenericPerPlayerEvents];
			Dictionary<SPlayer, Queue<AdvEvent>> eventPerPlayer = new Dictionary<SPlayer, Queue<AdvEvent>>();

			//Filter events by difficulty
			int worldMaxDiff = World.GetWorldDifficulty();
			int worldMinDiff = worldMaxDiff - 2;

			List<AdvEvent> globalEvents = turnevents.FindAll(o => o.IsValidByDifficulty(worldMinDiff, worldMaxDiff));
			foreach (SPlayer p in GameInstance.Get().GetPlayers())
			{
				// Every player gets an own copy of the same world-difficulty event list in its own
				// queue.
				eventPerPlayer[p] = new Queue<AdvEvent>(globalEvents);
				UnityEngine.Debug.Log($"[EVENTS] Player {p.Name} processed {globalEvents.Count} generic events of {globalEvents.Count} total with world difficulty {worldMinDiff} to {worldMaxDiff}");
			}

			//Run the while loop trigger global events
			while (true)
			{
				foreach (KeyValuePair<SPlayer, Queue<AdvEvent>> e in eventPerPlayer)
				{
					if (!AdventureManager.IsPlayerBusyByEvent(e.Key.ID))
					{
						// A free player is offered queued events one after another until one makes
						// them busy or the queue runs out. Events that do not start are consumed
						// and discarded.
						while (e.Value.Count > 0)
						{
							AdvEvent evnt = e.Value.Dequeue();
							AdventureManager.TriggerEvent(e.Key.ID, evnt);
							if (AdventureManager.IsPlayerBusyByEvent(e.Key.ID))
							{
								break;
							}
						}
					}
				}

				//Let the events be triggered and HUD can pick them up
				if (AdventureManager.eventOwners.Count > 0)
				{
					yield return null;
				}
				else
				{
					break;
				}
			}
		}

		public override void Activated()
		{
			base.Activated();

			//Add here first turn events
			if ((stateMachine as SMTM).tunrIndex == 1 && !skipFirstTurnEvent)
			{
				//Opening chapter#1
				string module = "mChapter 1";
				int advID = 45;

				AdvModule mod = Array.Find(AdventureLibrary.modules, o => o.name == module);
				if (mod == null)
				{
					UnityEngine.Debug.LogError($"[ERROR]Module {module} is missing or inactive");
					return;
				}

				AdvEvent evnt = Array.Find(mod.events, o => o.uniqueID == advID);
				List<Group> gs = GameInstance.Get().GetValidPlayerGroups();
				foreach (Group group in gs)
				{
					// The busy check is bypassed so every valid group receives the opening event,
					// even when its owner already has one running. A null result means the event's
					// own criteria rejected the group.
					AdventureManager man = AdventureManager.TriggerEvent(group.ownerID, evnt, group, null, -1, ignorePlayerBusyCheck: true);
					if (man == null)
					{
						UnityEngine.Debug.LogError($"[ERROR]Adventure trigger was invalid. Event criteria test failed! Event would not be starting in those conditions during normal gameplay");
					}
				}
			}

			//Save the game
			if (!skipFirstTurnEvent && ((stateMachine as SMTM).tunrIndex % 4) == 2)
			{
				Exception saveEx = SaveManager.Get().SaveGame(GameInstance.Get().gameUniqueID, Localization.Get("UI_AUTOSAVE"));
				if (saveEx != null)
				{
					PopupGeneral.OpenPopup(null, "UI_ERROR", saveEx.ToString(), "UI_OK");
				}
			}

			// Cleared here so the next activation behaves as a normal turn.
			skipFirstTurnEvent = false;
		}

		public override IEnumerator PreClose()
		{
			yield return base.PreClose();

			//SKILL TRIGGERING PER TURN
			SkillManager.SkillTrigger(DBDef.ETriggerGroupType.OnEndTurn);
			SkillManager.SkillTrigger(DBDef.ETriggerGroupType.GroupOnEndTurn);

			ClientTurnSummaryData.StopCollectingData();
		}

		public override void UpdateState()
		{
			base.UpdateState();

			// Pumps queued adventure events on every state update while the player turn is active.
			AdventureManager.DequeueWaitingEvents();
		}

		public override bool HandleEvent(object o)
		{
			bool eventHandled = base.HandleEvent(o);
			if (eventHandled)
				return eventHandled;

			// Any network order that reaches this point is reported as handled, even when it is
			// not a recognized client message. Other objects are returned as unhandled.
			if (o is NONetworkOrder)
			{
				NONetworkOrder order = o as NONetworkOrder;
				if (order.data is NOCSClientMessage)
				{
					var smg = order.data as NOCSClientMessage;
					if (smg.message == NOCSClientMessage.Message.EndTurnOn)
					{
						playersWhoEndTurn.Add(order.sender);

						NOGameplayPlayersStatus playerStatus = NOGameplayPlayersStatus.Create();
						PhotonManager.SendToAllPlayers(playerStatus);

						// Once the vote count equals the player count, SMTM_EnemyTurn is opened.
						// Duplicate votes cannot reach this total early because the set ignores
						// them.
						if (GameInstance.Get().GetPlayers().Count == playersWhoEndTurn.Count)
						{
							ServerManager.GetTurnManager().OpenState<SMTM_EnemyTurn>(true);
						}
					}
					else if (smg.message == NOCSClientMessage.Message.EndTurnOff)
					{
						if (playersWhoEndTurn.Contains(order.sender))
						{
							// Withdrawing a vote removes the sender and rebroadcasts the status,
							// so clients see the change.
							playersWhoEndTurn.Remove(order.sender);
						}
						NOGameplayPlayersStatus playerStatus = NOGameplayPlayersStatus.Create();
						PhotonManager.SendToAllPlayers(playerStatus);
					}
				}

				return true;
			}

			return false;
		}
	}
}
