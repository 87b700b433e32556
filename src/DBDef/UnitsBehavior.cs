/*
 * Groups BehaviorsSet entries, each of which lists BehaviorType records, and Faction holds one of
 * these as its unitsBehavior. Set_BehaviorsSet fills the array, and the casts fetch a record by
 * Enum or string key.
 */
namespace DBDef
{
    using System;
    using System.Collections.Generic;
    using Thea2.Common;

    public class UnitsBehavior : DBClass
    {
        [Prototype("BehaviorsSet", false, false)]
        public BehaviorsSet[] behaviorsSets;

        public static explicit operator UnitsBehavior(Enum e)
        {
            return Globals.GetInstanceFromDB<UnitsBehavior>(e);
        }

        public static explicit operator UnitsBehavior(string e)
        {
            return Globals.GetInstanceFromDB<UnitsBehavior>(e);
        }

        /// <summary>
        /// Null or empty input keeps behaviorsSets unchanged. Otherwise any item that is not a
        /// BehaviorsSet becomes null in the new array.
        /// </summary>
        public void Set_BehaviorsSet(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.behaviorsSets = new BehaviorsSet[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.behaviorsSets[i] = list[i] as BehaviorsSet;
            }
        }
    }
}
