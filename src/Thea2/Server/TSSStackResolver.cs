/*
 * Resolves the battlefield's temporary local queue of effects one item at a time. Update calls
 * ProcessSingle repeatedly until a player must choose targets or nothing is left. Each pass sorts
 * the pending effects by trigger priority, then settles targets for the head item. Later passes
 * activate the item and remove it from the queue. While waiting for targets, Update does nothing
 * until a TargetSelection event for the locking item switches the mode back. Activated items are
 * collected and handed to every later activation.
 */
using System;
using System.Collections.Generic;
using PrinoVio;
using Thea2.Common;
using UnityEngine;

namespace Thea2.Server
{
	public class TSSStackResolver:TSState
	{
        /// <summary>
        /// Resolver phases. TriggerTargetEvents means targets were just settled, so a later pass
        /// can activate the item. WaitForTargets halts Update until TargetSelection resumes it. End
        /// means the sorted list ran out.
        /// </summary>
        public enum ProcessingQueueState
        {
            None,
            Processing,
            TriggerTargetEvents,
            WaitForTargets, //waiting for player to select target
            End,
            MAX
        }

        /// <summary>
        /// Shared by Update, ProcessSingle and TargetSelection. ProcessSingle reads the value left
        /// by the previous pass.
        /// </summary>
        public ProcessingQueueState mode = ProcessingQueueState.None;
		/// <summary>
		/// Items already activated in this state, passed to each later Activate call.
		/// </summary>
		List<NetQueueItem> previousLocalItems = new List<NetQueueItem>();
		/// <summary>
		/// The queue item whose targets a player must choose. TargetSelection resumes resolution
		/// only when this item gets its targets.
		/// </summary>
		public NetQueueItem lockingItem = null;

		public TSSStackResolver():base()
		{
		}

		public override bool ReciveEvent (TSEvent o)
		{
			if (base.ReciveEvent (o))
				return true;
			if(o != null){
				if(o.name == TSEvent.Events.TargetSelection){
					TSEData data = o as TSEData;
					TargetSelection(data.data as NetQueueItem);
				}
			}
			return false;
		}

        public override void Update () {
			if (freezeUpdates)
				return;
			// While a player is choosing targets nothing is resolved, even if more effects are
			// queued.
			if (mode == ProcessingQueueState.WaitForTargets) {
				return;
			}
            if (GetBattlefield().TemporaryLocalQueue.IsValid() == false || GetBattlefield().TemporaryLocalQueue.value.Count < 1)
            {
                mode = ProcessingQueueState.None; // reset it, there is nothing to do
                return;
            }
            // 1 - check if there is already something being processed
            List<NetQueueItem> ordredListOfPlayerEffects = GetBattlefield().GetSortedLocalStackEffects();
			if (ordredListOfPlayerEffects != null && ordredListOfPlayerEffects.Count > 0) {
				mode = ProcessingQueueState.Processing;
				// The loop exits only on WaitForTargets or End. ProcessSingle returns End only
				// once the sorted list is empty.
				while (true)
				{
					mode = ProcessSingle (parentMachine.randomizer);
					if (mode == ProcessingQueueState.WaitForTargets || mode == ProcessingQueueState.End)
						break;
				}

				// Cleanup and the battlefield send happen only when the whole stack has been
				// resolved, not when it paused for targets.
				if (mode == ProcessingQueueState.End) {
					GetBattlefield ().CleanupPostAction ();
					SendCurentBattlefieldIfNeeded (true);// no point in waiting for going to send it later, its end of stack!
				}
			}
        }

		/// <summary>
		/// Moves the head of the sorted queue forward by one step. It returns End when nothing is
		/// left, WaitForTargets when a player must pick targets, and Processing otherwise.
		/// </summary>
		ProcessingQueueState ProcessSingle(PrinoVio.MHRandom random)
		{
			
            // 1 - check if there is already something being processed
            List<NetQueueItem> ordredListOfPlayerEffects = GetBattlefield().GetSortedLocalStackEffects();
			if (ordredListOfPlayerEffects == null || ordredListOfPlayerEffects.Count == 0) {
				return ProcessingQueueState.End;
			}

            //2 - sort skill by hardcoded priority for correct resolve order
            if (ordredListOfPlayerEffects.Count > 1)
            {
                // Sorts ascending: a lower trigger priority resolves first, and ties go to the
                // smaller UniqueInstanceID. Example: priorities 2 and 1 put the priority 1 item
                // first; two items of priority 1 with ids 5 and 9 put id 5 first.
                ordredListOfPlayerEffects.Sort(
                    delegate (NetQueueItem a, NetQueueItem b)
                    {
                        int apri = a.GetNetSkill(GetBattlefield()).GetSubSkill().trigger.priority;
                        int bpri = b.GetNetSkill(GetBattlefield()).GetSubSkill().trigger.priority;
                        if (apri == bpri)
                            return a.UniqueInstanceID.CompareTo(b.UniqueInstanceID); //older instanceId is more important
                        return apri.CompareTo(bpri);
                    }
                );
            }
            // 2 - Find out what is being processed, if it needs targets. If it does we wait for them
            // if they are provided go on
			NetQueueItem currentlyProcessed = ordredListOfPlayerEffects [0];
			// Items already marked as targeted, or already holding targets, skip target selection.
			if (!currentlyProcessed.TargetsSelected) {
				if (currentlyProcessed.Targets == null || currentlyProcessed.Targets.value == null || currentlyProcessed.Targets.value.Count == 0) {
					NetSkill ss = currentlyProcessed.GetNetSkill (GetBattlefield ());

					switch (ss.GetSubSkill ().targets.targetCountRange.targetIndication) {
					case DBDef.ETargetIndicationType.Chosen:
						// we are here so we need targets!
						List<int> validTargets = ss.FindValidTargets (GetBattlefield (), currentlyProcessed.CastingPosition, random);
						// A null list means the skill needs no targets, so the item counts as
						// targeted.
						if (validTargets == null) {
							//skill doesnt need targets!
							currentlyProcessed.TargetsSelected = true;
						} else if (validTargets.FindIndex (o => !GetBattlefield ().IsBattleSlot (o)) > -1) {
							currentlyProcessed.InitializeRandomTargets (GetBattlefield (), random, true);
							currentlyProcessed.TargetsSelected = true;
						} else {
							// A player-owned card with autoplay off stops the queue here. The item
							// is remembered in lockingItem until that player's TargetSelection
							// arrives.
							if (!GetBattlefield ().PlayerAutoplay && ss.GetOwner (GetBattlefield ()).PlayerOwnerID > -1) {
								SendCurentBattlefieldIfNeeded (false);
								lockingItem = currentlyProcessed;
								return ProcessingQueueState.WaitForTargets;
							} else {
								currentlyProcessed.InitializeRandomTargets (GetBattlefield (), random, true);
								if (currentlyProcessed.Targets.IsValid () == false || currentlyProcessed.Targets.value.Count == 0) {
									Debug.Log ("No targets found for " + currentlyProcessed.CastingPosition + ". " + 
                                        (string)currentlyProcessed.GetNetSkill (GetBattlefield ()).SubSkillDbName);
								}
							}
						}
						break;
					default:
						//yew some targets are invalid, just retarget them
						currentlyProcessed.InitializeRandomTargets (GetBattlefield (), random, true);
						if (currentlyProcessed.Targets.IsValid () == false || currentlyProcessed.Targets.value.Count == 0) {
							Debug.Log ("No targets found for " + currentlyProcessed.CastingPosition + ". " +
							((string)currentlyProcessed.GetNetSkill (GetBattlefield ()).SubSkillDbName) + 
                                "it might be expected if eg all initial targets get invalidated or its a side effect 'aka On trigger' which simply have no targets");
						}
						break;
					}
					// Every item that went through target selection and was not paused ends up in
					// this mode.
					mode = ProcessingQueueState.TriggerTargetEvents;

				}
			}

			// When targets are settled and marked, this pass only sends the battlefield. The next
			// pass finds TargetsSelected set and activates the item.
			if (mode == ProcessingQueueState.TriggerTargetEvents && currentlyProcessed.TargetsSelected) {
				//no need to wait for player moves, move on
				SendCurentBattlefieldIfNeeded(false);
				return ProcessingQueueState.Processing;
			}

            // Activation needs at least one target. An item left with no targets is removed
            // without activating.
            if (currentlyProcessed.Targets != null && currentlyProcessed.Targets.value != null && 
				    currentlyProcessed.Targets.value.Count > 0) {
					currentlyProcessed.Activate (GetBattlefield(), ordredListOfPlayerEffects, previousLocalItems, random);
					previousLocalItems.Add (currentlyProcessed);
                }
			// The head item is always removed, so every Processing return shrinks the queue or
			// settles targets, and the loop in Update moves on.
			GetBattlefield().RemoveFromLocalStactEffect (currentlyProcessed);
            NetSkill skill = currentlyProcessed.GetNetSkill(GetBattlefield());

			// For a trigger-type skill, the send is skipped while more items remain queued, unless
			// the mode is WaitForTargets.
			if (skill.IsTriggerType () == false || GetBattlefield().TemporaryLocalQueue.IsNullOrEmpty() || mode == ProcessingQueueState.WaitForTargets) {
				SendCurentBattlefieldIfNeeded (false);
            }
			return ProcessingQueueState.Processing;
        }

		/// <summary>
		/// Copies a player's targets and selection flag onto the matching item in this battlefield.
		/// </summary>
		public virtual void TargetSelection(NetQueueItem q)
		{
			if (q == null)
				return;
			NetQueueItem selfInBF = q.FindSelfInAnotherBF (GetBattlefield ());
			if (selfInBF != null) {
				selfInBF.TargetsSelected = q.TargetsSelected;
				if (q.Targets == null)
					selfInBF.Targets = null;
				else {
					selfInBF.Targets = q.Targets.Clone () as NetListInt;
				}
				// Only the item being waited on switches the mode, which lets the next Update pass
				// resume resolution.
				if (lockingItem == selfInBF)
					mode = ProcessingQueueState.TriggerTargetEvents;
			}
		}
	}
}
