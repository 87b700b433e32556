/*
 * Converts database color definitions to Unity colors or rich-text tags, and packs Color32 into an
 * int as RGBA bytes, red highest, with a matching unpacker.
 */
using UnityEngine;


namespace Thea2.Common
{
    public static class ColorUtils
    {
        public static string GetColorAsTextTag(string colorName)
        {
            var xmlColor = Globals.GetInstanceFromDB<DBDef.XmlColor>(colorName);
            if(xmlColor == null)
            {
                return "<color=#FF69B4FF>";
            }
            return "<color=#" + xmlColor.hex + ">";
        }

        public static Color GetColor(this DBDef.XmlColor c)
        {
            // All-zero channels are treated as unparsed, so the hex is decoded once and cached on
            // the definition.
            if (c.r == 0 && c.g == 0 && c.b == 0 && c.a == 0)
            {
                uint n = System.Convert.ToUInt32(c.hex, 16);
                // Hex is read as RRGGBBAA; FF000080 gives red 255, alpha 128.
                Color32 newColor = new Color32((byte)(n >> 24), (byte)(n >> 16 & 0xFFu), (byte)(n >> 8 & 0xFFu), (byte)(n & 0xFFu));

                c.r = newColor.r / 255f;
                c.g = newColor.g / 255f;
                c.b = newColor.b / 255f;
                c.a = newColor.a / 255f;
            }

            return new Color(c.r, c.g, c.b, c.a);
        }

        public static int ColorToInt(Color32 c)
        {
            int i = c.r << 24 | c.g << 16 | c.b << 8 | c.a;
            return i;
        }
        public static Color32 IntToColor(int c)
        {
            // Masks strip sign extension, since a red of 128 or more makes the packed int
            // negative.
            Color32 color = new Color32((byte)(c >> 24 & 0xFF), (byte)(c >> 16 & 0xFF), (byte)(c >> 8 & 0xFF), (byte)(c & 0xFF));
            return color;
        }
    }
}
