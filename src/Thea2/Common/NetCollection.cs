using UnityEngine;
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Thea2.Common {
	/// <summary>
	/// For Things like Action Drop Downs
	/// </summary>
	[ProtoContract]
	public class NetCollection : NetTypeAtomic {
		
		/// <summary>
		/// Contents of the collection
		/// </summary>
		[ProtoMember(2)]
		public List<NetType> value = null;
		
		/// <summary>
		/// The items that were removed from the collection
		/// </summary>
		[ProtoMember(3)]
		public List<NetType> remItems = null;
		
		public NetCollection()
		{
			
		}
		
		/// <summary>
		/// Create a new Collection
		/// </summary>
		/// <param name="data">Data.</param>
		public NetCollection(List<NetType> data) {
			// Copies the list so later changes to the caller's list do not reach this collection.
			// Items are shared, not cloned.
			this.value = new List<NetType>(data);
		}
		
		/// <summary>
		/// Repair collection
		/// </summary>
		/// <param name="type">Type.</param>
		public override void RepairFromDelta<T>(T type) {
			//Get
			NetCollection c = type as NetCollection;
			// A previous state of another type is ignored. Mode and remItems stay as they were.
			if(c == null) {
				return;
			}
			
			//Create backup if don't exist
			if(this.value == null) {
				this.value = new List<NetType>();
			}
			
			//Go through
			if(base.Mode == NetType.Change.Add) {
				//Add and delete
				if(c.value != null) {
					// Only in Add mode does value hold just the new items, so they are cloned and
					// appended to the previous items.
					foreach(NetType curVal in c.value) {
						value.Add(curVal.Clone());
					}	
				}
				if(this.remItems != null) {
					// Removal matches by value, not position, and takes out only the first equal
					// item. With two equal items and one removal, one stays.
					foreach(NetType rem in this.remItems) {
						//Try to find the item
						int remid = value.FindIndex(o => NetType.ValueEqual(o, rem));
						if(remid > -1) {
							value.RemoveAt(remid);
						}
						else {
							// A removed item missing from the rebuilt list is logged and skipped,
							// so the rest of the change still applies.
							UnityEngine.Debug.LogError("[ERROR]value mismatch! " + rem);
						}
					}	
				}
			}
			
			//Done
			this.remItems = null;
			base.Mode = NetType.Change.None;
		}
		
		/// <summary>
		/// Strips to get delta
		/// </summary>
		/// <param name="type">Type.</param>
		public override T StripForDelta<T>(T type) {
			//Check
			NetCollection d = type as NetCollection;
			bool tempN = IsNullOrEmpty();
			bool dN = NetType.IsNullOrEmpty(d);
			
			if(tempN && dN) {
				return null;
			}
			else if((tempN && !dN) || (!tempN && dN)) {
				// When only one side is empty, the whole collection is sent as a replacement, not
				// as a diff.
				base.Mode = NetType.Change.Replace;
				return this as T;
			}
			
			//Compare them
			List<NetType> wanted = new List<NetType>(value);
			List<NetType> remove = new List<NetType>();
			foreach(NetType o in d.value) {
				int id = wanted.FindIndex(k => NetType.ValueEqual(k,o));
				if(id > -1) {
					wanted.RemoveAt(id);
				}
				else {
					remove.Add(o);
				}
			}
			
			if(wanted.Count == 0 && remove.Count == 0) {
				return null;
			}
			
			// This overwrites the live contents with only the added items, so this instance holds
			// a delta until it is repaired.
			this.value = wanted;
			this.remItems = remove;
			base.Mode = NetType.Change.Add;
			
			return this as T;
		}
		
		/// <summary>
		/// Checks if the two types are the same
		/// </summary>
		/// <param name="type">Type.</param>
		public override bool ValueEqual<T>(T type) {
			//Check
			NetCollection d = type as NetCollection;
			if(d == null) {
				return false;
			}
			//Check
			bool tempN = IsNullOrEmpty();
			bool dN = NetType.IsNullOrEmpty(d);
			
			if(tempN && dN) {
				return true;
			}
			else if(tempN || dN) {
				return false;
			}
			
			// The count check catches duplicate changes that the match-only search below cannot
			// see, for example [a,a,b] against [a,b,b] when the counts differ.
			if(this.value.Count != d.value.Count) {
				return false;
			}
			
			//Make sure there are no additions or subtractions
			NetType add = value.Find(o => d.value.Find(k => NetType.ValueEqual(k,o)) == null);
			
			if(add != null) {
				return false;
			}
			//Extraneous
			NetType rmv = d.value.Find(o => value.Find(k => NetType.ValueEqual(k,o)) == null);
			if(rmv != null) {
				return false;
			}
			//Match each item once so repeat counts must agree
			List<NetType> rest = new List<NetType>(d.value);
			foreach(NetType o in value) {
				int id = rest.FindIndex(k => NetType.ValueEqual(k,o));
				if(id < 0) {
					return false;
				}
				rest.RemoveAt(id);
			}
			
			return true;
		}		
		
		/// <summary>
		/// Clone this instance.
		/// </summary>
		public override NetType Clone() {
			NetCollection c = new NetCollection();
			c.Mode = this.Mode;
			
			if(this.value != null) {
				c.value = new List<NetType>();
				c.value.Capacity = this.value.Capacity;
				this.value.ForEach(o => {
					c.value.Add(o.Clone());	
				});
			}
			
			if(this.remItems != null) {
				c.remItems = new List<NetType>();
				c.remItems.Capacity = this.remItems.Capacity;
				this.remItems.ForEach(o => {
					c.remItems.Add(o.Clone());	
				});
			}
			
			return c;
		}
		
		/// <summary>
		/// Check if valid
		/// </summary>
		public override bool IsValid() {
			// An empty but non-null list is valid.
			if(this.value == null) {
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Make whatever data structure is needed for this to be valid
		/// </summary>
		public override void Factory() {
			this.value = new List<NetType>();
		}
		
		/// <summary>
		/// Check if value is null or empty
		/// </summary>
		public override bool IsNullOrEmpty() {
			if(this.value != null && this.value.Count > 0) {
				return false;
			}
			return true;
		}
	}
}
