/*
 * Defines small synced values: a string with a serialized hash, a string-keyed dictionary of
 * NetType values, a name paired with one or two FInt values, and a wrapper that refers to content
 * by an integer ID. The string and name-value types are sent whole: StripForDelta returns the
 * object marked Replace when it differs from the previous one and null when it doesn't, and
 * RepairFromDelta just resets the mode. The dictionary sends only added or changed entries plus a
 * list of removed keys, marks itself Add, and on repair merges the previous entries back in.
 * Nested values go through the NetType delta routines. The wrapper is sent as it stands on every
 * delta.
 */
using System;
using System.Collections.Generic;

namespace Thea2.Common
{
	[ProtoBuf.ProtoContractAttribute]
	public class NetString : NetTypeAtomic
	{
        [ProtoBuf.ProtoMemberAttribute(2)]
        public string value;
		/// <summary>
		/// Serialized next to value. It is set only by the string constructor (left 0 for a null
		/// string) and copied by Clone. Equality below depends on it, so code that assigns value
		/// directly must also set hash.
		/// </summary>
		[ProtoBuf.ProtoMemberAttribute(3)]
		public int hash;
		
        public NetString()
		{
		}
        public NetString(string s)
		{
			value = s;
			if(s!=null) hash = s.GetHashCode();
		}
        
		/// <summary>
		/// Lets a NetString stand where a string is expected; a null NetString converts to null
		/// instead of throwing.
		/// </summary>
		public static implicit operator string(NetString d)
		{
			if (d == null)
			{
				return null;
			}
			return d.value;
		}
		public override void RepairFromDelta<T>(T type)
		{
			Mode = Change.None;
		}

		public override T StripForDelta<T>(T type)
		{
			NetString typeWithSameType = type as NetString;
			// These are strings, so this compares the text itself. Any change, or a previous value
			// of another type, sends the whole object as Replace.
			if (typeWithSameType == null || value != typeWithSameType.value)
			{
				Mode = Change.Replace;
				return this as T;
			}
			return null;
		}
		public override bool ValueEqual<T>(T type)
		{
			NetString typeWithSameType = type as NetString;
			if (typeWithSameType == null)
			{
				return false;
            }
            // Two null strings are equal, while a null string never equals a non-null one. The
            // hash check then rejects most differing strings before the full comparison.
            if (value == null && typeWithSameType.value == null)
            {
                return true;
            }
            if (value == null)
            {
                return false;
            }
            if (hash != typeWithSameType.hash) {
				return false;
            }
			return value.Equals(typeWithSameType.value);
		}

		public override NetType Clone()
		{
			return new NetString
			{
				Mode = base.Mode,
				value = value,
				hash = hash
			};
		}
		
		public override int GetHashCode()
		{
			return hash;
		}
		public override string ToString()
		{
		    return value;
		}

		/// <summary>
		/// Equals, == and != rest on hash alone, which keeps them consistent with GetHashCode.
		/// ValueEqual is the method that also compares the text.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj is NetString)
			{
				return ((obj as NetString).hash == hash);
			}
			return base.Equals(obj);
		}
		public static bool operator==(NetString a, NetString b)
		{
            // ReferenceEquals catches the same instance and two nulls. The object casts that
            // follow avoid recursing into this operator.
            if (object.ReferenceEquals(a, b))
            {
                return true;
            }
            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }
            return (a.hash == b.hash);
		}
		public static bool operator!=(NetString a, NetString b)
		{
			if (object.ReferenceEquals(a, b))
			{
				return false;
			}
			if (((object)a == null) || ((object)b == null))
			{
				return true;
			}
			return !(a.hash == b.hash);
		}
		public override bool IsValid()
		{
			return true;
		}
		public override void Factory()
		{
		}
		
		public override bool IsNullOrEmpty()
		{
		    return String.IsNullOrEmpty(value);
		}
	}
	
	[ProtoBuf.ProtoContractAttribute]
	public class NetStringDictionary : NetTypeAtomic
	{
		/// <summary>
		/// keys and values are parallel lists, with values[i] belonging to keys[i]. They are what
		/// gets serialized.
		/// </summary>
		[ProtoBuf.ProtoMemberAttribute(2)]
		public List<string> keys;
		[ProtoBuf.ProtoMemberAttribute(3)]
		public List<NetType> values;
		/// <summary>
		/// Previous keys that are gone from the current state. StripForDelta fills this list, and
		/// RepairFromDelta consumes it and then clears it.
		/// </summary>
		[ProtoBuf.ProtoMemberAttribute(4)]
		public List<string> remKeys;
		
		/// <summary>
		/// Lazy lookup built from the lists on first use and not serialized. Any change to keys or
		/// values must null it, which Set and Remove do unless told not to.
		/// </summary>
		private Dictionary<string,NetType> cached;
		
		public NetStringDictionary()
        { }
        
        /// <summary>
        /// Keys are stored by their ToString text, so the key 5 becomes "5". The lists are rebuilt
        /// from scratch and any pending removals and cached lookup are discarded.
        /// </summary>
        public void ByDictionary<T>(Dictionary<T, NetType> source)
        {
            keys = new List<string>(source.Count);
            values = new List<NetType>(source.Count);
            foreach(KeyValuePair<T, NetType> kvp in source)
            {
                keys.Add(kvp.Key.ToString());
                values.Add(kvp.Value);
            }
            remKeys = null;
            cached = null;
        }
        public Dictionary<string, NetType> GetCachedDictionary()
        {
            if (cached == null)
            {
                cached = new Dictionary<string, NetType>();
                // Missing lists or lists of different length log an error and yield an empty
                // lookup. That empty lookup stays cached until ClearCache or a change resets it.
                if (keys == null || values == null || keys.Count != values.Count)
                {
                    UnityEngine.Debug.LogError("[ERROR]Dictionary error!");
                    return cached;
                }
                for (int i = 0; i < keys.Count; i++)
                {
                    // If a key appears twice in the lists, the later value wins in the lookup.
                    cached[keys[i]] = values[i];
                }
            }
            return cached;
        }
        
        /// <summary>
        /// Finding the key is a linear IndexOf over the list. Passing clearCache false lets callers
        /// batch several Sets and then call ClearCache once; until then, Get and Contains see the
        /// old lookup.
        /// </summary>
        public void Set(string key, NetType value, bool clearCache = true)
        {
            if (keys == null)
            {
                keys = new List<string>();
            }
            if (values == null)
            {
                values = new List<NetType>();
            }
            int index = keys.IndexOf(key);
            if (index == -1)
            {
                keys.Add(key);
                values.Add(value);
            }
            else
            {
                values[index] = value;
            }
            if (clearCache)
            {
                cached = null;
            }
        }
        public void ClearCache()
        {
            cached = null;
        }
        
        /// <summary>
        /// Answers from the cached lookup, building it on first use; a missing key returns null.
        /// </summary>
        public NetType Get(string key)
        {
            if (GetCachedDictionary().ContainsKey(key))
            {
                return GetCachedDictionary()[key];
            }
            return null;            
        }
        
        /// <summary>
        /// Unlike Set, this does not create the lists, so keys and values must already exist. A key
        /// that isn't present only logs an error.
        /// </summary>
        public void Remove(string key, bool clearCache = true)
        {
            int index = keys.IndexOf(key);
            if (index > -1)
            {
                keys.RemoveAt(index);
                values.RemoveAt(index);
                if (clearCache)
                {
                    cached = null;
                }
            }
            else
            {
                UnityEngine.Debug.LogError("[ERROR]No object found by this name!");
            }
        }
        
        public bool Contains(string key)
        {
            return GetCachedDictionary().ContainsKey(key);
        }
        
        /// <summary>
        /// Merges a received delta with the previous full state. Only in Add mode are previous
        /// entries brought back: each previous key not listed in remKeys is appended if the delta
        /// lacks it, or repaired against the previous value if the delta carries it. Example:
        /// previous {a:1,b:2,c:3} and delta keys [b] with remKeys [c] give [b (5 repaired against
        /// 2), a:1]. Entry order is not preserved. In any other mode, the received lists already
        /// are the full state.
        /// </summary>
        public override void RepairFromDelta<T>(T type)
		{
			NetStringDictionary prev = type as NetStringDictionary;
			if (prev == null)
            {
                return;
            }
            if (keys == null)
            {
                keys = new List<string>();
            }
            if (values == null)
            {
                values = new List<NetType>();
            }

            
			if (base.Mode == Change.Add)
            {
                // The lists are about to change, so the stale lookup is dropped first.
                ClearCache();
                if(prev.keys!=null)
				    for (int i = 0; i < prev.keys.Count; i++)
				    {
					    string key = prev.keys[i];
					    if (remKeys==null || !remKeys.Contains(key))
					    {
						    int index = keys.IndexOf(key);
						    if (index == -1)
						    {
							    keys.Add(prev.keys[i]);
							    values.Add(prev.values[i]);
						    }
						    else
						    {
							    values[index] = NetType.RepairFromDelta(values[index], prev.values[i]);
						    }
					    }
				    }
            }
            // remKeys describes only this one delta, so it is cleared in every mode.
            remKeys = null;
			Mode = Change.None;
		}
		
		/// <summary>
		/// Turns this full state into a delta in place. remKeys collects the previous keys now
		/// absent, changed values are stripped recursively, and unchanged entries are deleted from
		/// keys and values. Example: previous {a:1,b:2} and current {a:1,b:3,c:4} leave keys [b,c],
		/// with b stripped against 2 and an empty remKeys. The object is altered even when null is
		/// returned, so afterwards it no longer holds the full state.
		/// </summary>
		public override T StripForDelta<T>(T type)
		{
			NetStringDictionary previous = type as NetStringDictionary;
			if (previous == null)
			{
				Mode = Change.Replace;
				return this as T;
			}
			// Two null key lists count as no change; a null list on only one side sends the whole
			// dictionary as Replace.
			if (keys == null && previous.keys == null)
			{
				return null;
			}
			if (keys == null || previous.keys == null)
			{
				Mode = Change.Replace;
				return this as T;
			}
			remKeys = previous.keys.FindAll((string o) => !keys.Contains(o));
			List<string> list = new List<string>();
			for (int i = 0; i < keys.Count; i++)
			{
				string key = keys[i];
				int index = previous.keys.IndexOf(key);
				if (index == -1)
				{
					list.Add(key);
				}
				else if(!values[i].ValueEqual(previous.values[index]))
				{
					list.Add(key);
					values[i] = NetType.StripForDelta(values[i], previous.values[index]);
				}
				else
				{
					keys.RemoveAt(i);
					values.RemoveAt(i);
					// Steps back because RemoveAt shifted the next entry into index i.
					i--;
				}
			}
			if (remKeys.Count == 0 && list.Count == 0)
			{
				return null;
			}
			Mode = Change.Add;

            return this as T;
		}

		/// <summary>
		/// The comparison ignores order: counts must match, and each key must map to an equal value
		/// in the other dictionary. NetType.ValueEqual is used, so a null value and an empty value
		/// match.
		/// </summary>
		public override bool ValueEqual<T>(T type)
		{
			NetStringDictionary typeWithSameType = type as NetStringDictionary;
			if (typeWithSameType == null)
			{
				return false;
			}
			if (keys == null && typeWithSameType.keys == null)
			{
				return true;
			}
			if (keys == null || typeWithSameType.keys == null)
			{
				return false;
			}
			if (keys.Count != typeWithSameType.keys.Count)
			{
				return false;
			}
			for (int i = 0; i < keys.Count; i++)
			{
				string key = keys[i];
				int index = typeWithSameType.keys.IndexOf(key);
				if (index == -1 || !NetType.ValueEqual(values[i], typeWithSameType.values[index]))
				{
					return false;
				}
			}
			return true;
		}
		
		public override NetType Clone()
		{
			// A deep copy through protobuf, so nested NetType values are copied too. cached has no
			// ProtoMember, so the copy starts without it and rebuilds it on demand.
			return ProtoBuf.Serializer.DeepClone(this);
		}
		
		public override bool IsValid()
		{
			// Missing lists make the dictionary invalid, so NetTypeAtomic.Ensure replaces it with
			// one that has been through Factory.
			if (keys == null || values == null)
			{
				return false;
			}
			return true;
		}
		
		public override void Factory()
		{
			keys = new List<string>();
			values = new List<NetType>();
		}
		public override bool IsNullOrEmpty()
		{
			// The dictionary is empty unless both lists hold entries.
			if (keys != null && keys.Count > 0 && values != null && values.Count > 0)
			{
				return false;
			}
			return true;
		}
	}


	[ProtoBuf.ProtoContractAttribute]
	public class NetStringFInt2: NetTypeAtomic
	{

		[ProtoBuf.ProtoMemberAttribute(2)]
		public string name;
        [ProtoBuf.ProtoMemberAttribute(3)]
		public FInt value;
		[ProtoBuf.ProtoMemberAttribute(4)]
		public FInt value2;
		
		public NetStringFInt2()
		{
		}
		public NetStringFInt2(string s, FInt v, FInt v2)
		{
			name = s;
			value = v;
			value2 = v2;
		}
		public override void RepairFromDelta<T>(T type)
		{
			Mode = Change.None;
		}

		public override T StripForDelta<T>(T type)
		{
			NetStringFInt2 typeWithSameType = type as NetStringFInt2;
			if (typeWithSameType == null || !ValueEqual<NetStringFInt2>(typeWithSameType))
			{
				Mode = Change.Replace;
				return this as T;
			}
			return null;
		}
		public override bool ValueEqual<T>(T type)
		{
			NetStringFInt2 typeWithSameType = type as NetStringFInt2;
			if (typeWithSameType == null)
			{
				return false;
			}
			return value.Equals(typeWithSameType.value) 
                    && value2.Equals(typeWithSameType.value2)
				    && name.Equals(typeWithSameType.name);
		}

		public override NetType Clone()
		{
			return new NetStringFInt2
			{
				Mode = base.Mode,
				value = value,
				value2 = value2,
				name = name
			};
		}
		
		public override bool IsValid()
		{
			return true;
		}

		public override void Factory()
		{
		}
		
		public override bool IsNullOrEmpty()
		{
		    // Counts as empty with a zero value and no name, whatever value2 holds.
		    return value == 0f && String.IsNullOrEmpty(name);
		}
	}

	[ProtoBuf.ProtoContractAttribute]
	public class NetStringFloat: NetTypeAtomic
	{

		[ProtoBuf.ProtoMemberAttribute(2)]
		public string name;
        [ProtoBuf.ProtoMemberAttribute(3)]
		public FInt value;
		
		public NetStringFloat()
		{
		}
		public NetStringFloat(string s, FInt v)
		{
			name = s;
			value = v;
		}
		public override void RepairFromDelta<T>(T type)
		{
			Mode = Change.None;
		}

		public override T StripForDelta<T>(T type)
		{
			NetStringFloat typeWithSameType = type as NetStringFloat;
			if (typeWithSameType == null || !ValueEqual<NetStringFloat>(typeWithSameType))
			{
				Mode = Change.Replace;
				return this as T;
			}
			return null;
		}
		public override bool ValueEqual<T>(T type)
		{
			NetStringFloat typeWithSameType = type as NetStringFloat;
			if (typeWithSameType == null)
			{
				return false;
			}
			return value.Equals(typeWithSameType.value) 
				    && name.Equals(typeWithSameType.name);
		}

		public override NetType Clone()
		{
			return new NetStringFloat
			{
				Mode = base.Mode,
				value = value,
				name = name
			};
		}
		
		public override bool IsValid()
		{
			return true;
		}

		public override void Factory()
		{
		}
		
		public override bool IsNullOrEmpty()
		{
		    // Counts as empty when the value is zero and the name is null or empty.
		    return value == 0f && String.IsNullOrEmpty(name);
		}
	}

	[ProtoBuf.ProtoContractAttribute]
    public class NetWrapper : NetTypeAtomic
    {
        /// <summary>
        /// Only the ID is sent; the referenced object is resolved locally through Get.
        /// </summary>
        [ProtoBuf.ProtoMemberAttribute(2)]
        public int contentID;

        /// <summary>
        /// Holds the first non-null result of Get and is not serialized. Later calls return it
        /// without calling any finder, and the as cast yields null if a caller asks for a different
        /// type.
        /// </summary>
        private NetType cache;

        public NetWrapper()
        {

        }
        public T Get<T>(Finder<T> f) where T : NetType
        {
            if (cache == null)
            {
                // If the finder returns null, cache stays null and the next Get tries again.
                cache = f(contentID);
            }
            return cache as T;
	    }
        /// <summary>
        /// There is nothing to merge, and the mode is left as it was received.
        /// </summary>
        public override void RepairFromDelta<T>(T type) { 
        }
	    /// <summary>
	    /// Always returns itself, so the wrapper is sent in full on every delta.
	    /// </summary>
	    public override T StripForDelta<T>(T type) {
            return this as T;
        }
	    public override bool ValueEqual<T>(T type) {
            if ((type!=null)&&(type is NetWrapper))
                return contentID == (type as NetWrapper).contentID;
            return false;
        }
	    public override NetType Clone() {
            return new NetWrapper {
                    Mode = base.Mode,
                    contentID = contentID
                };
        }   
        public override bool IsValid() {
            return true;
        }
        
        public override void Factory() {
        }
        
        /// <summary>
        /// Never counts as empty, even with contentID 0, so NetType.ValueEqual always reaches the
        /// ID comparison.
        /// </summary>
        public override bool IsNullOrEmpty() { 
		    return false;
		}
        /// <summary>
        /// Resolves a content ID to its object; the caller of Get supplies it.
        /// </summary>
        public delegate T Finder<T>(int id) where T : NetType;
    }
}
