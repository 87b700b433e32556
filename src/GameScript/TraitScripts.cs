using System.Collections.Generic;
using DBDef;

namespace GameScript
{
    /// <summary>
    /// The trait card filters and sorts of the god points screen (AssignGodPoints), named by
    /// SCRIPT_PACK-TRAITS_FILTERS and SCRIPT_PACK-TRAITS_SORT. Each takes the trait list shown so
    /// far and returns a new list; the input list is never changed. A null list gives null.
    /// </summary>
    public class TraitScripts : ScriptBase
    {
        /// <summary>
        /// Keeps every trait.
        /// </summary>
        [Script(null)]
        public static List<Trait> TRAITS_NoFilter(List<Trait> traits)
        {
            if (traits == null)
            {
                return null;
            }
            return traits.FindAll(o => o != null);
        }

        /// <summary>
        /// Cheapest use cost first; traits of equal cost keep their order.
        /// </summary>
        [Script(null)]
        public static List<Trait> TRAITS_SortByCost(List<Trait> traits)
        {
            if (traits == null)
            {
                return null;
            }
            List<Trait> sorted = new List<Trait>();
            foreach (Trait t in traits)
            {
                if (t == null)
                {
                    continue;
                }
                int at = sorted.FindIndex(o => o.useCost > t.useCost);
                sorted.Insert(at < 0 ? sorted.Count : at, t);
            }
            return sorted;
        }
    }
}
