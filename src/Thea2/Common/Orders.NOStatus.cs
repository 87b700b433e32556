/*
 * Reports each player's turn status and whether the enemy is taking its turn. Create reads the
 * server's turn manager and adventure state and builds one status per player, in the order
 * GetPlayers returns them. On the client, Activate either sets the enemy-turn busy flag or, once
 * the local player's status is back to Normal, clears the ending-turn flag.
 */
namespace Thea2.Common
{
	using ProtoBuf;
	using System.Collections.Generic;
	using PrinoVio;
	using Thea2.Client;
	using Thea2.General;
	using UnityEngine;
	using UnityEngine.UI;

	using Server = Thea2.Server;

	[ProtoContract]
	public class NOGameplayPlayersStatus : NOrder
	{
		/// <summary>
		/// NOTE: we expect this list to be in order of playerIndices (default behavior with following enum order)
		/// </summary>
		[ProtoMember(1)]
		public List<Status> playerStatusses;

		[ProtoMember(2)]
		public bool enemyTurn;

		public enum Status
		{
			Normal,
			ResolvingEvent,
			ResolvingChallenge,
			EndTurn,

			MAX
		}

		public NOGameplayPlayersStatus()
		{
		}

		public static NOGameplayPlayersStatus Create()
		{
			NOGameplayPlayersStatus res = new NOGameplayPlayersStatus();
			Server.SMTM_PlayerTurn turnManager = Server.ServerManager.GetTurnManager().GetState<Server.SMTM_PlayerTurn>();
			Server.SMTM_EnemyTurn enemyTurnManager = Server.ServerManager.GetTurnManager().GetState<Server.SMTM_EnemyTurn>();
			res.playerStatusses = new List<Status>();
			res.enemyTurn = enemyTurnManager != null;
			foreach (var p in Server.GameInstance.Get().GetPlayers())
			{
				// Statuses are picked by priority: card game first, then event, then ended turn,
				// then normal.
				bool busy = Server.AdventureManager.IsPlayerBusyByEvent(p.ID);
				bool busyByCardGame = busy && Server.ServerManager.Get().IsPlayerInCardGame(p.ID);
				if (busyByCardGame)
				{
					res.playerStatusses.Add(Status.ResolvingChallenge);
				}
				else if (busy)
				{
					res.playerStatusses.Add(Status.ResolvingEvent);
				}
				else if (res.enemyTurn || turnManager != null && turnManager.playersWhoEndTurn.Contains(p.ID))
				{
					res.playerStatusses.Add(Status.EndTurn);
				}
				else
				{
					res.playerStatusses.Add(Status.Normal);
				}
			}

			return res;
		}

		public override void Activate(NONetworkOrder source)
		{
			Debug.Log("Players status changed!");
			if (enemyTurn)
			{
				ClientManager.SetBusyFlag(ClientManager.EBusy.EnemyTurn, true);
			}
			else
			{
				var l = ConnectionManager.GetPlayerList();
				// Statuses are read by the same index as the connection's player list, so the two
				// lists have to share player order. Outside the enemy turn only EndingTurn is
				// cleared here; the EnemyTurn flag is not touched.
				for (int i = 0; i < l.playerIDs.Count; i++)
				{
					if (l.playerIDs[i] == RootNetworkManager.GetMyPlayerID() && playerStatusses[i] == Status.Normal)
					{
						ClientManager.SetBusyFlag(ClientManager.EBusy.EndingTurn, false);
					}
				}
			}

			base.Activate(source);
		}
	}
}
