/*
 * A spell recipe with a research cost, a description and a Skill. Its Skill field is named exactly
 * like its type, unlike the lower-case fields elsewhere, and the casts fetch a recipe by Enum or
 * string key.
 */
namespace DBDef
{
    using System;
    using Thea2.Common;

    public class SpellRecipe : DBClass
    {
        [Prototype("ResearchCost", false, false)]
        public int researchCost;
        [Prototype("DescriptionInfo", false, true)]
        public DescriptionInfo descriptionInfo;
        [Prototype("Skill", false, true)]
        public Skill Skill;

        public static explicit operator SpellRecipe(Enum e)
        {
            return Globals.GetInstanceFromDB<SpellRecipe>(e);
        }

        public static explicit operator SpellRecipe(string e)
        {
            return Globals.GetInstanceFromDB<SpellRecipe>(e);
        }
    }
}
