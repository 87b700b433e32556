using UnityEngine;
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Thea2.Common {
	/// <summary>
	/// Net list float.
	/// </summary>
	[ProtoContract]
	public class NetListFloat : NetTypeAtomic {

		/// <summary>
		/// Value.
		/// </summary>
		[ProtoMember(2)]
		public List<float> value = null;
		
		/// <summary>
		/// List will not include items after this value 
		/// </summary>
		[ProtoMember(3)]
		public int cutListTo = 0;
		
		/// <summary>
		/// Empty
		/// </summary>
		public NetListFloat()
		{
		}

		/// <summary>
		/// List
		/// </summary>
		/// <param name="v">V.</param>
		public NetListFloat(List<float> v, int defaultMinSize) {
			if(v != null) {
				this.value = new List<float>(v);
			}
			else {
				this.value = new List<float>();
			}
			if(defaultMinSize > 0) {
				for(int i=value.Count; i<defaultMinSize; i++) {
					// Pads with zeros up to the minimum size. A longer list is kept as is.
					value.Add(0);
				}
			}
		}
		
		
		/// <summary>
		/// Repair From Delta
		/// </summary>
		/// <param name="type">Type.</param>
		public override void RepairFromDelta<T>(T type) {
			//Get
			NetListFloat l = type as NetListFloat;
			if(l == null) {
				return;
			}
			
			//Go through
			if(Mode == Change.Add) {
				//Create backup if don't exist
				if(this.value == null) {
					this.value = new List<float>();
				}
				List<float> tx = new List<float>();
				if(l.value != null) {
					// In Add mode value holds only the tail, so the previous list comes first. For
					// example [2,3] plus tail [4] gives [2,3,4].
					tx.AddRange(l.value);
				}
				if(this.value != null) {
					tx.AddRange(this.value);
				}
				this.value = tx;
			}
			else if(Mode == Change.Remove) {
				//Create backup if don't exist
				if(this.value == null) {
					this.value = new List<float>();
				}
				List<float> tx = new List<float>();
				if(l.value != null) {
					tx.AddRange(l.value);
					// Keeps the first cutListTo items of the previous list. For example, 5 items
					// with cutListTo 3 removes 2 and keeps 3.
					tx.RemoveRange(cutListTo, l.value.Count-cutListTo);
				}
				this.value = tx;
			}
			
			Mode = Change.None;
		}
		
		/// <summary>
		/// Strip for delta
		/// </summary>
		/// <param name="type">Type.</param>
		public override T StripForDelta<T>(T type) {
			//Check
			NetListFloat l = type as NetListFloat;
			// A null previous state is sent as a full replacement.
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
			// isSame means this list may be the previous one with items added at the end; isDiff
			// means it may be the previous one cut short.
			bool isSame = l.value.Count < this.value.Count;
			bool isDiff = l.value.Count > this.value.Count;
			bool isEqu = l.value.Count == this.value.Count;
			
			for(int i=0; i<this.value.Count; i++) {
				//Check for ckecks
				if(!isSame && !isDiff && !isEqu) {
					break;
				}
				//Check for same?
				if(isSame) {
					//Index out of bounds
					if(l.value.Count <= i) {
						break;
					}
					//Still the same?
					if(l.value[i] != this.value[i]) {
						isSame = false;
						break;
					}
				}//Check for diff?
				else if(isDiff) {
					//Still the same?
					if(l.value[i] != this.value[i]) {
						isDiff = false;
						break;
					}
				}//Check for diff?
				else if(isEqu) {
					//Still the same?
					if(l.value[i] != this.value[i]) {
						isEqu = false;
						break;
					}
				}
			}
			//None are valid? Replace
			if(!isSame && !isDiff && !isEqu) {
				Mode = Change.Replace;
				return this as T;
			}
			//Was Same? Remove floats from this up to the value of l 
			else if(isSame) {
				// Only the appended tail is sent. For example, previous [2,3] and current [2,3,4]
				// sends [4].
				this.value.RemoveRange(0, l.value.Count);
				Mode = Change.Add;
				return this as T;
			}
			//Was Diff? Make list empty and change value based on how much l is missing this
			else if(isDiff) {
				// Only the new length is sent, with no items. Repair cuts the previous list to
				// this length.
				this.cutListTo = this.value.Count;
				this.value = null;
				Mode = Change.Remove;
				return this as T;
			}
			//Was Equ? List is the same as this. Ignore
			else if(isEqu) {
				return null;
			}
			else {
				return this as T;
			}
		}
		
		/// <summary>
		/// Value equal instance
		/// </summary>
		/// <param name="type">Type.</param>
		public override bool ValueEqual<T>(T type) {
			//Check
			NetListFloat ti = type as NetListFloat;
			if(ti == null) {
				return false;
			}
			//Check
			if(this.value == null && ti.value == null) {
				return true;
			}
			if(this.value == null || ti.value == null) {
				return false;
			}
			if(this.value.Count != ti.value.Count) {
				return false;
			}
			
			for(int i=0; i<this.value.Count; i++) {
				if(this.value[i] != ti.value[i]) {
					return false;
				}
			}
			return true;
		}
		
		/// <summary>
		/// Clone this instance.
		/// </summary>
		public override NetType Clone() {
			// A null value is cloned as null.
			return new NetListFloat() {
				cutListTo = this.cutListTo,
				Mode = this.Mode,
				value = this.value != null ? new List<float>(this.value) : null
			};
		}
		
		/// <summary>
		/// Check if valid
		/// </summary>
		public override bool IsValid() {
			if(this.value == null) {
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Make whatever data structure is needed for this to be valid
		/// </summary>
		public override void Factory() {
			this.value = new List<float>();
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
