namespace Thea2.Common
{
	using System.Collections.Generic;
	using ProtoBuf;
	using Thea2.Client;
	using Thea2.Server;

	// like a keyframe from server -> kind of GUI update, has info on our and enemy group. Also is using to end a trade (when concluded = true)
	//from server vers
	[ProtoContract]
	public class NOAdventureTradeUpdate : NOrder
	{
		// int code of characters and items
		[ProtoMember(1)]
		public List<int> playerOffer;
		[ProtoMember(2)]
		public List<int> playerOfferCounts;

		[ProtoMember(3)]
		public List<int> traderOffer;
		[ProtoMember(4)]
		public List<int> traderOfferCounts;

		[ProtoMember(5)]
		public bool finished;

		public NOAdventureTradeUpdate()
		{
		}

		public override void Activate(NONetworkOrder source)
		{
            var core = UIManager.GetScreenByClass<ResolveEvent>();
            // A missing resolve event screen is only logged; the update still goes to any open
            // trade screen.
            if (core == null)
            {
                UnityEngine.Debug.LogError("[ERROR]Expected Resolve Event screen to be open at this stage!");
            }
            var trade = UIManager.GetScreenByClass<Client.Trade>();
			// Updates that arrive while no trade screen is open are dropped.
			if (trade != null)
			{
				trade.DataUpdate(this);
			}
        }
	}
}
