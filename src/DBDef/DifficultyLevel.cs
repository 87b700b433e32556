/*
 * Holds a list of DifficultyRange bands for one difficulty setting. Set_Diff builds the diff array
 * from an untyped list, and the two casts resolve a DifficultyLevel by Enum or string key.
 */
namespace DBDef
{
    using System;
    using System.Collections.Generic;
    using Thea2.Common;

    public class DifficultyLevel : DBClass
    {
        [Prototype("Diff", false, true)]
        public DifficultyRange[] diff;

        public static explicit operator DifficultyLevel(Enum e)
        {
            return Globals.GetInstanceFromDB<DifficultyLevel>(e);
        }

        public static explicit operator DifficultyLevel(string e)
        {
            return Globals.GetInstanceFromDB<DifficultyLevel>(e);
        }

        /// <summary>
        /// A null or empty list returns at once and keeps diff as it is. Otherwise the array is
        /// rebuilt with one slot per item, and any item that is not a DifficultyRange is stored as
        /// null.
        /// </summary>
        public void Set_Diff(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.diff = new DifficultyRange[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.diff[i] = list[i] as DifficultyRange;
            }
        }
    }
}
