/*
 * Holds one named subskill attribute with a float value and a string value, fetched by enum or
 * string through Globals.GetInstanceFromDB.
 */
using Thea2.Common;

namespace DBDef
{
    public class SubSkillAttribute : DBClass
    {
        [Prototype("Identifier", false, true)]
        public string identifier;

        /// <summary>
        /// The float and string values sit side by side, and nothing here makes them exclusive of
        /// each other.
        /// </summary>
        [Prototype("AttributeFloatValue", false, false)]
        public float attributeFloatValue;

        [Prototype("AttributeStringValue", false, false)]
        public string attributeStringValue;


        static public explicit operator SubSkillAttribute(System.Enum e)
        {
            return Globals.GetInstanceFromDB<SubSkillAttribute>(e);
        }
        static public explicit operator SubSkillAttribute(string e)
        {
            return Globals.GetInstanceFromDB<SubSkillAttribute>(e);
        }
    }
}
