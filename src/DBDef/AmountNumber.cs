/*
 * Wraps a single float amount as a database record, and the two casts look up a stored
 * AmountNumber by Enum or string key through Globals.GetInstanceFromDB.
 */
namespace DBDef
{
    using System;
    using Thea2.Common;

    public class AmountNumber : DBClass
    {
        [Prototype("Amount", false, false)]
        public float amount;

        public static explicit operator AmountNumber(Enum e)
        {
            return Globals.GetInstanceFromDB<AmountNumber>(e);
        }

        public static explicit operator AmountNumber(string e)
        {
            return Globals.GetInstanceFromDB<AmountNumber>(e);
        }
    }
}
