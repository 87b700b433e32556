/*
 * Defines a trait: unlock and use costs, a description, a game-start Script, two Skill fields
 * (traitSkill and skillForAllFollowers), items and subraces it adds, and a domain tag. God and
 * Achievement hold arrays of traits. Set_AddItemCargo and Set_AddSubrace build the two arrays from
 * untyped lists, and the casts fetch a trait by Enum or string key.
 */
namespace DBDef
{
    using System;
    using System.Collections.Generic;
    using Thea2.Common;

    public class Trait : DBClass
    {
        [Prototype("UnlockCost", false, false)]
        public int unlockCost;
        [Prototype("UseCost", false, false)]
        public int useCost;
        [Prototype("DescriptionInfo", false, true)]
        public DescriptionInfo descriptionInfo;
        [Prototype("TraitGameStartScript", false, false)]
        public Script traitGameStartScript;
        [Prototype("TraitSkill", false, false)]
        public Skill traitSkill;
        [Prototype("SkillForAllFollowers", false, false)]
        public Skill skillForAllFollowers;
        [Prototype("AddItemCargo", false, false)]
        public ItemCargo[] addItemCargo;
        [Prototype("AddSubrace", false, false)]
        public Subrace[] addSubrace;
        [Prototype("DomainType", false, false)]
        public Tag domainType;

        public static explicit operator Trait(Enum e)
        {
            return Globals.GetInstanceFromDB<Trait>(e);
        }

        public static explicit operator Trait(string e)
        {
            return Globals.GetInstanceFromDB<Trait>(e);
        }

        /// <summary>
        /// Skips null or empty input and keeps addItemCargo. Otherwise each item is cast with as,
        /// so an item that is not an ItemCargo leaves a null slot.
        /// </summary>
        public void Set_AddItemCargo(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.addItemCargo = new ItemCargo[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.addItemCargo[i] = list[i] as ItemCargo;
            }
        }

        /// <summary>
        /// Same pattern for addSubrace. A list of 2 Subrace items gives an array of 2 in the same
        /// order.
        /// </summary>
        public void Set_AddSubrace(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.addSubrace = new Subrace[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.addSubrace[i] = list[i] as Subrace;
            }
        }
    }
}
