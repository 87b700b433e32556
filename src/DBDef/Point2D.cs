/*
 * A database record holding a 2D point as float x and y, and the casts fetch a stored point by
 * Enum or string key.
 */
namespace DBDef
{
    using System;
    using Thea2.Common;

    public class Point2D : DBClass
    {
        [Prototype("X", false, true)]
        public float x;
        [Prototype("Y", false, true)]
        public float y;

        public static explicit operator Point2D(Enum e)
        {
            return Globals.GetInstanceFromDB<Point2D>(e);
        }

        public static explicit operator Point2D(string e)
        {
            return Globals.GetInstanceFromDB<Point2D>(e);
        }
    }
}
