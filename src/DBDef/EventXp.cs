/*
 * Stores an integer experience table for events. Set_Exp copies a list of boxed ints into the exp
 * array, and the casts fetch the record by Enum or string key.
 */
namespace DBDef
{
    using System;
    using System.Collections.Generic;
    using Thea2.Common;

    public class EventXp : DBClass
    {
        [Prototype("Exp", false, true)]
        public int[] exp;

        public static explicit operator EventXp(Enum e)
        {
            return Globals.GetInstanceFromDB<EventXp>(e);
        }

        public static explicit operator EventXp(string e)
        {
            return Globals.GetInstanceFromDB<EventXp>(e);
        }

        /// <summary>
        /// Each element is unboxed with (int), so it must be a boxed int. A boxed long or float
        /// throws InvalidCastException and a null throws NullReferenceException, unlike the as
        /// casts in the other setters.
        /// </summary>
        public void Set_Exp(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.exp = new int[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.exp[i] = (int) list[i];
            }
        }
    }
}
