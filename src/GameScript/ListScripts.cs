using System;
using System.Collections.Generic;
using Thea2.Common;

namespace GameScript
{
    /// <summary>
    /// The sorts of the group screens' lists and the filters of their favourite recipes, named by
    /// the SCRIPT_PACK entries of those screens (worker lists of Gathering, Research, Crafting,
    /// Cooking and Rituals, the Recipe, Inventory and Equip lists, the favourite recipes). Each
    /// takes the list shown so far and returns a new list; the input list is never changed. A null
    /// list gives null.
    /// </summary>
    public class ListScripts : ScriptBase
    {
        /// <summary>
        /// Entities (characters and items) in the order of their shown names; equal names keep
        /// their order.
        /// </summary>
        [Script(null)]
        public static List<ClientEntity> UIS_ByName(List<ClientEntity> entities)
        {
            return Sorted(entities, o => o.GetName());
        }

        /// <summary>
        /// Keeps every favourite recipe.
        /// </summary>
        [Script(null)]
        public static List<CraftingTask> FAV_All(List<CraftingTask> recipes)
        {
            if (recipes == null)
            {
                return null;
            }
            return recipes.FindAll(o => o != null);
        }

        /// <summary>
        /// Favourite recipes in the order of their shown names; equal names keep their order.
        /// </summary>
        [Script(null)]
        public static List<CraftingTask> FAV_ByName(List<CraftingTask> recipes)
        {
            return Sorted(recipes, o => o.GetName());
        }

        static List<T> Sorted<T>(List<T> list, Func<T, string> name) where T : class
        {
            if (list == null)
            {
                return null;
            }
            var sorted = new List<T>();
            var names = new List<string>();
            foreach (T o in list)
            {
                if (o == null)
                {
                    continue;
                }
                string n = name(o) ?? string.Empty;
                int at = names.FindIndex(k => string.Compare(k, n, StringComparison.CurrentCultureIgnoreCase) > 0);
                if (at < 0)
                {
                    at = sorted.Count;
                }
                sorted.Insert(at, o);
                names.Insert(at, n);
            }
            return sorted;
        }
    }
}
