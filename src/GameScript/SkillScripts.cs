using System;
using System.Collections.Generic;
using System.Reflection;
using DBDef;
using PrinoVio;
using Thea2;
using Thea2.Common;
using Thea2.General;
using UnityEngine;

namespace GameScript
{
    /// <summary>
    /// Skill power and the procedural skills that item recipes with a generator offer.
    ///
    /// A generator is the RecipeAttributes record whose RelatedRecipe is the item recipe and
    /// whose SubskillCollection lists subskills per essence quality and essence. A generated
    /// skill is built from one main subskill that fits the item's first essence, plus the
    /// record's AdditionalSubskillsCount subskills that fit its second essence. It is not in the
    /// database: its dbName is a 14 digit marker from which the same skill is rebuilt anywhere
    /// (Globals.GetInstanceFromDB falls back to ProceduralDBHub, which calls
    /// GetSkillByProceduralIDMarker). Its subskills are copies named with one more leading digit
    /// (their position, from 1), and skill and subskills register their descriptions under those
    /// numbers, so DescriptionInfoUtils finds them by id.
    ///
    /// Marker digits: 1 | RRR generator (index among RecipeAttributes) | EE first essence | FF
    /// second essence (index among essence tags) | CCC main subskill choice | VVV variant.
    /// </summary>
    public class SkillScripts : ScriptBase
    {
        const int MaxSubskills = 9;

        static readonly Dictionary<long, Skill> generated = new Dictionary<long, Skill>();

        #region Power

        /// <summary>
        /// Power of a skill instance at its level: the sum over its subskills of each subskill's
        /// power in the strongest of its challenge types (without a character's attributes). Each
        /// subskill's share is also kept in its interpolated attributes.
        /// </summary>
        [Script(null)]
        public static void CalculateSkillPower(SkillInstance si)
        {
            if (si == null)
            {
                return;
            }
            Skill skill = si.source == null ? null : si.source.Get();
            if (skill == null || skill.skillSubskills == null)
            {
                si.SetPower(0f);
                return;
            }

            var attributes = si.GetCurrentSkillAttributes();
            float total = 0f;
            foreach (Subskill ss in skill.skillSubskills)
            {
                if (ss == null)
                {
                    continue;
                }
                float best = 0f;
                // Without a main attribute the power comes from the essence cost, which a skill
                // without essences does not have.
                bool computable = skill.baseEssence != null || si.GetGeneralMainTag(ss) != null;
                if (computable)
                {
                    if (ss.challengeTypes == null || ss.challengeTypes.Length == 0)
                    {
                        best = GameplayUtils.GetSubskillPower(si, skill, ss, EChallengeType.TypePhysical, FInt.ONE, false).ToFloat();
                    }
                    else
                    {
                        foreach (EChallengeType type in ss.challengeTypes)
                        {
                            best = Mathf.Max(best, GameplayUtils.GetSubskillPower(si, skill, ss, type, FInt.ONE, false).ToFloat());
                        }
                    }
                }
                if (attributes != null && attributes.ContainsKey(ss) && attributes[ss] != null)
                {
                    attributes[ss].subskillPower = best;
                }
                total += best;
            }
            si.SetPower(total);
        }

        #endregion

        #region Procedural skills

        /// <summary>
        /// True when the source is an item recipe that a generator record names.
        /// </summary>
        [Script(null)]
        public static bool HaveGenerator(DBClass source)
        {
            ItemRecipe recipe = source as ItemRecipe;
            if (recipe == null)
            {
                return false;
            }
            int index;
            return FindGenerator(recipe, out index) != null;
        }

        /// <summary>
        /// One generated skill per main subskill that fits the first essence, for the given
        /// variant of the additional subskills. Never null: a recipe without generator, or
        /// essences no subskill fits, give an empty list.
        /// </summary>
        [Script(null)]
        public static List<Skill> GenerateSkills(ItemRecipe recipe, Tag e1, Tag e2, short variant)
        {
            var result = new List<Skill>();
            if (recipe == null || e1 == null)
            {
                return result;
            }
            if (e2 == null)
            {
                e2 = e1;
            }
            if (variant < 0 || variant > 999)
            {
                Debug.LogError("[ERROR]Skill generator variant out of range: " + variant);
                return result;
            }

            int generatorIndex;
            RecipeAttributes generator = FindGenerator(recipe, out generatorIndex);
            if (generator == null)
            {
                return result;
            }

            List<Tag> essences = GetEssenceTags();
            int e1Index = essences.IndexOf(e1);
            int e2Index = essences.IndexOf(e2);
            if (generatorIndex > 999 || e1Index < 0 || e1Index > 99 || e2Index < 0 || e2Index > 99)
            {
                Debug.LogError("[ERROR]Skill generator cannot mark " + recipe.dbName + " with " + e1.dbName + "/" + e2.dbName);
                return result;
            }

            int choices = Mathf.Min(GetCandidates(generator, e1, null).Count, 1000);
            for (int choice = 0; choice < choices; choice++)
            {
                long marker = Encode(generatorIndex, e1Index, e2Index, choice, variant);
                Skill skill = GetSkillByProceduralIDMarker(marker);
                if (skill != null)
                {
                    result.Add(skill);
                }
            }
            return result;
        }

        /// <summary>
        /// The generated skill a marker stands for, built on first request and kept; null for a
        /// marker that does not decode to a generator, essences and choice of this database.
        /// </summary>
        [Script(null)]
        public static Skill GetSkillByProceduralIDMarker(long marker)
        {
            lock (generated)
            {
                Skill known;
                if (generated.TryGetValue(marker, out known))
                {
                    return known;
                }
                Skill skill = Build(marker);
                if (skill != null)
                {
                    generated[marker] = skill;
                }
                return skill;
            }
        }

        static long Encode(int generatorIndex, int e1Index, int e2Index, int choice, int variant)
        {
            return 10000000000000L
                + generatorIndex * 10000000000L
                + e1Index * 100000000L
                + e2Index * 1000000L
                + choice * 1000L
                + variant;
        }

        static Skill Build(long marker)
        {
            string digits = marker.ToString();
            if (digits.Length != SkillGenerator.IDMarkerLength || digits[0] != '1')
            {
                return null;
            }
            int generatorIndex = int.Parse(digits.Substring(1, 3));
            int e1Index = int.Parse(digits.Substring(4, 2));
            int e2Index = int.Parse(digits.Substring(6, 2));
            int choice = int.Parse(digits.Substring(8, 3));
            int variant = int.Parse(digits.Substring(11, 3));

            List<RecipeAttributes> generators = Globals.GetTypeFromDB<RecipeAttributes>();
            List<Tag> essences = GetEssenceTags();
            if (generators == null || generatorIndex >= generators.Count || e1Index >= essences.Count || e2Index >= essences.Count)
            {
                return null;
            }
            RecipeAttributes generator = generators[generatorIndex];
            Tag e1 = essences[e1Index];
            Tag e2 = essences[e2Index];

            List<Subskill> mains = GetCandidates(generator, e1, null);
            if (choice >= mains.Count)
            {
                return null;
            }
            Subskill main = mains[choice];

            // The additional subskills are drawn without repeats, seeded by the marker, so every
            // side rebuilds the same ones.
            List<Subskill> extras = GetCandidates(generator, e2, main);
            var picked = new List<Subskill>();
            MHRandom random = new MHRandom((int)(marker % int.MaxValue));
            int wanted = Mathf.Min(generator.additionalSubskillsCount, MaxSubskills - 1);
            while (picked.Count < wanted && extras.Count > 0)
            {
                int index = random.GetInt(0, extras.Count);
                index = Mathf.Clamp(index, 0, extras.Count - 1);
                picked.Add(extras[index]);
                extras.RemoveAt(index);
            }

            Dictionary<Subskill, Skill> sources = GetSubskillSources();
            Skill mainSource = sources.ContainsKey(main) ? sources[main] : null;

            Skill skill = new Skill();
            skill.dbName = digits;
            skill.rarity = mainSource != null ? mainSource.rarity : 0f;
            skill.skillGroupType = mainSource != null ? mainSource.skillGroupType : ESkillGroupeType.Character;
            skill.skillGroupFilters = mainSource != null && mainSource.skillGroupFilters != null ? (string[])mainSource.skillGroupFilters.Clone() : new string[0];
            skill.chargesCounter = null;

            // Essence cost: the main subskill costs what its own skill costs, in the first
            // essence; each additional one half of its skill's cost, in the second essence.
            float e1Cost = Mathf.Max(1f, SourceCost(sources, main));
            float e2Cost = 0f;
            foreach (Subskill s in picked)
            {
                e2Cost += Mathf.Max(1f, SourceCost(sources, s)) * 0.5f;
                Skill src = sources.ContainsKey(s) ? sources[s] : null;
                if (src != null)
                {
                    skill.rarity = Mathf.Max(skill.rarity, src.rarity);
                }
            }
            if (e2 == e1 || e2Cost <= 0f)
            {
                skill.baseEssence = new CountedTag[] { TagUtils.FactoryCountedTag(e1, e1Cost + e2Cost) };
            }
            else
            {
                skill.baseEssence = new CountedTag[] { TagUtils.FactoryCountedTag(e1, e1Cost), TagUtils.FactoryCountedTag(e2, e2Cost) };
            }

            DescriptionInfo mainInfo = main.descriptionInfo;
            DescriptionInfo info = new DescriptionInfo();
            info.dbName = "DESCRIPTION_INFO-" + digits;
            info.name = mainInfo != null ? mainInfo.name : digits;
            info.description = mainInfo != null ? mainInfo.description : string.Empty;
            info.iconName = string.IsNullOrEmpty(generator.iconPrefix)
                ? (mainInfo != null ? mainInfo.iconName : null)
                : generator.iconPrefix + EssenceSuffix(e1);
            DescriptionInfoUtils.RegisterCustomDIIndex(info, marker);
            skill.descriptionInfo = info;

            var subskills = new List<Subskill>();
            subskills.Add(main);
            subskills.AddRange(picked);
            skill.skillSubskills = new Subskill[subskills.Count];
            for (int i = 0; i < subskills.Count; i++)
            {
                Subskill copy = CopyFields(subskills[i]);
                copy.dbName = (i + 1).ToString() + digits;
                if (subskills[i].descriptionInfo != null)
                {
                    DescriptionInfo subInfo = CopyFields(subskills[i].descriptionInfo);
                    subInfo.dbName = "DESCRIPTION_INFO-" + copy.dbName;
                    DescriptionInfoUtils.RegisterCustomDIIndex(subInfo, Convert.ToInt64(copy.dbName));
                    copy.descriptionInfo = subInfo;
                }
                skill.skillSubskills[i] = copy;
            }
            return skill;
        }

        /// <summary>
        /// The first generator record naming the recipe that lists any subskill, and its index
        /// among all generator records.
        /// </summary>
        static RecipeAttributes FindGenerator(ItemRecipe recipe, out int index)
        {
            index = -1;
            List<RecipeAttributes> generators = Globals.GetTypeFromDB<RecipeAttributes>();
            if (generators == null)
            {
                return null;
            }
            for (int i = 0; i < generators.Count; i++)
            {
                RecipeAttributes ra = generators[i];
                if (ra == null || ra.relatedRecipe != recipe || ra.subskillCollection == null)
                {
                    continue;
                }
                foreach (SubskillQuality sq in ra.subskillCollection)
                {
                    if (sq != null && sq.subskillEssenceType != null && sq.subskillEssenceType.Length > 0)
                    {
                        index = i;
                        return ra;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Subskills of the generator, in database order and without repeats, that are listed
        /// for the essence under the essence's quality (gray essence is of gray quality, every
        /// other essence of essence quality).
        /// </summary>
        static List<Subskill> GetCandidates(RecipeAttributes generator, Tag essence, Subskill exclude)
        {
            var result = new List<Subskill>();
            if (generator.subskillCollection == null)
            {
                return result;
            }
            EEssenceQuality quality = essence == TAG.ESSENCE_GRAY ? EEssenceQuality.Gray : EEssenceQuality.Essence;
            foreach (SubskillQuality sq in generator.subskillCollection)
            {
                if (sq == null || sq.essenceQuality != quality || sq.subskillEssenceType == null)
                {
                    continue;
                }
                foreach (SubskillEssenceType set in sq.subskillEssenceType)
                {
                    if (set == null || set.subskills == null || set.essenceTypes == null || Array.IndexOf(set.essenceTypes, essence) < 0)
                    {
                        continue;
                    }
                    foreach (Subskill s in set.subskills)
                    {
                        if (s != null && s != exclude && !result.Contains(s) && s.subskillAttributesOnLevels != null && s.subskillAttributesOnLevels.Length > 0)
                        {
                            result.Add(s);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Essence tags in database order; their positions are the essence digits of markers.
        /// </summary>
        static List<Tag> GetEssenceTags()
        {
            var result = new List<Tag>();
            List<Tag> tags = Globals.GetTypeFromDB<Tag>();
            if (tags == null)
            {
                return result;
            }
            foreach (Tag t in tags)
            {
                if (t != null && t.tagTypes != null && Array.IndexOf(t.tagTypes, ETagType.EssenceType) >= 0)
                {
                    result.Add(t);
                }
            }
            return result;
        }

        static Dictionary<Subskill, Skill> GetSubskillSources()
        {
            var result = new Dictionary<Subskill, Skill>();
            List<Skill> skills = Globals.GetTypeFromDB<Skill>();
            if (skills == null)
            {
                return result;
            }
            foreach (Skill s in skills)
            {
                if (s == null || s.skillSubskills == null)
                {
                    continue;
                }
                foreach (Subskill ss in s.skillSubskills)
                {
                    if (ss != null && !result.ContainsKey(ss))
                    {
                        result[ss] = s;
                    }
                }
            }
            return result;
        }

        static float SourceCost(Dictionary<Subskill, Skill> sources, Subskill ss)
        {
            if (!sources.ContainsKey(ss))
            {
                return 0f;
            }
            return SkillInstance.GetCost(sources[ss]).ToFloat();
        }

        /// <summary>
        /// "TAG-ESSENCE_METAL" gives "METAL".
        /// </summary>
        static string EssenceSuffix(Tag essence)
        {
            string name = essence.dbName ?? string.Empty;
            int cut = name.LastIndexOf("ESSENCE_", StringComparison.Ordinal);
            return cut >= 0 ? name.Substring(cut + "ESSENCE_".Length) : name;
        }

        static T CopyFields<T>(T source) where T : DBClass, new()
        {
            T copy = new T();
            foreach (FieldInfo f in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                f.SetValue(copy, f.GetValue(source));
            }
            return copy;
        }

        #endregion
    }
}
