/*
 * Sorts incoming network messages: orders run at once through their data's Activate, card-game
 * events are queued for ServerManager's battle coroutines to claim by ID, and any other message is
 * reported unhandled.
 */
using System.Collections.Generic;
using UnityEngine;
using Thea2;
using Thea2.Common;

namespace Thea2.Server
{
	public class ServerMessageProcessor
	{
		public List<TSEvent> cardRoomMessages = new List<TSEvent>();

		public ServerMessageProcessor()
		{

		}

		public bool HandleMessages(NetworkBase ns)
		{
			if (ns is NONetworkOrder)
			{
				ProcessOrder(ns as NONetworkOrder);
				return true;
			}
			else if(ns is TSEvent)
			{
				cardRoomMessages.Add( ns as TSEvent);
				return true;
			}

			return false;
		}

		public void ProcessOrder(NONetworkOrder no)
		{
			if (no.data != null)
			{
				no.data.Activate(no);
			}
		}
	}
}
