/*
 * Defines a skill record and a charges counter it may carry. Skill holds a float rarity, a
 * description, an optional ChargesCounter, arrays of base essences, subskills and group filter
 * names, and a group type enum. ChargesCounter pairs an integer range of charges and a trigger
 * with a script and a second, final script. Both types are fetched by enum or string through
 * Globals.GetInstanceFromDB, and Skill's three arrays are filled from untyped object lists by its
 * Set_ methods.
 */
using System.Collections.Generic;
using Thea2.Common;

namespace DBDef
{
    /// <summary>
    /// Groups a charge count range, the trigger tied to it and two Script references.
    /// </summary>
    public class ChargesCounter : DBClass
    {
        [Prototype("ChargesCount", false, true)]
        public IntRange chargesCount;

        [Prototype("ChargesTrigger", false, true)]
        public Trigger chargesTrigger;

        [Prototype("Script", false, true)]
        public Script script;

        /// <summary>
        /// A separate Script reference from script above, keyed FinalScript.
        /// </summary>
        [Prototype("FinalScript", false, false)]
        public Script finalScript;


        static public explicit operator ChargesCounter(System.Enum e)
        {
            return Globals.GetInstanceFromDB<ChargesCounter>(e);
        }
        static public explicit operator ChargesCounter(string e)
        {
            return Globals.GetInstanceFromDB<ChargesCounter>(e);
        }
    }

    public class Skill : DBClass
    {
        [Prototype("Rarity", false, true)]
        public float rarity;

        [Prototype("DescriptionInfo", false, true)]
        public DescriptionInfo descriptionInfo;

        [Prototype("ChargesCounter", false, false)]
        public ChargesCounter chargesCounter;

        [Prototype("BaseEssence", false, true)]
        public CountedTag[] baseEssence;

        [Prototype("SkillSubskill", false, true)]
        public Subskill[] skillSubskills;

        [Prototype("SkillGroupFilter", false, true)]
        public string[] skillGroupFilters;

        /// <summary>
        /// A single enum value with no Set_ method, unlike the arrays above.
        /// </summary>
        [Prototype("SkillGroupType", true, false)]
        public ESkillGroupeType skillGroupType;


        static public explicit operator Skill(System.Enum e)
        {
            return Globals.GetInstanceFromDB<Skill>(e);
        }
        static public explicit operator Skill(string e)
        {
            return Globals.GetInstanceFromDB<Skill>(e);
        }

        /// <summary>
        /// A null or empty list keeps the current baseEssence; any other list builds a new array of
        /// the same length.
        /// </summary>
        public void Set_BaseEssence(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            baseEssence = new CountedTag[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // A non-CountedTag element becomes null rather than raising an error.
                baseEssence[i] = list[i] as CountedTag;
            }
        }

        public void Set_SkillSubskill(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            skillSubskills = new Subskill[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // For a list of two Subskill objects, the array holds both in the same order.
                skillSubskills[i] = list[i] as Subskill;
            }
        }

        public void Set_SkillGroupFilter(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            skillGroupFilters = new string[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // Filters are kept as plain strings here, and any non-string element is stored as
                // null.
                skillGroupFilters[i] = list[i] as string;
            }
        }
    }
}
