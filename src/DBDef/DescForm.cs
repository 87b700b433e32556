/*
 * Defines the record classes for database entries and the Prototype attribute that labels their
 * fields. Each record derives from DBClass and marks its fields with Prototype, giving an entry
 * name, an enum flag and a required flag. Each record also has a pair of cast operators that look
 * up a stored instance by enum key or by name through Globals.GetInstanceFromDB. Array fields are
 * filled by Set_ methods named after the field's Prototype name, each converting a List<object>
 * one element at a time. DBClass holds the dbName that its Enum comparison operator matches
 * against DBHelpers.GetDBName.
 */
using System.Collections.Generic;
using UnityEngine;
using PrinoVio;
using Thea2.Common;
using System;
using DBDef;
using Thea2.Client;

namespace DBDef
{
    /// <summary>
    /// Applies to fields only. It carries the entry name, whether the value is an enum and whether
    /// the entry is required. Each Set_ method below is named Set_ plus the Prototype name of the
    /// array it fills, for example Set_TagType for Prototype("TagType").
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class Prototype : Attribute
    {
        public string name;
        public bool isEnum;
        public bool required;
        /// <summary>
        /// The two-argument form always leaves isEnum false. Enum-valued fields in this file, such
        /// as CheckMethod, TagType and Requirement, use the three-argument form with isEnum true.
        /// </summary>
        public Prototype(string name, bool required)
        {
            this.name = name;
            this.isEnum = false;
            this.required = required;
        }
        public Prototype(string name, bool isEnum, bool required)
        {
            this.name = name;
            this.isEnum = isEnum;
            this.required = required;
        }
    }

    /// <summary>
    /// Base of every record class here. dbName is the only state it holds, and both ToString and
    /// the Enum comparison read it.
    /// </summary>
    public class DBClass
    {
        /// <summary>
        /// Key of the record. The == operator compares it by string equality with
        /// DBHelpers.GetDBName of an enum value.
        /// </summary>
        public string dbName;

        public override string ToString()
        {
            return "DBClass:" + dbName;
        }

        /// <summary>
        /// A record equals an enum key when it is the record stored under that key, e.g. a Tag
        /// named "TAG-WINTER" equals TAG.WINTER. Against null it compares by reference, so
        /// "record == null" keeps its usual meaning.
        /// </summary>
        public static bool operator ==(DBClass a, Enum b)
        {
            if ((object)b == null)
                return (object)a == null;
            return (object)a != null && a.dbName == DBHelpers.GetDBName(b);
        }

        /// <summary>
        /// Defined as the negation of ==, so both operators always agree. For example, a null
        /// record compared with a non-null key gives == false and != true.
        /// </summary>
        public static bool operator !=(DBClass a, Enum b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Returns null unless a subclass overrides it, so callers must handle a null result.
        /// </summary>
        public virtual DescriptionInfo GetDI()
        {
            return null;
        }
    }

    /// <summary>
    /// Shared text record. name and description are marked required and iconName is optional.
    /// TagUtils passes iconName to AssetManager.GetTexture to pick a texture from the Tags atlas.
    /// </summary>
    public class DescriptionInfo : DBClass
    {
        [Prototype("Name", false, true)]
        public string name;
        [Prototype("Description", false, true)]
        public string description;
        [Prototype("IconName", false, false)]
        public string iconName;


        /// <summary>
        /// Both explicit casts fetch the stored DescriptionInfo through Globals.GetInstanceFromDB,
        /// by enum key or by name string. Every record class below repeats this pair with its own
        /// type as the generic argument.
        /// </summary>
        public static explicit operator DescriptionInfo(Enum e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<DescriptionInfo>(e);
        }
        public static explicit operator DescriptionInfo(string e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<DescriptionInfo>(e);
        }
    }

    /// <summary>
    /// Pairs a Tag with a float amount. TagUtils.FactoryCountedTag builds instances directly with
    /// new, which leaves dbName null.
    /// </summary>
    public class CountedTag : DBClass
    {
        [Prototype("Amount", false, true)]
        public float amount;

        [Prototype("Tag", false, true)]
        public Tag tag;

        public static explicit operator CountedTag(Enum e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<CountedTag>(e);
        }
        public static explicit operator CountedTag(string e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<CountedTag>(e);
        }
    }

    /// <summary>
    /// Holds a required tag count for one Tag, together with an array of EquationDifferenceType
    /// check methods.
    /// </summary>
    public class ConformanceTagCount : DBClass
    {
        [Prototype("NeededTagCount", false, true)]
        public int neededTagCount;

        [Prototype("Tag", false, true)]
        public Tag tag;

        [Prototype("CheckMethod", true, true)]
        public EquationDifferenceType[] checkMethods;

        public static explicit operator ConformanceTagCount(Enum e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<ConformanceTagCount>(e);
        }
        public static explicit operator ConformanceTagCount(string e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<ConformanceTagCount>(e);
        }

        /// <summary>
        /// Each element is unboxed to EquationDifferenceType, so every item must be a boxed value
        /// of that enum; an item of any other type throws InvalidCastException. A null or empty
        /// list returns early and leaves checkMethods unchanged, which is null unless it was set
        /// earlier.
        /// </summary>
        public void Set_CheckMethod(List<object> list)
		{
            if (list == null || list.Count == 0)
                return;
            // A non-empty list always replaces the array with a new one of exactly list.Count
            // entries. Earlier contents are not merged in.
            checkMethods = new EquationDifferenceType[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                checkMethods[i] = (EquationDifferenceType)list[i];
            }
        }
    }

    /// <summary>
    /// Float minimum and maximum, both marked required. The values are stored exactly as given.
    /// </summary>
    public class FloatingRange : DBClass
    {
        [Prototype("MinimumCount", false, true)]
        public float minimumCount;

        [Prototype("MaximumCount", false, true)]
        public float maximumCount;

        public static explicit operator FloatingRange(Enum e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<FloatingRange>(e);
        }
        public static explicit operator FloatingRange(string e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<FloatingRange>(e);
        }
    }

    /// <summary>
    /// Integer counterpart of FloatingRange. CountedMembers uses it for both its member count and
    /// its level range.
    /// </summary>
    public class IntRange : DBClass
    {
        [Prototype("MinimumCount", false, true)]
        public int minimumCount;

        [Prototype("MaximumCount", false, true)]
        public int maximumCount;

        public static explicit operator IntRange(Enum e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<IntRange>(e);
        }
        public static explicit operator IntRange(string e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<IntRange>(e);
        }
    }

    public class ResourceChance : DBClass
    {
        [Prototype("ChanceToSpawn", false, true)]
        public float chanceToSpawn;

        [Prototype("Resource", false, true)]
        public Resource resource;

        public static explicit operator ResourceChance(Enum e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<ResourceChance>(e);
        }
        public static explicit operator ResourceChance(string e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<ResourceChance>(e);
        }
    }

    /// <summary>
    /// terrain is optional and may stay null. requirement is a required enum value of type
    /// EScopeType.
    /// </summary>
    public class SpawnTerrain : DBClass
    {
        [Prototype("Terrain", false, false)]
        public Terrain terrain;

        [Prototype("Requirement", true, true)]
        public EScopeType requirement;

        public static explicit operator SpawnTerrain(Enum e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<SpawnTerrain>(e);
        }
        public static explicit operator SpawnTerrain(string e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<SpawnTerrain>(e);
        }
    }

    /// <summary>
    /// membersLevelRange is marked optional, so code that reads it must allow for null.
    /// membersCount is required.
    /// </summary>
    public class CountedMembers : DBClass
    {
        [Prototype("MemberSubrace", false, true)]
        public Subrace membersSubrace;

        [Prototype("MemberCount", false, true)]
        public IntRange membersCount;

        [Prototype("MembersLevelRange", false, false)]
        public IntRange membersLevelRange;

        public static explicit operator CountedMembers(Enum e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<CountedMembers>(e);
        }
        public static explicit operator CountedMembers(string e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<CountedMembers>(e);
        }
    }

    public class ResLifeCycle : DBClass
    {
        [Prototype("RSeasonGrowPercent", false, true)]
        public float hSeasonGrowPercent;

        [Prototype("DSeasonKillPercent", false, false)]
        public int dSeasonKillPercent;

        [Prototype("RegenerationSeason", false, true)]
        public Tag regenerationSeason;

        [Prototype("DeadSeason", false, true)]
        public Tag deadSeason;

        public static explicit operator ResLifeCycle(Enum e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<ResLifeCycle>(e);
        }
        public static explicit operator ResLifeCycle(string e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<ResLifeCycle>(e);
        }
    }

    /// <summary>
    /// domain is a required Tag. defTrait is optional and may be null.
    /// </summary>
    public class CardSlot : DBClass
    {
        [Prototype("Domain", false, true)]
        public Tag domain;

        [Prototype("DefTrait", false, false)]
        public Trait defTrait;

        public static explicit operator CardSlot(Enum e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<CardSlot>(e);
        }
        public static explicit operator CardSlot(string e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<CardSlot>(e);
        }
    }

    /// <summary>
    /// TagUtils.IsSkillUsingDelay reads triggerGroup from a subskill's Trigger to decide whether
    /// that skill uses a delay.
    /// </summary>
    public class Trigger : DBClass
    {
        [Prototype("RequiredToBeInFrontline", false, true)]
        public bool requiredToBeInFrontline;

        [Prototype("RequiredToBeInBackline", false, true)]
        public bool requiredToBeInBackline;

        [Prototype("Priority", false, true)]
        public int priority;

        [Prototype("TriggerGroup", false, true)]
        public ETriggerGroupType triggerGroup;

        [Prototype("TriggerScript", false, true)]
        public Script script;

        public static explicit operator Trigger(Enum e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<Trigger>(e);
        }
        public static explicit operator Trigger(string e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<Trigger>(e);
        }
    }

    /// <summary>
    /// Tag is the record that TAG enum values resolve to. It can have several tag types and several
    /// parent tags.
    /// </summary>
    public class Tag : DBClass
    {
        [Prototype("Visible", false, true)]
        public bool visible;

        [Prototype("Listed", false, false)]
        public bool listed;

        [Prototype("UseCount", false, false)]
        public bool useCount;

        [Prototype("Data", false, false)]
        public float data;

        [Prototype("DescriptionInfo", false, false)]
        public DescriptionInfo descriptionInfo;

        [Prototype("TagType", true, true)]
        public ETagType[] tagTypes;

        [Prototype("Parent", false, false)]
        public Tag[] parents;

        /// <summary>
        /// Unlike most record classes here, both casts are implicit. A TAG value or a name string
        /// can therefore be passed wherever a Tag is expected, with no cast written.
        /// </summary>
        public static implicit operator Tag(Enum e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<Tag>(e);
        }
        public static implicit operator Tag(string e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<Tag>(e);
        }

        /// <summary>
        /// Unboxes each element to ETagType, so an item of any other type throws
        /// InvalidCastException. A null or empty list leaves tagTypes unchanged.
        /// </summary>
        public void Set_TagType(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            tagTypes = new ETagType[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                tagTypes[i] = (ETagType)list[i];
            }
        }
        /// <summary>
        /// A null or empty list leaves parents unchanged. Otherwise the old array is replaced by a
        /// new one of the list's length.
        /// </summary>
        public void Set_Parent(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            parents = new Tag[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // as yields null for an element that is not a Tag, so the array keeps the list's
                // length and holds null at that index. Terrain and Biome use the same pattern.
                parents[i] = list[i] as Tag;
            }
        }
    }

    /// <summary>
    /// Every field is marked optional. The resource chances and the tags are filled by the two Set_
    /// methods below.
    /// </summary>
    public class Terrain : DBClass
    {
        [Prototype("MovementCost", false, false)]
        public int movementCost;

        [Prototype("ID", false, false)]
        public string ID;

        [Prototype("DescriptionInfo", false, false)]
        public DescriptionInfo descriptionInfo;

        [Prototype("ResourcesSpawnChance", false, false)]
        public ResourceChance[] resourcesSpawnChance;

        [Prototype("Tag", false, false)]
        public Tag[] tags;

        public static explicit operator Terrain(Enum e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<Terrain>(e);
        }
        public static explicit operator Terrain(string e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<Terrain>(e);
        }

        /// <summary>
        /// A null or empty list leaves resourcesSpawnChance unchanged. An element that is not a
        /// ResourceChance becomes a null entry.
        /// </summary>
        public void Set_ResourcesSpawnChance(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            resourcesSpawnChance = new ResourceChance[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                resourcesSpawnChance[i] = list[i] as ResourceChance;
            }
        }
        public void Set_Tag(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            tags = new Tag[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                tags[i] = list[i] as Tag;
            }
        }
    }

    /// <summary>
    /// The six terrain DescriptionInfo fields are marked required. The faction and settlement
    /// arrays are optional and stay null unless their Set_ method receives a non-empty list.
    /// </summary>
    public class Biome : DBClass
    {
        [Prototype("Name", false, true)]
        public string name;

        [Prototype("X", false, true)]
        public float xOffset;

        [Prototype("Y", false, true)]
        public float yOffset;

        [Prototype("MinDiff", false, true)]
        public int minDiff;

        [Prototype("MaxDiff", false, true)]
        public int maxDiff;

        [Prototype("FactionRequired", false, false)]
        public Faction[] factionsRequired;

        [Prototype("FactionOptional", false, false)]
        public Faction[] factionsOptional;

        [Prototype("FactionRogue", false, false)]
        public Faction[] factionsRogue;

        [Prototype("SeaFactionRogue", false, false)]
        public Faction[] seaFactionsSeaRogue;

        [Prototype("Settlement", false, false)]
        public Settlement[] settlements;

        [Prototype("AMountain", false, true)]
        public DescriptionInfo aMountain;

        [Prototype("AHill", false, true)]
        public DescriptionInfo aHill;

        [Prototype("ASwamp", false, true)]
        public DescriptionInfo aSwamp;

        [Prototype("APlains", false, true)]
        public DescriptionInfo aPlains;

        [Prototype("ADesert", false, true)]
        public DescriptionInfo aDesert;

        [Prototype("AForest", false, true)]
        public DescriptionInfo aForest;

        public static explicit operator Biome(Enum e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<Biome>(e);
        }
        /// <summary>
        /// The name cast is implicit while the enum cast is explicit, so a string converts to a
        /// Biome with no cast written.
        /// </summary>
        public static implicit operator Biome(string e)
        {
            return Thea2.Common.Globals.GetInstanceFromDB<Biome>(e);
        }

        /// <summary>
        /// All five Set_ methods of Biome follow one rule. A null or empty list keeps the current
        /// array; any other list replaces it with a new array of the same length, and items of the
        /// wrong type become null.
        /// </summary>
        public void Set_FactionRequired(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            factionsRequired = new Faction[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                factionsRequired[i] = list[i] as Faction;
            }
        }
        public void Set_FactionOptional(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            factionsOptional = new Faction[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                factionsOptional[i] = list[i] as Faction;
            }
        }
        public void Set_FactionRogue(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            factionsRogue = new Faction[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                factionsRogue[i] = list[i] as Faction;
            }
        }
        public void Set_SeaFactionRogue(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            seaFactionsSeaRogue = new Faction[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                seaFactionsSeaRogue[i] = list[i] as Faction;
            }
        }
        public void Set_Settlement(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            settlements = new Settlement[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                settlements[i] = list[i] as Settlement;
            }
        }
    }
}
