/*
 * Holds male and female character name lists for a race and its subraces. Three Set_ methods turn
 * untyped lists into the subrace, characterMales and characterFemales arrays, while race is a
 * single reference. The casts fetch a collection by Enum or string key. The names are plain
 * strings, and no method here picks one.
 */
namespace DBDef
{
    using System;
    using System.Collections.Generic;
    using Thea2.Common;

    public class NameCollection : DBClass
    {
        [Prototype("Race", false, false)]
        public Race race;
        [Prototype("Subrace", false, false)]
        public Subrace[] subrace;
        [Prototype("CharacterMale", false, false)]
        public string[] characterMales;
        [Prototype("CharacterFemale", false, false)]
        public string[] characterFemales;

        public static explicit operator NameCollection(Enum e)
        {
            return Globals.GetInstanceFromDB<NameCollection>(e);
        }

        public static explicit operator NameCollection(string e)
        {
            return Globals.GetInstanceFromDB<NameCollection>(e);
        }

        /// <summary>
        /// Null or empty input keeps subrace unchanged, and any item that is not a Subrace becomes
        /// null.
        /// </summary>
        public void Set_Subrace(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.subrace = new Subrace[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.subrace[i] = list[i] as Subrace;
            }
        }

        /// <summary>
        /// Builds characterMales in list order. A non-string item, such as a boxed number, is
        /// stored as null rather than converted, so a list of 5 names with one number in it gives 4
        /// names and a null.
        /// </summary>
        public void Set_CharacterMale(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.characterMales = new string[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.characterMales[i] = list[i] as string;
            }
        }

        /// <summary>
        /// Same rules for characterFemales. An empty list does not clear names that were already
        /// set.
        /// </summary>
        public void Set_CharacterFemale(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.characterFemales = new string[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.characterFemales[i] = list[i] as string;
            }
        }
    }
}
