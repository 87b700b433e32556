/*
 * Abstract protobuf-serializable base for network messages; subtype tags 103 and 104 let a
 * serialized NetworkBase carry a TSEvent or NONetworkOrder. Subclasses supply the key and whether
 * delta encoding applies.
 */
using ProtoBuf;
using UnityEngine;

namespace Thea2.Common
{
	[ProtoContract]
	[ProtoInclude(103, typeof(TSEvent))]
	[ProtoInclude(104, typeof(NONetworkOrder))]
	public abstract class NetworkBase
	{
		[ProtoMember(1)]
		public string keyID;
		[ProtoMember(2)]
		public int sender = 0;
		[ProtoMember(3)]
		public int messageID = 0;
		[ProtoMember(4)]
		public bool useDelta = false;
		public abstract bool SupportDelta();
		public abstract string GetKeyID();
		protected NetworkBase()
		{
		}

		public static explicit operator NetworkBase(NOrder order)
		{
			return new NONetworkOrder
			{
				data = order
			};
		}

		public virtual NetworkBase StripForDelta(NetworkBase previous)
		{
			Debug.LogError("[ERROR]Message " + this + " not suitable for strip for delta!");
			return this;
		}

		public virtual void RepairFromDelta(NetworkBase previous)
		{
		}

		public virtual NetworkBase Clone()
		{
			// Deep copy by a protobuf round trip, so only ProtoMember-marked data is carried into
			// the clone.
			return Serializer.DeepClone<NetworkBase>(this);
		}
	}
}
