/*
 * Holds a card game result code and the event data changes it produced. Its Activate does nothing
 * but log an error.
 */
namespace Thea2.Common
{
	using System.Collections.Generic;
	using ProtoBuf;
    using Thea2.Client;
    using Thea2.Server;

    [ProtoContract]
	public class NOCardGameEnd : NOrder
	{
		[ProtoMember(1)]
		public int cardGameResult;

		[ProtoMember(2)]
		public List<AdventureEventDataChange> changes;

		public NOCardGameEnd()
		{
		}
		public override void Activate(NONetworkOrder source)
		{
			UnityEngine.Debug.LogError("[ERROR]This message should not need activation, should not be send from external place, its server-to-server message");
        }
	}
}
