/*
 * A victory condition with a description and tag-correctness counts, the same two fields
 * Achievement has but without its reward traits. Set_TagCorrectnes fills the array, and the casts
 * resolve a condition by Enum or string key.
 */
namespace DBDef
{
    using System;
    using System.Collections.Generic;
    using Thea2.Common;

    public class VictoryCondition : DBClass
    {
        [Prototype("DescriptionInfo", false, true)]
        public DescriptionInfo descriptionInfo;
        [Prototype("TagCorrectnes", false, true)]
        public ConformanceTagCount[] tagsCorrectness;

        public static explicit operator VictoryCondition(Enum e)
        {
            return Globals.GetInstanceFromDB<VictoryCondition>(e);
        }

        public static explicit operator VictoryCondition(string e)
        {
            return Globals.GetInstanceFromDB<VictoryCondition>(e);
        }

        /// <summary>
        /// Returns at once on a null or empty list, so tagsCorrectness keeps any earlier value.
        /// Otherwise each item becomes a ConformanceTagCount, or null if it is some other type.
        /// </summary>
        public void Set_TagCorrectnes(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.tagsCorrectness = new ConformanceTagCount[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.tagsCorrectness[i] = list[i] as ConformanceTagCount;
            }
        }
    }
}
