/*
 * Pairs a target script and an optional secondary script with a TargetsCount range, fetched by
 * enum or string through Globals.GetInstanceFromDB.
 */
using Thea2.Common;

namespace DBDef
{
    public class TargetsSelector : DBClass
    {
        [Prototype("TargetScript", false, true)]
        public Script script;

        [Prototype("SecondaryScript", false, false)]
        public Script script2;

        [Prototype("TargetCountRange", false, true)]
        public TargetsCount targetCountRange;


        static public explicit operator TargetsSelector(System.Enum e)
        {
            return Globals.GetInstanceFromDB<TargetsSelector>(e);
        }
        static public explicit operator TargetsSelector(string e)
        {
            return Globals.GetInstanceFromDB<TargetsSelector>(e);
        }
    }
}
