/*
 * Groups several BehaviorType records into one database entry. Set_BehaviorType fills the
 * behaviorsTypes array from an untyped list, and the casts fetch a stored set by Enum or string
 * key.
 */
namespace DBDef
{
    using System;
    using System.Collections.Generic;
    using Thea2.Common;

    public class BehaviorsSet : DBClass
    {
        [Prototype("BehaviorType", false, true)]
        public BehaviorType[] behaviorsTypes;

        public static explicit operator BehaviorsSet(Enum e)
        {
            return Globals.GetInstanceFromDB<BehaviorsSet>(e);
        }

        public static explicit operator BehaviorsSet(string e)
        {
            return Globals.GetInstanceFromDB<BehaviorsSet>(e);
        }

        /// <summary>
        /// Null or empty input keeps the current array. Any element that is not a BehaviorType is
        /// stored as null rather than throwing.
        /// </summary>
        public void Set_BehaviorType(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.behaviorsTypes = new BehaviorType[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.behaviorsTypes[i] = list[i] as BehaviorType;
            }
        }
    }
}
