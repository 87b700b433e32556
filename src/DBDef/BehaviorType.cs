/*
 * Database record for one unit behavior: a default on/off flag and three enum values, primary,
 * secondary and thirdiary. Instances come from Globals.GetInstanceFromDB through the explicit
 * casts from an Enum or a string key, and the type has no logic of its own.
 */
namespace DBDef
{
    using System;
    using Thea2.Common;

    public class BehaviorType : DBClass
    {
        [Prototype("DefaultState", false, true)]
        public bool defaultState;
        [Prototype("Primary", true, false)]
        public EUnitBehaviorPrimary primary;
        [Prototype("Secondary", true, false)]
        public EUnitBehaviorSecondary secondary;
        [Prototype("Thirdiary", true, false)]
        public EUnitBehaviorThirdiary thirdiary;

        public static explicit operator BehaviorType(Enum e)
        {
            return Globals.GetInstanceFromDB<BehaviorType>(e);
        }

        public static explicit operator BehaviorType(string e)
        {
            return Globals.GetInstanceFromDB<BehaviorType>(e);
        }
    }
}
