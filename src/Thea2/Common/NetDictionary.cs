/*
 * A generic dictionary that protobuf serializes as two parallel lists, Keys and Values, while
 * callers work through a lazily built Dictionary. Initialize fills the dictionary from the lists
 * on first access and drops entries with null keys. Writes mark it dirty, and reading Keys or
 * Values, or calling SubmitChanges, rebuilds the lists from the dictionary. StripForDelta and
 * RepairFromDelta compare against a previous snapshot, so an unchanged dictionary is sent as
 * nothing and restored from that snapshot on arrival.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Thea2;
using UnityEngine;

namespace Thea2.Common
{
	[ProtoContractAttribute]
	public class NetDictionary<K, V> : NetTypeAtomic
	{
		/// <summary>
		/// Serialized key list; it lines up with v by index once SubmitChanges has run.
		/// </summary>
		private List<K> k;
		public List<V> v;
		/// <summary>
		/// True when localDict holds changes not yet copied into k and v.
		/// </summary>
		bool dirty = false;
		private Dictionary<K, V> localDict;

		public NetDictionary()
		{
		}

		/// <summary>
		/// Copies only the source's dictionary, not its lists, and marks dirty so the lists are
		/// rebuilt on the next read.
		/// </summary>
		public NetDictionary(NetDictionary<K, V> k)
		{
			this.localDict = new Dictionary<K, V>(k.localDict);
			this.dirty = true;
		}

		/// <summary>
		/// Reading flushes pending writes first, so the serializer sees the current contents.
		/// </summary>
		[ProtoMemberAttribute(1)]
		public List<K> Keys
		{
			get
			{
				if (dirty)
					SubmitChanges();
				return k;
			}
			set
			{
				k = value;
			}
		}

		[ProtoMemberAttribute(2)]
		public List<V> Values
		{
			get
			{
				if (dirty)
					SubmitChanges();
				return v;
			}
			set
			{
				v = value;
			}
		}

		/// <summary>
		/// Runs only while localDict is null, and reads Keys and Values as lists of equal length.
		/// If a key appears twice, the later value wins. Null-key entries are skipped, then removed
		/// from both lists back to front so the remaining indexes stay valid.
		/// </summary>
		void Initialize()
		{
			if (localDict == null)
			{
				localDict = new Dictionary<K, V>();
				bool needReapir = false;
				if (Keys != null && Keys.Count > 0)
				{
					for (int i = 0; i < Keys.Count; i++)
					{
						if (Keys[i] == null)
						{
							needReapir = true;
							continue;
						}
						localDict[Keys[i]] = Values[i];
					}
					if (needReapir)
					{
						for (int i = Keys.Count - 1; i >= 0; i--)
						{
							if (Keys[i] == null)
							{
								Keys.RemoveAt(i);
								Values.RemoveAt(i);

							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Reading a missing key returns default(V) instead of throwing; setting a key marks the
		/// lists stale.
		/// </summary>
		public V this[K key, bool submit = true]
		{
			get
			{
				Initialize();
				if (!localDict.ContainsKey(key))
					return default(V);
				return localDict[key];
			}
			set
			{
				Initialize();
				localDict[key] = value;
				dirty = true;
			}
		}

		public int Count
		{
			get
			{
				Initialize();
				return localDict.Count;
			}
		}

		/// <summary>
		/// Returns the live dictionary. Edits made through it do not set dirty, so Keys and Values
		/// reflect them only after SubmitChanges.
		/// </summary>
		public Dictionary<K, V> GetDict()
		{
			Initialize();
			return localDict;
		}

		public bool ContainsKey(K key)
		{
			Initialize();
			return localDict.ContainsKey(key);
		}

		public void Remove(K key)
		{
			Initialize();
			localDict.Remove(key);
			dirty = true;
		}

		/// <summary>
		/// The rebuilt lists follow the dictionary's enumeration order.
		/// </summary>
		public void SubmitChanges()
		{
			k = new List<K>(localDict.Keys);
			v = new List<V>(localDict.Values);
			dirty = false;
		}

		public IEnumerator<KeyValuePair<K, V>> GetEnumerator()
		{
			Initialize();
			return localDict.GetEnumerator();
		}

		/// <summary>
		/// Returns null when nothing changed relative to other, and otherwise returns this with
		/// Mode set to Replace. Entries are compared by index, so the same entries in a different
		/// list order count as a change. For example, keys [a,b] with equal values on both sides
		/// give Mode None and null.
		/// </summary>
		public override T StripForDelta<T>(T type)
		{
			NetDictionary<K, V> other = type as NetDictionary<K, V>;
			Initialize();

			if (!IntegrityCorrect())
			{
				IntegrityCorrect();
				Debug.LogError("[ERROR]Integrity compromised!");
			}

			if (other == null && Keys != null)
			{
				Mode = NetType.Change.Replace;
				return this as T;
			}
			if (Keys == null && (other == null || other.Keys == null))
				return null;
			if (Keys == null || other.Keys == null)
			{
				Mode = NetType.Change.Replace;
				return this as T;
			}
			if (other.Keys.Count != Keys.Count)
			{
				Mode = NetType.Change.Replace;
				return this as T;
			}
			for (int i = 0; i < Keys.Count; i++)
			{
				if (other.Keys[i].Equals(Keys[i]))
				{
					if (other.Values[i].Equals(Values[i]))
					{
						continue;
					}
				}
				Mode = NetType.Change.Replace;
				return this as T;

			}
			Mode = NetType.Change.None;
			return null;
		}

		/// <summary>
		/// Initialize first builds localDict from the received lists. With Mode None the message
		/// carried nothing, so the lists and dictionary are copied from prev, flushing prev first
		/// so its lists are current. With Replace, the received contents are kept and Mode is
		/// reset.
		/// </summary>
		public override void RepairFromDelta<T>(T prev)
		{

			Initialize();

			NetDictionary<K, V> aPrev = prev as NetDictionary<K, V>;
			switch (Mode)
			{
				case NetType.Change.None:
					if (aPrev != null)
					{
						if (aPrev.dirty)
							aPrev.SubmitChanges();
						k = aPrev.k == null ? null : new List<K>(aPrev.k);
						v = aPrev.v == null ? null : new List<V>(aPrev.v);
						localDict = new Dictionary<K, V>(aPrev.GetDict());
					}
					return;
				case NetType.Change.Replace:
					Mode = NetType.Change.None; break;
			}

			if (!IntegrityCorrect())
			{
				Debug.LogError("[ERROR]Integrity compromised!");
			}
		}

		/// <summary>
		/// Only the lists count here, not localDict.
		/// </summary>
		public override bool IsValid()
		{
			return k != null && v != null;
		}

		public override void Factory()
		{
			Initialize();
		}

		/// <summary>
		/// Equal when both are null or empty, or when keys match index by index and values match.
		/// NetType values are compared with NetType.ValueEqual, all others with Equals.
		/// </summary>
		public override bool ValueEqual<T>(T type)
		{
			if (type == null || this.GetType() != type.GetType())
				return false;
			NetDictionary<K, V> other = type as NetDictionary<K, V>;
			if (Keys == null || other.Keys == null)
				return (Keys == null || Keys.Count == 0) && (other.Keys == null || other.Keys.Count == 0);
			if (Keys.Count != other.Keys.Count)
				return false;
			for (int i = 0; i < Keys.Count; i++)
			{
				if (Keys[i] == null)
				{
					Debug.LogError("[ERROR]Null key in dictionary!");
					return false;
				}
				if (!Keys[i].Equals(other.Keys[i]))
					return false;
				if (Values[i] != null)
				{
					if (Values[i].GetType().IsSubclassOf(typeof(NetType)))
					{
						if (!NetType.ValueEqual(Values[i] as NetType, other.Values[i] as NetType))
							return false;
						continue;
					}
				}
				else if (other.Values[i] != null)
				{
					return false;
				}
				if (!Values[i].Equals(other.Values[i]))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Flushes pending writes so the check reflects the dictionary.
		/// </summary>
		public override bool IsNullOrEmpty()
		{
			if (dirty)
				SubmitChanges();
			if (k == null || v == null || k.Count < 1)
				return true;
			return false;
		}

		/// <summary>
		/// Deep copy through a protobuf round trip, so only the two ProtoMember lists carry over;
		/// the clone rebuilds its dictionary on first access.
		/// </summary>
		public override NetType Clone()
		{
			return Serializer.DeepClone(this);
		}

		/// <summary>
		/// Checks that every list entry is in the dictionary with an equal value; an empty
		/// dictionary matches only null or empty lists. Dictionary entries absent from the lists
		/// are not detected.
		/// </summary>
		private bool IntegrityCorrect()
		{
			if (localDict == null || localDict.Count == 0)
			{
				if (Keys == null || Keys.Count == 0)
					return true;
				return false;
			}
			if (Keys == null || Keys.Count == 0)
				return false;

			for (int i = 0; i < Keys.Count; i++)
			{
				if (!localDict.ContainsKey(Keys[i]))
					return false;
				var value = localDict[Keys[i]];
				if (Values[i] != null)
				{
					if (Values[i].GetType().IsSubclassOf(typeof(NetType)))
					{
						if (!NetType.ValueEqual(Values[i] as NetType, value as NetType))
							return false;
						continue;
					}
				}
				else if (value != null)
				{
					return false;
				}
				if (!Values[i].Equals(value))
					return false;
			}
			return true;
		}
	}
}
