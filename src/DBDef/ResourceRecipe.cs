/*
 * A recipe that produces a resource: it links a shared RecipeBase, the Resource made and a
 * ResAmoutChart of amounts. None of its fields is an array, so it has no Set_ methods, and the
 * casts fetch it by Enum or string key.
 */
namespace DBDef
{
    using System;
    using Thea2.Common;

    public class ResourceRecipe : DBClass
    {
        [Prototype("RecipeBase", false, false)]
        public RecipeBase recipeBase;
        [Prototype("Resource", false, true)]
        public Resource resourceName;
        [Prototype("ResChart", false, true)]
        public ResAmoutChart resChart;

        public static explicit operator ResourceRecipe(Enum e)
        {
            return Globals.GetInstanceFromDB<ResourceRecipe>(e);
        }

        public static explicit operator ResourceRecipe(string e)
        {
            return Globals.GetInstanceFromDB<ResourceRecipe>(e);
        }
    }
}
