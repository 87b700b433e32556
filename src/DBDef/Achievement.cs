/*
 * Holds one achievement record from the game database: a description, tag-correctness counts and
 * reward trait cards. The two Set_ methods turn untyped lists into the typed arrays, each named
 * after the Prototype key it fills. The casts fetch a stored Achievement by Enum or string key
 * through Globals.GetInstanceFromDB.
 */
namespace DBDef
{
    using System;
    using System.Collections.Generic;
    using Thea2.Common;

    public class Achievement : DBClass
    {
        [Prototype("DescriptionInfo", false, true)]
        public DescriptionInfo descriptionInfo;
        [Prototype("TagCorrectnes", false, true)]
        public ConformanceTagCount[] tagsCorrectness;
        [Prototype("RewardTraitCard", false, true)]
        public Trait[] rewardTraitCard;

        public static explicit operator Achievement(Enum e)
        {
            return Globals.GetInstanceFromDB<Achievement>(e);
        }

        public static explicit operator Achievement(string e)
        {
            return Globals.GetInstanceFromDB<Achievement>(e);
        }

        /// <summary>
        /// A null or empty list returns early and keeps tagsCorrectness as it was. Otherwise a new
        /// array of list.Count replaces it, and any item that is not a ConformanceTagCount is
        /// stored as null.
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

        /// <summary>
        /// Same rule for rewardTraitCard, with Trait items.
        /// </summary>
        public void Set_RewardTraitCard(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.rewardTraitCard = new Trait[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.rewardTraitCard[i] = list[i] as Trait;
            }
        }
    }
}
