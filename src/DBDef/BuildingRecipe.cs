/*
 * Describes a building recipe: durability, a weight multiplier, a shared RecipeBase, a SkillPack
 * and links to parent recipes. The recipe graph is kept as references to other BuildingRecipe
 * records, filled by Set_ParentRecipe. Casts from an Enum or string key look a recipe up in the
 * database.
 */
namespace DBDef
{
    using System;
    using System.Collections.Generic;
    using Thea2.Common;

    public class BuildingRecipe : DBClass
    {
        [Prototype("Durability", false, false)]
        public float durability;
        [Prototype("WeightMultiplier", false, false)]
        public float weightMultiplier;
        [Prototype("RecipeBase", false, false)]
        public RecipeBase recipeBase;
        [Prototype("Skills", false, true)]
        public SkillPack skills;
        /// <summary>
        /// The field is named ParentRecipes, while its Prototype key and setter use the singular
        /// ParentRecipe.
        /// </summary>
        [Prototype("ParentRecipe", false, false)]
        public BuildingRecipe[] ParentRecipes;

        public static explicit operator BuildingRecipe(Enum e)
        {
            return Globals.GetInstanceFromDB<BuildingRecipe>(e);
        }

        public static explicit operator BuildingRecipe(string e)
        {
            return Globals.GetInstanceFromDB<BuildingRecipe>(e);
        }

        /// <summary>
        /// Null or empty input leaves ParentRecipes unchanged, so it stays null if it was never
        /// set. Otherwise a new array replaces it, and any entry that is not a BuildingRecipe is
        /// stored as null.
        /// </summary>
        public void Set_ParentRecipe(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.ParentRecipes = new BuildingRecipe[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.ParentRecipes[i] = list[i] as BuildingRecipe;
            }
        }
    }
}
