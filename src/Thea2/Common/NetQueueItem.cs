/*
 * A queued skill use on the battlefield that serializes through protobuf members and refers to its
 * skill only by ID, resolving the NetSkill from a NetBattlefield on demand and caching it per
 * battlefield. Targets are filled either by InitializeRandomTargets, which asks the skill for
 * valid targets and trims them to the allowed count, or by InitializeTargetsViaSimulations, which
 * runs that random pick on cloned battlefields and keeps the lowest-scoring result. Both routes
 * then recompute secondary targets from the chosen primary targets. Items are found again in
 * cloned battlefields by UniqueInstanceID, so that ID has to stay the same across clones.
 */
namespace Thea2.Common
{
    using System;
    using PrinoVio;
    using Thea2.General;
    using UnityEngine;
    using System.Collections.Generic;

    [ProtoBuf.ProtoContract]
    public class NetQueueItem : NetTypeAdvanced
    {
        private int cardID;
        private int skillID;
        private int uniqueInstanceID;
        private FInt delay;
        private int castingPosition;
        private int childEffect;
        private int parentEffect;
        private int castingAPCost;
        private bool targetsSelected;
        private FInt data;
        private bool fake;
        private NetListInt targets;
        private NetListInt secondaryTargets;
        /// <summary>
        /// skill and boundToBF have no protobuf member; they are a cache that GetNetSkill rebuilds
        /// whenever a different battlefield instance is passed in.
        /// </summary>
        private NetSkill skill;
        private NetBattlefield boundToBF;

        [ProtoBuf.ProtoMember(1)]
        public int CardID
        {
            get
            {
                return cardID;
            }
            set
            {
                cardID = value;
            }
        }

        [ProtoBuf.ProtoMember(2)]
        public int SkillID
        {
            get
            {
                return skillID;
            }
            set
            {
                skillID = value;
            }
        }

        [ProtoBuf.ProtoMember(3)]
        public int UniqueInstanceID
        {
            get
            {
                return uniqueInstanceID;
            }
            set
            {
                uniqueInstanceID = value;
            }
        }

        [ProtoBuf.ProtoMember(4)]
        public FInt Delay
        {
            get
            {
                return delay;
            }
            set
            {
                delay = value;
            }
        }

        [ProtoBuf.ProtoMember(5)]
        public int CastingPosition
        {
            get
            {
                return castingPosition;
            }
            set
            {
                castingPosition = value;
            }
        }

        [ProtoBuf.ProtoMember(6)]
        public int ChildEffect
        {
            get
            {
                return childEffect;
            }
            set
            {
                childEffect = value;
            }
        }

        [ProtoBuf.ProtoMember(7)]
        public int ParentEffect
        {
            get
            {
                return parentEffect;
            }
            set
            {
                parentEffect = value;
            }
        }

        [ProtoBuf.ProtoMember(8)]
        public int CastingAPCost
        {
            get
            {
                return castingAPCost;
            }
            set
            {
                castingAPCost = value;
            }
        }

        [ProtoBuf.ProtoMember(9)]
        public bool TargetsSelected
        {
            get
            {
                return targetsSelected;
            }
            set
            {
                targetsSelected = value;
            }
        }

        [ProtoBuf.ProtoMember(10)]
        public FInt Data
        {
            get
            {
                return data;
            }
            set
            {
                data = value;
            }
        }

        [ProtoBuf.ProtoMember(11)]
        public bool Fake
        {
            get
            {
                return fake;
            }
            set
            {
                fake = value;
            }
        }

        [ProtoBuf.ProtoMember(12)]
        public NetListInt Targets
        {
            get
            {
                return targets;
            }
            set
            {
                // Any value that compares unequal to the stored one marks living objects dirty
                // before it is stored; assigning the same list again does not.
                if (targets != value) MarkLivingObjectsDirty();
                targets = value;
            }
        }


        [ProtoBuf.ProtoMember(13)]
        public NetListInt SecondaryTargets
        {
            get
            {
                return secondaryTargets;
            }
            set
            {
                if (secondaryTargets != value) MarkLivingObjectsDirty();
                secondaryTargets = value;
            }
        }

        
        public NetQueueItem() { }
        /// <summary>
        /// Each new item draws a fresh UniqueInstanceID from the battlefield, so two items built
        /// from the same skill are still told apart by FindSelfInAnotherBF.
        /// </summary>
        public NetQueueItem(NetBattlefield bf, NetSkill skill, NetListInt targets, NetListInt secondaryTargets, FInt delay, int castingPosition)
        {
            UniqueInstanceID = bf.ProduceID();
            CardID = skill.OwnerCardID;
            SkillID = skill.SkillInBattleID;
            Delay = delay;
            Targets = targets;
            SecondaryTargets = secondaryTargets;
            CastingPosition = castingPosition;
        }

        /// <summary>
        /// The copy gets its own UniqueInstanceID but shares q's Targets and SecondaryTargets
        /// objects rather than copying them; ChildEffect, ParentEffect, CastingAPCost, Data, Fake
        /// and TargetsSelected are left at their defaults.
        /// </summary>
        public NetQueueItem(NetBattlefield bf, NetQueueItem q)
        {
            UniqueInstanceID = bf.ProduceID();
            CardID = q.CardID;
            SkillID = q.SkillID;
            Delay = q.Delay;
            Targets = q.Targets;
            SecondaryTargets = q.SecondaryTargets;
            CastingPosition = q.CastingPosition;
        }


        /// <summary>
        /// Only one child is held: a later call overwrites ChildEffect, and q's own ParentEffect is
        /// not touched.
        /// </summary>
        public void AddAsChild(NetQueueItem q)
        {
            ChildEffect = q.UniqueInstanceID;
        }

        /// <summary>
        /// The lookup runs again when nothing is cached or bf differs from the last call, so a
        /// cloned battlefield never reuses the original's skill object. A missing skill is logged
        /// and null is returned; since skill stays null, the next call tries the lookup again.
        /// </summary>
        public NetSkill GetNetSkill(NetBattlefield bf)
        {
            if (skill == null || bf != boundToBF)
            {
                skill = bf.GetSkillByID(SkillID);
                boundToBF = bf;
                if (skill == null)
                    Debug.LogError("[ERROR]Referenced skill not found, id: "+ skillID);
            }
            return skill;
        }

        public void Activate(NetBattlefield bf, List<NetQueueItem> stack, List<NetQueueItem> previousItems, MHRandom random)
        {
            NetSkill skill = GetNetSkill(bf);

            skill.Activate(this, bf, stack, previousItems, random);
            bf.CleanupCacheBuffers();
        }

        public void InitializeRandomTargets(NetBattlefield bf, MHRandom r, bool canReturnNull = true)
        {
            //----Reinitialize targeting info:
            NetSkill skill        = GetNetSkill(bf);
            DBDef.Subskill subskill = skill.GetSubSkill();
            var targetList        = skill.FindValidTargets(bf, CastingPosition);
            // When no valid list comes back or it is below minimumCount, the item ends with null
            // secondary targets and either null Targets or, when canReturnNull is false, an empty
            // list.
            if (targetList == null || targetList.Count < subskill.targets.targetCountRange.minimumCount)
            {
                SecondaryTargets       = null;
                if (canReturnNull)
                {
                    Targets            = null;
                }
                else
                {
                    Targets            = new NetListInt(new List<int>());
                }

                bf.CleanupCacheBuffers();
                return;
            }

            int maximumTargets       = subskill.targets.targetCountRange.maximumCount;
            // From a battle slot, targets are ordered by Manhattan distance from the caster,
            // farthest first because the comparison is negated, with non-slot targets pushed to
            // the end; the first maximumTargets are kept. Example: caster at (0,0), targets at
            // (1,0), (2,1) and (0,1), maximum 2: distances 1, 3 and 1 sort (2,1) first, the
            // tie-break key picks which distance-1 target comes next, and the third is dropped.
            if (bf.IsBattleSlot(CastingPosition))
            {
                Vector2i casterPos    = bf.Get2DBfPosition(CastingPosition);
                Dictionary<int, int> tieBreak = new Dictionary<int, int>();
                // Drawing the keys up front gives the comparer a fixed answer for each pair, which
                // a comparer drawing numbers during the sort would not.
                foreach (int t in targetList) tieBreak[t] = r.GetInt(0, targetList.Count);
                targetList.Sort((v1, v2) =>
                    {
                        if (!bf.IsBattleSlot(v1)) return bf.IsBattleSlot(v2) ? 1 : 0;
                        if (!bf.IsBattleSlot(v2)) return -1;

                        Vector2i v1Pos = bf.Get2DBfPosition(v1);
                        Vector2i v2Pos = bf.Get2DBfPosition(v2);
                        int comp1      = Math.Abs(v1Pos.x - casterPos.x) + Math.Abs(v1Pos.y - casterPos.y);
                        int comp2      = Math.Abs(v2Pos.x - casterPos.x) + Math.Abs(v2Pos.y - casterPos.y);

                        int comparison = -comp1.CompareTo(comp2);

                        // Equal distances are ordered by a random key drawn once per target before
                        // sorting, so tie order depends on the random stream.
                        return comparison != 0 ? comparison : tieBreak[v1].CompareTo(tieBreak[v2]);
                    });
                
                if (targetList.Count > maximumTargets)
                    targetList.RemoveRange(maximumTargets, targetList.Count - maximumTargets);
            }
            else
            {
                // Off a battle slot, random entries are removed one at a time until maximumTargets
                // remain, so which ones survive depends only on the random stream.
                while (targetList.Count > maximumTargets)
                {
                    int removeIndex = r.GetInt(0, targetList.Count);
                    targetList.RemoveAt(removeIndex);
                }
            }

            this.Targets = new NetListInt(targetList);
            this.InitializeSecondaryTargets(bf, r);
            bf.CleanupCacheBuffers();

            // Only a successful pick reaches this line; the early return above leaves
            // TargetsSelected as it was.
            this.TargetsSelected = true;
        }

        /// <summary>
        /// Secondary targets depend on the primary ones, so this runs only after Targets is set; an
        /// empty or null primary list, or an empty script result, leaves SecondaryTargets null
        /// rather than an empty list.
        /// </summary>
        void InitializeSecondaryTargets(NetBattlefield bf, PrinoVio.MHRandom r)
        {
            if (NetType.IsNullOrEmpty(Targets) || Targets.value.Count == 0)
            {
                SecondaryTargets = null;
            }
            else
            {
                
                NetSkill skill        = GetNetSkill(bf);
                var secondaryTargets = skill.FindSecondaryTargets(bf, CastingPosition, Targets.value);
                if (secondaryTargets == null || secondaryTargets.Count == 0)
                {
                    SecondaryTargets = null;
                }
                else
                {
                    SecondaryTargets = new NetListInt(secondaryTargets);
                }
            }
        }

        /// <summary>
        /// Targets are checked first, so an item whose targets are already chosen returns -2 even
        /// when its indication is Random; otherwise Random gives the owning card's PlayerOwnerID
        /// and anything else gives -1.
        /// </summary>
        public int PlayerIDWhoNeedToDecideForThisItem(NetBattlefield bf)
        {
            if (NetTypeAtomic.IsValid(Targets) && Targets.value.Count > 0)
            {
                return -2;
            }

            return GetNetSkill(bf).GetSubSkill().targets.targetCountRange.targetIndication == DBDef.ETargetIndicationType.Random ? 
                GetNetSkill(bf).GetOwner(bf).PlayerOwnerID : -1;
        }

        public int GetTargetCount()
        {
            return (Targets == null || Targets.value == null) ? 0 : Targets.value.Count;
        }

        /// <summary>
        /// Both bounds are inclusive: with a range of 1 to 3, counts 1, 2 and 3 pass while 0 and 4
        /// fail; null Targets counts as 0 and passes only when minimumCount is 0 or less.
        /// </summary>
        public bool TargetRequirementsFulfilled(NetBattlefield bf)
        {
            var targetCount = GetTargetCount();

            var tc = GetNetSkill(bf).GetSubSkill().targets.targetCountRange;
            
            if (tc.minimumCount <= targetCount && tc.maximumCount >= targetCount)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The temporary local queue is searched before the main queue, so when both hold an item
        /// with this UniqueInstanceID the temporary one wins; null comes back when neither has a
        /// match.
        /// </summary>
        public NetQueueItem FindSelfInAnotherBF(NetBattlefield bf)
        {
            if (NetTypeAtomic.IsValid(bf.TemporaryLocalQueue))
            {
                var n = bf.TemporaryLocalQueue.value.Find((o)=>(o as NetQueueItem).UniqueInstanceID == UniqueInstanceID) as NetQueueItem;
                if (n != null)
                {
                    return n;
                }
                
            }

            if (!NetTypeAtomic.IsValid(bf.Queue)) return null;

            var n2 = bf.Queue.value.Find((o) => (o as NetQueueItem).UniqueInstanceID == UniqueInstanceID) as NetQueueItem;
            if (n2 == null)
            {
                return null;
            }
            return n2;
        }


        /// <summary>
        /// Each iteration clones the battlefield, lets this item's copy in the clone pick random
        /// targets, and scores the clone with subSimulations further runs. The first empty pick
        /// ends the whole loop, not just that iteration. If nothing was scored, this item keeps its
        /// current targets.
        /// </summary>
        public void InitializeTargetsViaSimulations(NetBattlefield bf, PrinoVio.MHRandom r, int simulationIterations, int subSimulations, bool canUseNull = true)
        {
            Dictionary<NetQueueItem, float> simulationMap = new Dictionary<NetQueueItem, float>();
            //----Try out different targets multiple times
            for (int i = 0; i < simulationIterations; i++)
            {
                var cloneBf = bf.CloneAndRemember();

                var thisItemInClonedBf = FindSelfInAnotherBF(cloneBf);
                if (thisItemInClonedBf != null)
                {
                    thisItemInClonedBf.InitializeRandomTargets(cloneBf, r, canUseNull);
                    if (!NetTypeAtomic.IsValid(thisItemInClonedBf.Targets) || thisItemInClonedBf.Targets.value.Count == 0)
                    {
                        break;
                    }

                    simulationMap[thisItemInClonedBf] = cloneBf.GetValueByCloneSimulation(subSimulations, r);
                }
            }
            // The entry with the smallest score wins, and on equal scores the one enumerated first
            // is kept because the test is a strict greater-than. Example: scores 0.4 and 0.2
            // select the 0.2 item.
            NetQueueItem bestItem = null;
            float bestScore       = 0.0f;
            foreach (var kvp in simulationMap)
            {
                if (bestItem == null)
                {
                    bestItem    = kvp.Key;
                    bestScore   = kvp.Value;
                    continue;
                }
                if (bestScore > kvp.Value)
                {
                    bestItem    = kvp.Key;
                    bestScore   = kvp.Value;
                }
            }

            if (bestItem != null)
            {
                if (NetTypeAtomic.IsValid(bestItem.Targets))
                {
                    // The winning list is copied so this item shares no list with the cloned
                    // battlefield, and secondary targets are then recomputed against the real bf
                    // rather than taken from the clone.
                    this.Targets        = new NetListInt(new List<int>(bestItem.Targets.value));
                }
                else
                {
                    this.Targets        = new NetListInt(new List<int>());
                }
                this.InitializeSecondaryTargets(bf, r);
                bf.CleanupCacheBuffers();
            }
        }

        /// <summary>
        /// Passing the field by ref bypasses the Targets setter, so filling it in here does not
        /// mark living objects dirty.
        /// </summary>
        public void EnsureTargetsField()
        {
            NetTypeAtomic.Ensure(ref targets);
        }
    }
}
