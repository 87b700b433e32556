/*
 * Holds minimum and maximum target counts and a target indication type, fetched by enum or string
 * through Globals.GetInstanceFromDB.
 */
using Thea2.Common;

namespace DBDef
{
    public class TargetsCount : DBClass
    {
        /// <summary>
        /// The minimum and maximum are separate integers, and nothing here checks that the minimum
        /// is not larger.
        /// </summary>
        [Prototype("MinimumCount", false, true)]
        public int minimumCount;

        [Prototype("MaximumCount", false, true)]
        public int maximumCount;

        [Prototype("TargetIndication", true, true)]
        public ETargetIndicationType targetIndication;


        static public explicit operator TargetsCount(System.Enum e)
        {
            return Globals.GetInstanceFromDB<TargetsCount>(e);
        }
        static public explicit operator TargetsCount(string e)
        {
            return Globals.GetInstanceFromDB<TargetsCount>(e);
        }
    }
}
