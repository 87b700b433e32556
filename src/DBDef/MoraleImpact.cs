/*
 * Pairs a morale amount range, an IntRange, with a list of SkillPack entries. Set_SkillPack builds
 * the skillPacks array from an untyped list, and the casts look up a stored impact by Enum or
 * string key.
 */
namespace DBDef
{
    using System;
    using System.Collections.Generic;
    using Thea2.Common;

    public class MoraleImpact : DBClass
    {
        [Prototype("MoraleAmount", false, true)]
        public IntRange moraleAmount;
        [Prototype("SkillPack", false, true)]
        public SkillPack[] skillPacks;

        public static explicit operator MoraleImpact(Enum e)
        {
            return Globals.GetInstanceFromDB<MoraleImpact>(e);
        }

        public static explicit operator MoraleImpact(string e)
        {
            return Globals.GetInstanceFromDB<MoraleImpact>(e);
        }

        /// <summary>
        /// Returns early on null or empty input. Otherwise a new array replaces skillPacks with one
        /// slot per list item in order, and any item that is not a SkillPack is stored as null.
        /// </summary>
        public void Set_SkillPack(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.skillPacks = new SkillPack[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.skillPacks[i] = list[i] as SkillPack;
            }
        }
    }
}
