using System;
using System.Collections.Generic;
using UnityEngine;

namespace PrinoVio
{
	/// <summary>
	/// The game's event bus. Listeners subscribe either to a named event (EventNames) or to a type
	/// (most often a network order, e.g. RegisterListener&lt;NOGroupDetails&gt;), each with an owner
	/// object; UnRegisterListenersLinkedToObject(owner) drops everything an owner registered.
	///
	/// TriggerEvent(name, sender, data) calls the name's listeners with (sender, data).
	/// TriggerEvent(data, extra) calls the listeners of data's run-time type (and of its base
	/// types) with (data, extra): an order's Activate raises itself this way. Listeners run in the
	/// order they registered; one that throws is logged and the others still run. A listener whose
	/// owner is a destroyed engine object is dropped.
	///
	/// Buckets queue typed events for an owner to take later: RegisterEventBucket&lt;T&gt;(owner)
	/// makes every later TriggerEvent of a T append (type name, data, extra) to the owner's bucket
	/// and call the optional callback with data; HandleBucket takes the oldest entry, PeekOnBucket
	/// copies the queue and RemoveInBucket deletes one entry.
	/// </summary>
	public static class MHEventSystem
	{
		private class Listener
		{
			public EventFunction function;
			public object owner;
		}

		private class Bucket
		{
			public Type type;
			public object owner;
			public Thea2.Callback onReceived;
			public List<Multitype<string, object, object>> events = new List<Multitype<string, object, object>>();
		}

		private static readonly object sync = new object();
		// Keys are EventNames values (boxed) for named events and Types for typed events.
		private static readonly Dictionary<object, List<Listener>> listeners = new Dictionary<object, List<Listener>>();
		private static readonly List<Bucket> buckets = new List<Bucket>();

		#region Listeners

		public static void RegisterListener(EventNames eventName, EventFunction function, object owner)
		{
			AddListener(eventName, function, owner);
		}

		public static void RegisterListener<T>(EventFunction function, object owner)
		{
			AddListener(typeof(T), function, owner);
		}

		/// <summary>Removes every listener and bucket registered with this owner.</summary>
		public static void UnRegisterListenersLinkedToObject(object owner)
		{
			if (owner == null)
			{
				return;
			}
			lock (sync)
			{
				foreach (List<Listener> list in listeners.Values)
				{
					list.RemoveAll(o => ReferenceEquals(o.owner, owner));
				}
				buckets.RemoveAll(o => ReferenceEquals(o.owner, owner));
			}
		}

		private static void AddListener(object key, EventFunction function, object owner)
		{
			if (function == null)
			{
				Debug.LogWarning("MHEventSystem: null listener for " + key + " ignored");
				return;
			}
			lock (sync)
			{
				List<Listener> list;
				if (!listeners.TryGetValue(key, out list))
				{
					list = new List<Listener>();
					listeners[key] = list;
				}
				// The same function registered twice by the same owner is called once.
				if (list.Exists(o => ReferenceEquals(o.owner, owner) && o.function.Equals(function)))
				{
					return;
				}
				list.Add(new Listener { function = function, owner = owner });
			}
		}

		#endregion

		#region Triggering

		public static void TriggerEvent(EventNames eventName, object sender)
		{
			TriggerEvent(eventName, sender, null);
		}

		public static void TriggerEvent(EventNames eventName, object sender, object data)
		{
			List<Listener> called;
			lock (sync)
			{
				called = Snapshot(eventName);
			}
			Call(called, eventName, sender, data);
		}

		public static void TriggerEvent<T>(T data, object extra)
		{
			Type type = data != null ? data.GetType() : typeof(T);
			List<Type> keys = new List<Type>();
			for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
			{
				keys.Add(t);
			}
			if (!keys.Contains(typeof(T)))
			{
				keys.Add(typeof(T));
			}

			List<Listener> called = new List<Listener>();
			List<Thea2.Callback> callbacks = new List<Thea2.Callback>();
			lock (sync)
			{
				foreach (Type t in keys)
				{
					called.AddRange(Snapshot(t));
				}
				foreach (Bucket b in buckets)
				{
					if (keys.Contains(b.type))
					{
						b.events.Add(new Multitype<string, object, object>(b.type.FullName, data, extra));
						if (b.onReceived != null)
						{
							callbacks.Add(b.onReceived);
						}
					}
				}
			}

			Call(called, type, data, extra);

			foreach (Thea2.Callback callback in callbacks)
			{
				try
				{
					callback(data);
				}
				catch (Exception e)
				{
					Debug.LogError("[ERROR]Bucket callback for " + type + " failed: " + e);
				}
			}
		}

		/// <summary>A copy of the key's listeners, leaving out (and forgetting) those whose owner was destroyed.</summary>
		private static List<Listener> Snapshot(object key)
		{
			List<Listener> list;
			if (!listeners.TryGetValue(key, out list))
			{
				return new List<Listener>();
			}
			list.RemoveAll(o => IsDestroyedOwner(o.owner));
			return new List<Listener>(list);
		}

		private static bool IsDestroyedOwner(object owner)
		{
			UnityEngine.Object uo = owner as UnityEngine.Object;
			return !ReferenceEquals(uo, null) && uo == null;
		}

		private static void Call(List<Listener> called, object key, object a, object b)
		{
			foreach (Listener l in called)
			{
				// A listener removed by an earlier one in this round is not called any more.
				if (!IsRegistered(key, l) || IsDestroyedOwner(l.owner))
				{
					continue;
				}
				try
				{
					l.function(a, b);
				}
				catch (Exception e)
				{
					Debug.LogError("[ERROR]Listener of " + key + " failed: " + e);
				}
			}
		}

		private static bool IsRegistered(object key, Listener l)
		{
			lock (sync)
			{
				foreach (List<Listener> list in listeners.Values)
				{
					if (list.Contains(l))
					{
						return true;
					}
				}
				return false;
			}
		}

		#endregion

		#region Buckets

		/// <summary>
		/// Starts queueing the T events for owner; onReceived (optional) is called with each event's
		/// data as it arrives. Registering again keeps the queue and replaces the callback.
		/// </summary>
		public static void RegisterEventBucket<T>(object owner, Thea2.Callback onReceived = null)
		{
			lock (sync)
			{
				Bucket b = FindBucket(typeof(T), owner);
				if (b == null)
				{
					b = new Bucket { type = typeof(T), owner = owner };
					buckets.Add(b);
				}
				b.onReceived = onReceived;
			}
		}

		/// <summary>Takes the oldest queued T event of owner, if any, and passes it to handler as (data, extra).</summary>
		public static void HandleBucket<T>(EventFunction handler, object owner)
		{
			Multitype<string, object, object> entry = null;
			lock (sync)
			{
				Bucket b = FindBucket(typeof(T), owner);
				if (b != null && b.events.Count > 0)
				{
					entry = b.events[0];
					b.events.RemoveAt(0);
				}
			}

			if (entry != null && handler != null)
			{
				handler(entry.t1, entry.t2);
			}
		}

		/// <summary>A copy of owner's queued T events, oldest first (t0 type name, t1 data, t2 extra); null without a bucket.</summary>
		public static List<Multitype<string, object, object>> PeekOnBucket<T>(object owner)
		{
			lock (sync)
			{
				Bucket b = FindBucket(typeof(T), owner);
				if (b == null)
				{
					return null;
				}
				return new List<Multitype<string, object, object>>(b.events);
			}
		}

		/// <summary>Deletes this entry (as returned by PeekOnBucket) from owner's buckets.</summary>
		public static void RemoveInBucket(Multitype<string, object, object> entry, object owner)
		{
			lock (sync)
			{
				foreach (Bucket b in buckets)
				{
					if (ReferenceEquals(b.owner, owner) && b.events.Remove(entry))
					{
						return;
					}
				}
			}
		}

		private static Bucket FindBucket(Type type, object owner)
		{
			return buckets.Find(o => o.type == type && ReferenceEquals(o.owner, owner));
		}

		#endregion
	}
}
