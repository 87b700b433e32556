/*
 * Defines subskill quality records. SubskillEssenceType pairs an array of subskills with an array
 * of essence type tags. SubskillQuality ties an essence quality enum to an array of those pairs.
 * Both types are fetched by enum or string through Globals.GetInstanceFromDB, and the arrays are
 * filled from untyped object lists by Set_ methods named after each field's Prototype key.
 */
using System.Collections.Generic;
using Thea2.Common;

namespace DBDef
{
    /// <summary>
    /// Its two arrays are set by separate calls and are not matched index by index in the shown
    /// code.
    /// </summary>
    public class SubskillEssenceType : DBClass
    {
        [Prototype("Subskill", false, true)]
        public Subskill[] subskills;

        [Prototype("EssenceType", false, true)]
        public Tag[] essenceTypes;


        static public explicit operator SubskillEssenceType(System.Enum e)
        {
            return Globals.GetInstanceFromDB<SubskillEssenceType>(e);
        }
        static public explicit operator SubskillEssenceType(string e)
        {
            return Globals.GetInstanceFromDB<SubskillEssenceType>(e);
        }

        /// <summary>
        /// A null or empty list keeps the current subskills; any other list builds a new array of
        /// the same length.
        /// </summary>
        public void Set_Subskill(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            subskills = new Subskill[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // A non-Subskill element becomes null instead of throwing.
                subskills[i] = list[i] as Subskill;
            }
        }

        public void Set_EssenceType(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            essenceTypes = new Tag[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // For a list of two Tag objects, essenceTypes becomes a two-element array in the
                // same order.
                essenceTypes[i] = list[i] as Tag;
            }
        }
    }

    /// <summary>
    /// Groups several SubskillEssenceType entries under one essence quality level.
    /// </summary>
    public class SubskillQuality : DBClass
    {
        [Prototype("EssenceQuality", true, true)]
        public EEssenceQuality essenceQuality;

        [Prototype("SubskillEssenceType", false, true)]
        public SubskillEssenceType[] subskillEssenceType;


        static public explicit operator SubskillQuality(System.Enum e)
        {
            return Globals.GetInstanceFromDB<SubskillQuality>(e);
        }
        static public explicit operator SubskillQuality(string e)
        {
            return Globals.GetInstanceFromDB<SubskillQuality>(e);
        }

        public void Set_SubskillEssenceType(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            subskillEssenceType = new SubskillEssenceType[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // An element of any other type is stored as null, and a second call replaces the
                // whole array.
                subskillEssenceType[i] = list[i] as SubskillEssenceType;
            }
        }
    }
}
