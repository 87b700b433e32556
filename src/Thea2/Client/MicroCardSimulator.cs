/*
 * Plays one skill or card on a private copy of a battlefield and caches the result, so repeated
 * previews of the same state and item are not resolved again. SimulateSkill drives it:
 * UpdateSource resets the cache when the battlefield, with its queues emptied, has changed;
 * AddQueueItem drops the cached result when the item changes; ResolveMicroStack then replays the
 * item on a clone and returns that copy, or null when the number of valid targets is out of range.
 */
namespace Thea2.Client {
    using System.Collections.Generic;
    using Thea2.Common;
    using System.Linq;
    using PrinoVio;
    using System;

    public class MicroCardSimulator {

        /// <summary>
        /// Cached source with Queue and TemporaryLocalQueue emptied, so two states that differ only
        /// in queued items count as the same source.
        /// </summary>
        private NetBattlefield battlefield;
        /// <summary>
        /// Result of the last resolution; null means ResolveMicroStack must compute it again.
        /// </summary>
        private NetBattlefield resolved;
        private NetQueueItem skill;
        private NetQueueItem processedSkill;

        public MicroCardSimulator() {
        }

        private void UpdateSource(NetBattlefield bf) {
            var baseBf = bf.CloneAndRemember();
            baseBf.Queue = new NetCollection(new List<NetType>());
            baseBf.TemporaryLocalQueue = new NetCollection(new List<NetType>());
            if (!NetBattlefield.ValueEqual(battlefield, baseBf)) {
                battlefield = baseBf;
                // Clearing skill ties the cached item to this source, so AddQueueItem compares the
                // incoming item against null.
                skill = null;
                resolved = bf.CloneAndRemember();
            }
        }
        private void AddQueueItem(NetQueueItem q ) {
            if (NetQueueItem.ValueEqual(skill, q)) return;
            resolved = null;
            skill = q.Clone2<NetQueueItem>();
        }

        private NetBattlefield ResolveMicroStack(NetBattlefield bf) {
            if (resolved == null) {
                bool foundSkill = false;
                if (!NetType.IsNullOrEmpty(bf.Queue)) {
                    foreach (NetType q in bf.Queue.value) {
                        if (NetType.ValueEqual(q, skill)) {
                            foundSkill = true;
                            break;
                        }
                    }
                }

                // Seed 0 makes every resolution of the same state and item roll the same numbers,
                // so the cached copy matches what a rerun would give.
                MHRandom random = new MHRandom(0);
                resolved = battlefield.CloneAndRemember();
                resolved.eventlessQueueResolve = true;
                processedSkill = skill.Clone2<NetQueueItem>();

                // An item already waiting in the live queue is resolved alone from the local queue
                // instead of being played again as a new card.
                if (foundSkill) {
                    resolved.TemporaryLocalQueue = new NetCollection(new List<NetType>());
                    resolved.TemporaryLocalQueue.value.Add(processedSkill);
                } else {
                    resolved.PlayCard(processedSkill, random, true);
                }

                NetSkill ns = processedSkill.GetNetSkill(bf);
                // Targets are checked against bf as passed in, not the resolved copy; e.g. a range
                // of 1 to 3 with no valid targets drops the cache and returns null, so the next
                // call tries again.
                List<int> validTargets = ns.FindValidTargets(bf, processedSkill.CastingPosition);

                int minimumTargets = ns.GetSubSkill().targets.targetCountRange.minimumCount;
                int maximumTargets = ns.GetSubSkill().targets.targetCountRange.maximumCount;
                if (validTargets == null ||
                    minimumTargets > validTargets.Count ||
                    maximumTargets < validTargets.Count) {

                    resolved = null;
                    return null;
                }


                resolved.ResolveLocalStack(random);
            }

            return resolved;
        }

        public NetQueueItem WrapSkillToFakeQItem(NetBattlefield bf, NetSkill ns, int castingPosition) {
            NetQueueItem q = new NetQueueItem() {
                CardID = ns.OwnerCardID,
                SkillID = ns.SkillInBattleID,
                Delay = FInt.ZERO,
                Targets = null,
                SecondaryTargets = null,
                CastingPosition = castingPosition,
            };
            return q;
        }

        public NetBattlefield SimulateSkill(NetBattlefield bf, NetQueueItem q) {
            UpdateSource(bf);
            AddQueueItem(q);
            // Order matters: UpdateSource may clear skill before AddQueueItem compares against it,
            // and AddQueueItem must null resolved before ResolveMicroStack reads it.
            NetBattlefield bf2 = ResolveMicroStack(bf);
            return bf2;
        }
    }
}
