/*
 * Defines race and subrace records and two chance wrappers they use. CountedTagChance pairs a
 * float chance with a counted tag, and CountedCargoChance pairs a float chance with an item cargo.
 * Race holds only a description. Subrace ties a description and a Race to attribute arrays,
 * blocked item slots, four SkillPack references, male and female graphics arrays, and body and
 * default cargo arrays. Each type is fetched by enum or string through Globals.GetInstanceFromDB,
 * and Subrace's eight arrays are filled from untyped object lists by its Set_ methods.
 */
using System.Collections.Generic;
using Thea2.Common;

namespace DBDef
{
    /// <summary>
    /// Couples a counted tag with its own float chance, which Subrace uses for common attributes.
    /// </summary>
    public class CountedTagChance : DBClass
    {
        [Prototype("Chance", false, true)]
        public float chance;

        [Prototype("CountedTag", false, true)]
        public CountedTag countedTag;


        static public explicit operator CountedTagChance(System.Enum e)
        {
            return Globals.GetInstanceFromDB<CountedTagChance>(e);
        }
        static public explicit operator CountedTagChance(string e)
        {
            return Globals.GetInstanceFromDB<CountedTagChance>(e);
        }
    }

    /// <summary>
    /// Couples an ItemCargo with its own float chance, which Subrace uses for body and default
    /// cargo.
    /// </summary>
    public class CountedCargoChance : DBClass
    {
        [Prototype("Chance", false, true)]
        public float chance;

        [Prototype("ItemCargo", false, true)]
        public ItemCargo itemCargo;


        static public explicit operator CountedCargoChance(System.Enum e)
        {
            return Globals.GetInstanceFromDB<CountedCargoChance>(e);
        }
        static public explicit operator CountedCargoChance(string e)
        {
            return Globals.GetInstanceFromDB<CountedCargoChance>(e);
        }
    }

    /// <summary>
    /// Carries only a description, so race-level data lives on each Subrace.
    /// </summary>
    public class Race : DBClass
    {
        [Prototype("DescriptionInfo", false, false)]
        public DescriptionInfo descriptionInfo;

        static public explicit operator Race(System.Enum e)
        {
            return Globals.GetInstanceFromDB<Race>(e);
        }
        static public explicit operator Race(string e)
        {
            return Globals.GetInstanceFromDB<Race>(e);
        }
    }

    /// <summary>
    /// Most of its data is arrays built by the setters below; the four SkillPack fields are single
    /// references with no setter.
    /// </summary>
    public class Subrace : DBClass
    {
        [Prototype("DescriptionInfo", false, true)]
        public DescriptionInfo descriptionInfo;

        [Prototype("Race", false, true)]
        public Race race;

        [Prototype("MainSubraceAttributes", false, true)]
        public CountedTag[] mainSubraceAttributes;

        [Prototype("SecondSubraceAttributes", false, true)]
        public CountedTag[] secondSubraceAttributes;

        [Prototype("CommonSubraceAttributes", false, false)]
        public CountedTagChance[] commonSubraceAttributes;

        [Prototype("BlockedItemSlot", false, false)]
        public Tag[] blockedItemSlot;

        /// <summary>
        /// This field is spelled with a capital letter, unlike its siblings, and code that reads it
        /// must use that spelling.
        /// </summary>
        [Prototype("NaturalSkills", false, false)]
        public SkillPack NaturalSkills;

        [Prototype("ClassSkills", false, false)]
        public SkillPack classSkills;

        [Prototype("AdvancementSkills", false, false)]
        public SkillPack advancementSkills;

        [Prototype("NaturalEffects", false, false)]
        public SkillPack naturalEffects;

        /// <summary>
        /// The male and female graphics arrays are filled by separate setters and need not have the
        /// same length.
        /// </summary>
        [Prototype("GraphicMale", false, false)]
        public string[] graphicsMale;

        [Prototype("GraphicFemale", false, false)]
        public string[] graphicsFemale;

        [Prototype("BodyCargo", false, false)]
        public CountedCargoChance[] bodyCargos;

        [Prototype("DefaultCargo", false, false)]
        public CountedCargoChance[] defaultCargos;

        static public explicit operator Subrace(System.Enum e)
        {
            return Globals.GetInstanceFromDB<Subrace>(e);
        }
        static public explicit operator Subrace(string e)
        {
            return Globals.GetInstanceFromDB<Subrace>(e);
        }

        /// <summary>
        /// A null or empty list keeps mainSubraceAttributes as it was; otherwise a new array of the
        /// list's length replaces it.
        /// </summary>
        public void Set_MainSubraceAttributes(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            mainSubraceAttributes = new CountedTag[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // A non-CountedTag element is stored as null instead of raising an error.
                mainSubraceAttributes[i] = list[i] as CountedTag;
            }
        }

        /// <summary>
        /// Same pattern as the main attributes: an empty list changes nothing.
        /// </summary>
        public void Set_SecondSubraceAttributes(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            secondSubraceAttributes = new CountedTag[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                secondSubraceAttributes[i] = list[i] as CountedTag;
            }
        }

        /// <summary>
        /// Elements must be CountedTagChance objects; a bare CountedTag becomes null here.
        /// </summary>
        public void Set_CommonSubraceAttributes(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            commonSubraceAttributes = new CountedTagChance[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                commonSubraceAttributes[i] = list[i] as CountedTagChance;
            }
        }

        /// <summary>
        /// For a list of two Tag objects and one string, the array holds the two tags and a null at
        /// the string's index.
        /// </summary>
        public void Set_BlockedItemSlot(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            blockedItemSlot = new Tag[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                blockedItemSlot[i] = list[i] as Tag;
            }
        }

        /// <summary>
        /// A null or empty list leaves graphicsMale unchanged, which is null if it was never set.
        /// </summary>
        public void Set_GraphicMale(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            graphicsMale = new string[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // The as cast does not call ToString, so a non-string element is stored as null.
                graphicsMale[i] = list[i] as string;
            }
        }

        public void Set_GraphicFemale(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            graphicsFemale = new string[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // Same rule as graphicsMale: any non-string element becomes null.
                graphicsFemale[i] = list[i] as string;
            }
        }

        /// <summary>
        /// Each call replaces bodyCargos as a whole rather than adding to it.
        /// </summary>
        public void Set_BodyCargo(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            bodyCargos = new CountedCargoChance[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // An ItemCargo given directly, without its chance wrapper, becomes null here.
                bodyCargos[i] = list[i] as CountedCargoChance;
            }
        }

        /// <summary>
        /// Same pattern as bodyCargos, filling defaultCargos.
        /// </summary>
        public void Set_DefaultCargo(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            defaultCargos = new CountedCargoChance[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                defaultCargos[i] = list[i] as CountedCargoChance;
            }
        }
    }
}
