/*
 * Provides the base for synced network values and the reflection-driven delta compression over
 * them. NetType.StripForDelta walks every ProtoMember-tagged property of an object. Atomic
 * children strip themselves against the previous value, other advanced children recurse, and
 * fields recorded as empty are set to null. RepairFromDelta walks the same properties in reverse:
 * it fills null children from the previous state, drops those marked RemoveMe and resets modes to
 * None. NetTypeAdvanced carries a bit mask of which reference-typed tagged properties hold
 * non-empty values, so the receiver can tell an empty field from one omitted as unchanged.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using UnityEngine;
using ProtoBuf;

namespace Thea2.Common
{
	[ProtoBuf.ProtoContractAttribute]
	[ProtoBuf.ProtoIncludeAttribute(101, typeof(NetTypeAdvanced))]
	[ProtoBuf.ProtoIncludeAttribute(100, typeof(NetTypeAtomic))]
    [ProtoBuf.ProtoIncludeAttribute(102, typeof(NetTypeNull))]
	public abstract class NetType
	{
		private Change mode;

		/// <summary>
		/// Travels with each value as serialized field 1. In the code here, Replace marks a full
		/// value, Add a partial dictionary delta, RemoveMe a value to drop, and None a merged
		/// value.
		/// </summary>
		public enum Change
		{
			None,
			Add,
			Remove,
			Replace,
			RemoveMe,
		}
		
		[ProtoBuf.ProtoMemberAttribute(1)]
		public Change Mode
		{
			get
			{
				return this.mode;
			}
			set
			{
				this.mode = value;
			}
		}
		
		/// <summary>
		/// Default deep copy through protobuf serialization; several subclasses override it with
		/// plain field copies.
		/// </summary>
		public virtual NetType Clone()
		{
			return Serializer.DeepClone(this);
		}
		
		public virtual T Clone2<T>() where T:NetType
		{
			return Clone() as T;
		}
		public static T Clone<T>(MemoryStream ms)
		{
		    // Rewinds first, so a stream that was just written can be read back from its start.
		    ms.Position = 0;
			return Serializer.Deserialize<T>(ms);
        }
        public abstract bool ValueEqual<T>(T type) where T : NetType;
		
		public static T StripForDelta<T>(T now, T prev) where T:NetType
		{
			// Both sides must exist at this stage; otherwise an error is logged and the current
			// value goes out unstripped.
			if (now == null || prev == null)
			{
                Debug.LogError("[ERROR]It is expected that now and prev exists at the stage of stripping");
                return now;
            }

		    NetTypeAdvanced nta = now as NetTypeAdvanced;
            if (nta != null)
            {
                // The mask is taken from the full state before stripping replaces unchanged
                // children with null. The lock then keeps MarkLivingObjectsDirty from invalidating
                // it while properties are rewritten.
                nta.ForceLivingObjUpdate();
                nta.LockForDeltaCompression();
            }
		    
            PropertyInfo[] properties = now.GetType().GetProperties();
            foreach(PropertyInfo p in properties)
            {
                Attribute attr = Attribute.GetCustomAttribute(p, typeof(ProtoMemberAttribute));
                if(attr!=null)
                {
			        // A field the mask records as empty is sent as null whatever it holds.
			        if (nta != null && nta.FieldIsNull(p))
			        {
				        p.SetValue(now, null, null);
				        continue;
			        }
                    object a = p.GetValue(now, null);
                    object b = p.GetValue(prev, null);
                    if (p.PropertyType.IsSubclassOf(typeof(NetTypeAtomic)))
                    {
                        if (a == null && b == null) {
						    continue;
                        }
                        if (a == null)
                        {
                            continue;
					    }
                        // The atomic child returns itself marked for sending, or null when
                        // unchanged, so unchanged atomic fields go out as null.
                        p.SetValue(now, (a as NetTypeAtomic).StripForDelta(b as NetTypeAtomic), null);
                    }
                    else if(p.PropertyType.IsSubclassOf(typeof(NetTypeAdvanced))){
                        // Properties that are neither atomic nor advanced, such as value-typed
                        // fields, are sent as they are.
                        p.SetValue(now, StripForDelta(a as NetType, b as NetType), null);
                    }
                }
            }
            if (nta != null)
            {
                nta.UnlockAfterDeltaCompression();
            }
            return now;
        }

		public static T RepairFromDelta<T>(T now, T prev) where T : NetType
		{
			// A null delta means no change, so a clone of prev stands in. A RemoveMe delta drops
			// the value, and with no prev the delta is taken as the full value.
			if (now == null)
			{
				if (prev != null)
				{
					return prev.Clone() as T;
				}
				return default(T);
			}
			if (now.Mode == NetType.Change.RemoveMe)
			{
				return (T)((object)null);
			}
			NetTypeAdvanced nta = now as NetTypeAdvanced;

			// Locked so the mask that arrived with the delta stays in force while FieldIsNull
			// reads it and properties are written.
			if(nta != null) 
                nta.LockForDeltaCompression();

			if (prev == null)
			{
				now.Mode = NetType.Change.None;
				return now;
			}
			PropertyInfo[] properties = now.GetType().GetProperties();
			for (int i = 0; i < properties.Length; i++)
			{
				PropertyInfo propertyInfo = properties[i];
				Attribute customAttribute = Attribute.GetCustomAttribute(propertyInfo, typeof(ProtoBuf.ProtoMemberAttribute));
				if (customAttribute != null)
				{
                    // Fields the sender marked empty become null instead of being taken from prev.
                    if (nta != null && nta.FieldIsNull(propertyInfo))
					{
						propertyInfo.SetValue(now, null, null);
					}
					else
					{
                        object value = propertyInfo.GetValue(now, null);
                        object value2 = propertyInfo.GetValue(prev, null);

                        if (propertyInfo.PropertyType.IsSubclassOf(typeof(NetTypeAtomic)))
                        {
                            // A null atomic child means unchanged, so prev's value is cloned in.
                            // Example: a name that didn't change arrives as null and is restored
                            // from a copy of prev's.
                            if (value == null)
                            {
                                if (value2 == null)
                                {
                                    propertyInfo.SetValue(now, null, null);
                                }
                                else
                                {
                                    propertyInfo.SetValue(now, (value2 as NetTypeAtomic).Clone(), null);
                                }
                            }
                            else if ((value as NetTypeAtomic).Mode == NetType.Change.RemoveMe)
                            {
                                propertyInfo.SetValue(now, null, null);
                            }
                            else
                            {
                                // The atomic child merges prev into itself and stays in place;
                                // without a prev it is kept as received.
                                if (value2 != null)
                                {
                                    (value as NetTypeAtomic).RepairFromDelta(value2 as NetTypeAtomic);
                                }
                                propertyInfo.SetValue(now, value as NetTypeAtomic, null);
                            }
                        }
                        else if (propertyInfo.PropertyType.IsSubclassOf(typeof(NetType)))
                        {
                            // Other NetType properties recurse, which also covers nested advanced
                            // objects.
                            propertyInfo.SetValue(now, NetType.RepairFromDelta(value as NetType, value2 as NetType), null);
                        }
                    }
				}
			}
			now.Mode = NetType.Change.None;

			if (nta != null)
			{
			    nta.UnlockAfterDeltaCompression();
			}

			return now;
		}

		public static bool ValueEqual<T>(T a, T b) where T : NetType
		{
            // Null and empty compare equal to each other, and values of different runtime types
            // never match. Example: a null NetString and one holding "" are equal.
            bool aEmpty = IsNullOrEmpty(a);
            bool bEmpty = IsNullOrEmpty(b);
            if (aEmpty && bEmpty)
            {
                return true;
            }
            if (aEmpty || bEmpty)
            {
                return false;
            }
			if (a.GetType() != b.GetType())
			{
				return false;
			}
			return a.ValueEqual(b);
		}
		public abstract bool IsNullOrEmpty();
		
		public T As<T>() where T:NetType
		{
			return this as T;
		}

        public static bool IsNullOrEmpty(NetType v)
        {
            if (v == null)
            {
                return true;
            }
            return v.IsNullOrEmpty();
        }
    }

	[ProtoBuf.ProtoContractAttribute]
	[ProtoBuf.ProtoIncludeAttribute(301, typeof(NetCard))]
	[ProtoBuf.ProtoIncludeAttribute(302, typeof(NetBattlefield))]
	[ProtoBuf.ProtoIncludeAttribute(303, typeof(NetCardPlayerData))]
	[ProtoBuf.ProtoIncludeAttribute(304, typeof(NetSkill))]
	[ProtoBuf.ProtoIncludeAttribute(305, typeof(NetQueueItem))]
	[ProtoBuf.ProtoIncludeAttribute(310, typeof(ClientEntity))]
	[ProtoBuf.ProtoIncludeAttribute(311, typeof(ClientAttributes))]
	[ProtoBuf.ProtoIncludeAttribute(312, typeof(ClientAttributeRow))]
	[ProtoBuf.ProtoIncludeAttribute(313, typeof(ClientAttributeChangeLogRow))]
	[ProtoBuf.ProtoIncludeAttribute(314, typeof(ClientGroup))]
	[ProtoBuf.ProtoIncludeAttribute(320, typeof(NOrder))]
	public abstract class NetTypeAdvanced : NetType
	{
		/// <summary>
		/// While true, MarkLivingObjectsDirty is ignored. It is set during protobuf serialization
		/// and deserialization and during delta passes.
		/// </summary>
		private bool lockUpdates;
		/// <summary>
		/// Bit i is set when the i-th tagged reference-typed property, in reflection order, is
		/// non-null and not an empty NetType. The value -1 marks the mask as stale, to be
		/// recomputed on the next read.
		/// </summary>
		private int livingObjectFields;

		/// <summary>
		/// Serialized as field 1, so a deserialized object reads the sender's mask instead of
		/// recomputing it.
		/// </summary>
		[ProtoBuf.ProtoMemberAttribute(1)]
		public int LivingObjectFields
		{
			get
			{
				if (livingObjectFields == -1)
				{
					ForceLivingObjUpdate();
				}
				return livingObjectFields;
			}
			set
			{
				livingObjectFields = value;
			}
		}

		/// <summary>
		/// The protobuf callbacks lock and unlock the mask around each read and write of the
		/// object.
		/// </summary>
		[ProtoBuf.ProtoBeforeSerializationAttribute]
		public void SerializationInProgress()
		{
			lockUpdates = true;
		}

		[ProtoBuf.ProtoAfterSerializationAttribute]
		public void SerializationCompleted()
		{
			lockUpdates = false;
		}

		[ProtoBuf.ProtoBeforeDeserializationAttribute]
		public void DeserializationInProgress()
		{
			lockUpdates = true;
		}

		[ProtoBuf.ProtoAfterDeserializationAttribute]
		public void DeserializationCompleted()
		{
			lockUpdates = false;
		}

		public void LockForDeltaCompression()
		{
			lockUpdates = true;
		}

		public void UnlockAfterDeltaCompression()
		{
			lockUpdates = false;
		}

		public void ForceLivingObjUpdate()
		{
			livingObjectFields = ProduceLivingObjectFields();
		}

		/// <summary>
		/// Example: tagged class-typed properties A (set), B (null) and C (an empty NetString) give
		/// mask 0b001, which is 1. Value-typed properties take no bit. An error is logged from the
		/// 31st counted property on. FieldIsNull counts properties the same way, so both must see
		/// the same property order.
		/// </summary>
		public int ProduceLivingObjectFields()
		{
			int mask = 0;
			PropertyInfo[] properties = GetType().GetProperties();
			byte index = 0;
			foreach (PropertyInfo p in properties)
			{
				Attribute attr = Attribute.GetCustomAttribute(p, typeof(ProtoMemberAttribute));
				if (attr != null && p.PropertyType.IsClass)
				{
					object v = p.GetValue(this, null);
					if (v != null)
					{
						if (!(v is NetType) || !NetType.IsNullOrEmpty(v as NetType))
						{
							mask |= 1 << index;
						}
					}
					index++;
					if (index > 30)
					{
						Debug.LogError("[ERROR]SERIOUS WARNING! Produced type have no more object-field space!");
					}
				}
			}
			return mask;
		}

		public void MarkLivingObjectsDirty()
		{
			// Marks the mask stale so the next read of LivingObjectFields recomputes it, unless a
			// lock is in force.
			if (!lockUpdates)
			{
				livingObjectFields = -1;
			}
		}

		/// <summary>
		/// Finds the property's bit by repeating the count from ProduceLivingObjectFields;
		/// value-typed properties are never null. Reading LivingObjectFields recomputes the mask if
		/// it is stale.
		/// </summary>
		public bool FieldIsNull(PropertyInfo property)
		{
			if (!property.PropertyType.IsClass)
			{
				return false;
			}
			PropertyInfo[] properties = GetType().GetProperties();
			byte index = 0;
			foreach (PropertyInfo p in properties)
			{
				Attribute attr = Attribute.GetCustomAttribute(p, typeof(ProtoMemberAttribute));
				if (attr != null && p.PropertyType.IsClass)
				{
					if (ReferenceEquals(p, property))
					{
						return ((LivingObjectFields >> index) & 1) == 0;
					}
					index++;
				}
			}
			Debug.LogError("[ERROR]search for property " + property.Name + ", information in LivingObjectFields missing!");
			return false;
		}

		/// <summary>
		/// Masks are compared first, so objects that differ in which fields are filled differ
		/// without a property walk. DebugProtoField-tagged properties are skipped, NetType
		/// properties use the static ValueEqual, and the rest use Equals.
		/// </summary>
		public override bool ValueEqual<T>(T type)
		{
			if (type == null || !(type is NetTypeAdvanced))
			{
				return false;
			}
			NetTypeAdvanced other = type as NetTypeAdvanced;
			if (LivingObjectFields != other.LivingObjectFields)
			{
				return false;
			}
			PropertyInfo[] properties = GetType().GetProperties();
			foreach (PropertyInfo p in properties)
			{
				Attribute attr = Attribute.GetCustomAttribute(p, typeof(ProtoMemberAttribute));
				if (attr != null)
				{
					Attribute debugAttr = Attribute.GetCustomAttribute(p, typeof(DebugProtoField));
					if (debugAttr != null)
					{
						continue;
					}
					object a = p.GetValue(this, null);
					object b = p.GetValue(type, null);
					if (p.PropertyType.IsSubclassOf(typeof(NetType)))
					{
						if (!NetType.ValueEqual(a as NetType, b as NetType))
						{
							return false;
						}
					}
					else
					{
						if (a == null)
						{
							if (b == null)
							{
								continue;
							}
							return false;
						}
						if (!a.Equals(b))
						{
							return false;
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Uses the same property walk as ValueEqual but lists every differing property name. It
		/// neither compares masks nor skips DebugProtoField properties.
		/// </summary>
		public StringBuilder ValueCompareDebug<T>(T type)
		{
			StringBuilder sb = new StringBuilder();
			if (type == null || !(type is NetTypeAdvanced))
			{
				sb.AppendLine("Comparison with NULL!");
				return sb;
			}
			PropertyInfo[] properties = GetType().GetProperties();
			foreach (PropertyInfo p in properties)
			{
				Attribute attr = Attribute.GetCustomAttribute(p, typeof(ProtoMemberAttribute));
				if (attr != null)
				{
					object a = p.GetValue(this, null);
					object b = p.GetValue(type, null);
					if (p.PropertyType.IsSubclassOf(typeof(NetType)))
					{
						if (!NetType.ValueEqual(a as NetType, b as NetType))
						{
							sb.AppendLine("Diff at:" + p.Name);
						}
					}
					else
					{
						if (a == null)
						{
							if (b == null)
							{
								continue;
							}
							sb.AppendLine("Diff at:" + p.Name);
							continue;
						}
						if (!a.Equals(b))
						{
							sb.AppendLine("Diff at:" + p.Name);
						}
					}
				}
			}
			if (sb.Length < 1)
			{
				sb.AppendLine("Items Identical!");
			}
			return sb;
		}

		/// <summary>
		/// Copies every tagged property from type, which must expose the same properties.
		/// References are shared rather than cloned, and the method always returns true.
		/// </summary>
		public bool SetAttributesFrom<T>(T type)
		{
			PropertyInfo[] properties = GetType().GetProperties();
			foreach (PropertyInfo p in properties)
			{
				Attribute attr = Attribute.GetCustomAttribute(p, typeof(ProtoMemberAttribute));
				if (attr != null)
				{
					p.SetValue(this, p.GetValue(type, null), null);
				}
			}
			return true;
		}

		/// <summary>
		/// Advanced values never count as empty, so a non-null one is always compared by value.
		/// </summary>
		public override bool IsNullOrEmpty()
		{
			return false;
		}
	}
}
