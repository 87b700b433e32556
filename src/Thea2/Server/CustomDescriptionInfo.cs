/*
 * Holds a serializable copy of a description's name, text and icon together with a numeric index,
 * and rebuilds or looks up the matching DescriptionInfo, which is not serialized. The constructors
 * differ in how they handle the index: a string ID is parsed and registered, a long ID is taken as
 * already registered, and a bare source gets a fresh index through ProduceDI. After loading,
 * PostDeCache registers a rebuilt description under the saved index, while GetDI falls back to
 * looking one up by index.
 */
using System;
using ProtoBuf;

using DBDef;
using Thea2.Common;
using PrinoVio;

namespace Thea2.Server{
	[ProtoContract]
	public class CustomDescriptionInfo
	{
		[ProtoMember(1)]
		public string name;
		[ProtoMember(2)]
		public string description;
		[ProtoMember(3)]
		public string iconName;
		[ProtoMember(4)]
		public long customDIIndex = 0;

		DescriptionInfo producedDI = null;

		public CustomDescriptionInfo()
		{
		}

        // used to add new CDI
        public CustomDescriptionInfo(DescriptionInfo source, string forcedID)
        {
            name = source.name;
            description = source.description;
            iconName = source.iconName;

            try {
                // If parsing throws, the error is logged and the registration below proceeds with
                // the index still at 0.
                customDIIndex = Convert.ToInt64(forcedID);
            } catch {
                UnityEngine.Debug.LogError("[ERROR]Cannot convert forcedID " + forcedID + " into int64");
            }

            producedDI = source;

            // override the segmentation done by cloning
            DescriptionInfoUtils.RegisterCustomDIIndex(source, customDIIndex);
        }

        // used to add match new CDI
        public CustomDescriptionInfo(DescriptionInfo source, long forcedID)
        {
            name = source.name;
            description = source.description;
            iconName = source.iconName;
            customDIIndex = forcedID;
            producedDI = source;
        }

        // use to dupe and produce a new CDI that bind automatically DI<->ID
        public CustomDescriptionInfo(DescriptionInfo source)
		{
			name = source.name;
			description = source.description;
			iconName = source.iconName;

            // producedDI is still null here, so ProduceDI builds a new DescriptionInfo from the
            // copied text and requests a new index instead of reusing the source object.
            ProduceDI(true);
        }

        public void PostDeCache()
        {
            ProduceDI(false);
        }

		/// <summary>
		/// Builds a description from the stored text only when none exists yet, then either obtains
		/// a new index or registers the saved one. Without a supplied name, dbName becomes a random
		/// non-negative number string.
		/// </summary>
		private DescriptionInfo ProduceDI(bool newID, string cusomDBName = null)
		{
			// Create new if needed
			if (producedDI == null) {
				DescriptionInfo di = new DescriptionInfo();
                di.name = name;
                di.description = description;
                di.iconName = iconName;

                if (newID) {
                    // override the segmentation done by cloning
                    customDIIndex = DescriptionInfoUtils.ProduceCustomDIIndex(di);
                } else {
                    // override the segmentation done by cloning
                    DescriptionInfoUtils.RegisterCustomDIIndex(di, (long)customDIIndex);
                }

                // make it secure
                if (cusomDBName == null)
                    di.dbName = UnityEngine.Random.Range(0, int.MaxValue).ToString();
                else
                    di.dbName = cusomDBName;

                producedDI = di;
			}

			return producedDI;
		}

		public DescriptionInfo GetDI()
		{
			if (producedDI == null) {
                // Used when the description was never built: look it up by the saved index, and
                // log and return null when it is absent.
                producedDI = DescriptionInfoUtils.GetDescriptionInfo(customDIIndex);
                if (producedDI == null) {
                    UnityEngine.Debug.LogError("[ERROR]No DI at the time of probing it!");
                }
			}
			return producedDI;
		}

		/// <summary>
		/// Reuses a registry entry whose name, description and icon all match di, pairing that
		/// registered description with its stored value. Otherwise it copies di under a new index.
		/// Null input yields null.
		/// </summary>
		public static CustomDescriptionInfo FactoryCDI(DescriptionInfo di)
		{
            if (di == null)
                return null;

            if (DescriptionInfoUtils.customDIdictionary != null) {
                // try existing cached
                foreach(var cdiDbPair in DescriptionInfoUtils.customDIdictionary)
                {
                    if (cdiDbPair.Key.name == di.name
                         && cdiDbPair.Key.description == di.description
                         && cdiDbPair.Key.iconName == di.iconName)
                    {
                        return new CustomDescriptionInfo(cdiDbPair.Key, cdiDbPair.Value);
                    }
                }
            }

            // just create a copy
            return new CustomDescriptionInfo(di);
		}
	}

}
