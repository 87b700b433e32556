using System.Collections.Generic;
using UnityEngine;
using Thea2.Common;

namespace Thea2.Server
{
    /// <summary>
    /// Responsible for resolving a turn. When started, the Queue is cloned and the battlefield Queue is resolved
    /// one sorted item at a time. When the battlefield Queue is consumed it is replaced with the stored copy
    /// (without items of dead characters) and resolving continues. When the queue is empty again,
    /// it moves on to TSSDiceRolls, or to TSSChallengeConclusion when the challenge is resolved.
    /// </summary>
    public class TSSBattleResolve : TSSStackResolver
    {
        private NetCollection queueStorage;

        public TSSBattleResolve()
        {
        }

        public override void PostStart()
        {
            base.PostStart();

            // Turn 9 marks the resolve phase, after the planning turns.
            parentMachine.turnNumber = 9;
            this.GetBattlefield().CurentTurn = 9;

            // Resolve event value 1 marks the first pass, 2 the second pass, and -1 the end of
            // resolving.
            var e = new TSESimpleInt(TSEvent.Events.Resolve, 1);
            TSEventSystem.Get().SendMessage(parentMachine.localEventReciver, TSEventSystem.Direction.ToMainThread, e);
            mode = ProcessingQueueState.Processing;

            // The queue is copied before anything is resolved, so the same actions can be queued
            // again for the second pass.
            queueStorage = this.GetBattlefield().Queue.Clone2<NetCollection>();

            // reset passes
            this.GetBattlefield().p1SkipToResolve = false;
            this.GetBattlefield().p2SkipToResolve = false;
            this.GetBattlefield().p3SkipToResolve = false;
        }

        public override void Update()
        {
            // Nothing advances while the state waits for targets to be chosen.
            if (mode == ProcessingQueueState.WaitForTargets)
            {
                return;
            }

            base.Update();

            // Only one item is moved at a time. Taking the next one waits until the local queue
            // has finished the current one.
            if (NetTypeAtomic.IsValid(this.GetBattlefield().TemporaryLocalQueue) && this.GetBattlefield().TemporaryLocalQueue.value.Count > 0)
            {
                return;
            }

            if (GetOneFromQueue())
            {
                mode = ProcessingQueueState.Processing;
            }
            else if (this.GetBattlefield().IsChallengeResolved() == true)
            {
                parentMachine.OpenState(new TSSChallengeConclusion());
                freezeUpdates = true;
            }
            else if (queueStorage != null)
            {
                List<NetType> nl = new List<NetType>();

                // eliminate sweeps and poisons on dead characters

                foreach (var o in queueStorage.value)
                {
                    var item = (NetQueueItem)o;
                    var skill = item.GetNetSkill(GetBattlefield());
                    var owner = skill.GetOwner(GetBattlefield());

                    // Actions owned by non-character cards are always kept. Actions owned by
                    // characters are kept only while their health is above zero.
                    if (owner.CharacterType == false || (owner.GetCA_HEALTH() > FInt.ZERO))
                        nl.Add(item);
                }

                var e = new TSESimpleInt(TSEvent.Events.Resolve, 2);
                TSEventSystem.Get().SendMessage(parentMachine.localEventReciver, TSEventSystem.Direction.ToMainThread, e);

                GetBattlefield().SecondFight = true;
                this.GetBattlefield().Queue = new NetCollection(nl);
                // Clearing the stored copy limits resolving to two passes. The next empty queue
                // leads to a new dice roll.
                queueStorage = null;
            }
            else
            {
                var e = new TSESimpleInt(TSEvent.Events.Resolve, -1);
                TSEventSystem.Get().SendMessage(parentMachine.localEventReciver, TSEventSystem.Direction.ToMainThread, e);

                GetBattlefield().SecondFight = false;

                parentMachine.OpenState(new TSSDiceRolls());
                freezeUpdates = true;
            }

            return;
        }

        // returns false when there are no more items left in the queue this.GetBattlefield().Queue
        // the items should then be moved to resolve on localqueue to be executed locally
        private bool GetOneFromQueue()
        {
            this.GetBattlefield().CleanupPostAction();

            if ((this.GetBattlefield().Queue == null) || (this.GetBattlefield().Queue.value.Count == 0) ||
                (this.GetBattlefield().IsChallengeResolved() == true))
            {
                return false;
            }

            // The first item in sorted order is taken, so the resolve order follows
            // GetSortedQueueItems and not the order items were queued.
            var item = this.GetBattlefield().GetSortedQueueItems()[0];
            this.GetBattlefield().Queue.value.Remove(item);

            this.GetBattlefield().PutSkillOnLocalQueue(item);

            return true;
        }
    }
}
