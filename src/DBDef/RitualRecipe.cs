/*
 * A ritual recipe with a use count, a work cost, a shared RecipeBase, a SkillPack and a Script.
 * All of its fields are single values, so it has no Set_ methods, and the casts resolve a ritual
 * by Enum or string key.
 */
namespace DBDef
{
    using System;
    using Thea2.Common;

    public class RitualRecipe : DBClass
    {
        [Prototype("UseCount", false, true)]
        public int useCount;
        [Prototype("WorkCost", false, true)]
        public int workCost;
        [Prototype("RecipeBase", false, false)]
        public RecipeBase recipeBase;
        [Prototype("Skills", false, false)]
        public SkillPack skills;
        [Prototype("Script", false, true)]
        public Script script;

        public static explicit operator RitualRecipe(Enum e)
        {
            return Globals.GetInstanceFromDB<RitualRecipe>(e);
        }

        public static explicit operator RitualRecipe(string e)
        {
            return Globals.GetInstanceFromDB<RitualRecipe>(e);
        }
    }
}
