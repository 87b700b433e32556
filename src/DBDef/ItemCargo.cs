/*
 * Describes an item cargo record: float ranges for resource and skill rarity, integer ranges for
 * level and number of items, three tag arrays keyed required, optional and excluded, and two float
 * chances. A record is fetched by enum or string through Globals.GetInstanceFromDB. The tag arrays
 * are built from untyped object lists by the Set_ methods named after each field's Prototype key.
 */
using System.Collections.Generic;
using Thea2.Common;

namespace DBDef
{
    public class ItemCargo : DBClass
    {
        [Prototype("ResourceRarityRange", false, true)]
        public FloatingRange resourceRarityRange;

        [Prototype("SkillRarityRange", false, true)]
        public FloatingRange skillRarityRange;

        [Prototype("LevelRange", false, true)]
        public IntRange levelRange;

        [Prototype("NumberOfItems", false, true)]
        public IntRange numberOfItems;

        [Prototype("RequiredTag", false, false)]
        public Tag[] requiredTags;

        [Prototype("OptionalTag", false, false)]
        public Tag[] optionalTags;

        [Prototype("ExcludeTag", false, false)]
        public Tag[] excludeTags;

        [Prototype("TrashChance", false, false)]
        public float trashChance;

        [Prototype("MasterChance", false, false)]
        public float masterChance;


        static public explicit operator ItemCargo(System.Enum e)
        {
            return Globals.GetInstanceFromDB<ItemCargo>(e);
        }
        static public explicit operator ItemCargo(string e)
        {
            return Globals.GetInstanceFromDB<ItemCargo>(e);
        }

        /// <summary>
        /// The three tag setters share one rule: a null or empty list keeps the current array, and
        /// any other list builds a fresh array of equal length.
        /// </summary>
        public void Set_RequiredTag(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            requiredTags = new Tag[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // A non-Tag element becomes null here instead of throwing.
                requiredTags[i] = list[i] as Tag;
            }
        }

        public void Set_OptionalTag(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            optionalTags = new Tag[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                optionalTags[i] = list[i] as Tag;
            }
        }

        /// <summary>
        /// A second call replaces excludeTags as a whole, so tags from an earlier call are not
        /// merged in.
        /// </summary>
        public void Set_ExcludeTag(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            excludeTags = new Tag[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                excludeTags[i] = list[i] as Tag;
            }
        }
    }
}
