/*
 * Defines an item tech record and two recipe records it refers to. ItemTech holds an upgrade cost,
 * a description, and arrays of parent techs, unlock recipes and upgrade recipes. UnlockRecipe
 * pairs prime and secondary resource amounts with item, building and ritual recipe references.
 * UpgradeRecipe pairs an essence bonus and extra resource amounts with an item recipe. Each type
 * is fetched by enum or string through Globals.GetInstanceFromDB, and ItemTech fills its three
 * arrays from untyped object lists through its Set_ methods.
 */
using System.Collections.Generic;
using Thea2.Common;

namespace DBDef
{
    /// <summary>
    /// Holds three separate recipe references side by side, and none of the shown code requires
    /// that only one of them be set.
    /// </summary>
    public class UnlockRecipe : DBClass
    {
        [Prototype("UnlockPrimeRes", false, false)]
        public int unlockPrimeRes;

        [Prototype("UnlockSecRes", false, false)]
        public int unlockSecRes;

        [Prototype("ItemRecipe", false, false)]
        public ItemRecipe itemRecipe;

        [Prototype("BuildingRecipe", false, false)]
        public BuildingRecipe buildingRecipe;

        [Prototype("RitualRecipe", false, false)]
        public RitualRecipe ritualRecipe;


        static public explicit operator UnlockRecipe(System.Enum e)
        {
            return Globals.GetInstanceFromDB<UnlockRecipe>(e);
        }
        static public explicit operator UnlockRecipe(string e)
        {
            return Globals.GetInstanceFromDB<UnlockRecipe>(e);
        }
    }

    /// <summary>
    /// Carries one item recipe only, unlike UnlockRecipe, which also has building and ritual
    /// references.
    /// </summary>
    public class UpgradeRecipe : DBClass
    {
        [Prototype("EssenceBonus", false, false)]
        public int essenceBonus;

        [Prototype("AdditionalPrimeRes", false, false)]
        public int additionalPrimeRes;

        [Prototype("AdditionalSecRes", false, false)]
        public int additionalSecRes;

        [Prototype("ItemRecipe", false, false)]
        public ItemRecipe itemRecipe;


        static public explicit operator UpgradeRecipe(System.Enum e)
        {
            return Globals.GetInstanceFromDB<UpgradeRecipe>(e);
        }
        static public explicit operator UpgradeRecipe(string e)
        {
            return Globals.GetInstanceFromDB<UpgradeRecipe>(e);
        }
    }

    public class ItemTech : DBClass
    {
        [Prototype("UpgradeCost", false, true)]
        public int upgradeCost;

        [Prototype("DescriptionInfo", false, true)]
        public DescriptionInfo descriptionInfo;

        /// <summary>
        /// Points at other ItemTech records, so techs link to one another through this array.
        /// </summary>
        [Prototype("ParentItemTech", false, false)]
        public ItemTech[] parentsItemTech;

        [Prototype("UnlockRecipe", false, false)]
        public UnlockRecipe[] unlockRecipes;

        [Prototype("UpgradeRecipe", false, false)]
        public UpgradeRecipe[] upgradeRecipes;


        static public explicit operator ItemTech(System.Enum e)
        {
            return Globals.GetInstanceFromDB<ItemTech>(e);
        }
        static public explicit operator ItemTech(string e)
        {
            return Globals.GetInstanceFromDB<ItemTech>(e);
        }

        public void Set_ParentItemTech(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            // A null or empty list returns before this line, so an earlier array survives;
            // otherwise the array is sized to the list count.
            parentsItemTech = new ItemTech[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // A non-ItemTech element becomes null instead of throwing.
                parentsItemTech[i] = list[i] as ItemTech;
            }
        }

        public void Set_UnlockRecipe(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            unlockRecipes = new UnlockRecipe[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // For a list of two UnlockRecipe objects and one string, the array holds the two
                // recipes and a null at the string's index.
                unlockRecipes[i] = list[i] as UnlockRecipe;
            }
        }

        public void Set_UpgradeRecipe(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            upgradeRecipes = new UpgradeRecipe[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // Same pattern as the other setters: any element of the wrong type is stored as
                // null.
                upgradeRecipes[i] = list[i] as UpgradeRecipe;
            }
        }
    }
}
