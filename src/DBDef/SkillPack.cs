/*
 * Defines a skill pack record and its filter records. SkillGroupSingleFilter pairs a name with a
 * scope type enum. SkillGroupFilters wraps an array of those single filters. SkillPack combines a
 * float rarity range, an array of guaranteed skills and an array of SkillGroupFilters. Each type
 * is fetched by enum or string through Globals.GetInstanceFromDB, and the arrays are built from
 * untyped object lists by Set_ methods named after each field's Prototype key.
 */
using System.Collections.Generic;
using Thea2.Common;

namespace DBDef
{
    /// <summary>
    /// One named filter with its EScopeType requirement.
    /// </summary>
    public class SkillGroupSingleFilter : DBClass
    {
        [Prototype("Name", false, true)]
        public string name;

        [Prototype("Requirement", true, true)]
        public EScopeType requirement;


        static public explicit operator SkillGroupSingleFilter(System.Enum e)
        {
            return Globals.GetInstanceFromDB<SkillGroupSingleFilter>(e);
        }
        static public explicit operator SkillGroupSingleFilter(string e)
        {
            return Globals.GetInstanceFromDB<SkillGroupSingleFilter>(e);
        }
    }

    /// <summary>
    /// Only wraps an array of single filters, so a SkillPack can hold several filter sets, each
    /// with several filters.
    /// </summary>
    public class SkillGroupFilters : DBClass
    {
        [Prototype("SkillGroupSingleFilter", false, true)]
        public SkillGroupSingleFilter[] skillGroupSingleFilter;


        static public explicit operator SkillGroupFilters(System.Enum e)
        {
            return Globals.GetInstanceFromDB<SkillGroupFilters>(e);
        }
        static public explicit operator SkillGroupFilters(string e)
        {
            return Globals.GetInstanceFromDB<SkillGroupFilters>(e);
        }

        /// <summary>
        /// A null or empty list keeps the current array; otherwise each element is cast with as, so
        /// a wrong type is stored as null.
        /// </summary>
        public void Set_SkillGroupSingleFilter(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            skillGroupSingleFilter = new SkillGroupSingleFilter[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                skillGroupSingleFilter[i] = list[i] as SkillGroupSingleFilter;
            }
        }
    }

    /// <summary>
    /// Combines fixed skills with filter sets and a rarity range in one pack.
    /// </summary>
    public class SkillPack : DBClass
    {
        [Prototype("RarityRange", false, true)]
        public FloatingRange rarityRange;

        [Prototype("GuarantedSkill", false, false)]
        public Skill[] guarantedSkills;

        [Prototype("SkillGroupFilters", false, false)]
        public SkillGroupFilters[] skillGroupFilters;


        static public explicit operator SkillPack(System.Enum e)
        {
            return Globals.GetInstanceFromDB<SkillPack>(e);
        }
        static public explicit operator SkillPack(string e)
        {
            return Globals.GetInstanceFromDB<SkillPack>(e);
        }

        /// <summary>
        /// For a list of three Skill objects, guarantedSkills becomes a three-element array in the
        /// same order.
        /// </summary>
        public void Set_GuarantedSkill(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            guarantedSkills = new Skill[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                guarantedSkills[i] = list[i] as Skill;
            }
        }

        /// <summary>
        /// A null or empty list leaves skillGroupFilters as it was; each element of another type is
        /// stored as null.
        /// </summary>
        public void Set_SkillGroupFilters(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            skillGroupFilters = new SkillGroupFilters[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                skillGroupFilters[i] = list[i] as SkillGroupFilters;
            }
        }
    }
}
