using System;
using System.Collections.Generic;
using ProtoBuf;
using UnityEngine;

namespace Thea2.Common {
	/// <summary>
	/// An index only dictionary. Smaller/lighter version of Dictionary
	/// </summary>
	[ProtoContract]
	public class NetIndexDictionary : NetTypeAtomic {
		
		/// <summary>
		/// Keys
		/// </summary>
		[ProtoMember(2)]
		public List<int> keys = null;
		
		/// <summary>
		/// Removed keys
		/// </summary>
		[ProtoMember(4)]
		public List<int> remKeys = null;
		
		/// <summary>
		/// Values
		/// </summary>
		[ProtoMember(3)]
		public List<NetType> values = null;
		
		
		/// <summary>
		/// Used to speed up getting stuff. NOT to be ued with protobufs
		/// </summary>
		private Dictionary<int,NetType> cached = null;
		
		
		/// <summary>
		/// Constructor
		/// </summary>
		public NetIndexDictionary()
		{
			
		}
		
		/// <summary>
		/// Loads a Dictionary
		/// </summary>
		/// <param name="source">Source dictionary.</param>
		public void ByDictionary(Dictionary<int,NetType> source) {
			// Keys keep the source dictionary's enumeration order, so that order is not
			// guaranteed.
			keys = new List<int>(source.Count);
			values = new List<NetType>(source.Count);
			foreach(KeyValuePair<int,NetType> d in source) {
				keys.Add(d.Key);
				values.Add(d.Value);
			}
			remKeys = null;
			cached = null;
		}
		
		/// <summary>
		/// Converts this to a dictionary type that is used to speed up get/Contains
		/// </summary>
		public Dictionary<int,NetType> GetCachedDictionary() {
			if(cached == null) {
				// On this error an empty dictionary is returned and nothing is stored, so every
				// call sees the same result.
				if(keys == null || values == null || keys.Count != values.Count) {
					UnityEngine.Debug.LogError("[ERROR]Dictionary error!");
					return new Dictionary<int, NetType>();
				}
				cached = new Dictionary<int, NetType>();
				for(int i=0; i<keys.Count; i++) {
					// With duplicate keys the later value wins here, while Set and IndexOf find
					// the first one.
					cached[keys[i]] = values[i];
				}
			}
			return cached;
		}
		
		/// <summary>
		/// Set a specific key
		/// </summary>
		/// <param name="key">Key.</param>
		/// <param name="value">Value.</param>
		/// <param name="clearCache">If set to <c>true</c> clear cache.</param>
		public void Set(int key, NetType value, bool clearCache=true) {
			//Create if none exist
			if(this.keys == null) {
				this.keys = new List<int>();
			}
			if(this.values == null) {
				this.values = new List<NetType>();
			}
			
			//Modify or Add
			int Location = this.keys.IndexOf(key);
			if(Location == -1) {
				this.keys.Add(key);
				this.values.Add(value);
			}
			else {
				// The value is stored as given, not cloned, so the caller and this dictionary
				// share it.
				this.values[Location] = value;
			}
			
			//Clear cache
			if(clearCache == true) {
				// Callers passing false must call ClearCache before the next Get or Contains, or
				// they will read stale values.
				this.cached = null;
			}
		}
		
		/// <summary>
		/// Clears the cache manually
		/// </summary>
		public void ClearCache() {
			cached = null;
		}
		
		/// <summary>
		/// Gets the value of a key
		/// </summary>
		/// <returns>The value.</returns>
		/// <param name="key">Key.</param>
		public NetType Get(int key) {
			// Get and Contains call GetCachedDictionary, so a mismatched key and value list reads
			// as empty here.
			if(GetCachedDictionary().ContainsKey(key)) {
				return GetCachedDictionary()[key];
			}
			return null;
		}
		
		/// <summary>
		/// Removes the specified key
		/// </summary>
		/// <param name="key">Key.</param>
		/// <param name="clearCache">If set to <c>true</c> clear cache.</param>
		public void Remove(int key, bool clearCache=true) {
			//Only valid if the keys has this key
			int Location = this.keys.IndexOf(key);
			// An unknown key is only logged, and the cache stays as it was.
			if(Location > -1) {
				this.keys.RemoveAt( Location );
				this.values.RemoveAt( Location );
				if(clearCache == true) {
					this.cached = null;
				}
			}
			else {
				UnityEngine.Debug.LogError("[ERROR]No object found by this name!");
			}
		}

		/// <summary>
		/// Does the dictionary contain the key?
		/// </summary>
		/// <returns><c>true</c>, if contains was ised, <c>false</c> otherwise.</returns>
		/// <param name="key">Key.</param>
		public bool Contains(int key) {
			return GetCachedDictionary().ContainsKey(key);
		}
		
		/// <summary>
		/// Repair from Delta
		/// </summary>
		/// <param name="type">Type.</param>
		public override void RepairFromDelta<T>(T type) {
			//Get
			NetIndexDictionary d = type as NetIndexDictionary;
			if(d == null) {
				return;
			}
			//Create backup if don't exist
			if(this.keys == null) {
				this.keys = new List<int>();
			}
			if(this.values == null) {
				this.values = new List<NetType>();
			}

			//Go through
			if(Mode == Change.Add) {
				//clear cache first
				this.ClearCache();
				//Add new values/keys
				if(d.keys != null) {
					for(int i=0; i<d.keys.Count; i++) {
						int key = d.keys[i];
						//Is it removed?
						if(remKeys != null && remKeys.Contains(key)) {
							continue;
						}
						//Does our dictionary contain this key?
						int dKeyLoc = this.keys.IndexOf(key);
						// A key found only in the previous state is unchanged, so the old value is
						// reused as is.
						if(dKeyLoc == -1) {
							this.keys.Add( d.keys[i] );
							this.values.Add( d.values[i] );
						}
						else {
							//Then update it
							this.values[dKeyLoc] = NetType.RepairFromDelta(this.values[dKeyLoc], d.values[i]);
						}
					}
				}
			}
			
			//Done
			this.remKeys = null;
			Mode = Change.None;
		}

		/// <summary>
		/// Strips to send a delta
		/// </summary>
		/// <param name="type">Type.</param>
		public override T StripForDelta<T>(T type) {
			//Check
			NetIndexDictionary d = type as NetIndexDictionary;
			// With no previous dictionary, the whole dictionary is sent.
			if(d == null) {
				Mode = Change.Replace;
				return this as T;
			}
			if(this.keys == null && d.keys == null) {
				return null;
			}
			if(this.keys == null || d.keys == null) {
				Mode = Change.Replace;
				return this as T;
			}
			
			//Find remove keys
			remKeys = d.keys.FindAll( o => this.keys.Contains(o) == false );
			//Find newly added objects
			List<int> newAdded = new List<int>();
			
			//Find changes(DOES NOT DETECT REMOVED KEYS)
			for(int idx=0; idx<this.keys.Count; idx++) {
				int key = this.keys[idx];
				//Is it new?
				int keyLoc = d.keys.IndexOf(key);
				if(keyLoc == -1) {
					newAdded.Add(key); // It will always need to be added here
				}
				else {
					//Is our value different?
					if(this.values[idx].ValueEqual( d.values[keyLoc]) == false) {
						newAdded.Add(key);
						//Need to further strip the value
						this.values[idx] = NetType.StripForDelta(this.values[idx], d.values[keyLoc]);
					}
					else {
						//It is not though, remove
						this.keys.RemoveAt(idx);
						this.values.RemoveAt(idx);
						idx--;
					}
				}
			}
			
			if(remKeys.Count == 0 && newAdded.Count == 0) {
				//No change
				return null;
			}
			else {
				Mode = Change.Add;
				return this as T;
			}
		}
		
		/// <summary>
		/// Checks if the values are the same
		/// </summary>
		/// <param name="type">Type.</param>
		public override bool ValueEqual<T>(T type) {
			//Check
			NetIndexDictionary ti = type as NetIndexDictionary;
			if(ti == null) {
				return false;
			}
			//Check
			if(this.keys == null && ti.keys == null) {
				return true;
			}
			if(this.keys == null || ti.keys == null) {
				return false;
			}
			if(this.keys.Count != ti.keys.Count) {
				return false;
			}
			
			//Compare values
			for(int idx=0; idx<this.keys.Count; idx++) {
				int key = this.keys[idx];
				int keyLoc = ti.keys.IndexOf(key);
				//Is key in ti?
				if(keyLoc == -1) {
					return false;
				}
				//Value check
				if(NetType.ValueEqual(this.values[idx], ti.values[keyLoc]) == false) {
					return false;
				}
			}
			return true;
		}
		
		/// <summary>
		/// Clone this instance.
		/// </summary>
		public override NetType Clone() {
			// Deep-cloned through protobuf, so the cached dictionary, which is not serialized,
			// starts empty in the copy.
			return Serializer.DeepClone(this);
		}
		
		/// <summary>
		/// Check if valid
		/// </summary>
		public override bool IsValid() {
			if(this.keys == null || this.values == null) {
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Make whatever data structure is needed for this to be valid
		/// </summary>
		public override void Factory() {
			this.keys = new List<int>();
			this.values = new List<NetType>();
		}
		
		/// <summary>
		/// Check if value is null or empty
		/// </summary>
		public override bool IsNullOrEmpty() {
			// Keys without values, or values without keys, also count as empty.
			if(this.keys != null && this.keys.Count > 0 && this.values != null && this.values.Count > 0) {
				return false;
			}
			return true;
		}
	}
}
