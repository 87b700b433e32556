using System;
using System.Collections.Generic;
using DBDef;
using PrinoVio;
using Thea2;
using Thea2.Common;
using Thea2.General;
using Thea2.Server;
using UnityEngine;

namespace GameScript
{
    /// <summary>
    /// Collects the attribute changes that passive subskills make while a character's final
    /// attributes are worked out. A passive subskill's activation script (a "WAct_" script named by
    /// the database) is called as (InterpolatedSkillAttributes, SkillInstance, Subskill, Character,
    /// AttributeChanges) and reports its changes here. It must read base values (GetBase), since
    /// the final values are the ones being built.
    /// Final value of a tag = (base + all flat changes) x all percentage changes.
    /// </summary>
    public class AttributeChanges
    {
        /// <summary>
        /// Description id of the skill (or of the item carrying it) that is being applied.
        /// </summary>
        internal long source = -1;
        internal readonly List<Multitype<long, Tag, FInt, bool>> entries = new List<Multitype<long, Tag, FInt, bool>>();
        readonly Attributes attributes;

        internal AttributeChanges(Attributes attributes)
        {
            this.attributes = attributes;
        }

        /// <summary>
        /// Adds a flat amount to the tag.
        /// </summary>
        public void Add(Tag tag, FInt amount)
        {
            if (tag == null || amount == FInt.ZERO)
            {
                return;
            }
            entries.Add(new Multitype<long, Tag, FInt, bool>(source, tag, amount, false));
        }

        /// <summary>
        /// Scales the tag by a percentage: 150 multiplies by 1.5, 80 by 0.8.
        /// </summary>
        public void Multiply(Tag tag, FInt percent)
        {
            if (tag == null)
            {
                return;
            }
            entries.Add(new Multitype<long, Tag, FInt, bool>(source, tag, percent, true));
        }

        public FInt GetBase(Tag tag)
        {
            return attributes.GetBase(tag);
        }
    }

    /// <summary>
    /// Final attributes of characters and items, the attributes of groups, and the step after a
    /// character is created.
    /// </summary>
    public class AttributeScripts : ScriptBase
    {
        /// <summary>
        /// Workers one task of a group may take, before group passives of its items (buildings)
        /// add to it.
        /// </summary>
        public const int BaseWorkersPerTask = 3;

        /// <summary>
        /// Hexes around a camp or settlement that its gatherers reach, before group passives add
        /// to it.
        /// </summary>
        public const int BaseGatheringRange = 1;

        [ThreadStatic]
        static HashSet<Attributes> inProcessing;

        static readonly HashSet<string> reportedMissing = new HashSet<string>();

        /// <summary>
        /// Rebuilds the final attributes from the base ones. An item's final values equal its base
        /// values. A character's also take the changes of the passive subskills of its learned,
        /// effect and equipment skills (each subskill's trigger script, when it names one, decides
        /// whether it applies). For characters the health maxima are then stored and health scaled
        /// to them, and the carry limit is updated. Returns the change log (source description id,
        /// tag, amount, percentage) when asked for, otherwise null.
        /// </summary>
        [Script(null)]
        public static List<Multitype<long, Tag, FInt, bool>> AttributesProcessing(Attributes attributes, Character character, bool produceLog)
        {
            if (attributes == null)
            {
                return null;
            }
            if (inProcessing == null)
            {
                inProcessing = new HashSet<Attributes>();
            }
            if (inProcessing.Contains(attributes))
            {
                // A script read final values while they are built: it gets the previous ones.
                attributes.ClearDirty();
                return null;
            }
            inProcessing.Add(attributes);
            bool done = false;
            try
            {
                var log = Process(attributes, character, produceLog);
                done = true;
                return log;
            }
            finally
            {
                // After a failure too, so that reading the (previous) final values does not call
                // the processing again and again.
                if (!done)
                {
                    attributes.ClearDirty();
                }
                inProcessing.Remove(attributes);
            }
        }

        static List<Multitype<long, Tag, FInt, bool>> Process(Attributes attributes, Character character, bool produceLog)
        {
            var final = new NetDictionary<DBReference<Tag>, FInt>();
            if (attributes.baseAttributes != null)
            {
                foreach (KeyValuePair<DBReference<Tag>, FInt> pair in attributes.baseAttributes.GetDict())
                {
                    if (!DBRef.Valid(pair.Key))
                    {
                        continue;
                    }
                    final[pair.Key] = pair.Value;
                }
            }

            var changes = new AttributeChanges(attributes);
            if (character != null)
            {
                CollectPassives(character, character.learnedSkills, changes, produceLog);
                CollectPassives(character, character.effects, changes, produceLog);
                CollectPassives(character, character.equipmentEffects, changes, produceLog);
            }

            var flat = new Dictionary<Tag, FInt>();
            var scale = new Dictionary<Tag, float>();
            var order = new List<Tag>();
            foreach (var change in changes.entries)
            {
                Tag tag = change.t1;
                if (!order.Contains(tag))
                {
                    order.Add(tag);
                }
                if (change.t3)
                {
                    float s = scale.ContainsKey(tag) ? scale[tag] : 1f;
                    scale[tag] = s * change.t2.ToFloat() * 0.01f;
                }
                else
                {
                    flat[tag] = (flat.ContainsKey(tag) ? flat[tag] : FInt.ZERO) + change.t2;
                }
            }
            foreach (Tag tag in order)
            {
                FInt value = final[tag];
                if (flat.ContainsKey(tag))
                {
                    value += flat[tag];
                }
                if (scale.ContainsKey(tag))
                {
                    value = value * scale[tag];
                }
                final[tag] = value;
            }
            final.SubmitChanges();

            attributes.finalAttributes = final;

            if (character != null)
            {
                // A new character has no maxima yet, so there is no health ratio to keep.
                if (character.maxPHP.ToInt() == 0)
                {
                    character.maxPHP = ValueOf(final, TAG.MAX_HEALTH_PHYSICAL);
                }
                if (character.maxMHP.ToInt() == 0)
                {
                    character.maxMHP = ValueOf(final, TAG.MAX_HEALTH_MENTAL);
                }
                if (character.maxSHP.ToInt() == 0)
                {
                    character.maxSHP = ValueOf(final, TAG.MAX_HEALTH_SPIRIT);
                }
                attributes.ClampAndScaleHP();
            }

            attributes.ClearDirty();

            // Last, because a changed limit can add or remove the overencumbered effect, which
            // marks the attributes dirty again for the next read.
            if (character != null && character.group != null && character.group.Get() != null)
            {
                character.MaxCarry = ValueOf(final, TAG.PERSONAL_CARRY_LIMIT);
            }

            if (!produceLog)
            {
                return null;
            }
            return new List<Multitype<long, Tag, FInt, bool>>(changes.entries);
        }

        /// <summary>
        /// Zero for a tag the database lacks.
        /// </summary>
        static FInt ValueOf(NetDictionary<DBReference<Tag>, FInt> values, TAG t)
        {
            Tag tag = (Tag)t;
            if (tag == null || values == null)
            {
                return FInt.ZERO;
            }
            return values[tag];
        }

        static FInt FinalOf(Attributes attributes, Tag tag)
        {
            if (tag == null || attributes == null)
            {
                return FInt.ZERO;
            }
            return attributes.GetFinal(tag);
        }

        static void CollectPassives(Character character, List<SkillInstance> skills, AttributeChanges changes, bool withSource)
        {
            if (skills == null)
            {
                return;
            }
            foreach (SkillInstance si in new List<SkillInstance>(skills))
            {
                Skill skill = si == null || si.source == null ? null : si.source.Get();
                if (skill == null || skill.skillSubskills == null)
                {
                    continue;
                }
                // Only the log shows the source, and finding its id searches the descriptions.
                changes.source = withSource ? SourceID(si, skill) : -1L;
                foreach (Subskill ss in skill.skillSubskills)
                {
                    if (ss == null || ss.trigger == null || ss.trigger.triggerGroup != ETriggerGroupType.Passive)
                    {
                        continue;
                    }
                    var isa = si.GetCurrentSkillAttributes()[ss, true];
                    if (ss.trigger.script != null && !string.IsNullOrEmpty(ss.trigger.script.scriptName))
                    {
                        if (!IsRegistered(ss.trigger.script.scriptName))
                        {
                            continue;
                        }
                        object applies = Globals.CallFunction(ss.trigger.script, isa, si, ss, character);
                        if (!(applies is bool) || !(bool)applies)
                        {
                            continue;
                        }
                    }
                    if (ss.activation == null || string.IsNullOrEmpty(ss.activation.scriptName) || !IsRegistered(ss.activation.scriptName))
                    {
                        continue;
                    }
                    Globals.CallFunction(ss.activation, isa, si, ss, character, changes);
                }
            }
        }

        /// <summary>
        /// Equipment skills are credited to their item, other skills to themselves.
        /// </summary>
        static long SourceID(SkillInstance si, Skill skill)
        {
            DescriptionInfo di = null;
            if (si.skillItemSource != null && si.skillItemSource.Get() != null)
            {
                di = si.skillItemSource.Get().GetDescriptionInfo();
            }
            if (di == null)
            {
                di = skill.descriptionInfo;
            }
            if (di == null)
            {
                return -1L;
            }
            bool custom = DescriptionInfoUtils.customDIdictionary != null && DescriptionInfoUtils.customDIdictionary.ContainsKey(di);
            if (!custom && Globals.GetTypeInstancesDictionaryFromDB_ByType(typeof(DescriptionInfo)) == null)
            {
                return -1L;
            }
            return di.GetInfoID();
        }

        /// <summary>
        /// A script the database names but the library lacks is reported once and skipped.
        /// </summary>
        static bool IsRegistered(string scriptName)
        {
            if (Globals.GetFunction(scriptName) != null)
            {
                return true;
            }
            lock (reportedMissing)
            {
                if (reportedMissing.Add(scriptName))
                {
                    Debug.LogWarning("Script " + scriptName + " is not in the script library, the subskills using it are skipped");
                }
            }
            return false;
        }

        /// <summary>
        /// Works out the group's values from its members and items: land movement (the slowest
        /// member sets both the maximum and, for groups that move their members on land, the
        /// current points), sight (the best member's day or night range, by the world's time, plus
        /// the sight bonus), sea movement and sea carry (the best ship among the items, whose sea
        /// movement the best member's bonus raises), task workers and gathering range from their
        /// base values, and challenge ranks of player groups. Group passive subskills of the items
        /// ("GAct_" scripts, called as (CountEntityBase, InterpolatedSkillAttributes, Group) once
        /// per item of the stack) then add to these before sight is summed up.
        /// </summary>
        [Script(null)]
        public static void UpdateGroupAttributes(Thea2.Server.Group group, GameInstance game)
        {
            if (group == null)
            {
                return;
            }

            Tag nightTag = (Tag)TAG.NIGHT;
            bool night = nightTag != null && game != null && game.sharedAttributes != null && game.sharedAttributes.GetBase(nightTag) > FInt.ZERO;
            Tag sightTag = night ? (Tag)TAG.RANGE_OF_SIGHT_NIGHT : (Tag)TAG.RANGE_OF_SIGHT_DAY;
            Tag seaTag = (Tag)TAG.SEA_MOVEMENT_RANGE;

            var members = new List<Character>();
            if (group.characters != null)
            {
                foreach (EntityReference<Character> r in group.characters)
                {
                    Character c = r == null ? null : r.Get();
                    if (c != null)
                    {
                        members.Add(c);
                    }
                }
            }

            FInt maxMp = FInt.ZERO;
            FInt curMp = FInt.ZERO;
            FInt sight = FInt.ZERO;
            FInt seaBonus = FInt.ZERO;
            for (int i = 0; i < members.Count; i++)
            {
                Character c = members[i];
                c.attributes.GetFinalDictionary(false);
                c.UpdateMaxMP();
                maxMp = i == 0 ? c.GetMaxMP() : FInt.Min(maxMp, c.GetMaxMP());
                curMp = i == 0 ? c.GetCurentMP() : FInt.Min(curMp, c.GetCurentMP());
                sight = FInt.Max(sight, FinalOf(c.attributes, sightTag));
                seaBonus = FInt.Max(seaBonus, FinalOf(c.attributes, seaTag));
            }
            group.maxMp = maxMp;
            if (members.Count > 0 && group.ownerID >= 0 && World.IsLand(group.position))
            {
                group.mp = curMp;
            }

            FInt shipRange = FInt.ZERO;
            FInt shipCarry = FInt.ZERO;
            if (group.items != null)
            {
                foreach (CountEntityBase ceb in group.items)
                {
                    ItemBase item = ceb == null ? null : ceb.GetItem();
                    if (item == null || item.attributes == null)
                    {
                        continue;
                    }
                    FInt range = FinalOf(item.attributes, seaTag);
                    if (range > shipRange)
                    {
                        shipRange = range;
                        shipCarry = FinalOf(item.attributes, (Tag)TAG.GROUP_CARRY_LIMIT);
                    }
                }
            }
            group.seaMaxMP = shipRange + seaBonus;
            group.seaCarryLimit = shipCarry;

            group.gatheringRange = new FInt(BaseGatheringRange);
            group.maxGatheringWorkersPerTask = new FInt(BaseWorkersPerTask);
            group.maxCraftingWorkersPerTask = new FInt(BaseWorkersPerTask);
            group.maxResearchWorkersPerTask = new FInt(BaseWorkersPerTask);
            group.maxRitualsWorkersPerTask = new FInt(BaseWorkersPerTask);
            group.viewRangeBonus = FInt.ZERO;

            ApplyGroupPassives(group);

            group.viewRadius = sight + group.viewRangeBonus;

            if (group.ownerID > 0 && members.Count > 0)
            {
                group.pRank = GameplayUtils.GetGroupStrength(EChallengeType.TypePhysical, group.characters);
                group.mRank = GameplayUtils.GetGroupStrength(EChallengeType.TypeMental, group.characters);
                group.sRank = GameplayUtils.GetGroupStrength(EChallengeType.TypeSpirit, group.characters);
            }

            group.iteration++;
            group.attributesDirty = false;
        }

        static void ApplyGroupPassives(Thea2.Server.Group group)
        {
            if (group.items == null)
            {
                return;
            }
            foreach (CountEntityBase ceb in new List<CountEntityBase>(group.items))
            {
                ItemBase item = ceb == null ? null : ceb.GetItem();
                SkillInstance si = item == null ? null : item.skill;
                Skill skill = si == null || si.source == null ? null : si.source.Get();
                if (skill == null || skill.skillSubskills == null)
                {
                    continue;
                }
                foreach (Subskill ss in skill.skillSubskills)
                {
                    if (ss == null || ss.trigger == null || ss.trigger.triggerGroup != ETriggerGroupType.GroupPassive)
                    {
                        continue;
                    }
                    if (ss.activation == null || string.IsNullOrEmpty(ss.activation.scriptName) || !IsRegistered(ss.activation.scriptName))
                    {
                        continue;
                    }
                    var isa = si.GetCurrentSkillAttributes()[ss, true];
                    for (int i = 0; i < ceb.count; i++)
                    {
                        Globals.CallFunction(ss.activation, ceb, isa, group);
                    }
                }
            }
        }

        /// <summary>
        /// Runs once a new character has its race values and skills, before it levels up and gets
        /// equipment: its final attributes are worked out, which stores its health maxima, movement
        /// and carry limit, and its morale effect is set to match its starting morale.
        /// </summary>
        [Script(null)]
        public static void PostCreateCharacter(Character character)
        {
            if (character == null || character.attributes == null)
            {
                return;
            }
            character.attributes.GetFinalDictionary(false);
            character.UpdateQoLSkill();
        }
    }
}
