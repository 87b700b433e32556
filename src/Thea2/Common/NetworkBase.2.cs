using System;
using UnityEngine;
using UnityEngine.Events;
using PrinoVio;
using Thea2.General;

namespace Thea2.Common
{
	/// <summary>
	/// ProtoInclude tag 500 is part of the wire format; changing it or reusing it for another
	/// subtype breaks decoding of saved or in-flight messages.
	/// </summary>
	[ProtoBuf.ProtoContract, ProtoBuf.ProtoInclude(500, typeof(NONetworkOrder))]
	public abstract class NetworkBase : NetType
	{
		// use this flag everywhere you want and block serialization if this flag is false/acquire external lock but unlock after task in handler is done
		[HideInInspector] public bool lockSerialization = false;
		/// <summary>
		/// Marked NonSerialized, so Clone and the wire copy never carry it; a clone starts with
		/// context null.
		/// </summary>
		[HideInInspector, NonSerialized] public object context;	// stores externally mocified

		[ProtoBuf.ProtoMember(10001)] public RootNetworkManager.ID sender;
		/// <summary>
		/// NonSerialized drops it from cloning and the wire format, so a cloned order always has
		/// additionalGroupTarget zero.
		/// </summary>
		[ProtoBuf.ProtoMember(10002), NonSerialized] public int additionalGroupTarget;
		[ProtoBuf.ProtoMember(10003)] public int round = 0;

		/// <summary>
		/// These fields and the demo flags below are not serialized, so Clone resets generation to
		/// 0 and version to 1.
		/// </summary>
		[HideInInspector, NonSerialized] public int generation = 0;
		[HideInInspector, NonSerialized] public int version = 1;

		[HideInInspector, NonSerialized] public int demoTimestamp = 0;
		[HideInInspector, NonSerialized] public bool isDemoCommand = false;
		[HideInInspector, NonSerialized] public bool isReplayManagementCommand = false;

		/// <summary>
		/// Types that return true here must override StripForDelta and RepairFromDelta, or the base
		/// versions throw.
		/// </summary>
		public virtual bool SupportDelta()
		{
			return false;
		}

		// create safe copy of self, all fields exept marked with NotSerialized will be cloned
		public override Multitype clone()
		{
			return Clone();
		}

		/// <summary>
		/// Copies by a full serialize/deserialize round trip, so only proto members survive; every
		/// subtype must be registered through ProtoInclude or this fails.
		/// </summary>
		public NetworkBase Clone()
		{
			// serialize/deserialize self throug memory
			byte[] bytes = Globals.SerializeToBytes(this);
			return Globals.DeserializeBytes(bytes);
		}
		public override string ToString()
		{
			return "network_base(" + GetKeyID() + ")";
		}
		// unique ID for single unit of it's communication (used for delta)
		public virtual string GetKeyID()
		{
			return GetType().ToString();
		}
		/// <summary>
		/// Throws on every type that does not override it; callers should check SupportDelta first.
		/// </summary>
		public virtual NetworkBase StripForDelta(NetworkBase previous)
		{
			throw new System.Exception("Invalid operation on this type: " + GetType().ToString());
		}
		public virtual void RepairFromDelta(NetworkBase previous)
		{
			throw new System.Exception("Invalid operation on this type: "+GetType().ToString());
		}
	}

	[ProtoBuf.ProtoContract]
	public class NONetworkOrder : NetworkBase
	{
		/// <summary>
		/// The single wrapper keeps one proto contract; each concrete NOrder needs its own
		/// ProtoInclude tag on NOrder to round-trip.
		/// </summary>
		[ProtoBuf.ProtoMember(1)] public Common.NOrder data;	// we can simulate polymorhism using single wrapper for all NOrders

		public NONetworkOrder()
		{
		}
		public NONetworkOrder(Thea2.Server.SPlayer s)
		{
			sender = s.ID;
		}
		/// <summary>
		/// A null payload never supports delta, so the throwing base delta methods are never
		/// reached through this path.
		/// </summary>
		public override bool SupportDelta()
		{
			if(data!=null)
				return data.SupportDelta();
			return false;
		}
		public override string ToString()
		{
			if(data!=null)
				return "NONetworkOrder("+data.GetKeyID()+")";
			return "NONetworkOrder(NULL)";
		}
		/// <summary>
		/// The "@" prefix keeps payload keys apart from wrapper type names used by the base
		/// implementation.
		/// </summary>
		public override string GetKeyID()
		{
			// added for delta (and autdients)
			if(data!=null)
				return "@" + data.GetKeyID();	
			return GetType().ToString();
		}
		/// <summary>
		/// Assigns the stripped payload back to this instance before cloning, so the caller's
		/// object is changed as well as the returned copy.
		/// </summary>
		public override NetworkBase StripForDelta(NetworkBase previous)
		{
			NONetworkOrder other = previous as NONetworkOrder;
			// When previous is not a NONetworkOrder, nothing is stripped and a full clone is
			// returned.
			if (other != null)
			{
				data = StripForDelta<NOrder>(data, other.data);
			}
			return Clone();
		}
		public override void RepairFromDelta(NetworkBase previous)
		{
			NONetworkOrder other = previous as NONetworkOrder;
			if (other != null)
			{
				data = RepairFromDelta<NOrder>(data, other.data);
			}
		}
	}
}
