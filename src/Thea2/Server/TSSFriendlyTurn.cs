/*
 * Runs the friendly turn on the server and applies player requests to the shared battlefield. On
 * start it reads each player's skip flag. If every checked player has skipped, the turn advances
 * at once. Otherwise it tells the main thread that a FriendlyTurnStart has begun. Each incoming
 * event goes first to the inherited turn and stack-resolver handlers, and only the ones they
 * decline are handled here. The turn advances once enough distinct players have ended it. After
 * any handled event, a resolved challenge moves the machine to TSSChallengeConclusion.
 */
using UnityEngine;
using System.Collections.Generic;
using PrinoVio;
using ProtoBuf;
using Thea2.Common;
using Thea2;

namespace Thea2.Server {
	public class TSSFriendlyTurn : TSSTurn {
		/// <summary>
		/// Ids of players who have ended this turn. The turn advances when this list holds
		/// Players.value.Count - 1 ids, because order index 0 is never counted as a player here.
		/// </summary>
		public List<int> playersWhoEndTurn = new List<int>();

		public TSSFriendlyTurn(): base(){
		}
		public override void PostStart()
		{
			base.PostStart();
			bool allQuit = true;
			// Only order positions 1 to 3 have skip flags, and orders above 3 match no case and
			// leave allQuit unchanged. With a single entry in Players the loop is empty, so
			// allQuit stays true and the turn advances immediately.
			for(int i = 1; i < GetBattlefield().Players.value.Count; i++){
				switch(i){
				case 1:
					allQuit = allQuit && GetBattlefield ().p1SkipToResolve;
					if(GetBattlefield ().p1SkipToResolve){
						playersWhoEndTurn.Add (GetBattlefield().GetPlayerByOrder(i).Id);
					}
					break;
				case 2:
					allQuit = allQuit && GetBattlefield ().p2SkipToResolve;
					if(GetBattlefield ().p2SkipToResolve){
						playersWhoEndTurn.Add (GetBattlefield().GetPlayerByOrder(i).Id);
					}
					break;
				case 3:
					allQuit = allQuit && GetBattlefield ().p3SkipToResolve;
					if(GetBattlefield ().p3SkipToResolve){
						playersWhoEndTurn.Add (GetBattlefield().GetPlayerByOrder(i).Id);
					}
					break;
				}
			}
			// When every checked player skipped, the friendly turn is passed over without sending
			// the start notice.
			if (allQuit)
				AdvanceToNextTurn ();
			else {
				SendCurentBattlefieldIfNeeded (true);
				// The FriendlyTurnStart event carries the machine's turn number and is placed
				// between two battlefield sends with different flags.
				TSESimpleInt ev = new TSESimpleInt (TSEvent.Events.FriendlyTurnStart, parentMachine.turnNumber);
				TSEventSystem.Get ().SendMessage (parentMachine.localEventReciver, TSEventSystem.Direction.ToMainThread, ev);
				SendCurentBattlefieldIfNeeded (false);
			}
		}

		/// <summary>
		/// Returns true only when an inherited handler consumed the event. Every event handled here
		/// returns false.
		/// </summary>
		public override bool ReciveEvent(TSEvent o)
		{
			if (base.ReciveEvent (o))
				return true;
			if (o != null) {
				// Surrender opens the conclusion state and sets freezeUpdates, which makes
				// TSSStackResolver.Update stop resolving effects.
				if (o.name == TSEvent.Events.SurrenderRequest) {
					parentMachine.OpenState (new TSSChallengeConclusion ());
					freezeUpdates = true;
				} else if(o.name == TSEvent.Events.CastSkillRequest){
					TSECastRequest cast = o as TSECastRequest;
					CastRequest (cast);
				} else if(o.name == TSEvent.Events.TargetSelection){
					TSEData data = o as TSEData;
					TargetSelection (data.data as NetQueueItem);
				} else if(o.name == TSEvent.Events.EndTurnRequest){
					TSESimpleBool endTurnBool = o as TSESimpleBool;
					// End-turn toggles are ignored once the challenge is resolved.
					if (!GetBattlefield ().IsChallengeResolved ()) {
						Debug.Log (endTurnBool.b + " for " + o.sender);
						// true marks the sender as ended and false withdraws it, and the Contains
						// checks keep ids unique. Example: with Players.value.Count of 3, the
						// second distinct sender sending true brings the count to 2 and advances
						// the turn.
						if (endTurnBool.b && !playersWhoEndTurn.Contains (o.sender))
							playersWhoEndTurn.Add (o.sender);
						else if(!endTurnBool.b && playersWhoEndTurn.Contains (o.sender))
							playersWhoEndTurn.Remove (o.sender);
						if (playersWhoEndTurn.Count == GetBattlefield ().Players.value.Count - 1)
							AdvanceToNextTurn ();
					}
				} else if(o.name == TSEvent.Events.SurrenderRequest){
					if (!GetBattlefield ().IsChallengeResolved ()) {
						if (!playersWhoEndTurn.Contains (o.sender))
							playersWhoEndTurn.Add (o.sender);
						if (playersWhoEndTurn.Count == GetBattlefield ().Players.value.Count - 1)
							AdvanceToNextTurn ();
					}
				} else if(o.name == TSEvent.Events.DebugCardGamePlayForPlayer){
					NetCardPlayerData player = GetBattlefield ().GetPlayerByPlayerID (o.sender);
					// Debug auto-play runs only when the AP value in the request equals the
					// server's, so a request made with a stale AP count does nothing.
					if (player.ApLeft == (o as TSESimpleInt).value) {
						if (player.ApLeft > 0) {
							MHTimer timer = new MHTimer ();
							List<AIPlanAtomic> actionList;
							// Before turn 6 the planner looks ahead over two own turns; from turn
							// 6 on it plans only the current turn.
							if(GetBattlefield().CurentTurn < 6)
								actionList = parentMachine.cardPlanner.Start (GetBattlefield ().Clone () as NetBattlefield, parentMachine.randomizer, AICardPlanner.PlanningRange.TwoOwnTurns);
							else 
								actionList = parentMachine.cardPlanner.Start (GetBattlefield ().Clone () as NetBattlefield, parentMachine.randomizer, AICardPlanner.PlanningRange.Curent);
							if (actionList != null && actionList.Count > 0) {
								// The plan is ordered last step first, so its final element is the
								// step to play now. Removing it leaves only the later steps in the
								// list.
								AIPlanAtomic firstPlannedAction = actionList [actionList.Count - 1];
								actionList.RemoveAt (actionList.Count - 1);
								// A first step with no action, or one planned for a different turn
								// number, is only logged and not played.
								if (firstPlannedAction.action == null || firstPlannedAction.battelfield.CurentTurn != GetBattlefield ().CurentTurn) {
									Debug.Log ("Plan had action: " + (firstPlannedAction.action != null));
									Debug.Log ("Plan was for correct turn: " + (firstPlannedAction.battelfield.CurentTurn == GetBattlefield ().CurentTurn));
									if (firstPlannedAction.action != null) {
										NetCard card = GetBattlefield ().GetCardByID (firstPlannedAction.action.CardID);
										Debug.Log ("Plan was for card: " + card + " to " + firstPlannedAction.action.CastingPosition);
									}
									actionList = null;
								} else {
									// AP is charged to the player who owns the skill's owning
									// card, and the step is refused if that player cannot pay the
									// card's casting cost.
									NetCard owningCharacter = firstPlannedAction.action.GetNetSkill(GetBattlefield()).GetOwner(GetBattlefield());
									if (GetBattlefield ().GetPlayerByCard (owningCharacter).ApLeft < GetBattlefield().GetCardByID(firstPlannedAction.action.CardID).GetCastingCost()) {
										Debug.LogError ("[ERROR]Planned move cannot be played! Plan flawed! at this stage should only plan what is doable in single turn!");
									} else {
										// The cost is deducted before PlayCard, the same order
										// CastRequest uses.
										GetBattlefield ().GetPlayerByCard (owningCharacter).ApLeft -= GetBattlefield ().GetCardByID (firstPlannedAction.action.CardID).GetCastingCost ();
										GetBattlefield ().PlayCard (firstPlannedAction.action, parentMachine.randomizer, false);
										GetBattlefield().CheckForDuplicates ();
										SendCurentBattlefieldIfNeeded (false);
										Debug.Log ("[PLAN] AI plan");
										AIPlanAtomic step = firstPlannedAction;
										NetCard playedCard = GetBattlefield ().GetCardByID (step.action.CardID);
										Debug.Log ("- play " + playedCard.ToString () + " to " + step.action.CastingPosition + " for " + playedCard.GetCastingCost ());
										// The remaining steps are logged in play order by walking
										// from the end of the list back to index 0. Steps without
										// an action are skipped.
										for (int i = actionList.Count - 1; i >= 0; i--) {
											step = actionList [i];
											if (step.action == null)
												continue;
											playedCard = GetBattlefield ().GetCardByID (step.action.CardID);
											Debug.Log ("- play " + playedCard.ToString () + " to " + step.action.CastingPosition + " for " + playedCard.GetCastingCost ());
										}
									}

									if (GetBattlefield ().GetPlayerByCard (owningCharacter).ApLeft > 0 && actionList.Count > 0 && !NetType.ValueEqual (firstPlannedAction.battelfield, GetBattlefield ())) {
										actionList = null;
									}
								}
							}
							Debug.Log ("Player action time: " + timer.Stop ());
						} else
							Debug.LogWarning ("No AP left!");
					} else {
						Debug.LogWarning ("Request when player have different number of AP left " + player.ApLeft + " vs " + (o as TSESimpleInt).value);
					}
				}

				// This check runs after every handled event, so any request that settles the
				// challenge moves the machine into TSSChallengeConclusion.
				if (GetBattlefield ().IsChallengeResolved ()) {
					parentMachine.OpenState (new TSSChallengeConclusion ());
					freezeUpdates = true;
				}
			}
			return false;
		}

		/// <summary>
		/// Copies player-chosen targets into the matching queue item of this battlefield. Unlike
		/// the inherited version, it sets TargetsSelected only when targets are present and never
		/// changes the resolver mode.
		/// </summary>
		public override void TargetSelection(NetQueueItem q)
		{
			if (q == null)
				return;
			// FindSelfInAnotherBF maps the incoming item to the one held by this battlefield.
			// Without a match the selection is dropped.
			NetQueueItem selfInBF = q.FindSelfInAnotherBF (GetBattlefield ());

			if (selfInBF != null) {
				if (q.Targets == null)
					selfInBF.Targets = null;
				else {
					selfInBF.Targets = q.Targets.Clone () as NetListInt;
					selfInBF.TargetsSelected = true;
				}
			}
		}

		/// <summary>
		/// Validates a cast request and plays it when valid. It returns true whether the cast was
		/// played, rejected or ignored.
		/// </summary>
		public bool CastRequest(TSECastRequest cast)
		{
			NetSkill skill = GetBattlefield().GetSkillByID (cast.skillID);
			if (skill == null) {
				Debug.LogError ("[ERROR]Skill not found!");
				return true;
			} 
			NetCard card = GetBattlefield ().GetCardByID (skill.OwnerCardID);

			if (card != null) {
				NetCardPlayerData player = GetBattlefield ().GetPlayerByPlayerID (card.PlayerOwnerID);
				// A cast is accepted only from the card's owner, for a card still in hand, when
				// that owner has at least the casting cost in AP.
				if (player != null && player.Id == cast.sender && player.HandCards.value != null && player.HandCards.value.IndexOf (card.CardID) >= 0 && player.ApLeft >= card.GetCastingCost ()) {
					if (skill.IsCastingSpell ()) {
						List<int> valids = skill.FindValidTargets (GetBattlefield (), -1);
						// An invalid target list cancels the cast before any AP is spent.
						if (cast.targetBattleSlots.IsValid() == false) {
							Debug.LogWarning ("Skill casting canceled due to no targets!");
							return true;
						}
						// Every requested target must be among the skill's valid targets, and a
						// single bad id rejects the whole cast.
						foreach (int id in cast.targetBattleSlots.value)
                        {
							if (!valids.Contains (id))
							{
								Debug.LogError("[ERROR]Skill casted with one or more invalid targets!");
								return true;
                            }
						}	
						List<int> secTargets = skill.FindSecondaryTargets(GetBattlefield(), -1, cast.targetBattleSlots.value);
                        // The queue item gets the chosen and secondary targets plus the machine's
                        // turn number. It is marked as already targeted, so the stack resolver
                        // will not ask for targets again.
                        NetQueueItem item = new NetQueueItem(GetBattlefield(), skill, new NetListInt(cast.targetBattleSlots.value), new NetListInt(secTargets), new FInt(parentMachine.turnNumber), -1);
                        item.TargetsSelected = true;
                        player.ApLeft -= card.GetCastingCost();
                        GetBattlefield ().PlayCard (item, parentMachine.randomizer, false);
					} else {
						int castPos = cast.castingPosition;
						// A non-spell skill needs a friendly, empty slot: a melee slot for melee
						// skills or a non-melee slot for ranged ones. Otherwise nothing is played
						// and no AP is spent.
						if (GetBattlefield ().IsFriendlySlot (castPos) && GetBattlefield ().GetCardFromBattleSlot (castPos) == null) {
							if ((GetBattlefield ().IsMeleeSlot (castPos) && skill.IsMeleeType ()) || (!GetBattlefield ().IsMeleeSlot (castPos) && skill.IsRangedType ())) {
								player.ApLeft -= card.GetCastingCost ();
								GetBattlefield ().PlayCard (skill, parentMachine.turnNumber, cast.castingPosition, parentMachine.randomizer);
							}
						}
					}
					// The duplicate check and battlefield send run whenever the ownership and AP
					// checks pass, even if the slot placement was rejected.
					GetBattlefield ().CheckForDuplicates ();
                    SendCurentBattlefieldIfNeeded (false);
                }
			}
			return true;
		}
	}
}
