/*
 * Holds the short display data of a subskill: three tags keyed for trigger, damage and target
 * icons plus an attack info string, fetched by enum or string through Globals.GetInstanceFromDB.
 */
using Thea2.Common;

namespace DBDef
{
    public class SubSkillShortInfo : DBClass
    {
        [Prototype("TriggerIcon", false, true)]
        public Tag triggerTypeIcon;

        [Prototype("DamageIcon", false, true)]
        public Tag damageIcon;

        [Prototype("TargetIcon", false, true)]
        public Tag targetIcon;

        [Prototype("AttackInfo", false, true)]
        public string attackInfo;


        static public explicit operator SubSkillShortInfo(System.Enum e)
        {
            return Globals.GetInstanceFromDB<SubSkillShortInfo>(e);
        }
        static public explicit operator SubSkillShortInfo(string e)
        {
            return Globals.GetInstanceFromDB<SubSkillShortInfo>(e);
        }
    }
}
