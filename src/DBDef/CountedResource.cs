/*
 * Pairs a Resource reference with an integer count, one entry in a material list such as
 * MaterialRow.materials. Casts from an Enum or string key return the stored record through
 * Globals.GetInstanceFromDB.
 */
namespace DBDef
{
    using System;
    using Thea2.Common;

    public class CountedResource : DBClass
    {
        [Prototype("ResourceCount", false, true)]
        public int resourceCount;
        [Prototype("Resource", false, true)]
        public Resource resourceName;

        public static explicit operator CountedResource(Enum e)
        {
            return Globals.GetInstanceFromDB<CountedResource>(e);
        }

        public static explicit operator CountedResource(string e)
        {
            return Globals.GetInstanceFromDB<CountedResource>(e);
        }
    }
}
