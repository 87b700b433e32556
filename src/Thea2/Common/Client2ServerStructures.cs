/*
 * Builds protobuf-serializable client copies of server-side characters, their attributes and
 * items, and reads them back as database objects on the receiving side. The ClientEntityCharacter
 * and ClientAttributes constructors flatten server objects into Net types: skills become name,
 * level and counter records, and attributes become a tag-keyed dictionary. The getters then
 * rebuild SkillInstance lists, tag dictionaries and description info the first time they are
 * asked, and cache them in fields that are not serialized. Setters of reference-typed members call
 * MarkLivingObjectsDirty when the assigned value compares unequal. Get_MHHash and Similar
 * summarise or compare entities from these fields.
 */
using System;
using System.Collections.Generic;

using Thea2;
using Thea2.General;
using Thea2.Common;
using PrinoVio;
using System.Linq;
using UnityEngine;

using ProtoBuf;

namespace Thea2.Common
{
    [ProtoContract]
    public class ClientAttributeChangeLogRow : NetTypeAdvanced
    {
        /// <summary>
        /// Value-type members such as this one are stored without calling MarkLivingObjectsDirty;
        /// only the reference-typed members below do.
        /// </summary>
        FInt change1;
        [ProtoMember(1)]
        public FInt Change1
        {
            get { return change1; }
            set { change1 = value; }
        }
        bool isMultiplier = false;
        [ProtoMember(2)]
        public bool IsMultiplier
        {
            get { return isMultiplier; }
            set { isMultiplier = value; }
        }
        NetString identifier;
        [ProtoMember(3)]
        public NetString Identifier
        {
            get { return identifier; }
            set { if (identifier != value)   MarkLivingObjectsDirty(); identifier = value; }
        }
    }

    [ProtoContract]
    public class ClientAttributeRow : NetTypeAdvanced
    {
        FInt value;
        [ProtoMember(1)]
        public FInt Value
        {
            get { return value; }
            set { this.value = value; }
        }
        FInt final;
        [ProtoMember(2)]
        public FInt Final
        {
            get { return final; }
            set { final = value; }
        }
        NetString tagDBid;
        [ProtoMember(3)]
        public NetString TagDBid
        {
            get { return tagDBid; }
            set { if (tagDBid != value)     MarkLivingObjectsDirty(); tagDBid = value; }
        }
        /// <summary>
        /// Serialized under member 4; holds a NetList of rows, which this class does not build or
        /// read.
        /// </summary>
        NetList changeLogInfo;
        [ProtoMember(4)]
        public NetList ChangeLogInfo
        {
            get { return changeLogInfo; }
            set { if (changeLogInfo != value)       MarkLivingObjectsDirty(); changeLogInfo = value; }
        }
    }

    [ProtoContract]
    public class ClientAttributes : NetTypeAdvanced
    {
        NetDictionary<DBReference<DBDef.Tag>, FInt> final;

        public ClientAttributes() { }

        public ClientAttributes(Thea2.Server.Attributes source)
        {
            // Serializer.DeepClone round-trips the server dictionary through protobuf, so this
            // client copy holds no reference to the server's own dictionary.
            Final = Serializer.DeepClone(source.GetFinalDictionary(false));
        }

        [ProtoMember(1)]
        public NetDictionary<DBReference<DBDef.Tag>, FInt> Final
        {
            get { return final; }
            set { if (final != value) MarkLivingObjectsDirty(); final = value; }
        }

        /// <summary>
        /// Returns the zero-seeded hash unchanged when there are no attributes. Otherwise it folds
        /// in each tag's database name hash and the raw FInt storage of its value.
        /// </summary>
        public MHHash Get_MHHash()
        {
            MHHash hash = new MHHash(0L);
            if (NetType.IsNullOrEmpty(final)) return hash;

            foreach (KeyValuePair<DBReference<DBDef.Tag>, FInt> pair in final)
            {
                hash += pair.Key.dbName.GetHashCode();
                hash += pair.Value.storage;
            }
            return hash;
        }
    }

    /// <summary>
    /// Subtypes are carried as nested messages under tags 400 and 401, so their own ProtoMember
    /// numbers may repeat the base numbers without clashing.
    /// </summary>
    [ProtoInclude(400, typeof(ClientEntityItem))]
    [ProtoInclude(401, typeof(ClientEntityCharacter))]
    [ProtoContract]
    public class ClientEntity : NetTypeAdvanced
    {
        int id;
        [ProtoMember(1)]
        public int Id
        {
            get { return id; }
            set { id = value; }
        }
        long descriptionInfoID;
        [ProtoMember(2)]
        public long DescriptionInfoID
        {
            get { return descriptionInfoID; }
            set { descriptionInfoID = value; }
        }
        int groupOwner;
        [ProtoMember(3)]
        public int GroupOwner
        {
            get { return groupOwner; }
            set { groupOwner = value; }
        }
        int iteration;
        [ProtoMember(4)]
        public int Iteration
        {
            get { return iteration; }
            set { iteration = value; }
        }
        int value;
        [ProtoMember(5)]
        public int Value
        {
            get { return value; }
            set { this.value = value; }
        }
        ClientAttributes attributes;
        [ProtoMember(10)]
        public ClientAttributes Attributes
        {
            get { return attributes; }
            set { if (attributes != value) MarkLivingObjectsDirty(); attributes = value; }
        }
        NetList effectsSkills;
        [ProtoMember(11)]
        public NetList EffectsSkills
        {
            get { return effectsSkills; }
            set { if (effectsSkills != value) MarkLivingObjectsDirty(); effectsSkills = value; }
        }

        /// <summary>
        /// These three caches have no ProtoMember, so they are not serialized and a deep clone
        /// starts with them empty. Once built they are kept, even if Attributes or EffectsSkills is
        /// later replaced.
        /// </summary>
        protected List<SkillInstance> unvrappedSkills;
        Dictionary<DBDef.Tag, FInt> recreatedFinalAttributes;
        DBDef.DescriptionInfo descriptionInfo;

        /// <summary>
        /// Returns null when EffectsSkills is null or empty and nothing is cached. Otherwise each
        /// entry must be a NetSkillData. It is turned into a SkillInstance from the skill database
        /// with its level, and its delay multiplier is restored from delayScaler.
        /// </summary>
        public virtual List<SkillInstance> GetSkills()
        {
            if (unvrappedSkills == null && !NetType.IsNullOrEmpty(EffectsSkills))
            {
                unvrappedSkills = new List<SkillInstance>();
                foreach (NetType entry in EffectsSkills.value)
                {
                    NetSkillData data = entry as NetSkillData;
                    DBDef.Skill skill = Globals.GetInstanceFromDB<DBDef.Skill>(data.dbRef);
                    SkillInstance instance = SkillInstance.Instantiate(skill, data.level);
                    instance.delayMultiplier = data.delayScaler;
                    unvrappedSkills.Add(instance);
                }
            }
            return unvrappedSkills;
        }

        /// <summary>
        /// A tag missing from the reconstructed dictionary reads as FInt.ZERO, so an absent
        /// attribute and a zero attribute look the same to callers.
        /// </summary>
        public FInt GetAttribute(DBDef.Tag t)
        {
            Dictionary<DBDef.Tag, FInt> attribs = GetReconstructedAttributes();
            if (attribs != null && attribs.ContainsKey(t)) return attribs[t];
            return FInt.ZERO;
        }

        /// <summary>
        /// Writes only into the cached dictionary, not into Attributes.Final. The change is
        /// therefore not serialized and not counted by Get_MHHash, and it lasts only as long as
        /// this instance.
        /// </summary>
        public void SetAttribute(DBDef.Tag t, FInt value)
        {
            Dictionary<DBDef.Tag, FInt> attribs = GetReconstructedAttributes();
            if (attribs != null) attribs[t] = value;
        }

        public FInt GetAttribute(DBDef.TAG eTag)
        {
            Dictionary<DBDef.Tag, FInt> attribs = GetReconstructedAttributes();
            // Converts the enum to a Tag through DBDef.Tag's explicit conversion, then reads it
            // the same way as the Tag overload.
            DBDef.Tag tag = (DBDef.Tag)eTag;
            if (attribs != null && attribs.ContainsKey(tag)) return attribs[tag];
            return FInt.ZERO;
        }

        public FInt GetAttribute(string tName)
        {
            // Resolves the tag by its database name first, then reads it through the Tag overload.
            DBDef.Tag tag = Globals.GetInstanceFromDB<DBDef.Tag>(tName);
            return GetAttribute(tag);
        }

        /// <summary>
        /// Built once from Attributes.Final by resolving each DBReference key to its Tag. If
        /// Attributes or its Final is null at that moment, an empty dictionary is cached and
        /// returned from then on.
        /// </summary>
        public Dictionary<DBDef.Tag, FInt> GetReconstructedAttributes()
        {
            if (recreatedFinalAttributes == null)
            {
                recreatedFinalAttributes = new Dictionary<DBDef.Tag, FInt>();
                if (Attributes != null && Attributes.Final != null)
                {
                    foreach (KeyValuePair<DBReference<DBDef.Tag>, FInt> pair in Attributes.Final)
                    {
                        DBDef.Tag tag = pair.Key.Get();
                        recreatedFinalAttributes[tag] = pair.Value;
                    }
                }
            }
            return recreatedFinalAttributes;
        }

        public DBDef.DescriptionInfo GetDescriptionInfo()
        {
            if (descriptionInfo == null)
            {
                // Looked up once by DescriptionInfoID and cached; GetName and GetGraphicName both
                // go through this.
                descriptionInfo = DBDef.DescriptionInfoUtils.GetDescriptionInfo(DescriptionInfoID, true);
            }
            return descriptionInfo;
        }

        public virtual string GetName()
        {
            return GetDescriptionInfo().name;
        }

        public virtual string GetGraphicName()
        {
            return GetDescriptionInfo().iconName;
        }

        public Texture2D GetIcon()
        {
            // Characters take their icon from the character-icon atlas and every other entity from
            // the items atlas, using the name from the virtual GetGraphicName.
            if (this is ClientEntityCharacter)
            {
                return PrinoVio.AssetManager.GetTexture(PrinoVio.TextureAtlasses.CharacterIcon, GetGraphicName());
            }
            return PrinoVio.AssetManager.GetTexture(PrinoVio.TextureAtlasses.Items, GetGraphicName());
        }

        public override NetType Clone()
        {
            // Protobuf deep cloning keeps the runtime subtype through the ProtoInclude tags. The
            // unserialized caches come back empty and are rebuilt on first use.
            ClientEntity copy = Serializer.DeepClone(this);
            return copy;
        }

        /// <summary>
        /// Two characters match on Id alone. Two items match only when they share description, both
        /// material IDs and owner, hold the same number of skills with every skill of this item
        /// found in the other by level and source, and have value-equal attributes. For example,
        /// two swords with one level-2 skill of the same source match, but a level-3 copy does not.
        /// Mixed kinds, or one item with skills and one without, give false.
        /// </summary>
        public bool Similar(ClientEntity other)
        {
            if (other == null) return false;

            if (this is ClientEntityCharacter && other is ClientEntityCharacter)
            {
                return Id == other.Id;
            }

            if (this is ClientEntityItem && other is ClientEntityItem && DescriptionInfoID == other.DescriptionInfoID)
            {
                ClientEntityItem itemA = this as ClientEntityItem;
                ClientEntityItem itemB = other as ClientEntityItem;
                if (itemA.Material1DescriptionInfoID == itemB.Material1DescriptionInfoID &&
                    itemA.Material2DescriptionInfoID == itemB.Material2DescriptionInfoID &&
                    itemA.Owner == itemB.Owner)
                {
                    List<SkillInstance> skillsA = itemA.GetSkills();
                    List<SkillInstance> skillsB = itemB.GetSkills();
                    if (skillsA == null && skillsB == null)
                    {
                        // With no skills on either side, only the attributes decide.
                        return Attributes.ValueEqual(other.Attributes);
                    }
                    if (skillsA != null && skillsB != null && skillsA.Count == skillsB.Count)
                    {
                        foreach (SkillInstance k in skillsA)
                        {
                            if (skillsB.FindIndex(o => o.GetLevel() == k.GetLevel() && o.source.Get() == k.source.Get()) == -1)
                            {
                                return false;
                            }
                        }
                        return Attributes.ValueEqual(other.Attributes);
                    }
                }
            }
            return false;
        }

        public int GetValue(DBDef.Script valueProcessor = null)
        {
            if (valueProcessor != null)
            {
                // The script is called with this entity as its only argument, and its result is
                // cast to int. The stored Value is used only when no processor is given.
                return (int)Globals.CallFunction(valueProcessor.scriptName, new object[] { this });
            }
            return Value;
        }

        public int GetCount()
        {
            // A character counts as one unit; items report their stack Count.
            if (this is ClientEntityCharacter) return 1;
            ClientEntityItem item = this as ClientEntityItem;
            return item.Count;
        }

        public bool IsCharacter()
        {
            return this is ClientEntityCharacter;
        }

        public bool IsResource()
        {
            // An item counts as a resource when it has no first material, for example
            // Material1Count 0.
            return this is ClientEntityItem && (this as ClientEntityItem).Material1Count < 1;
        }

        public bool IsItem()
        {
            return this is ClientEntityItem;
        }

        public bool IsFuel()
        {
            // Fuel is only reported for resources, so a crafted item with its Fuel flag set still
            // returns false.
            if (!IsResource()) return false;
            return (this as ClientEntityItem).Fuel;
        }

        public bool IsFood()
        {
            if (!IsItem()) return false;
            return (this as ClientEntityItem).Food;
        }

        /// <summary>
        /// Seeded with descriptionInfoID, then combined with the attribute hash and, for each
        /// effect skill, its reference, level, counter and delay scaler. A change in any of these
        /// alters the hash.
        /// </summary>
        public virtual MHHash Get_MHHash()
        {
            MHHash hash = new MHHash(descriptionInfoID);
            hash += attributes.Get_MHHash();
            if (!NetType.IsNullOrEmpty(effectsSkills))
            {
                foreach (NetType entry in effectsSkills.value)
                {
                    NetSkillData data = entry as NetSkillData;
                    hash += data.dbRef.GetHashCode();
                    hash += data.level.GetHashCode();
                    hash += data.counter.GetHashCode();
                    hash += data.delayScaler.GetHashCode();
                }
            }
            return hash;
        }
    }

    /// <summary>
    /// Member numbers 1 to 3 and 10 to 16 belong to this subtype's nested message, separate from
    /// ClientEntity's.
    /// </summary>
    [ProtoContract]
    public class ClientEntityCharacter : ClientEntity
    {
        int level;
        [ProtoMember(1)]
        public int Level
        {
            get { return level; }
            set { level = value; }
        }
        FInt xp;
        [ProtoMember(2)]
        public FInt Xp
        {
            get { return xp; }
            set { xp = value; }
        }
        NetString customName;
        [ProtoMember(10)]
        public NetString CustomName
        {
            get { return customName; }
            set { if (customName != value) MarkLivingObjectsDirty(); customName = value; }
        }
        NetString customGraphic;
        [ProtoMember(11)]
        public NetString CustomGraphic
        {
            get { return customGraphic; }
            set { if (customGraphic != value) MarkLivingObjectsDirty(); customGraphic = value; }
        }
        NetList learnedSkills;
        [ProtoMember(12)]
        public NetList LearnedSkills
        {
            get { return learnedSkills; }
            set { if (learnedSkills != value) MarkLivingObjectsDirty(); learnedSkills = value; }
        }
        NetList equipmentSkills;
        [ProtoMember(13)]
        public NetList EquipmentSkills
        {
            get { return equipmentSkills; }
            set { if (equipmentSkills != value) MarkLivingObjectsDirty(); equipmentSkills = value; }
        }
        NetString customInfo;
        [ProtoMember(14)]
        public NetString CustomInfo
        {
            get { return customInfo; }
            set { if (customInfo != value) MarkLivingObjectsDirty(); customInfo = value; }
        }
        NetString subraceName;
        [ProtoMember(15)]
        public NetString SubraceName
        {
            get { return subraceName; }
            set { if (subraceName != value) MarkLivingObjectsDirty(); subraceName = value; }
        }
        NetListInt itemsInSockets;
        [ProtoMember(16)]
        public NetListInt ItemsInSockets
        {
            get { return itemsInSockets; }
            set { if (itemsInSockets != value) MarkLivingObjectsDirty(); itemsInSockets = value; }
        }
        /// <summary>
        /// qol has no ProtoMember; it is a local cache filled by GetQoL.
        /// </summary>
        int qol;
        int mp;
        [ProtoMember(3)]
        public int Mp
        {
            get { return mp; }
            set { mp = value; }
        }

        protected List<SkillInstance> unvrappedLearnedSkills;
        protected List<SkillInstance> unvrappedEquipmentSkills;

        public ClientEntityCharacter() { }

        public ClientEntityCharacter(Thea2.Server.Character source)
        {
            Id = source.ID;
            // Sums the attribute iteration and the character iteration, so a change to either
            // changes this value, which ValueEqual checks.
            Iteration = source.attributes.iteration + source.iteration;
            DescriptionInfoID = DBDef.DescriptionInfoUtils.GetInfoID(source.subrace.Get().descriptionInfo);
            // -1 marks a character without a group.
            GroupOwner = source.group != null ? source.group.Get().ID : -1;
            Attributes = new ClientAttributes(source.attributes);
            Mp = source.GetCurentMP().ToInt();
            CustomName = new NetString(source.name);
            CustomGraphic = new NetString(source.graphic);
            SubraceName = new NetString(source.subrace.dbName);

            if (source.learnedSkills != null && source.learnedSkills.Count > 0)
            {
                List<NetType> skills = new List<NetType>();
                foreach (SkillInstance skill in source.learnedSkills)
                {
                    int counter = 0;
                    // A counter is sent only for skills with charges left and a charges-counter
                    // script. The script gets the skill, the server character and true, and
                    // returns the charges used per use. The counter is the remaining uses rounded
                    // up: 5 charges at 2 per use gives ceil(2.5) = 3. All other skills send 0.
                    if (skill.charges > 0 && skill.source.Get().chargesCounter != null && skill.source.Get().chargesCounter.script != null)
                    {
                        int perUse = (int)Globals.CallFunction(skill.source.Get().chargesCounter.script, new object[] { skill, source, true });
                        counter = Mathf.CeilToInt((float)skill.charges / (float)perUse);
                    }
                    skills.Add(new NetSkillData(skill.source.dbName, skill.level, counter, skill.GetDelayMultiplier()));
                }
                LearnedSkills = new NetList(skills);
            }

            if (source.effects != null && source.effects.Count > 0)
            {
                List<NetType> effects = new List<NetType>();
                foreach (SkillInstance effect in source.effects)
                {
                    int counter = 0;
                    if (effect.charges > 0 && effect.source.Get().chargesCounter != null && effect.source.Get().chargesCounter.script != null)
                    {
                        int perUse = (int)Globals.CallFunction(effect.source.Get().chargesCounter.script, new object[] { effect, source, true });
                        counter = Mathf.CeilToInt((float)effect.charges / (float)perUse);
                    }
                    effects.Add(new NetSkillData(effect.source.dbName, effect.level, counter, effect.GetDelayMultiplier()));
                }
                EffectsSkills = new NetList(effects);
            }

            if (source.equipmentEffects != null && source.equipmentEffects.Count > 0)
            {
                List<NetType> equipment = new List<NetType>();
                foreach (SkillInstance effect in source.equipmentEffects)
                {
                    // Equipment effects always send a counter of 0, and no charges script is run
                    // for them.
                    equipment.Add(new NetSkillData(effect.source.dbName, effect.level, 0, effect.GetDelayMultiplier()));
                }
                EquipmentSkills = new NetList(equipment);
            }

            CustomInfo = new NetString(source.privateStory);

            // Exactly seven entries are written, one per equipment index 0 to 6. An empty slot
            // stores -1, otherwise the equipped item's ID. GetEquipmentAt indexes this list by
            // slot number.
            List<int> sockets = new List<int>();
            for (int i = 0; i < 7; i++)
            {
                Thea2.Server.ItemCraftedEquipment eq = source.GetEquipment(i);
                if (eq == null)
                {
                    sockets.Add(-1);
                }
                else
                {
                    sockets.Add(eq.ID);
                }
            }
            ItemsInSockets = new NetListInt(sockets, 0);
            Level = source.level;
            Xp = source.Xp;
        }

        /// <summary>
        /// Two characters are value-equal only when both Id and Iteration match and the base
        /// comparison also succeeds. A character with the same Id but a newer Iteration compares
        /// unequal.
        /// </summary>
        public override bool ValueEqual<T>(T type)
        {
            if (type is ClientEntityCharacter)
            {
                ClientEntityCharacter other = type as ClientEntityCharacter;
                if (other.Id == Id && other.Iteration == Iteration)
                {
                    return base.ValueEqual(type);
                }
            }
            return false;
        }

        /// <summary>
        /// A custom name is returned as is, without localization; otherwise the description name is
        /// passed through Localization.Get.
        /// </summary>
        public override string GetName()
        {
            if (!NetType.IsNullOrEmpty(CustomName))
            {
                return CustomName.ToString();
            }
            return Thea2.General.Localization.Get(base.GetName(), true, null);
        }

        public override string GetGraphicName()
        {
            if (!NetType.IsNullOrEmpty(CustomGraphic))
            {
                return CustomGraphic.ToString();
            }
            return base.GetGraphicName();
        }

        public ClientEntityItem GetEquipmentAt(ClientGroupData group, DBDef.EInventorySlot slot)
        {
            // The slot enum is used directly as an index into ItemsInSockets. Only positive IDs
            // are looked up, so -1 and 0 both mean empty. The result is null when the ID is not in
            // the group or belongs to a non-item.
            int slotID = (int)slot;
            if (ItemsInSockets.value[slotID] > 0)
            {
                ClientEntity entity = group.Entities.Find(o => o.Id == ItemsInSockets.value[slotID]);
                return entity as ClientEntityItem;
            }
            return null;
        }

        /// <summary>
        /// Works like GetSkills, but restores only skill and level; the delay multiplier is not
        /// applied to these instances.
        /// </summary>
        public List<SkillInstance> GetLearnedSkills()
        {
            if (unvrappedLearnedSkills == null && !NetType.IsNullOrEmpty(LearnedSkills))
            {
                unvrappedLearnedSkills = new List<SkillInstance>();
                foreach (NetType entry in LearnedSkills.value)
                {
                    NetSkillData data = entry as NetSkillData;
                    DBDef.Skill skill = Globals.GetInstanceFromDB<DBDef.Skill>(data.dbRef);
                    unvrappedLearnedSkills.Add(SkillInstance.Instantiate(skill, data.level));
                }
            }
            return unvrappedLearnedSkills;
        }

        /// <summary>
        /// Rebuilt and cached the same way as GetLearnedSkills, with level only and no delay
        /// multiplier.
        /// </summary>
        public List<SkillInstance> GetEquipmentSkills()
        {
            if (unvrappedEquipmentSkills == null && !NetType.IsNullOrEmpty(EquipmentSkills))
            {
                unvrappedEquipmentSkills = new List<SkillInstance>();
                foreach (NetType entry in EquipmentSkills.value)
                {
                    NetSkillData data = entry as NetSkillData;
                    DBDef.Skill skill = Globals.GetInstanceFromDB<DBDef.Skill>(data.dbRef);
                    unvrappedEquipmentSkills.Add(SkillInstance.Instantiate(skill, data.level));
                }
            }
            return unvrappedEquipmentSkills;
        }

        /// <summary>
        /// Selects by Owner, so it returns every item this character owns in the group, whether
        /// socketed or not.
        /// </summary>
        public List<ClientEntity> GetEquipment(ClientGroupData g)
        {
            return g.Entities.FindAll(o => o is ClientEntityItem && (o as ClientEntityItem).Owner == Id);
        }

        public FInt TotalCarryLimit()
        {
            return GetAttribute(DBDef.TAG.PERSONAL_CARRY_LIMIT);
        }

        public FInt TotalGroupCarryLimit()
        {
            return GetAttribute(DBDef.TAG.GROUP_CARRY_LIMIT);
        }

        /// <summary>
        /// Returns zero when the group has no entity list; otherwise it weighs that list.
        /// </summary>
        public FInt TotalWeight(ClientGroupData g)
        {
            if (g.Entities != null)
            {
                return TotalWeight(g.Entities);
            }
            return FInt.ZERO;
        }

        /// <summary>
        /// Adds Weight times Count for each item owned by this character, so a stack of 3 items
        /// weighing 2 each adds 6. Characters and items of other owners are skipped.
        /// </summary>
        public FInt TotalWeight(List<ClientEntity> groupItems)
        {
            FInt total = FInt.ZERO;
            if (groupItems == null) return total;

            foreach (ClientEntity entity in groupItems)
            {
                if (entity is ClientEntityItem)
                {
                    ClientEntityItem item = entity as ClientEntityItem;
                    if (item.Owner == Id)
                    {
                        total += item.Weight * item.Count;
                    }
                }
            }
            return total;
        }

        /// <summary>
        /// Current over maximum as floats, for example 30 of 40 gives 0.75. A maximum of 0 gives
        /// Infinity or NaN rather than an exception.
        /// </summary>
        public float GetPHYSICAL_01()
        {
            return (float)GetPHYSICAL_HP() / (float)GetMAX_PHYSICAL_HP();
        }

        public int GetPHYSICAL_HP()
        {
            return GetAttribute(DBDef.TAG.HEALTH_PHYSICAL).ToInt();
        }

        public int GetMAX_PHYSICAL_HP()
        {
            return GetAttribute(DBDef.TAG.MAX_HEALTH_PHYSICAL).ToInt();
        }

        /// <summary>
        /// Same ratio as the physical one, using the mental attributes, for example 10 of 20 gives
        /// 0.5.
        /// </summary>
        public float GetMENTAL_01()
        {
            return (float)GetMENTAL_HP() / (float)GetMAX_MENTAL_HP();
        }

        public int GetMENTAL_HP()
        {
            return GetAttribute(DBDef.TAG.HEALTH_MENTAL).ToInt();
        }

        public int GetMAX_MENTAL_HP()
        {
            return GetAttribute(DBDef.TAG.MAX_HEALTH_MENTAL).ToInt();
        }

        /// <summary>
        /// Same ratio again for the spirit attributes.
        /// </summary>
        public float GetSPIRIT_01()
        {
            return (float)GetSPIRIT_HP() / (float)GetMAX_SPIRIT_HP();
        }

        public int GetSPIRIT_HP()
        {
            return GetAttribute(DBDef.TAG.HEALTH_SPIRIT).ToInt();
        }

        public int GetMAX_SPIRIT_HP()
        {
            return GetAttribute(DBDef.TAG.MAX_HEALTH_SPIRIT).ToInt();
        }

        public int GetQoL()
        {
            // Only a positive morale is cached, so a value of 0 or below is read from the
            // attributes again on every call.
            if (qol > 0) return qol;
            qol = GetAttribute(DBDef.TAG.MORALE).ToInt();
            return qol;
        }

        /// <summary>
        /// Uses only the Id, so attribute or skill changes on a character do not change its hash,
        /// unlike the base entity hash.
        /// </summary>
        public override MHHash Get_MHHash()
        {
            return new MHHash((long)Id);
        }
    }
}
