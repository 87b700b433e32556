using DBDef;
using System.Collections.Generic;
using UnityEngine;

namespace DBDef
{
    /// <summary>
    /// Maps description entries to long IDs. IDs below 100000 index the database list, and IDs from
    /// 100000 up are runtime-created entries.
    /// </summary>
    public static class DescriptionInfoUtils
    {

        const int customIDOffset = 100000;
        public static DescriptionInfo[] customDI;
        public static Dictionary<DescriptionInfo, long> customDIdictionary;
        /// <summary>
        /// Hands out IDs in registration order, starting at 100000. Registering the same entry
        /// again overwrites its ID with a new one.
        /// </summary>
        public static int ProduceCustomDIIndex(DescriptionInfo di)
        {
            if (customDIdictionary == null)
            {
                customDIdictionary = new Dictionary<DescriptionInfo, long>();
            }
            // Count + offset only stays unique while entries are added through this method and
            // never removed.
            int toReturn = customDIdictionary.Count + customIDOffset;
            customDIdictionary[di] = toReturn;
            return toReturn;
        }

        /// <summary>
        /// Registers an entry under an ID chosen by the caller, which may collide with an ID
        /// produced above.
        /// </summary>
        public static void RegisterCustomDIIndex(DescriptionInfo di, long index)
        {
            if (customDIdictionary == null)
            {
                customDIdictionary = new Dictionary<DescriptionInfo, long>();
            }
            customDIdictionary[di] = index;
        }

        /// <summary>
        /// Custom IDs take priority; otherwise the result is the entry's position in the database
        /// list, or -1 if it is not there.
        /// </summary>
        public static long GetInfoID(this DescriptionInfo info)
        {
            if (customDIdictionary != null && customDIdictionary.ContainsKey(info))
                return customDIdictionary[info];
            return Thea2.Common.Globals.GetTypeFromDB<DescriptionInfo>().IndexOf(info);
        }

		public static DescriptionInfo GetDescriptionInfo(long id, bool warnForNegatives = true)
		{
			if (id < 0)
			{
                if (warnForNegatives)
                    Debug.LogError("[ERROR]negative  description info idx");
                return null;
			}
			// Indices below the offset refer to database order. An index past the end of that list
			// falls through and returns null.
			if (id < customIDOffset)
			{
				List<DescriptionInfo> stor = Thea2.Common.Globals.GetTypeFromDB<DescriptionInfo>();
				if (stor.Count > id)
					return stor[(int)id];
			}
			else
			{
				// Each entry's current ID is read from the dictionary, so entries registered later
				// or under caller-chosen IDs are found. An id not registered for any custom entry
				// falls through to the procedural lookup.
				if (customDIdictionary != null)
					foreach (var pair in customDIdictionary)
						if (pair.Value == id)
							return pair.Key;

                //This is special we have skills and subskills that generate their descriptions ON RUNTIME
                DBClass ss = Thea2.Common.ProceduralDBHub.GetProcedural(id);
                // A null result, or one that is neither a Skill nor a Subskill, returns null.
                if (ss is Skill)
                    return (ss as Skill).descriptionInfo;
                else if (ss is Subskill)
                    return (ss as Subskill).descriptionInfo;
            }
			return null;
		}
	}
}
