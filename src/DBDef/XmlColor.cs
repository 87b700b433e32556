/*
 * A color record with float r, g, b and a components plus a hex string. Both forms are stored side
 * by side and nothing here keeps them in step, and the casts look up a color by Enum or string
 * key.
 */
namespace DBDef
{
    using System;
    using Thea2.Common;

    public class XmlColor : DBClass
    {
        [Prototype("R", false, false)]
        public float r;
        [Prototype("G", false, false)]
        public float g;
        [Prototype("B", false, false)]
        public float b;
        [Prototype("A", false, false)]
        public float a;
        [Prototype("Hex", false, false)]
        public string hex;

        public static explicit operator XmlColor(Enum e)
        {
            return Globals.GetInstanceFromDB<XmlColor>(e);
        }

        public static explicit operator XmlColor(string e)
        {
            return Globals.GetInstanceFromDB<XmlColor>(e);
        }
    }
}
