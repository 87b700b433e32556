using UnityEngine;
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Thea2.Common {
	/// <summary>
	/// A NetList is a simple list of variables without names.
	/// </summary>
	[ProtoContract]
	public class NetList : NetTypeAtomic {

		/// <summary>
		/// Contents of the list
		/// </summary>
		[ProtoMember(2)]
		public List<NetType> value = null;

		/// <summary>
		/// Indices that were present before but are null now. These slots are skipped in repair so
		/// they stay null.
		/// </summary>
		[ProtoMember(3)]
		public List<int> forceRemoval = null;

		/// <summary>
		/// Empty contructor
		/// </summary>
		public NetList()
		{
		}

		/// <summary>
		/// Set with list of net types
		/// </summary>
		/// <param name="v">V.</param>
		public NetList(List<NetType> v) {
			// The list is kept by reference, not copied.
			this.value = v;
		}

		/// <summary>
		/// Create a NetList from list of strings
		/// </summary>
		/// <param name="v">V.</param>
		public NetList(List<string> v) {
			List<NetType> t = new List<NetType>();
			for(int i=0; i<v.Count; i++) {
				t.Add( new NetString(v[i]) );
			}
			this.value = t;
		}

		/// <summary>
		/// Repair From Delta
		/// </summary>
		/// <param name="type">Type.</param>
		public override void RepairFromDelta<T>(T type) {
			NetList l = type as NetList;
			// A replacement already holds the full list, so it needs no previous state.
			if(l == null || Mode == Change.Replace) {
				Mode = Change.None;
				return;
			}
			
			if(Mode == Change.Add) {
				// Items past the end of the previous list are new and kept whole. Items past the
				// end of this list are dropped.
				for(int i=0; i<this.value.Count; i++) {
					if(l.value.Count > i) {
						// A null slot means the item did not change, so it is cloned from the
						// previous state unless marked for removal.
						if(this.value[i] == null) {
							//Is this going to be removed?
							if(forceRemoval != null && forceRemoval.Contains(i)) {
								continue;
							}
							this.value[i] = l.value[i] != null ? l.value[i].Clone() : null;
						}
						else {
							this.value[i] = NetType.RepairFromDelta(this.value[i], l.value[i]);
						}
					}
				}
				forceRemoval = null;
			}

			base.Mode = Change.None;
		}

		/// <summary>
		/// Strips For Delta
		/// </summary>
		/// <param name="type">Type.</param>
		public override T StripForDelta<T>(T type) {
			NetList l = type as NetList;

			if(l == null) {
				Mode = Change.Replace;
				return this as T;
			}
			if(this.value == null && l.value == null) {
				return null;
			}
			if(this.value == null || l.value == null) {
				Mode = Change.Replace;
				return this as T;
			}
			
			//Check
			if(this.ValueEqual(l) == true) {
				//No change
				return null;
			}
			
			//Strip off matching ones
			for(int i=0; i<this.value.Count; i++) {
				if(l.value.Count > i) {
					if(this.value[i] != null) {
						// The stripped item may be null when it did not change. In repair that
						// null means copy it from the previous state.
						this.value[i] = NetType.StripForDelta( this.value[i], l.value[i]);
					}
					// If search is null, no point in keeping any data of it
					else if(l.value[i] != null) {
						this.value[i] = null;
						if(forceRemoval == null) {
							forceRemoval = new List<int>();
						}
						forceRemoval.Add(i);
					}
				}
			}

			base.Mode = Change.Add;
			return this as T;
		}

		/// <summary>
		/// Value Equal
		/// </summary>
		/// <param name="type">Type.</param>
		public override bool ValueEqual<T>(T type) {
			NetList d = type as NetList;
			if(d == null) {
				return false;
			}
			if(this.value == null && d.value == null) {
				return true;
			}
			if(this.value == null || d.value == null) {
				return false;
			}
			
			if(this.value.Count != d.value.Count) {
				return false;
			}
			
			for(int i=0; i<this.value.Count; i++) {
				if(NetType.ValueEqual(this.value[i], d.value[i]) == false) {
					return false;
				}
			}
			
			return true;
		}

		/// <summary>
		/// Clone instance
		/// </summary>
		/// <returns>The clone.</returns>
		public override NetType Clone() {
			NetList l = new NetList();
			l.Mode = this.Mode;
			l.value = new List<NetType>();
			if(this.value != null) {
				l.value.Capacity = this.value.Capacity;
				this.value.ForEach(o => {
					l.value.Add(o!=null?o.Clone():null);
				});
			}
			
			if(this.forceRemoval != null) {
				l.forceRemoval = new List<int>(this.forceRemoval);
			}
			
			return l;
		}
		
		/// <summary>
		/// Valid if instance has all required data
		/// </summary>
		public override bool IsValid() {
			if(this.value == null) {
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Factory method
		/// </summary>
		public override void Factory() {
			this.value = new List<NetType>();
		}
		
		/// <summary>
		/// Is Null Or Empty
		/// </summary>
		public override bool IsNullOrEmpty() {
			if(this.value != null && this.value.Count > 0) {
				return false;
			}
			if(forceRemoval != null && forceRemoval.Count > 0) {
				return false;
			}
			return true;
		}
	}
}
