/*
 * Defines an item recipe: the number of items it yields, a weight base and multiplier, the
 * inventory slots it may fill, a shared RecipeBase and a SkillPack. Set_InventorySlot converts a
 * list of boxed values into the EInventorySlot array, and the casts fetch a recipe by Enum or
 * string key.
 */
namespace DBDef
{
    using System;
    using System.Collections.Generic;
    using Thea2.Common;

    public class ItemRecipe : DBClass
    {
        [Prototype("ItemsAmount", false, true)]
        public int itemsAmount;
        [Prototype("WeightMultiplier", false, true)]
        public float weightMultiplier;
        [Prototype("WeightBase", false, false)]
        public float weightBase;
        [Prototype("InventorySlot", true, true)]
        public EInventorySlot[] inventorySlot;
        [Prototype("RecipeBase", false, false)]
        public RecipeBase recipeBase;
        [Prototype("Skills", false, false)]
        public SkillPack skills;

        public static explicit operator ItemRecipe(Enum e)
        {
            return Globals.GetInstanceFromDB<ItemRecipe>(e);
        }

        public static explicit operator ItemRecipe(string e)
        {
            return Globals.GetInstanceFromDB<ItemRecipe>(e);
        }

        /// <summary>
        /// Each element is unboxed to EInventorySlot, so it must be a boxed value of that enum or
        /// of its underlying type. A null element throws NullReferenceException and any other type
        /// throws InvalidCastException. An empty list leaves the field unchanged.
        /// </summary>
        public void Set_InventorySlot(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.inventorySlot = new EInventorySlot[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.inventorySlot[i] = (EInventorySlot) list[i];
            }
        }
    }
}
