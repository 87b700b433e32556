/*
 * Builds and holds one combatant card for a challenge battle. The card is serialized through
 * protobuf-net, and its reference-typed setters report changes through MarkLivingObjectsDirty. A
 * card comes either from a character or from a crafted equipment item. A character card takes its
 * learned skills, effects and, unless vsConcept is set, equipment effects, and splits them by
 * trigger group into casting skills, active effects and other skills. An item card splits its
 * item's single skill the same way. Combat values live as named entries in Attributes under CA_
 * slots chosen by the battlefield's challenge type, and the damage and healing methods read and
 * rewrite those entries. Both constructors compute skill powers and then call
 * CalculateExpectedPower, which folds those powers with CA health and shield into one estimate.
 */
using System;
using System.Collections.Generic;
using Thea2.Server;
using DBDef;
using Thea2.General;
using ProtoBuf;
using Thea2.Common;
using UnityEngine;

namespace Thea2.Common
{
    [ProtoContract]
    public class NetCard : NetTypeAdvanced
    {
        int cardID;
        int playerOwnerID;
        int favSkillID;
        int useCount;
        int summonedBySkillID;
        /// <summary>
        /// Cached result of CalculateExpectedPower; GetExpectedPower treats a stored zero as not
        /// yet calculated.
        /// </summary>
        FInt expectedPower;
        FInt caAdd;
        /// <summary>
        /// Stays 1 unless the character constructor finds a positive final value for the given
        /// super tag, which sets it to 2.
        /// </summary>
        float caScale;
        bool summon;
        bool inGraveyerd;
        /// <summary>
        /// True for character cards and false for item cards; when false, GetAttribute returns zero
        /// and the TAG overload of SetAttribute refuses to run.
        /// </summary>
        bool characterType;
        NetString name;
        NetString graphic;
        /// <summary>
        /// Holds NetStringFloat entries keyed by name; lookups are linear and the first match wins.
        /// </summary>
        NetCollection attributes;
        NetCollection castingSkills;
        NetCollection activeEffects;
        /// <summary>
        /// Holds subskills whose trigger group is in neither the casting nor the active list; they
        /// get no power calculation, and the list stays null on item cards.
        /// </summary>
        NetCollection otherSkills;

        /// <summary>
        /// The source character is null on item cards, and SetAttribute(TAG, TAG) reads its live
        /// final attributes. These three fields carry no ProtoMember, so they are not part of the
        /// serialized state.
        /// </summary>
        public Character character;
        public CardGameInstance gameInstance;
        public int apCost = 0;

        List<NetSkill> rangedSkills;
        List<NetSkill> meleeSkills;
        List<NetSkill> bothRangesSkills;
        List<NetSkill> spellSkills;

        /// <summary>
        /// Scalar members use tags 1 to 11 and the reference-typed members use 20 to 25; these
        /// numbers define the wire format, so changing them breaks reading cards serialized with
        /// the old numbers.
        /// </summary>
        [ProtoMember(1)]
        public int CardID
        {
            get { return cardID; }
            set { cardID = value; }
        }
        [ProtoMember(2)]
        public int PlayerOwnerID
        {
            get { return playerOwnerID; }
            set { playerOwnerID = value; }
        }
        [ProtoMember(3)]
        public int UseCount
        {
            get { return useCount; }
            set { useCount = value; }
        }
        [ProtoMember(4)]
        public int FavSkillID
        {
            get { return favSkillID; }
            set { favSkillID = value; }
        }
        [ProtoMember(5)]
        public int SummonedBySkillID
        {
            get { return summonedBySkillID; }
            set { summonedBySkillID = value; }
        }
        [ProtoMember(6)]
        public FInt ExpectedPower
        {
            get { return expectedPower; }
            set { expectedPower = value; }
        }
        [ProtoMember(7)]
        public FInt CAAdd
        {
            get { return caAdd; }
            set { caAdd = value; }
        }
        [ProtoMember(8)]
        public float CAScale
        {
            get { return caScale; }
            set { caScale = value; }
        }
        [ProtoMember(9)]
        public bool Summon
        {
            get { return summon; }
            set { summon = value; }
        }
        [ProtoMember(10)]
        public bool InGraveyerd
        {
            get { return inGraveyerd; }
            set { inGraveyerd = value; }
        }
        [ProtoMember(11)]
        public bool CharacterType
        {
            get { return characterType; }
            set { characterType = value; }
        }
        [ProtoMember(20)]
        public NetString Name
        {
            get { return name; }
            set
            {
                // NetString values are compared with NetString's != operator, and
                // MarkLivingObjectsDirty runs only when that reports a change.
                if (name != value)
                    MarkLivingObjectsDirty();
                name = value;
            }
        }
        [ProtoMember(21)]
        public NetString Graphic
        {
            get { return graphic; }
            set
            {
                if (graphic != value)
                    MarkLivingObjectsDirty();
                graphic = value;
            }
        }
        [ProtoMember(22)]
        public NetCollection Attributes
        {
            get { return attributes; }
            set
            {
                // The object casts force a reference comparison, so MarkLivingObjectsDirty runs
                // only when a different collection instance is assigned, not when the existing one
                // is edited in place through .value.
                if ((object)attributes != (object)value)
                    MarkLivingObjectsDirty();
                attributes = value;
            }
        }
        [ProtoMember(23)]
        public NetCollection CastingSkills
        {
            get { return castingSkills; }
            set
            {
                if ((object)castingSkills != (object)value)
                    MarkLivingObjectsDirty();
                castingSkills = value;
            }
        }
        [ProtoMember(24)]
        public NetCollection ActiveEffects
        {
            get { return activeEffects; }
            set
            {
                if ((object)activeEffects != (object)value)
                    MarkLivingObjectsDirty();
                activeEffects = value;
            }
        }
        [ProtoMember(25)]
        public NetCollection OtherSkills
        {
            get { return otherSkills; }
            set
            {
                if ((object)otherSkills != (object)value)
                    MarkLivingObjectsDirty();
                otherSkills = value;
            }
        }

        /// <summary>
        /// Leaves every member at its default and every collection null; the deserializer fills the
        /// members.
        /// </summary>
        public NetCard()
        {

        }

        /// <summary>
        /// Builds a character card for the battlefield's challenge type. vsConcept leaves out
        /// equipment effects. summonType marks a summon, which skips subskills from OnStartGame
        /// onward and zeroes the expected power. superTag doubles CAScale when the character has
        /// that tag.
        /// </summary>
        public NetCard(Character c, NetBattlefield bf, bool summonType = false, bool vsConcept = false, DBDef.Tag superTag = null)
        {
            this.CharacterType = true;
            this.CAScale = 1;

            if (superTag != null)
                if (c.attributes.GetFinal(superTag) > 0)
                    this.CAScale = 2;

            // Unnamed characters fall back to their subrace's description name.
            if (string.IsNullOrEmpty(c.name))
                this.Name = new NetString(c.subrace.Get().descriptionInfo.name);
            else
               this.Name = new NetString(c.name);
           
            character = c;
            this.Graphic = new NetString(c.graphic);
            // CardID comes from the battlefield's ID counter, and it must be set before the
            // NetSkill objects below receive it.
            PlayerOwnerID = -1;
            CardID = bf.ProduceID();
            Summon = summonType;
            // Learned skills come first, then effects, then equipment effects; this order decides
            // the order of entries within each list before the power sort.
            List<SkillInstance> allsg = new List<SkillInstance>();

            foreach (SkillInstance si in c.learnedSkills)
            {
                allsg.Add(si);
            }
            foreach (SkillInstance si in c.effects)
            {
                allsg.Add(si);
            }
            if (!vsConcept)
                foreach (SkillInstance si in c.equipmentEffects)
                    allsg.Add(si);

            // These lists are created before the loop because the loop adds into .value directly.
            this.CastingSkills = new NetCollection (new List<NetType> ());
            this.ActiveEffects = new NetCollection (new List<NetType> ());
            this.OtherSkills = new NetCollection (new List<NetType> ());

            // Collects the names of the main and secondary attributes used by casting and active
            // subskills, duplicates included; only character attributes named here are copied into
            // Attributes later.
            List<string> usedAttributes = new List<string>();
            foreach (SkillInstance si in allsg)
            {
                foreach (Subskill sg in si.source.Get().skillSubskills)
                {
                    // Subskills with no challenge types never apply; the others apply only when
                    // their list contains the battlefield's challenge type.
                    if (sg.challengeTypes != null && sg.challengeTypes.Length > 0)
                    {
                        if (Array.IndexOf(sg.challengeTypes, bf.ChallengeType) >= 0)
                        {
                            // This relies on enum order: on summon cards, every trigger group at
                            // or after OnStartGame is skipped.
                            if (sg.trigger.triggerGroup >= ETriggerGroupType.OnStartGame)
                                if (Summon)
                                    continue;
                            NetSkill s;
                            s = new NetSkill(CardID, si, sg, bf);                    
                            // Do* groups become castable skills, and the listed On* groups become
                            // reactive effects.
                            switch (sg.trigger.triggerGroup)
                            {
                                case DBDef.ETriggerGroupType.DoAttack:
                                case DBDef.ETriggerGroupType.DoAlternateAttack:
                                case DBDef.ETriggerGroupType.DoCast:
                                case DBDef.ETriggerGroupType.DoCastInstant:
                                    this.CastingSkills.value.Add(s);
                                    break;
                                case ETriggerGroupType.OnAttack:
                                case ETriggerGroupType.OnAlternateAttack:
                                case ETriggerGroupType.OnCast:
                                case ETriggerGroupType.OnCastInstant:
                                case ETriggerGroupType.OnStartChallenge:
                                case ETriggerGroupType.OnEndChallenge:
                                case ETriggerGroupType.OnCardPlay:
                                case ETriggerGroupType.OnDamage:    
                                    this.ActiveEffects.value.Add(s);
                                    break;
                                default:
                                    this.OtherSkills.value.Add(s);
                                    // This is continue rather than break, so entries added to
                                    // OtherSkills skip the attribute collection and the BasePower
                                    // calculation below.
                                    continue;
                            }
                            if (si == null)
                            {
                                Debug.LogError("[ERROR]Si == null");
                            }
                            else if (si.GetCurrentSkillAttributes() == null)
                            {
                                Debug.LogError("[ERROR]Si.currentSkillAttributes == null");
                            }   
                            
                            // Attributes are looked up per subskill in the instance's current
                            // interpolated skill attributes.
                            InterpolatedSkillAttributes sa = si.GetCurrentSkillAttributes()[sg];

                            if (sa.mainAtt != null)
                            {
                                usedAttributes.Add(sa.mainAtt.t0);
                            }
                            if (sa.secondaryAtt != null)
                            {
                                usedAttributes.Add(sa.secondaryAtt.t0);
                            }

                            // BasePower is computed with a zero bonus; the fallback filter below
                            // compares these BasePower values, not the final Power.
                            s.BasePower = GameplayUtils.GetSubskillPower(si,
                                            si.source.Get(),
                                            sg,
                                            bf.ChallengeType,
                                            FInt.ZERO,
                                            false);                           
                        }
                    }
                }
            }

            // 1.) Filter fallback casting skills
            NetSkill fallback = null;
            // Only DoAttack casting skills with a non-null filter list take part; if several carry
            // the Fallback filter, only the last one seen is treated as the fallback.
            List<NetSkill> nonFallbacks = new List<NetSkill>();
            foreach (NetSkill cs in CastingSkills.value)
            {
                if (cs.TriggerGroup != ETriggerGroupType.DoAttack)
                    continue;

                if (cs.GetSkill().skillGroupFilters == null)
                    continue;

                // The inner break only ends the filter scan; the reference check below then keeps
                // the fallback out of nonFallbacks.
                foreach (string msg in cs.GetSkill().skillGroupFilters)
                    if (msg == "Fallback")
                    {
                        fallback = cs;
                        break;
                    }

                if ((object)fallback == (object)cs)
                    continue;

                nonFallbacks.Add(cs);
            }

            // removeFallback stays true only while no regular DoAttack skill beats the fallback's
            // BasePower, and the removal below runs when it is false. Example: with a fallback of
            // 5, a regular skill of 7 removes the fallback, while a regular skill of 4 or 5 keeps
            // it.
            bool removeFallback = fallback != null;
            foreach (NetSkill cs in nonFallbacks)
            {
                if (removeFallback && cs.BasePower > fallback.BasePower)
                    removeFallback = false;
            }

            // 2.) Remove fallback if regular skills have priority
            if (!removeFallback && fallback != null)
            {
                CastingSkills.value.Remove(fallback);
            }

            // Copies only the attributes named in usedAttributes, under their own names; the
            // character's other attributes are left off the card.
            NetDictionary<DBReference<DBDef.Tag>, FInt> finalAtts = c.attributes.GetFinalDictionary(false);
            this.Attributes = new NetCollection(new List<NetType>());
            foreach (KeyValuePair<DBReference<DBDef.Tag>, FInt> att in finalAtts)
            {
                for (int i = 0; i < usedAttributes.Count; i++)
                {
                    if (att.Key.dbName == usedAttributes[i])
                    {
                        SetAttribute(att.Key.dbName, att.Value);
                        break;
                    }
                }
            }

            //*************************************************************************************
            //We are now calculating the values we need for usage. These values are calculated from the
            //character, and as long as all effects change the character appropriately, we should need
            //nothing additional. As we do not yet have all attributes, we are getting them from character
            //for first initialization. All other info is processed in the battle phase.            
            SetAttribute(TAG.DELAY, TAG.DELAY, false);

            // The challenge type picks which character attributes feed the generic CA_ slots, and
            // health and shield values are flattened through CutToInt. Any other challenge type
            // leaves the CA_ slots unset, so they read as zero.
            switch (bf.ChallengeType)
            {
                case EChallengeType.TypePhysical:
                    SetAttribute(TAG.STRENGTH, TAG.CA_1);
                    SetAttribute(TAG.PERCEPTION, TAG.CA_2);

                    SetAttribute(TAG.MAX_HEALTH_PHYSICAL, TAG.CA_MAX_HEALTH, true);
                    SetAttribute(TAG.HEALTH_PHYSICAL, TAG.CA_HEALTH, true);
                    SetAttribute(TAG.SHIELDING_PHYSICAL, TAG.CA_SHIELD, true);

                    break;
                case EChallengeType.TypeMental:
                    SetAttribute(TAG.INTELLIGENCE, TAG.CA_1);
                    SetAttribute(TAG.WISDOM, TAG.CA_2);

                    SetAttribute(TAG.MAX_HEALTH_MENTAL, TAG.CA_MAX_HEALTH, true);
                    SetAttribute(TAG.HEALTH_MENTAL, TAG.CA_HEALTH, true);
                    SetAttribute(TAG.SHIELDING_MENTAL, TAG.CA_SHIELD, true);
                    break;
                case EChallengeType.TypeSpirit:
                    SetAttribute(TAG.MYSTICISM, TAG.CA_1);
                    SetAttribute(TAG.DESTINY, TAG.CA_2);

                    SetAttribute(TAG.MAX_HEALTH_SPIRIT, TAG.CA_MAX_HEALTH, true);
                    SetAttribute(TAG.HEALTH_SPIRIT, TAG.CA_HEALTH, true);
                    SetAttribute(TAG.SHIELDING_SPIRIT, TAG.CA_SHIELD, true);

                    break;
                default:
                    break;
            }
            //*************************************************************************************
            foreach (NetSkill s in CastingSkills.value)
            {
                // Powers are computed after the attributes are set and before the sorts and
                // CalculateExpectedPower, all of which read Power.
                s.CalculateSkillPower(bf, this);
            }
            foreach (NetSkill s in ActiveEffects.value)
            {
                s.CalculateSkillPower(bf, this);
            }
            // Both lists are ordered by Power, highest first; List.Sort is not stable, so skills
            // with equal powers may end up in any order.
            CastingSkills.value.Sort
                    ((a, b) =>
                    {
                        NetSkill sa = a as NetSkill;
                        NetSkill sb = b as NetSkill;

                        return -(sa.Power.CompareTo(sb.Power));
                    });

            ActiveEffects.value.Sort
                    ((a, b) =>
                    {
                        NetSkill sa = a as NetSkill;
                        NetSkill sb = b as NetSkill;

                        return -(sa.Power.CompareTo(sb.Power));
                    });

            // On a new card FavSkillID is still zero, so the favourite becomes the strongest
            // casting skill after the sort; a card with no casting skills keeps zero.
            if (this.FavSkillID == 0 && this.CastingSkills.value.Count > 0)
            {
                if (this.FavSkillID == 0)
                {
                    NetSkill nsk = this.CastingSkills.value[0] as NetSkill;
                    FavSkillID = nsk.SkillInBattleID;
                }
            }
            this.CalculateExpectedPower();
        }

        /// <summary>
        /// Builds an item card from the equipment item's skill. CharacterType is false, so the card
        /// has no character, no Attributes and no OtherSkills list. Subskills outside the Do* and
        /// listed On* groups are dropped.
        /// </summary>
        public NetCard (CountEntityBase ceb, NetBattlefield bf)
        {
            CharacterType = false;
            CAScale = 1;

            ItemCraftedEquipment iceq = ceb.item.Get () as ItemCraftedEquipment;
            // The item name goes through Localization, unlike a character's name.
            this.Name = new NetString(Localization.Get(iceq.GetDescriptionInfo().name));
            character = null;
            this.Graphic = new NetString (iceq.GetDescriptionInfo ().iconName);
            PlayerOwnerID = -1;
            CardID = bf.ProduceID ();

            this.CastingSkills = new NetCollection (new List<NetType> ());
            this.ActiveEffects = new NetCollection (new List<NetType> ());

            foreach (Subskill sg in iceq.skill.source.Get().skillSubskills)
            {     
                if (sg.challengeTypes != null && sg.challengeTypes.Length > 0)
                {
                    if (Array.IndexOf(sg.challengeTypes, bf.ChallengeType) >= 0)
                    {
                        switch (sg.trigger.triggerGroup)
                        {
                            case DBDef.ETriggerGroupType.DoAttack :
                            case DBDef.ETriggerGroupType.DoAlternateAttack :
                            case DBDef.ETriggerGroupType.DoCast:
                            case DBDef.ETriggerGroupType.DoCastInstant:
                                NetSkill s = new NetSkill (CardID, iceq.skill, sg, bf);
                                this.CastingSkills.value.Add(s);
                                break;
                            case ETriggerGroupType.OnAttack:
                            case ETriggerGroupType.OnAlternateAttack:
                            case ETriggerGroupType.OnCast:
                            case ETriggerGroupType.OnCastInstant:
                            case ETriggerGroupType.OnStartChallenge:
                            case ETriggerGroupType.OnEndChallenge:
                            case ETriggerGroupType.OnCardPlay:
                            case ETriggerGroupType.OnDamage:
                                NetSkill s1 = new NetSkill(CardID, iceq.skill, sg, bf); 
                                this.ActiveEffects.value.Add(s1);
                                break;
                            default :
                                break;
                        }
                    }
                }
            }
            // No sorting or favourite selection happens here, so the lists keep subskill order.
            foreach (NetSkill s in CastingSkills.value)
            {
                s.CalculateSkillPower(bf, this);
            }
            foreach (NetSkill s in ActiveEffects.value)
            {
                s.CalculateSkillPower(bf, this);
            }

            // With no CA_ attributes, CalculateExpectedPower ends in its zero-max-health branch
            // and halves the clamped skill sum.
            CalculateExpectedPower();
        }

        /// <summary>
        /// Only casting skills and active effects count here; OtherSkills does not.
        /// </summary>
        public bool HaveAnySkill()
        {
            if (NetTypeAtomic.IsValid(CastingSkills))
            {
                if (CastingSkills.value.Count > 0)
                    return true;
            }

            if (NetTypeAtomic.IsValid(ActiveEffects))
            {
                if (ActiveEffects.value.Count > 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Copies one character attribute into a card slot: the value under from in the character's
        /// final attributes, or zero when absent, is stored under the dbName of the to tag. On item
        /// cards it logs an error and stores nothing.
        /// </summary>
        void SetAttribute(TAG from, TAG to, bool flatten = false)
        {
            if (!CharacterType)
            {
                Debug.LogError("[ERROR]Trying to read character attributes of an Item/Spell");
                return;
            }

            Tag fromTag = Globals.GetInstanceFromDB<Tag>(from);
            Tag toTag = Globals.GetInstanceFromDB<Tag>(to);

            FInt val = FInt.ZERO;
            if (character.attributes.GetFinalDictionary(false).ContainsKey(fromTag))
                val = character.attributes.GetFinalDictionary(false)[fromTag];

            // With flatten set, the value goes through CutToInt before it is stored.
            if (flatten)
                val.CutToInt();

            SetAttribute(toTag.dbName, val);
        }

        /// <summary>
        /// Updates the first entry with this name in place or appends a new one, and creates the
        /// list when Attributes is null. Unlike the TAG overload, it does not check CharacterType.
        /// </summary>
        public void SetAttribute(string s, FInt f)
        {
            if (this.Attributes == null)
            {
                this.Attributes = new NetCollection(new List<NetType>());
            }
            foreach (NetStringFloat nsf in this.Attributes.value)
            {
                if (nsf.name == s)
                {
                    nsf.value = f;
                    return;
                }
            }
            this.Attributes.value.Add(new NetStringFloat(s, f));
        }

        /// <summary>
        /// These getters use the "TAG-" plus name form that GetAttribute(TAG) also builds, so they
        /// see what SetAttribute(TAG, TAG) stored only when the tag's dbName has that form.
        /// </summary>
        public FInt GetCA_1()
        {
            return GetAttribute("TAG-CA_1");
        }

        public FInt GetCA_2()
        {
            return GetAttribute("TAG-CA_2");
        }

        public FInt GetCA_MAX_HEALTH()
        {
            return GetAttribute("TAG-CA_MAX_HEALTH");
        }

        public FInt GetCA_HEALTH()
        {
            return GetAttribute("TAG-CA_HEALTH");
        }

        public FInt GetCA_SHIELD()
        {
            return GetAttribute("TAG-CA_SHIELD");
        }

        public FInt GetTAG_DELAY()
        {
            return GetAttribute("TAG-DELAY");
        }

        /// <summary>
        /// These setters write straight into Attributes without clamping, and the damage and
        /// healing methods go through them.
        /// </summary>
        public void SetCA_1(FInt value)
        {
            SetAttribute("TAG-CA_1", value);
        }

        public void SetCA_2(FInt value)
        {
            SetAttribute("TAG-CA_2", value);
        }

        public void SetCA_MAX_HEALTH(FInt value)
        {
            SetAttribute("TAG-CA_MAX_HEALTH", value);
        }

        public void SetCA_HEALTH(FInt value)
        {
            SetAttribute("TAG-CA_HEALTH", value);
        }

        public void SetCA_SHIELD(FInt value)
        {
            SetAttribute("TAG-CA_SHIELD", value);
        }

        public void SetTAG_DELAY(FInt value)
        {
            SetAttribute("TAG-DELAY", value);
        }

        /// <summary>
        /// Returns a new list of entry names in Attributes order; the list is empty when Attributes
        /// is null or empty.
        /// </summary>
        public List<string> GetAllAttributeNames()
        {
            List<string> sg = new List<string>();
            if (!NetType.IsNullOrEmpty(Attributes))
            {
                foreach (NetStringFloat nsf in Attributes.value)
                {
                    sg.Add(nsf.name);
                }
            }
            return sg;
        }

        //Combat
        public bool IsWounded()
        {
            // On item cards both values read zero, so an item card is never wounded.
            return GetCA_MAX_HEALTH() > GetCA_HEALTH();
        }

        /// <summary>
        /// Truncates the amount first. When the shield's ToInt is positive, the damage is scaled by
        /// 1.5, the shield absorbs what it can and the rest comes off health. OnDamage reports the
        /// scaled amount before absorption. Example: 10 against shield 8 becomes 15, the shield
        /// drops to 0, health loses 7 and 15 is reported.
        /// </summary>
        public void ReciveDamagePiercing(FInt amount, NetBattlefield bf, NetQueueItem source, int reciverPosition)
        {//Recive armor piercing damage
            amount.CutToInt();

            // Amounts that truncate to zero or below skip the whole block, so no OnDamage trigger
            // fires.
            if (amount > 0)
            {
                FInt storedamountInt = amount;
                FInt shiedl = GetCA_SHIELD();

                if (shiedl.ToInt() > 0)
                {
                    amount = new FInt(amount.ToFloat() * 1.5f);
                    storedamountInt = amount;
                    if (amount <= shiedl)
                    {
                        shiedl -= amount;
                        amount = FInt.ZERO;
                        SetCA_SHIELD(shiedl);
                    }
                    else
                    {
                        amount -= shiedl;
                        SetCA_SHIELD(FInt.ZERO);
                    }
                }
                if (amount > 0)
                {
                    FInt health = GetCA_HEALTH();
                    // Health is not clamped at zero here, so it can go negative.
                    health -= amount;
                    SetCA_HEALTH(health);
                }

                bf.TryToTrigger(ETriggerGroupType.OnDamage, this, reciverPosition, source, storedamountInt);
            }
        }

        /// <summary>
        /// Works like piercing damage without the 1.5 scaling: the shield absorbs first and the
        /// rest reaches health. Example: 10 against shield 4 empties the shield, takes 6 from
        /// health and reports 10 to OnDamage.
        /// </summary>
        public void ReciveNormalDamage(FInt amount, NetBattlefield bf, NetQueueItem source, int reciverPosition)
        {//Same as discriptive, but damage is drunk by armor first
            amount.CutToInt();

            if (amount > 0)
            {
               FInt storedamountInt = amount;
               FInt shiedl = GetCA_SHIELD();

               if (shiedl.ToInt() > 0)
               {
                   if (amount <= shiedl)
                   {
                       shiedl -= amount;
                       amount = FInt.ZERO;
                       SetCA_SHIELD(shiedl);
                   }
                   else
                   {
                       amount -= shiedl;
                       SetCA_SHIELD(FInt.ZERO);
                   }
               }
               if (amount > 0)
               {
                   FInt health = GetCA_HEALTH();
                   health -= amount;
                   SetCA_HEALTH(health);
               }

               bf.TryToTrigger(ETriggerGroupType.OnDamage, this, reciverPosition, source, storedamountInt);
            }
        }

        /// <summary>
        /// Leaves the shield untouched; when the shield is above zero the health loss is scaled by
        /// 1.5, yet OnDamage reports the unscaled amount. Example: 10 against any shield takes 15
        /// from health and reports 10. The shield test here uses the FInt value, not ToInt as the
        /// other methods do.
        /// </summary>
        public void ReciveTrueDamage(FInt amount, NetBattlefield bf, NetQueueItem source, int reciverPosition)
        {//Damage that ignores armor           
            amount.CutToInt();

            if (amount > 0)
            {
                FInt health = GetCA_HEALTH();

                if(GetCA_SHIELD() > 0 )
                {
                    health -= amount*1.5f;
                }
                else
                {
                   health -=  amount;
                }               
                               
                SetCA_HEALTH(health);

                bf.TryToTrigger(ETriggerGroupType.OnDamage, this, reciverPosition, source, amount);
            }
        }

        /// <summary>
        /// Takes the amount from both pools: the shield drops by it, down to no less than zero, and
        /// health drops by the full amount as well. Example: 10 against shield 4 leaves the shield
        /// at 0 and takes 10 from health.
        /// </summary>
        public void ReciveShieldAndTrueDamage(FInt amount, NetBattlefield bf, NetQueueItem source, int reciverPosition)
        {//Shield damage (other skills), who ignores armor
            amount.CutToInt();

            if (amount > 0)
            {
                FInt armor = GetCA_SHIELD();
                if (armor.ToInt() > 0)
                {
                    if (amount <= armor)
                    {
                        armor -= amount;
                        SetCA_SHIELD(armor);
                    }
                    else
                    {
                        SetCA_SHIELD(FInt.ZERO);
                    }
                }

                FInt health = GetCA_HEALTH();
                health -= amount;
                SetCA_HEALTH(health);

                bf.TryToTrigger(ETriggerGroupType.OnDamage, this, reciverPosition, source, amount);
            }
        }

        /// <summary>
        /// Adds the truncated amount and caps health at CA max health through a float round trip;
        /// it fires no trigger, and zero or negative amounts do nothing.
        /// </summary>
        public void ReciveHealthNormal(FInt amount, NetBattlefield bf, NetQueueItem source, int reciverPosition)
        {//Direct, normal healing
            amount.CutToInt();

            if (amount > 0)
            {
                FInt health = GetCA_HEALTH();
                health += amount;
                health = new FInt(Mathf.Min(GetCA_MAX_HEALTH().ToFloat(), health.ToFloat()));
                SetCA_HEALTH(health);
            }
        }

        public FInt GetSkillCastingStrength(NetSkill ns)
        {
          return GameplayUtils.GetDamageFor(ns, this);
        }

        /// <summary>
        /// Item cards, a missing list and an unknown name all return zero, so a stored zero looks
        /// the same as an absent entry. A request for TAG-SHIELDING reads the CA_SHIELD slot.
        /// </summary>
        public FInt GetAttribute(string s)
        {
            if (!CharacterType)
            {
                return FInt.ZERO;
            }
            if (Attributes == null || Attributes.value == null)
            {
                return FInt.ZERO;
            }
            if (s == "TAG-SHIELDING")
                s = "TAG-CA_SHIELD";

            foreach (NetStringFloat nsf in Attributes.value)
            {
                if (nsf.name == s)
                {
                    return nsf.value;
                }
            }
            return FInt.ZERO;
        }

        /// <summary>
        /// Builds the name as "TAG-" plus the enum name, so TAG.CA_HEALTH reads "TAG-CA_HEALTH".
        /// </summary>
        public FInt GetAttribute(DBDef.TAG t)
        {
            return GetAttribute("TAG-" + t.ToString());
        }

        /// <summary>
        /// Built once on the first call from the DoAttack and DoAlternateAttack casting skills and
        /// cached. Later changes to CastingSkills are not reflected, and a call made before
        /// CastingSkills exists caches an empty list.
        /// </summary>
        public List<NetSkill> GetBothRangesSkills()
        {
            if (bothRangesSkills == null)
            {
                bothRangesSkills = new List<NetSkill>();

                if (CastingSkills != null && CastingSkills.value != null)
                foreach (NetSkill ns in CastingSkills.value)
                {
                    if (ns.GetSubSkill().trigger.triggerGroup == ETriggerGroupType.DoAttack
                     || ns.GetSubSkill().trigger.triggerGroup == ETriggerGroupType.DoAlternateAttack)
                        bothRangesSkills.Add(ns);
                }
           }
            return bothRangesSkills;
        }

        /// <summary>
        /// Uses the same one-time caching as GetBothRangesSkills, here for DoCast and DoCastInstant
        /// skills.
        /// </summary>
        public List<NetSkill> GetSpells()
        {
            if (spellSkills == null)
            {
                spellSkills = new List<NetSkill>();

                if (CastingSkills != null && CastingSkills.value != null)
                foreach (NetSkill ns in CastingSkills.value)
                {
                    if (ns.GetSubSkill().trigger.triggerGroup == ETriggerGroupType.DoCast
                     || ns.GetSubSkill().trigger.triggerGroup == ETriggerGroupType.DoCastInstant)
                        spellSkills.Add(ns);
                }
           }
            return spellSkills;
        }        

        /// <summary>
        /// Because a stored zero means not calculated, summon cards, whose expected power is zero,
        /// recalculate on every call.
        /// </summary>
        public FInt GetExpectedPower()
        {
            if (this.ExpectedPower == 0f)
            {
                CalculateExpectedPower();
            }
            return this.ExpectedPower;
        }

        /// <summary>
        /// Weights skill powers by rank, highest first: the power at rank i, counting from 1, is
        /// divided by i, then CA health and shield are added. Example: powers 12, 6 and 3 give 12 +
        /// 3 + 1 = 16.
        /// </summary>
        public void CalculateExpectedPower()
        {
            if (this.Summon)
            {
                this.ExpectedPower = FInt.ZERO;
                return;
            }

            List<FInt> listOfPowers = new List<FInt>();

            if (CastingSkills != null && CastingSkills.value != null)
            CastingSkills.value.ForEach
                (
                    (o) =>
                    {
                        listOfPowers.Add((o as NetSkill).Power);
                    }
                );

            if (ActiveEffects != null && ActiveEffects.value != null)
            ActiveEffects.value.ForEach
            (
                (o) =>
                {
                    listOfPowers.Add((o as NetSkill).Power);
                }
            );

            // The sort compares raw storage values in descending order.
            listOfPowers.Sort
                (
                    delegate (FInt a, FInt b)
                    {
                        return -(a.storage.CompareTo(b.storage));
                    }
                );
            FInt exp = FInt.ZERO;

            for (int i = 0; i < listOfPowers.Count; i++)
            {
                exp += listOfPowers[i] / (i + 1);
            }

            this.ExpectedPower = exp;

            // mixins holds current CA health; it is added to the total and also used as the health
            // ratio below.
            FInt mixins = GetAttribute(TAG.CA_HEALTH);
            FInt hp = GetAttribute(TAG.CA_MAX_HEALTH);
            this.ExpectedPower +=  mixins;

            this.ExpectedPower += GetAttribute(TAG.CA_SHIELD);

            // The sum is raised to at least one before the health adjustment.
            if (this.ExpectedPower < 1f)
                this.ExpectedPower = FInt.ONE;

            // Zero max health, as on item cards or when the challenge type maps no slots, halves
            // the total. Otherwise the result is half the total plus the total scaled by current
            // over max health, and a card at zero or negative health gets one. Example: a total of
            // 30 with health 10 of 20 gives 15 + 30 * 10 / 20 = 30.
            if (hp == 0)
            {
                this.ExpectedPower = this.ExpectedPower * 0.5f;
            }
            else
            {
                ExpectedPower = mixins > 0 ? ExpectedPower * 0.5f + ExpectedPower * mixins / hp : FInt.ONE; 
            }
        }

        public override string ToString()
        {
            // Prints the name followed by the ID in parentheses, for example Wolf(7).
            return Name.ToString() + "(" + CardID.ToString() + ")";
        }

        public int GetCastingCost()
        {
            // Cost grows by one per recorded use: an unused card costs 1, and a card used twice
            // costs 3.
            return UseCount + 1;
        }
    }
}
