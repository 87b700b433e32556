/*
 * Battle-time state of one skill on a card: the constructor copies level, delay multiplier,
 * trigger group and per-subskill attributes from a SkillInstance, takes an ID from the battlefield
 * and registers itself there. Database Skill and Subskill definitions are looked up lazily by
 * their stored names, and the owning card is cached per battlefield, so only names and numbers
 * travel through protobuf. Targeting runs the subskill's target scripts through
 * Globals.CallFunction and trims the result by the subskill's target count range. Activate fires
 * the matching battlefield reactions on each target before running the activation script, and
 * Power is BasePower scaled by the owner's attributes.
 */
namespace Thea2.Common
{
    using System;
    using PrinoVio;
    using Thea2.General;
    using UnityEngine;
    using System.Collections.Generic;

    [ProtoBuf.ProtoContract]
    public class NetSkill : NetTypeAdvanced
    {
        //----Logical params for skill
        private int ownerCardID;
        private int skillInBattleID;
        /// <summary>
        /// Filled from the ProceduralFlags attribute in CalculateSkillAttributes instead of being
        /// kept in SkillAttributes; stays 0 when that attribute is absent.
        /// </summary>
        private int flags;
        private FInt skillLevel;

        //----Procedural numbers
        private FInt basePower;
        private FInt power;
        private DBDef.ETriggerGroupType triggerGroup;
        private float delayMultiplier;

        [ProtoBuf.ProtoMember(1)]
        public int OwnerCardID
        {
            get
            {
                return ownerCardID;
            }
            set
            {
                ownerCardID = value;
            }
        }

        [ProtoBuf.ProtoMember(2)]
        public int SkillInBattleID
        {
            get
            {
                return skillInBattleID;
            }
            set
            {
                skillInBattleID = value;
            }
        }

        [ProtoBuf.ProtoMember(3)]
        public int Flags
        {
            get
            {
                return flags;
            }
            set
            {
                flags = value;
            }
        }

        [ProtoBuf.ProtoMember(4)]
        public FInt SkillLevel
        {
            get
            {
                return skillLevel;
            }
            set
            {
                skillLevel = value;
            }
        }

        [ProtoBuf.ProtoMember(5)]
        public FInt BasePower
        {
            get
            {
                return basePower;
            }
            set
            {
                basePower = value;
            }
        }

        [ProtoBuf.ProtoMember(6)]
        public FInt Power
        {
            get
            {
                return power;
            }
            set
            {
                power = value;
            }
        }

        [ProtoBuf.ProtoMember(8)]
        public float DelayMultiplier
        {
            get
            {
                return delayMultiplier;
            }
            set
            {
                delayMultiplier = value;
            }
        }


        //----Attributes for skill
        private NetString skillDbName;
        private NetString subSkillDbName;
        private NetList skillAttributes;
        private NetStringFloat mainAtt;
        private NetStringFloat secondaryAtt;
 
        [ProtoBuf.ProtoMember(10)]
        public NetString SkillDbName
        {
            get
            {
                return skillDbName;
            }
            set
            {
                // As with the other reference-typed members below, a new value that compares
                // unequal marks living objects dirty before it is stored.
                if (skillDbName != value) MarkLivingObjectsDirty();
                skillDbName = value;
            }
        }

        [ProtoBuf.ProtoMember(11)]
        public NetString SubSkillDbName
        {
            get
            {
                return subSkillDbName;
            }
            set
            {
                if (subSkillDbName != value) MarkLivingObjectsDirty();
                subSkillDbName = value;
            }
        }
        
        [ProtoBuf.ProtoMember(12)]
        public NetList SkillAttributes
        {
            get
            {
                return skillAttributes;
            }
            set
            {
                if (skillAttributes != value) MarkLivingObjectsDirty();
                skillAttributes = value;
            }
        }

        [ProtoBuf.ProtoMember(13)]
        public NetStringFloat MainAtt
        {
            get
            {
                return mainAtt;
            }
            set
            {
                if (mainAtt != value) MarkLivingObjectsDirty();
                mainAtt = value;
            }
        }

        [ProtoBuf.ProtoMember(14)]
        public NetStringFloat SecondaryAtt
        {
            get
            {
                return secondaryAtt;
            }
            set
            {
                if (secondaryAtt != value) MarkLivingObjectsDirty();
                secondaryAtt = value;
            }
        }

        /// <summary>
        /// Caches with no protobuf member: skill and subskill are filled from the database names on
        /// first use, owner and boundToBF by GetOwner.
        /// </summary>
        private DBDef.Skill skill;
        private DBDef.Subskill subskill;
        private NetCard owner;
        private NetBattlefield boundToBF;


        public NetSkill() { }
        public NetSkill(int ownerID, SkillInstance si, DBDef.Subskill ss, NetBattlefield bf)
        {
            // The instance's power is flagged dirty first, and subskill is cached straight from ss
            // so GetSubSkill needs no database lookup for a freshly built skill.
            si.SetPowerDirty();
            this.subskill            = ss;

            OwnerCardID              = ownerID;
            SkillInBattleID          = bf.ProduceID();
            SkillDbName              = new NetString(si.source.dbName);
            SubSkillDbName           = new NetString(ss.dbName);
            SkillLevel               = si.GetLevel();
            DelayMultiplier          = si.GetDelayMultiplier();
            TriggerGroup             = ss.trigger.triggerGroup;

            // Attributes are filled before BasePower is computed because GetSkillPowerSimple
            // receives this instance, and registration comes last so the battlefield only receives
            // a fully set-up skill.
            CalculateSkillAttributes(si, ss);

            BasePower                = GameplayUtils.GetSkillPowerSimple(this);

            bf.RegisterSkill(this);
        }

        void CalculateSkillAttributes(SkillInstance si, DBDef.Subskill ss)
        {
            // A SkillInstance with no attribute entry for this subskill leaves SkillAttributes,
            // MainAtt and SecondaryAtt null and Flags at 0, which the attribute getters treat as
            // having no attributes.
            if (!si.GetCurrentSkillAttributes().ContainsKey(ss))
                return;

            SkillAttributes          = new NetList(new List<NetType>());

            //----Calculate main/secondary attribute enums
            if (si.GetCurrentSkillAttributes()[ss].mainAtt != null)
            {
                var name                 = si.GetCurrentSkillAttributes()[ss].mainAtt.t0;
                var fact                 = si.GetCurrentSkillAttributes()[ss].mainAtt.t1;
                this.MainAtt             = new NetStringFloat(name, fact);
            }
            if (si.GetCurrentSkillAttributes()[ss].secondaryAtt != null)
            {
                var name                 = si.GetCurrentSkillAttributes()[ss].secondaryAtt.t0;
                var fact                 = si.GetCurrentSkillAttributes()[ss].secondaryAtt.t1;
                this.SecondaryAtt        = new NetStringFloat(name, fact);
            }
            //----Calculate all other attributes
            if (si.GetCurrentSkillAttributes()[ss].attributes != null)
            {
                foreach (var att in si.GetCurrentSkillAttributes()[ss].attributes)
                {
                    // ProceduralFlags goes into Flags using its numeric part; each other entry is
                    // kept as key, string part and numeric part.
                    if (att.Key == "ProceduralFlags")
                    {
                        Flags = att.Value.t1.ToInt();
                        continue;
                    }
                    SkillAttributes.value.Add(new NetDoubleStringFloat(att.Key, att.Value.t0, att.Value.t1));
                }
            }
        }

        public string GetStringAttribute(string name)
        {
            if (!NetTypeAtomic.IsValid(SkillAttributes))
                return null;

            // The search is linear and returns the first entry with a matching key; a missing key
            // gives null here and FInt.ZERO in GetFloatAttribute, so callers of the float form
            // cannot tell a stored zero from an absent attribute.
            var a = SkillAttributes.value.Find((o)=>(o as NetDoubleStringFloat).key == name) as NetDoubleStringFloat;
            if (a == null) return null;

            return a.sValue;
        }

        public FInt GetFloatAttribute(string name)
        {
            if (!NetTypeAtomic.IsValid(SkillAttributes))
                return FInt.ZERO;

            var a = SkillAttributes.value.Find((o)=>(o as NetDoubleStringFloat).key == name) as NetDoubleStringFloat;
            if (a == null) return FInt.ZERO;

            return a.fValue;
        }

        public int GetAttributeCount()
        {
            return !NetTypeAtomic.IsValid(SkillAttributes) ? 0 : SkillAttributes.value.Count;
        }

        public NetDoubleStringFloat GetAttributeAt(int index)
        {
            // An index at or past the count gives null instead of throwing.
            return (!NetTypeAtomic.IsValid(SkillAttributes) || skillAttributes.value.Count <= index) ? null : (SkillAttributes.value[index] as NetDoubleStringFloat);
        }

        public string GetSummonSubraceName()
        {
            return GetStringAttribute("Summon");
        }

        public FInt GetSummonLevel()
        {
            // Only a negative level is replaced with 1; a missing SummonLevel reads as zero and is
            // returned as zero. Example: -1 becomes 1, 0 stays 0, 2 stays 2.
            FInt lvl = GetFloatAttribute("SummonLevel");
            return lvl < 0 ? FInt.ONE : lvl;
        }

        public bool GetSummonAddEquipment()
        {
            FInt equip = GetFloatAttribute("SummonEquipment");
            // Any nonzero SummonEquipment value, negative ones included, counts as true.
            return equip != 0;
        }

        public int ProduceSummonHash()
        {
            // XOR combines the owner card ID, the summon level's hash and the subskill name's
            // hash, so summons with the same three inputs always get the same value.
            return OwnerCardID ^ GetSummonLevel().GetHashCode() ^ subSkillDbName.GetHashCode();
        }

        public DBDef.Skill GetSkill()
        {
            // The lookup is retried on each call while the cache is null and a name is set; once a
            // definition is found it is kept for the life of the object.
            if (skill == null && SkillDbName != null && SkillDbName.value != null)
            {
                skill                    = Globals.GetInstanceFromDB<DBDef.Skill>(SkillDbName.value);
            }
            return skill;
        }

        public DBDef.Subskill GetSubSkill()
        {
            if (subskill == null && SubSkillDbName != null && SubSkillDbName.value != null)
            {
                subskill                 = Globals.GetInstanceFromDB<DBDef.Subskill>(SubSkillDbName.value);
            }
            return subskill;
        }
        
        public bool IsMeleeType()
        {
            // A DoAttack or DoAlternateAttack skill counts as melee unless it must be used from
            // the back line, and as ranged unless it must be used from the front line, so an
            // attack with neither requirement is both.
            if (GetSubSkill().trigger.triggerGroup == DBDef.ETriggerGroupType.DoAttack ||
                GetSubSkill().trigger.triggerGroup == DBDef.ETriggerGroupType.DoAlternateAttack)
            {
                if (!GetSubSkill().trigger.requiredToBeInBackline)
                {
                    return true;
                }
            }
            return false;
        }


        public bool IsRangedType()
        {
            if (GetSubSkill().trigger.triggerGroup == DBDef.ETriggerGroupType.DoAttack ||
                GetSubSkill().trigger.triggerGroup == DBDef.ETriggerGroupType.DoAlternateAttack)
            {
                if (!GetSubSkill().trigger.requiredToBeInFrontline)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Instant casts also count as casting spells, since DoCastInstant is accepted here as
        /// well.
        /// </summary>
        public bool IsCastingSpell()
        {
            if (GetSubSkill().trigger.triggerGroup == DBDef.ETriggerGroupType.DoCast ||
                GetSubSkill().trigger.triggerGroup == DBDef.ETriggerGroupType.DoCastInstant)
            {
                return true;
            }
            return false;
        }
        
        public bool IsInstantSpell()
        {
            if (GetSubSkill().trigger.triggerGroup == DBDef.ETriggerGroupType.DoCastInstant)
            {
                return true;
            }
            return false;
        }


        public FInt GetSkillDelay(NetBattlefield bf)
        {
            var sourceCard = bf.GetCardByID(OwnerCardID);
            return GetSkillDelay(sourceCard);
        }

        public FInt GetSkillDelay(NetCard nc)
        {
            // The delay is the subskill's base delay scaled by DelayMultiplier, plus the card's
            // delay tag when a card is given; with a null card only the scaled base is returned.
            // Example: delay 2, multiplier 1.5 and a tag of 1 give 4.
            var baseDelay       =  GetSubSkill().delay * DelayMultiplier;
            
            if (nc != null)
            {
                return baseDelay + nc.GetTAG_DELAY();
            }
            return (FInt)baseDelay;
        }

        public bool IsSplashng()
        {
            // A skill splashes when its subskill names a second target script; that same script
            // produces the list FindSecondaryTargets returns.
            if (GetSubSkill().targets == null || GetSubSkill().targets.script2 == null)
                return false;
            return !String.IsNullOrEmpty(GetSubSkill().targets.script2.scriptName);
        }

        public List<int> FindSecondaryTargets(NetBattlefield bf, int castingPosition, List<int> primaryTargets)
        {
            if (GetSubSkill().targets.script2 == null)
            {
                return null;
            }
            
            // The script gets the battlefield, this skill, the casting position and the primary
            // targets; a result that is not a List<int> becomes null through the as cast.
            return Globals.CallFunction(GetSubSkill().targets.script2, new object[]{bf, this, castingPosition, primaryTargets}) as List<int>;
        }
        
        public List<int> FindValidTargets(NetBattlefield bf, int castingPosition, MHRandom r = null)
        {
            // The target script returns candidate positions; none at all, or fewer than
            // minimumCount, makes the whole result null rather than a short list.
            var targets = Globals.CallFunction(GetSubSkill().targets.script.scriptName, new object[]{bf, this, castingPosition}) as List<int>;

            var targetsCount = GetSubSkill().targets.targetCountRange;

            if (targets == null || targets.Count == 0 || targets.Count < targetsCount.minimumCount)
                return null; //Not valid

            // Randomly indicated skills cast from a battle slot with too many candidates are cut
            // by distance. After sorting, lastDistance follows the Manhattan distance of
            // battle-slot entries within the first maximumCount, and the walk stops at the first
            // entry farther than that. Example with maximumCount 2 and sorted distances 1, 2, 2,
            // 3: three entries are kept and the distance-3 one is dropped, so the list can exceed
            // maximumCount.
            if (targetsCount.targetIndication == DBDef.ETargetIndicationType.Random &&
                bf.IsBattleSlot(castingPosition) &&
                targets.Count > targetsCount.maximumCount)
            {
                Vector2i casterPos = bf.Get2DBfPosition(castingPosition);

                BattleFieldUtils.SortTargetsByDistanceFromAttacker(targets, bf, casterPos, r);

                int lastDistance     = 0;
                int maximum          = 0;

                for (int i = 0; i < targets.Count; ++i)
                {
                    var target       = targets[i];
                    // Entries that are not battle slots count as distance 0, so they never cause
                    // the stop.
                    int targetDistance = 0;

                    if (bf.IsBattleSlot(target))
                    {
                        Vector2i targetPos = bf.Get2DBfPosition(target);
                        targetDistance     = Math.Abs(targetPos.x - casterPos.x) + Math.Abs(targetPos.y - casterPos.y);

                        if (i < targetsCount.maximumCount)
                        {
                            lastDistance = targetDistance;
                        }
                    }

                    if (targetDistance > lastDistance)
                    {
                        break;
                    }
                    maximum          = i;
                }

                // maximum holds the last kept index, so one is added to turn it into a count.
                maximum++;

                if (targets.Count > maximum)
                    targets.RemoveRange(maximum, targets.Count - maximum);
            }

            return targets;
        }

        public List<int> FindTargetsUsingRandom(NetBattlefield bf, int castingPosition, PrinoVio.MHRandom r)
        {
            // No random source is passed down here, and anything above maximumCount is cut from
            // the end in the order FindValidTargets left it.
            var targets          = FindValidTargets(bf, castingPosition);

            if (targets == null || targets.Count < 1)
                return null; //Not valid

            var targetsCount     = GetSubSkill().targets.targetCountRange;

            if (targets.Count < targetsCount.minimumCount)
                return null;

            if (targets.Count > targetsCount.maximumCount)
                targets.RemoveRange(targetsCount.maximumCount, targets.Count - targetsCount.maximumCount);

            return targets;
        }

        public void Activate(NetQueueItem q, NetBattlefield bf, List<NetQueueItem> stack, List<NetQueueItem> previousItems, MHRandom random)
        {
            var q2               = q;
            var skill            = q2.GetNetSkill(bf);
            // The trigger group is read from q's resolved skill, while the activation script below
            // comes from this instance's subskill.
            DBDef.ETriggerGroupType trigger = skill.TriggerGroup;

            DBDef.ETriggerGroupType battleFieldTrigger = DBDef.ETriggerGroupType.Never;

            // Each Do group maps to its On counterpart; any other group stays Never and no
            // reactions are tried.
            if (trigger == DBDef.ETriggerGroupType.DoAttack)
            {
                battleFieldTrigger = DBDef.ETriggerGroupType.OnAttack;
            }
            else if (trigger == DBDef.ETriggerGroupType.DoAlternateAttack)
            {
                battleFieldTrigger = DBDef.ETriggerGroupType.OnAlternateAttack;
            }
            else if (trigger == DBDef.ETriggerGroupType.DoCast)
            {
                battleFieldTrigger = DBDef.ETriggerGroupType.OnCast;
            }
            else if (trigger == DBDef.ETriggerGroupType.DoCastInstant)
            {
                battleFieldTrigger = DBDef.ETriggerGroupType.OnCastInstant;
            }

            // Reactions are tried for every primary target, converted from position to card, and
            // all of them run before the activation script.
            if (battleFieldTrigger != DBDef.ETriggerGroupType.Never && bf.CanTryToTrigger(battleFieldTrigger) && !NetType.IsNullOrEmpty(q2.Targets))
            {
                foreach (var trg in q2.Targets.value)
                {
                    var card = bf.ConvertPositionIDToCard(trg);
                    bf.TryToTrigger(battleFieldTrigger, card, trg, q2, FInt.ZERO);
                }
            }
            // The script receives the battlefield, the queue item, the stack, the previous items
            // and the random source, in that order.
            Globals.CallFunction(GetSubSkill().activation.scriptName, new object[]{bf, q2, stack, previousItems, random});
        }

        /// <summary>
        /// Spells return their valid targets; any other skill returns free slots, those whose
        /// BattlefieldPositions entry is 0, inside a slot range chosen by owner side and by melee
        /// or ranged type.
        /// </summary>
        public List<int> FindCastinOptions(NetBattlefield bf, PrinoVio.MHRandom r = null)
        {
            if (this.IsCastingSpell())
            {
                return FindValidTargets(bf, OwnerCardID, r);
            }

            var owner = GetOwner(bf);
            //----These are the range of slots that can be selected, given that only placement in back or front is disallowed by ability description.
            int rangeMin = 0;
            int rangeMax = 0; //Bottom back is the other array that is used for battlefield simulation
            // With s as BattlefieldSize, a negative PlayerOwnerID starts from the empty range [s,
            // s) and other owners from [3s, 3s). Ranged gives [0, s) or [3s, 4s), melee gives [s,
            // 2s) or [2s, 3s), and a skill that is both ends with [0, 2s) or [2s, 4s). Example: s
            // = 5, owner 0, melee only gives slots 10 to 14.
            if (owner.PlayerOwnerID < 0)
            {
                rangeMin         = bf.BattlefieldSize;
                rangeMax         = bf.BattlefieldSize;
            }
            else
            {
                rangeMin         = bf.BattlefieldSize * 3;
                rangeMax         = bf.BattlefieldSize * 3;
            }

            if (this.IsRangedType())
            {
                //Always attacks from back battlefield
                if (owner.PlayerOwnerID < 0)
                {
                    rangeMin     = 0; //Simulate targets being available like being cast from front rows
                }
                else
                {
                    rangeMax     = bf.BattlefieldSize * 4;
                }
            }

            if (this.IsMeleeType())
            {
                //Always attacks from front battlefield, can hit back row mobs, but not enetering back field one self.
                if (owner.PlayerOwnerID < 0)
                {
                    rangeMax     = bf.BattlefieldSize * 2;
                }
                else
                {
                    rangeMin     = bf.BattlefieldSize * 2;
                }
            }
            //----If attack range is empty
            if ((rangeMax - rangeMin) == 0)
            {
                return null;
            }

            List<int> availableList     = new List<int>(rangeMax - rangeMin);
            for (int i = rangeMin; i < rangeMax; ++i)
            {
                if (bf.BattlefieldPositions.value[i] == 0)
                {
                    availableList.Add(i);
                }
            }
            return availableList;
        }

        public void DebugLogFakeActivation(NetQueueItem q, NetBattlefield bf, List<NetQueueItem> stack, List<NetQueueItem> previousItems, PrinoVio.MHRandom random)
        {
            // Unlike Activate, the battlefield reactions are skipped and only the activation
            // script runs.
            Globals.CallFunction(GetSubSkill().activation.scriptName, new object[]{bf, q, stack, previousItems, random});
        }

        public void CalculateSkillPower(NetBattlefield bf, NetCard nc)
        {
            // A null card leaves Power untouched. Otherwise Power becomes BasePower times the sum
            // of the card's main and secondary attribute values; with no MainAtt the factor is 1,
            // and SecondaryAtt is read only when MainAtt is present. Example: BasePower 10, main
            // attribute 3 and secondary 1 give 40.
            if (nc != null)
            {
                Power                   = BasePower;
                float mainAttMod        = 1.0f;
                float secondaryAttMod   = 0.0f;

                if (MainAtt != null)
                {
                    mainAttMod          = nc.GetAttribute(MainAtt.name).ToFloat();

                    if (SecondaryAtt != null)
                    {
                        secondaryAttMod = nc.GetAttribute(SecondaryAtt.name).ToFloat();
                    }
                }

                Power                   *= (mainAttMod + secondaryAttMod);
            }
        }

        [ProtoBuf.ProtoMember(7)]
        public DBDef.ETriggerGroupType TriggerGroup
        {
            get
            {
                return triggerGroup;
            }
            set
            {
                triggerGroup = value;
            }
        }

        public NetCard GetOwner(NetBattlefield bf)
        {
            // Re-resolved when nothing is cached or a different battlefield is passed, so a clone
            // gets its own card object.
            if (owner == null || bf != boundToBF)
            {
                owner                   = bf.GetCardByID(OwnerCardID);
                boundToBF               = bf;
            }
            return owner;
        }

        public Texture2D GetIcon()
        {
            return ImageLibrary.GetTexture(TextureAtlasses.Skills, GetSubSkill().descriptionInfo.iconName);
        }

        public string GetAttackTypeInfo(NetBattlefield bf)
        {
            // Without short info a fixed placeholder string is returned instead of localized text.
            if (GetSubSkill().shortInfo != null)
            {
                var multiArgs = new Multitype<NetCard, NetSkill, NetBattlefield>(GetOwner(bf), this, bf);

                return General.Localization.ProcessSymbols(GetSubSkill().shortInfo.attackInfo, multiArgs);
            }
            return "NO-SSSD-INFO";
        }

        public bool IsTriggerType()
        {
            // Relies on enum order: any trigger group value at or above OnAttack counts as a
            // trigger type.
            return TriggerGroup >= DBDef.ETriggerGroupType.OnAttack;
        }
    }
}
