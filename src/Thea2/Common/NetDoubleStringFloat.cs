using UnityEngine;
using System;
using ProtoBuf;

namespace Thea2.Common {
	/// <summary>
	/// Net double string float.
	/// </summary>
	[ProtoContract]
	public class NetDoubleStringFloat : NetTypeAtomic  {

		[ProtoMember(2)]
		public string key = null;
		[ProtoMember(3)]
		public string sValue = null;
		[ProtoMember(4)]
		public FInt fValue;
		
		public NetDoubleStringFloat()
		{
		}

		/// <summary>
		/// Create with string and float
		/// </summary>
		/// <param name="key">Key.</param>
		/// <param name="s">S.</param>
		/// <param name="f">F.</param>
		public NetDoubleStringFloat(string key, string s, FInt f) {
			this.key = key;
			this.sValue = s;
			this.fValue = f;
		}
		
		public override void RepairFromDelta<T>(T type) {
			Mode = Change.None;
		}

		/// <summary>
		/// Only serialize if the data changes
		/// </summary>
		/// <param name="type">Type.</param>
		public override T StripForDelta<T>(T type) {
			NetDoubleStringFloat t = type as NetDoubleStringFloat;
			// Any change to key, string or number resends all three fields.
			if(t == null || ValueEqual(t) == false) {
				Mode = Change.Replace;
				return this as T;
			}
			return null;
		}

		/// <summary>
		/// Check if ValueType is equal
		/// </summary>
		/// <param name="type">Type.</param>
		public override bool ValueEqual<T>(T type) {
			NetDoubleStringFloat t = type as NetDoubleStringFloat;
			if(t == null) {
				return false;
			}
			return object.Equals(fValue, t.fValue) && object.Equals(key, t.key) && object.Equals(sValue, t.sValue);
		}

		/// <summary>
		/// Clone this instance.
		/// </summary>
		public override NetType Clone() {
			NetDoubleStringFloat ndsf = new NetDoubleStringFloat();
			ndsf.Mode = this.Mode;
			ndsf.sValue = this.sValue;
			ndsf.fValue = this.fValue;
			ndsf.key = this.key;
			return ndsf;
		}
		
		/// <summary>
		/// Check if valid
		/// </summary>
		public override bool IsValid() {
			return true;
		}
		
		/// <summary>
		/// Make whatever data structure is needed for this to be valid
		/// </summary>
		public override void Factory() {

		}
		
		/// <summary>
		/// Check if value is null or empty
		/// </summary>
		public override bool IsNullOrEmpty() {
			// Empty only when the number is zero and both strings are null or empty.
			if(fValue == 0.0f && string.IsNullOrEmpty(key) && string.IsNullOrEmpty(sValue)) {
				return true;
			}
			return false;
		}
	}
}
