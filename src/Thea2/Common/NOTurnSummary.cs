/*
 * Hands the received turn summary entries to ClientManager, then runs the base activation.
 */
using ProtoBuf;
using UnityEngine;
using PrinoVio;
using Thea2.Server;
using System.Collections.Generic;
using Thea2.General;

namespace Thea2.Common
{
	[ProtoContract]
	public class NOTurnSummary : NOrder
	{
		[ProtoMember(1)]
		public List<ClientTurnSummaryData> data;

		public override void Activate(NONetworkOrder source)
        {
            // A null list becomes empty so ClientManager always receives a list.
            if (data == null)
                data = new List<ClientTurnSummaryData>();

            ClientManager.SetTurnSummary(data);

            base.Activate (source);
		}
	}	
}
