/*
 * Asks to move one of the player's expeditions along a path. Activate drops a missing path or one
 * with fewer than two points, logging a warning. Otherwise it finds the expedition by ID and
 * starts travel, and does nothing when the ID is unknown.
 */
namespace Thea2.Common
{
	using System;
	using System.Collections.Generic;
	using ProtoBuf;
	using PrinoVio;
	using Thea2.Server;
	using Server = Thea2.Server;

	//from client vers
	[ProtoContract]
	public class NOCSRequestMove : NOrder
	{
		[ProtoMember(1)]
		public int group;
		[ProtoMember(2)]
		public List<Vector3i> path;

		public NOCSRequestMove()
		{
		}

		public override void Activate(NONetworkOrder source)
		{
		    if (path == null || path.Count < 2)
		    {
		        UnityEngine.Debug.LogWarning("Path received is to short!");
                return;
		    }
			var g = GameInstance.Get().GetPlayerExpeditions().Find(o => o.ID == group);
			if (g != null)
				g.TravelPath(path);
		}
	}
}
