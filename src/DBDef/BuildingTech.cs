/*
 * Defines a building technology with an upgrade cost, a description, parent techs and the recipes
 * it unlocks. Parent techs point to other BuildingTech records, which forms a tech tree. Two Set_
 * methods turn untyped lists into the parentsBuildingTech and unlockRecipes arrays, and the casts
 * fetch records by Enum or string key.
 */
namespace DBDef
{
    using System;
    using System.Collections.Generic;
    using Thea2.Common;

    public class BuildingTech : DBClass
    {
        [Prototype("UpgradeCost", false, true)]
        public int upgradeCost;
        [Prototype("DescriptionInfo", false, true)]
        public DescriptionInfo descriptionInfo;
        [Prototype("ParentBuildingTech", false, false)]
        public BuildingTech[] parentsBuildingTech;
        [Prototype("UnlockRecipe", false, false)]
        public UnlockRecipe[] unlockRecipes;

        public static explicit operator BuildingTech(Enum e)
        {
            return Globals.GetInstanceFromDB<BuildingTech>(e);
        }

        public static explicit operator BuildingTech(string e)
        {
            return Globals.GetInstanceFromDB<BuildingTech>(e);
        }

        /// <summary>
        /// Skips null or empty lists, so the field keeps its old value. Each slot takes list[i] as
        /// BuildingTech, so a mismatched entry becomes null.
        /// </summary>
        public void Set_ParentBuildingTech(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.parentsBuildingTech = new BuildingTech[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.parentsBuildingTech[i] = list[i] as BuildingTech;
            }
        }

        /// <summary>
        /// Same rule for unlockRecipes. For example, a list of 2 UnlockRecipe objects gives an
        /// array of length 2 in list order.
        /// </summary>
        public void Set_UnlockRecipe(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.unlockRecipes = new UnlockRecipe[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.unlockRecipes[i] = list[i] as UnlockRecipe;
            }
        }
    }
}
