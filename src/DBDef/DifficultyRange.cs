/*
 * One band within a DifficultyLevel: a float min and max plus an icon name, stored as read. The
 * casts look up a stored band by Enum or string key.
 */
namespace DBDef
{
    using System;
    using Thea2.Common;

    public class DifficultyRange : DBClass
    {
        [Prototype("Min", false, true)]
        public float min;
        [Prototype("Max", false, true)]
        public float max;
        [Prototype("IconName", false, true)]
        public string icon;

        public static explicit operator DifficultyRange(Enum e)
        {
            return Globals.GetInstanceFromDB<DifficultyRange>(e);
        }

        public static explicit operator DifficultyRange(string e)
        {
            return Globals.GetInstanceFromDB<DifficultyRange>(e);
        }
    }
}
