/*
 * Defines a god: whether it may be a random start pick, a description, its own tag, domain tags,
 * special trait slots and card slots. Three Set_ methods turn untyped lists into the domains,
 * specialSlot and cardSlot arrays. Unlike the other records here, the Enum conversion is implicit,
 * while the string conversion still needs a cast.
 */
namespace DBDef
{
    using System;
    using System.Collections.Generic;
    using Thea2.Common;

    public class God : DBClass
    {
        [Prototype("RandomStartGod", false, true)]
        public bool randomStartGod;
        [Prototype("DescriptionInfo", false, true)]
        public DescriptionInfo descriptionInfo;
        [Prototype("Tag", false, true)]
        public Tag tag;
        [Prototype("Domain", false, false)]
        public Tag[] domains;
        [Prototype("SpecialSlot", false, true)]
        public Trait[] specialSlot;
        [Prototype("CardSlot", false, true)]
        public CardSlot[] cardSlot;

        /// <summary>
        /// Because this conversion is implicit, passing any Enum where a God is expected calls
        /// Globals.GetInstanceFromDB with no cast written.
        /// </summary>
        public static implicit operator God(Enum e)
        {
            return Globals.GetInstanceFromDB<God>(e);
        }

        public static explicit operator God(string e)
        {
            return Globals.GetInstanceFromDB<God>(e);
        }

        /// <summary>
        /// Null or empty input keeps domains as it is. Each item is cast with as, so an item that
        /// is not a Tag becomes null.
        /// </summary>
        public void Set_Domain(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.domains = new Tag[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.domains[i] = list[i] as Tag;
            }
        }

        /// <summary>
        /// Same pattern for specialSlot, with Trait entries.
        /// </summary>
        public void Set_SpecialSlot(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.specialSlot = new Trait[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.specialSlot[i] = list[i] as Trait;
            }
        }

        /// <summary>
        /// Same pattern for cardSlot. When the list is not empty, the array length always equals
        /// list.Count.
        /// </summary>
        public void Set_CardSlot(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.cardSlot = new CardSlot[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.cardSlot[i] = list[i] as CardSlot;
            }
        }
    }
}
