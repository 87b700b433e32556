/*
 * Defines a faction: rarity, a loyalty tag, a description and a unit behavior. It also has four
 * spawn pools, small and big villages as Settlement arrays and armies and civilians as Group
 * arrays, each paired with a single EventCollection. The four Set_ methods fill those arrays from
 * untyped lists, one per Prototype key, and the casts fetch a Faction by Enum or string key.
 */
namespace DBDef
{
    using System;
    using System.Collections.Generic;
    using Thea2.Common;

    public class Faction : DBClass
    {
        [Prototype("CompulsoryAttendent", false, true)]
        public bool compulsoryAttendent;
        [Prototype("Rarity", false, true)]
        public int rarity;
        [Prototype("LoyaltyTag", false, true)]
        public Tag loyaltyTag;
        [Prototype("DescriptionInfo", false, true)]
        public DescriptionInfo descriptionInfo;
        [Prototype("UnitsBehavior", false, true)]
        public UnitsBehavior unitsBehavior;
        [Prototype("SmallVillage", false, false)]
        public Settlement[] smallVillages;
        [Prototype("SmallVillageEvent", false, false)]
        public EventCollection smallVillageEvent;
        [Prototype("BigVillage", false, false)]
        public Settlement[] bigVillages;
        [Prototype("BigVillageEvent", false, false)]
        public EventCollection bigVillageEvent;
        [Prototype("Army", false, true)]
        public Group[] armies;
        [Prototype("ArmyEvent", false, true)]
        public EventCollection armyEvent;
        [Prototype("Civilian", false, true)]
        public Group[] civilians;
        /// <summary>
        /// Unlike the other fields, CivilianEvent starts with a capital letter, so code that reads
        /// it must use that exact name.
        /// </summary>
        [Prototype("CivilianEvent", false, true)]
        public EventCollection CivilianEvent;

        public static explicit operator Faction(Enum e)
        {
            return Globals.GetInstanceFromDB<Faction>(e);
        }

        public static explicit operator Faction(string e)
        {
            return Globals.GetInstanceFromDB<Faction>(e);
        }

        /// <summary>
        /// Returns early on a null or empty list and keeps smallVillages as it was. Otherwise it
        /// builds a new array in list order and stores null for any item that is not a Settlement.
        /// </summary>
        public void Set_SmallVillage(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.smallVillages = new Settlement[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.smallVillages[i] = list[i] as Settlement;
            }
        }

        /// <summary>
        /// Same pattern for bigVillages. A list of 4 items always gives an array of 4, even if some
        /// slots end up null.
        /// </summary>
        public void Set_BigVillage(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.bigVillages = new Settlement[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.bigVillages[i] = list[i] as Settlement;
            }
        }

        /// <summary>
        /// Fills armies, so a Group in list[0] lands in armies[0]. An item that is not a Group
        /// leaves its slot null.
        /// </summary>
        public void Set_Army(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.armies = new Group[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.armies[i] = list[i] as Group;
            }
        }

        /// <summary>
        /// Fills civilians under the same rules, so an empty list does not clear an array that was
        /// set before.
        /// </summary>
        public void Set_Civilian(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.civilians = new Group[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.civilians[i] = list[i] as Group;
            }
        }
    }
}
