namespace Thea2.Common
{
	/// <summary>
	/// Carries any NOrder through the NetworkBase channel (ProtoInclude 104 on NetworkBase).
	/// Moved out of NetworkBase.2.cs, whose second NetworkBase is left out of the build.
	/// </summary>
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
		/// A null payload never supports delta, so the base delta methods are never reached
		/// through this path.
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
				data = NetType.StripForDelta<NOrder>(data, other.data);
			}
			return Clone();
		}
		public override void RepairFromDelta(NetworkBase previous)
		{
			NONetworkOrder other = previous as NONetworkOrder;
			if (other != null)
			{
				data = NetType.RepairFromDelta<NOrder>(data, other.data);
			}
		}
	}
}
