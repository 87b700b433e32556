/*
 * Describes the attributes of a skill at a given level: an integer level, a float power level,
 * main and secondary counted tags and an array of subskill attributes. A record is fetched by enum
 * or string through Globals.GetInstanceFromDB, and Set_SubskillAttribute fills the array from an
 * untyped object list.
 */
using System.Collections.Generic;
using Thea2.Common;

namespace DBDef
{
    public class SkillAttributesOnLevel : DBClass
    {
        [Prototype("Level", false, true)]
        public int level;

        [Prototype("PowerLevel", false, true)]
        public float powerLevel;

        [Prototype("MainAtt", false, false)]
        public CountedTag mainAtt;

        [Prototype("SecondaryAtt", false, false)]
        public CountedTag secondaryAtt;

        [Prototype("SubskillAttribute", false, false)]
        public SubSkillAttribute[] subskillAttributes;


        static public explicit operator SkillAttributesOnLevel(System.Enum e)
        {
            return Globals.GetInstanceFromDB<SkillAttributesOnLevel>(e);
        }
        static public explicit operator SkillAttributesOnLevel(string e)
        {
            return Globals.GetInstanceFromDB<SkillAttributesOnLevel>(e);
        }

        /// <summary>
        /// A null or empty list keeps the current subskillAttributes; any other list replaces it
        /// with an array of the same length.
        /// </summary>
        public void Set_SubskillAttribute(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            subskillAttributes = new SubSkillAttribute[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // A non-SubSkillAttribute element is stored as null instead of throwing.
                subskillAttributes[i] = list[i] as SubSkillAttribute;
            }
        }
    }
}
