/*
 * One row of materials for a RecipeBase, held as CountedResource entries that each pair a Resource
 * with a count. Set_Material fills the materials array, and the casts resolve a row by Enum or
 * string key.
 */
namespace DBDef
{
    using System;
    using System.Collections.Generic;
    using Thea2.Common;

    public class MaterialRow : DBClass
    {
        [Prototype("Material", false, false)]
        public CountedResource[] materials;

        public static explicit operator MaterialRow(Enum e)
        {
            return Globals.GetInstanceFromDB<MaterialRow>(e);
        }

        public static explicit operator MaterialRow(string e)
        {
            return Globals.GetInstanceFromDB<MaterialRow>(e);
        }

        /// <summary>
        /// A null or empty list keeps materials unchanged. Otherwise any item that is not a
        /// CountedResource is stored as null in the new array.
        /// </summary>
        public void Set_Material(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.materials = new CountedResource[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.materials[i] = list[i] as CountedResource;
            }
        }
    }
}
