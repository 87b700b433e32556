/*
 * Pairs a Group with a FloatingRange scale, and Settlement uses arrays of these for spawn groups
 * and default defenders. The casts fetch one by Enum or string key.
 */
namespace DBDef
{
    using System;
    using Thea2.Common;

    public class ScaledGroup : DBClass
    {
        [Prototype("Scale", false, true)]
        public FloatingRange scale;
        [Prototype("Group", false, true)]
        public Group group;

        public static explicit operator ScaledGroup(Enum e)
        {
            return Globals.GetInstanceFromDB<ScaledGroup>(e);
        }

        public static explicit operator ScaledGroup(string e)
        {
            return Globals.GetInstanceFromDB<ScaledGroup>(e);
        }
    }
}
