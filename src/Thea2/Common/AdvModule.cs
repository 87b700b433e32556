/*
 * An XML-rooted module that holds adventure events, an event index counter and a long ID derived
 * from its name; Test sums the error counts of all its events.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using UnityEngine;
using Thea2.Common;

namespace Thea2.Common
{
    [XmlRoot("MODULE")]
    public class AdvModule
    {
        [XmlAttribute]
        public string name;
        [XmlAttribute]
        public bool allowToUse = true;
        [XmlAttribute]
        public int lastEventIndex;

        [XmlElement("Adventure")]
        public AdvEvent[] events;

        [XmlAttribute]
		public long uniqueModuleID;

		/// <summary>
		/// Fills a zero ID lazily from the name's hash code.
		/// </summary>
		public long GetUniqueID()
        {
			if (uniqueModuleID == 0) {
				uniqueModuleID = name.GetHashCode ();
			}

            return uniqueModuleID;
		}

		/// <summary>
		/// ORs a random non-negative int with the name's hash code, and the int result is widened
		/// to long. A nonzero ID is kept.
		/// </summary>
		public void GenerateUniqueID()
		{
			if (uniqueModuleID == 0) {
				uniqueModuleID = UnityEngine.Random.Range(0, Int32.MaxValue) << 0 | name.GetHashCode();
			}
		}

		/// <summary>
		/// uniqueModuleID is serialized, so the clone carries the source's ID, and GenerateUniqueID
		/// acts only when that ID was zero.
		/// </summary>
		public AdvModule Clone()
        {
            XmlSerializer xml = new XmlSerializer (typeof(AdvModule));
            using (MemoryStream ms = new MemoryStream ()) {
                xml.Serialize (ms, this);
                ms.Position = 0;

                AdvModule cloned = xml.Deserialize (ms) as AdvModule;
                cloned.GenerateUniqueID ();

                return cloned;
            }
        }

		public override string ToString()
		{
			return name;
		}

        public int GetNextEventIndex()
        {
            lastEventIndex++;
            return lastEventIndex;
        }

        /// <summary>
        /// A module with no events counts as one error and returns early.
        /// </summary>
        public int Test()
        {
            int r = 0;


            if (events == null || events.Length == 0) {
                Debug.LogWarning("[EDITOR] Module " + name + " lacks events!");
                r++;
                return r;
            }

            foreach (AdvEvent adv in events) {
                r += adv.Test(this);            
            }

            if (r > 0) {
                Debug.LogWarning("[EDITOR] Detected " + r + " errors in the module " + name + "!");
            }

            return r;
        }
    }
}
