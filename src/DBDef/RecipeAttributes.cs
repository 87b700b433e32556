/*
 * Describes display and tuning attributes for a recipe: animation and sound names, a related item
 * recipe, speed and damage star counts, an icon prefix, a count of additional subskills and an
 * array of subskill qualities. A record is fetched by enum or string through
 * Globals.GetInstanceFromDB, and the quality array is filled from an untyped object list by
 * Set_SubskillCollection.
 */
using System.Collections.Generic;
using Thea2.Common;

namespace DBDef
{
    public class RecipeAttributes : DBClass
    {
        [Prototype("Animation", false, false)]
        public string animation;

        [Prototype("Sound", false, false)]
        public string sound;

        [Prototype("RelatedRecipe", false, true)]
        public ItemRecipe relatedRecipe;

        [Prototype("SpeedStars", false, true)]
        public int speedStars;

        [Prototype("DamageStars", false, true)]
        public int damageStars;

        [Prototype("IconPrefix", false, true)]
        public string iconPrefix;

        [Prototype("AdditionalSubskillsCount", false, true)]
        public int additionalSubskillsCount;

        [Prototype("SubskillCollection", false, false)]
        public SubskillQuality[] subskillCollection;


        static public explicit operator RecipeAttributes(System.Enum e)
        {
            return Globals.GetInstanceFromDB<RecipeAttributes>(e);
        }
        static public explicit operator RecipeAttributes(string e)
        {
            return Globals.GetInstanceFromDB<RecipeAttributes>(e);
        }

        /// <summary>
        /// A null or empty list keeps the current subskillCollection; any other list builds a new
        /// array of the same length.
        /// </summary>
        public void Set_SubskillCollection(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            subskillCollection = new SubskillQuality[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // A non-SubskillQuality element is stored as null rather than raising an error.
                subskillCollection[i] = list[i] as SubskillQuality;
            }
        }
    }
}
