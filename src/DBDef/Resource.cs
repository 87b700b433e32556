/*
 * Describes a resource record: whether it is crafted, its type, cost, rarity, worth, production
 * points and weight, gathering and seasonal multipliers, float ranges for deposit, workers and
 * hidden layers, a life cycle, and arrays of terrain models, essences, parent resources and tags.
 * Both of its conversions are implicit, so an enum value or a string becomes a Resource through
 * Globals.GetInstanceFromDB without a cast. The four arrays are filled from untyped object lists
 * by Set_ methods named after each field's Prototype key.
 */
using System.Collections.Generic;
using Thea2.Common;

namespace DBDef
{
    public class Resource : DBClass
    {
        [Prototype("CraftedRes", false, false)]
        public bool craftedRes;

        [Prototype("ResourceType", true, false)]
        public EResourceType resourceType;

        [Prototype("ResearchCost", false, true)]
        public int researchCost;

        [Prototype("Rarity", false, true)]
        public int rarity;

        [Prototype("Worth", false, true)]
        public int worth;

        [Prototype("ProductionPoints", false, true)]
        public float productionPoints;

        [Prototype("Weight", false, true)]
        public float weight;

        [Prototype("GatheringMultiplier", false, false)]
        public float gatheringMultiplier;

        [Prototype("DescriptionInfo", false, true)]
        public DescriptionInfo descriptionInfo;

        [Prototype("ResourceDeposit", false, false)]
        public FloatingRange resourceDeposit;

        [Prototype("WorkersAllowedToWork", false, false)]
        public FloatingRange workersAllowedToWork;

        [Prototype("HiddenResourceLayers", false, false)]
        public FloatingRange hiddenResourceLayers;

        [Prototype("ResLifeCycle", false, false)]
        public ResLifeCycle resLifeCycle;

        [Prototype("TerrainModel", false, false)]
        public string[] terrainModel;

        [Prototype("Essences", false, false)]
        public CountedTag[] essences;

        /// <summary>
        /// Refers to other Resource records, so resources link to one another through this array.
        /// </summary>
        [Prototype("Parent", false, false)]
        public Resource[] parents;

        [Prototype("Tag", false, false)]
        public Tag[] tags;

        /// <summary>
        /// The four seasonal multipliers are separate floats with no array or lookup tying them
        /// together.
        /// </summary>
        [Prototype("SpringMultiplier", false, false)]
        public float springMultiplier;

        [Prototype("SummerMultiplier", false, false)]
        public float summerMultiplier;

        [Prototype("AutumnMultiplier", false, false)]
        public float autumnMultiplier;

        [Prototype("WinterMultiplier", false, false)]
        public float winterMultiplier;


        /// <summary>
        /// Implicit, so any System.Enum value converts to a Resource by database lookup wherever a
        /// Resource is expected.
        /// </summary>
        static public implicit operator Resource(System.Enum e)
        {
            return Globals.GetInstanceFromDB<Resource>(e);
        }
        /// <summary>
        /// Also implicit, so a plain string converts to a Resource by lookup without a cast.
        /// </summary>
        static public implicit operator Resource(string e)
        {
            return Globals.GetInstanceFromDB<Resource>(e);
        }

        /// <summary>
        /// A null or empty list leaves terrainModel unchanged; any other list replaces it with a
        /// new array of the same length.
        /// </summary>
        public void Set_TerrainModel(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            terrainModel = new string[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // The as cast does not call ToString, so a boxed number in the list is stored as
                // null rather than as its text.
                terrainModel[i] = list[i] as string;
            }
        }

        public void Set_Essences(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            essences = new CountedTag[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // A non-CountedTag element becomes null instead of throwing.
                essences[i] = list[i] as CountedTag;
            }
        }

        public void Set_Parent(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            parents = new Resource[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // For a list of one Resource and one string, the array holds that Resource and
                // then null.
                parents[i] = list[i] as Resource;
            }
        }

        public void Set_Tag(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            tags = new Tag[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // A second call replaces tags as a whole, and any entry of the wrong type is
                // stored as null.
                tags[i] = list[i] as Tag;
            }
        }

    }
}
