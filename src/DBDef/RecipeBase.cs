/*
 * Holds the parts that building, item, resource and ritual recipes share: a research cost, a
 * crafting time percentage, the resChildForbid flag, a description, counted tags and rows of
 * materials. BuildingRecipe, ItemRecipe, ResourceRecipe and RitualRecipe each point to one
 * RecipeBase. Set_CountedTag and Set_MaterialRow fill the two arrays from untyped lists, and the
 * casts resolve a base by Enum or string key.
 */
namespace DBDef
{
    using System;
    using System.Collections.Generic;
    using Thea2.Common;

    public class RecipeBase : DBClass
    {
        [Prototype("ResChildForbid", false, false)]
        public bool resChildForbid;
        [Prototype("ResearchCost", false, false)]
        public int researchCost;
        [Prototype("CraftingTimePercent", false, false)]
        public int craftingTimePercent;
        [Prototype("DescriptionInfo", false, false)]
        public DescriptionInfo descriptionInfo;
        [Prototype("CountedTag", false, false)]
        public CountedTag[] tags;
        [Prototype("MaterialRow", false, false)]
        public MaterialRow[] materialRows;

        public static explicit operator RecipeBase(Enum e)
        {
            return Globals.GetInstanceFromDB<RecipeBase>(e);
        }

        public static explicit operator RecipeBase(string e)
        {
            return Globals.GetInstanceFromDB<RecipeBase>(e);
        }

        /// <summary>
        /// Skips null or empty lists and leaves tags as before. Otherwise each item is cast with
        /// as, so an item that is not a CountedTag gives a null slot.
        /// </summary>
        public void Set_CountedTag(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.tags = new CountedTag[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.tags[i] = list[i] as CountedTag;
            }
        }

        /// <summary>
        /// Fills materialRows the same way. Each MaterialRow in turn lists CountedResource entries,
        /// so a recipe's materials sit two levels deep: first the row, then the counted resource.
        /// </summary>
        public void Set_MaterialRow(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.materialRows = new MaterialRow[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.materialRows[i] = list[i] as MaterialRow;
            }
        }
    }
}
