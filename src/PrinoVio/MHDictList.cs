using System;
using System.Collections.Generic;
using UnityEngine;
using ProtoBuf;

namespace PrinoVio
{
	// Alternative implementation of Dictionary which keeps track of its own insertion order.
	// NOTE: unlike regular dictionary, cannot add values by assigning newkey.  Use Add(value, key).
    [ProtoBuf.ProtoContract]
	public struct MHDictListField<Kf, Vf>
	{
		[ProtoBuf.ProtoMember(1)]
		public Kf key;
		[ProtoBuf.ProtoMember(2)]
		public Vf value;

		public MHDictListField(Kf key, Vf value)
		{
			this.key = key;
			this.value = value;
		}
	}

    /// <summary>
    /// Only the list is serialized; the dictionary is rebuilt from it on first access, so order
    /// survives a save and load.
    /// </summary>
    [ProtoBuf.ProtoContract]
	public class MHDictList<K, V>
	{
		public delegate int KeyComparer(K a, K b);
		public delegate int ValueComparer(V a, V b);

		#region SERIALIATION
		[ProtoBuf.ProtoMember(1)]
		public List<MHDictListField<K, V>> list = null;
		#endregion

		private Dictionary<K, V> dict;
		public MHDictList()
		{
		}
		
		public int Count
		{
			get
			{
				// Count is zero when nothing was ever added, without creating the list.
				if (GetDict() == null) return 0; return dict.Count;
			}
		}
		
		/// <summary>
		/// Lazy rebuild from the list. A list holding the same key twice makes Dictionary.Add throw
		/// here.
		/// </summary>
		private Dictionary<K, V> GetDict()
		{
			if (dict == null && list != null)
			{
				dict = new Dictionary<K, V>();
				foreach (MHDictListField<K, V> item in list)
				{
					dict.Add(item.key, item.value);
				}
			}
			return dict;
		}

		/// <summary>
		/// Returns this internal <key, value> list (initialized on first call)
		/// </summary>
		/// <returns></returns>
		public List<MHDictListField<K, V>> GetList(bool initialize = true)
		{
			if (list == null && initialize) list = new List<MHDictListField<K, V>>(); return list;
		}

		public void Add(K key)
		{
			this.Add(key, default(V));
		}

		public void Add(K key, V value)
		{
			// Creates the list first so GetDict has something to build from and never returns null
			// below.
			GetList();
			Dictionary<K, V> aDict = GetDict();
			if (aDict.ContainsKey(key))
			{
				// An existing key keeps its original position; only its value is replaced.
				for (int i = 0; i < GetList().Count; i++)
				{
					MHDictListField<K, V> pair = GetList()[i];
					if (pair.key.Equals(key))
					{
						GetList()[i] = new MHDictListField<K, V>(key, value);
					}
				}
			}
			else
			{
				GetList().Add(new MHDictListField<K, V>(key, value));
			}
			// The list and the dictionary must always be updated together or lookups and ordering
			// disagree.
			aDict[key] = value;
		}

		public void Remove(K key)
		{
            // Removing from a never-filled container is a no-op and allocates nothing.
            if(GetList(false) == null) return;
			Dictionary<K, V> aDict = GetDict();
			if (aDict.ContainsKey(key))
			{
				aDict.Remove(key);
				for (int i = 0; i < GetList().Count; i++)
				{
					if (GetList()[i].key.Equals(key))
					{
						GetList().RemoveAt(i);
						// Steps back so the element shifted into slot i is also checked.
						i--;
					}
				}
			}
		}

		public bool ContainsKey(K key)
		{
			return Contains(key);
		}

		public bool Contains(K key)
		{
			if(GetList(false) == null) return false;
			Dictionary<K, V> aDict = GetDict();
			return aDict.ContainsKey(key);
		}

		public bool ContainsValue(V value)
		{
            if(GetList(false) == null) return false;
			Dictionary<K, V> aDict = GetDict();
			return aDict.ContainsValue(value);
		}
		
		/// <summary>
		/// Sorts this container's list order using the comparison function provided.
		/// </summary>
		/// <param name="comp">Comp.</param>
		public void SortByKey(KeyComparer comp)
		{
			// Skips sorting an empty or uninitialised container.
			if (Count == 0) return;
			GetList().Sort(delegate (MHDictListField<K, V> a, MHDictListField<K, V> b) {
				return comp(a.key, b.key);
			});
            // Replaces the list with a sorted copy; any list obtained earlier from GetList no
            // longer reflects this container.
            list = new List<MHDictListField<K, V>>(list);
        }
		
		/// <summary>
		/// Sorts this container's list order using the comparison function provided.
		/// </summary>
		/// <param name="comp">Comp.</param>
		public void SortByValue(ValueComparer comp)
		{
			if (Count == 0) return;
			GetList().Sort(delegate (MHDictListField<K, V> a, MHDictListField<K, V> b) {
				return comp(a.value, b.value);
			});
            list = new List<MHDictListField<K, V>>(list);
        }

		/// <summary>
		/// Returns the specific key/value in the internal list at the index requested. Use this instead of V this[K key] getter if you are doing random access.
		/// </summary>
		/// <value>The <see cref="MHDictList&lt;K,V&gt;"/>MHDictListField item.</value>
		/// <param name="index">Index.</param>
		public MHDictListField<K,V> this[int index]
		{
			get
			{
				// Bounds use the dictionary count, which matches the list length while both stay
				// in sync.
				if(index < 0 || index >= Count) throw new ArgumentOutOfRangeException("index " + index + " of " + Count + " for MHList [" + typeof(K) + "," + typeof(V) + "]");
				return GetList()[index];
			}
		}

		/// <summary>
		/// Returns the specific value for the key asked, or the default value if the key is not present.
		/// </summary>
		/// <value>The <see cref="MHDictList&lt;K,V&gt;"/>.</value>
		/// <param name="key">The key with which to look up the return value.</param>
		public V this[K key]
		{
			get
			{
				// A missing key returns default(V), so a stored default value looks the same as an
				// absent key.
				if(GetDict() == null || GetDict().ContainsKey(key) == false) return default(V);
				return GetDict()[key];
			}
			set
			{
				// Assignment goes through Add, keeping insertion order for new keys.
				Add(key, value);
			}
		}
    }
}
