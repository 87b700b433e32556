/*
 * Parses a string as enum T, ignoring case; unknown names throw.
 */
using System;

namespace PrinoVio
{
    public static class EnumUtils
    {
        public static T ToEnum<T>(this string value)
        {
            return (T)Enum.Parse(typeof(T), value, true);
        }
    }
}
