/*
 * Holds an integer XP table for character levels. Set_XPLevel copies boxed ints into xpLevel, and
 * the casts fetch the table by Enum or string key.
 */
namespace DBDef
{
    using System;
    using System.Collections.Generic;
    using Thea2.Common;

    public class XpCharacterLevel : DBClass
    {
        [Prototype("XPLevel", false, true)]
        public int[] xpLevel;

        public static explicit operator XpCharacterLevel(Enum e)
        {
            return Globals.GetInstanceFromDB<XpCharacterLevel>(e);
        }

        public static explicit operator XpCharacterLevel(string e)
        {
            return Globals.GetInstanceFromDB<XpCharacterLevel>(e);
        }

        /// <summary>
        /// Each item is unboxed with (int), so a boxed int works. A null throws
        /// NullReferenceException and any other boxed type throws InvalidCastException. A null or
        /// empty list leaves xpLevel untouched.
        /// </summary>
        public void Set_XPLevel(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.xpLevel = new int[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.xpLevel[i] = (int) list[i];
            }
        }
    }
}
