/*
 * Connects the game to Photon and routes messages between server and clients through
 * RootNetworkManager. A single scene component set up in Start reacts to Photon callbacks. After
 * connecting to master it either loops events back locally in offline mode or joins the lobby.
 * Entering a lobby subscribes OnEvent to incoming events, and room creation or join initializes
 * RootNetworkManager with RaiseEvent as its transport. Outgoing SendTo helpers hand messages to
 * RootNetworkManager, and incoming bytes pass through OnEvent to RootNetworkManager.HandleMessage.
 * The static cache, counters and flags are reset by Disconnect.
 */
using System;
using System.IO;
using PrinoVio;
using Thea2.Server;
using Thea2.Client;
using Thea2.General;
using System.Collections.Generic;
using ProtoBuf;

namespace Thea2.Common
{
	public class PhotonManager : Photon.PunBehaviour
	{		
		/// <summary>
		/// Stored as the "ConnectionMode" global of the game state machine by the three Initialize
		/// methods.
		/// </summary>
		public enum ConnectionMode { NONE, SinglePlayer, Server, Client}
		public enum EConnectionType { Cloud, SelfHosted }
		public enum EPhotonMessageID { ServerRequest, ServerAnswer}


		/// <summary>
		/// Assigned in Start, so Get and static members that use it, such as Disconnect's
		/// unsubscribe, need Start to have run.
		/// </summary>
		public static PhotonManager instance;

		/// <summary>
		/// Reset to 1 by Disconnect.
		/// </summary>
		protected static int messageIndex = 1;

        /// <summary>
        /// Last full message per keyID, used as the base when rebuilding a delta in
        /// ReadAndUncompress. It is cleared on Disconnect so stale bases are not reused across
        /// sessions.
        /// </summary>
        public static Dictionary<string, NetworkBase> clientRecivedMessages = new Dictionary<string, NetworkBase>();

		private static Dictionary<string, List<NetworkBase>> testAreaServerSend;

		public ClientMessageProcessor clientMessageProcessor;
		
		#region Class Procedures

		/// <summary>
		/// Unity calls Start once, before this component's first update.
		/// </summary>
		private void Start()
		{
			instance = this;
			clientMessageProcessor = new ClientMessageProcessor();
		}

		public static void InitializeSinglePlayer()
		{
			GameFSM.SetGlobal("ConnectionMode", PhotonManager.ConnectionMode.SinglePlayer);
		}

		public static void InitializeServer()
		{
			GameFSM.SetGlobal("ConnectionMode", PhotonManager.ConnectionMode.Server);
		}

		public static void InitializeClient()
		{
			GameFSM.SetGlobal("ConnectionMode", PhotonManager.ConnectionMode.Client);
		}

		public static void Disconnect()
		{
            // The cache is cleared before the connection is torn down, so no later delta can be
            // repaired from an old session's data.
            clientRecivedMessages.Clear(); //remove all recacched messages

            messageIndex = 1;
            roomListRecived = false;
            if (PhotonNetwork.OnEventCall != null)
            {
                // Photon invocation lists are only touched when some handler is subscribed.
                // Removing this instance's OnEvent undoes the subscription made in OnJoinedLobby
                // or OnConnectedToMaster.
                List<Delegate> invocationList = new List<Delegate>(PhotonNetwork.OnEventCall.GetInvocationList());
                if (invocationList != null && invocationList.Count > 0)
                {
                    PhotonNetwork.OnEventCall -= instance.OnEvent;
                }

            }

            // Teardown runs from the inside out: room, then lobby, then connection, then the
            // server and client manager components.
            if (PhotonNetwork.inRoom)
            {
                PhotonNetwork.LeaveRoom(true);
            }
            if (PhotonNetwork.insideLobby)
            {
                PhotonNetwork.LeaveLobby();
            }

			if (PhotonNetwork.connected) 
			{
				PhotonNetwork.Disconnect();
			}

			if(ServerManager.Get () != null)
			{
				ServerManager.DestroyServer();
			}
            if (ClientManager.Get() != null)
            {
                ClientManager.DestroyClient();
            }

            // Cleared so a later online session does not stay in the local loopback mode.
            PhotonNetwork.offlineMode = false;
		}

		public static PhotonManager Get()
		{
			return instance;
		}

		/// <summary>
		/// Adds a ClientManager component to this same GameObject, after setting the Photon player
		/// name from the selected profile.
		/// </summary>
		public static void StartClient()
		{
			PhotonNetwork.playerName = PlayerProfile.selectedProfile.name;

            Get().gameObject.AddComponent<ClientManager>();
        }

		public static void StartServer()
		{
			PhotonNetwork.playerName = PlayerProfile.selectedProfile.name;

			// The host gets both managers, so it acts as server and as a client of itself.
			Get().gameObject.AddComponent<ServerManager>();
            Get().gameObject.AddComponent<ClientManager>();
        }

        public void JoinRoom(string serverName)
        {
            PhotonNetwork.JoinRoom(serverName);
        }

		public virtual void StartServerRoom(string serverName)
		{
			RoomOptions options = new RoomOptions();
			// Photon room TTL values are in milliseconds, so an empty room and a departed player's
			// slot expire almost immediately. At most 3 players fit.
			options.EmptyRoomTtl = 1;
			options.PlayerTtl = 1;
			options.MaxPlayers = 3;
			options.CleanupCacheOnLeave = true;

			PhotonNetwork.CreateRoom(serverName, options, TypedLobby.Default);
		}

        static bool roomListRecived = false; //we can only call GetRoomList() after data arived and we are in the lobby.

        // IntCheckIfExists has three states, -1(don't know), 0 Room does not exit, 1 Room exists
        public int CheckIfExists(string name)
        {
            // Example: if the room list holds "A" and "B", CheckIfExists("B") returns 1 and
            // CheckIfExists("C") returns 0. Before any room-list update arrives, it returns -1.
            if (!roomListRecived)
                return -1; // don't know yet ask later.

            RoomInfo[] rooms = PhotonNetwork.GetRoomList();

            if (rooms == null)
                return -1;

            RoomInfo room = System.Array.Find(rooms, delegate (RoomInfo o)
            {
                // Names are compared with ==, so the match is exact and case-sensitive.
                return o.Name == name;
            });

            return room != null ? 1 : 0;
        }

        #endregion

        #region NetworkSend


        public static void SendToServer(Thea2.Common.NOrder data)
        {
            // The cast picks the NetworkBase overload. Without it, this call would resolve to
            // itself and recurse.
            SendToServer((NetworkBase)data);
        }

        /// <summary>
        /// Send a message from a player to the Server
        /// </summary>
        /// <param name="data"></param>
		public static void SendToServer(NetworkBase data)
		{
			RaiseEventOptions ro = new RaiseEventOptions();
			ro.Receivers = ReceiverGroup.MasterClient;

			// A TSEvent is dropped silently unless a card game is active. When one is active, it
			// is stamped with that card game's ID before sending.
			if(data is TSEvent)
			{
				if(!FSMClientCardGameConnector.IsActive())
					return;

				(data as TSEvent).cardGameID = FSMClientCardGameConnector.GetCardGameID();
			}

			RootNetworkManager.SendToServer(data);
		}

		public static void SendToPlayer(Thea2.Common.NOrder data, SPlayer player, EPhotonMessageID messageID = EPhotonMessageID.ServerAnswer)
		{
			SendToPlayer((NetworkBase)data, player, messageID);
		}

        public static void SendToPlayer(Thea2.Common.NOrder data, int player, EPhotonMessageID messageID = EPhotonMessageID.ServerAnswer)
        {
            SendToPlayer((NetworkBase)data, player, messageID);
        }

        public static void SendToPlayer(NetworkBase data, SPlayer player, EPhotonMessageID messageID = EPhotonMessageID.ServerAnswer)
		{
			RaiseEventOptions ro = new RaiseEventOptions();
			ro.Receivers = ReceiverGroup.All;
            // Send then delivers once per entry of TargetActors, here only this player's ID.
            ro.TargetActors = new int[]{player.ID};

            Send(data, ro, messageID);
		}

        public static void SendToPlayers(Thea2.Common.NOrder data, List<SPlayer> players, EPhotonMessageID messageID = EPhotonMessageID.ServerAnswer)
        {
            SendToPlayers((NetworkBase)data, players, messageID);
        }

        public static void SendToPlayers(NetworkBase data, List<SPlayer> players, EPhotonMessageID messageID = EPhotonMessageID.ServerAnswer)
		{
			// A null or empty list sends nothing.
			if(players == null || players.Count < 1)
				return;

			RaiseEventOptions ro = new RaiseEventOptions();
			ro.Receivers = ReceiverGroup.All;

			int[] players_forSend = new int[players.Count];

			// Example: players with IDs 2 and 5 become [2, 5], giving two separate SendToClient
			// calls in Send.
			for(int i=0;i<players.Count;i++)
			{
				players_forSend[i] = players[i].ID;
			}

            ro.TargetActors = players_forSend;

            Send(data, ro, messageID);
		}

		public static void SendToPlayers(Thea2.Common.NOrder data, List<int> players, EPhotonMessageID messageID = EPhotonMessageID.ServerAnswer)
		{
			SendToPlayers((NetworkBase)data, players, messageID);
		}

		public static void SendToPlayers(NetworkBase data, List<int> players, EPhotonMessageID messageID = EPhotonMessageID.ServerAnswer)
		{
			if(players == null || players.Count < 1)
				return;

			int[] players_forSend = players.ToArray();

			RaiseEventOptions ro = new RaiseEventOptions();
			ro.Receivers = ReceiverGroup.All;			
            ro.TargetActors = players_forSend;

            Send(data, ro, messageID);
		}

        public static void SendToAllPlayers(Thea2.Common.NOrder data)
		{
			SendToAllPlayers((NetworkBase)data);
		}

        public static void SendToAllPlayers(NetworkBase data)
		{
			// Without a game instance there is no player list, so nothing is sent. Otherwise every
			// listed player ID gets its own SendToClient call.
			if(GameInstance.Get() == null)
				return;

            int[] p = GameInstance.Get().GetPlayersIDArray();
			foreach(int i in p)
			{

				RootNetworkManager.SendToClient(data, i);
			}
		}

        public static void SendToPlayer(NetworkBase data, int player, EPhotonMessageID messageID = EPhotonMessageID.ServerAnswer)
        {
            RootNetworkManager.SendToClient(data, player);
        }

        public static void Send(NetworkBase data, RaiseEventOptions ro, EPhotonMessageID messageID = EPhotonMessageID.ServerRequest)
		{
            if (ro.TargetActors == null)
            {
                UnityEngine.Debug.LogError("Message have no targets");
            }
            // Each target actor gets its own SendToClient call.
            foreach (int target in ro.TargetActors)
            {
                RootNetworkManager.SendToClient(data, target);
            }
        }

        //sends the event to the respected target(s)  
        public void RaiseEvent(int target, byte messageType, byte[] data, bool reliable)
         {
            // In offline mode the message goes straight into OnEvent with the local player's ID as
            // sender, without Photon transport. RootNetworkManager receives this method as its
            // send delegate.
            if (PhotonNetwork.offlineMode)
            {
                Get().OnEvent(messageType, data, PhotonNetwork.player.ID);
            }
            else
            {

                RaiseEventOptions ro = new RaiseEventOptions();
                ro.Receivers = ReceiverGroup.All;
                ro.TargetActors = new int[] { target };
                PhotonNetwork.RaiseEvent(messageType, data, reliable, ro);
            }
        }

		/// <summary>
		/// Sends raw bytes under a given event code to one actor through Photon, without going
		/// through RootNetworkManager.
		/// </summary>
		public static void SendExternal(int player, byte id, byte[] data, bool reliable)
		{
			RaiseEventOptions ro = new RaiseEventOptions();
			ro.Receivers = ReceiverGroup.All;
            ro.TargetActors = new int[]{player};

			PhotonNetwork.RaiseEvent(id, data, reliable, ro);
		}

		public static T Read<T>(byte[] o) where T : NetworkBase
		{
            NetworkBase nb;
            using (MemoryStream ms = new MemoryStream(o))
            {
                // Bytes are always deserialized as NetworkBase and then cast with as, so a payload
                // of another type yields null rather than an exception.
                nb = ProtoBuf.Serializer.Deserialize<NetworkBase>(ms);
            }
			return nb as T;
		}

        protected static void RecordAndCompress(NetworkBase data, RaiseEventOptions ro, MemoryStream ms, NetworkBase deltaPrev)
        {

            // A delta is only prepared for non-master receivers and for message types that support
            // it. Messages to the master are always sent in full.
            if (ro.Receivers != ReceiverGroup.MasterClient && data.SupportDelta())
            {
                if (deltaPrev != null)
                {
                    if (!(data is TSEData))
                    {
                        // The strip is applied to a copy, so the caller's object keeps its full
                        // content.
                        data = data.Clone();                //Clone of original not allowed for other client
                    }
                    else
                    {
                        data = (data as TSEData).CloneTSEData();   //Clone of original data not allowed for other client
                    }
                    // The result holds only what differs from deltaPrev, and useDelta tells the
                    // reader to repair it before use.
                    NetworkBase delta = data.StripForDelta(deltaPrev);
                    delta.useDelta = true;

                    ProtoBuf.Serializer.Serialize(ms, delta);
                }
                else
                {
                    // With no previous message there is nothing to diff against, so the full
                    // message goes out marked as non-delta.
                    data.useDelta = false;
                    ProtoBuf.Serializer.Serialize(ms, data);
                }
            }
            else
            {
                // The debug flag exports the full non-delta message to the console before it is
                // serialized.
                if (HoneyDebug.Get().nonDeltaToConsole)
                {
                    ProtobufExporter.Log(data, false);
                }
                data.useDelta = false;
                ProtoBuf.Serializer.Serialize(ms, data);
            }            
        }

        protected static T ReadAndUncompress<T>(byte[] content, bool store) where T : NetworkBase
        {
            
            NetworkBase or = Read<NetworkBase>(content);

            if (or.SupportDelta())
            {
                // A delta is repaired only if a base with the same keyID is cached. Otherwise the
                // message is returned as read.
                if (or.useDelta && clientRecivedMessages.ContainsKey(or.keyID))
                {
                    or.RepairFromDelta(clientRecivedMessages[or.keyID]);
                }
                // A clone of the repaired message is cached, not the returned object, so it
                // becomes the base for the next delta with this keyID.
                if (store)
                    clientRecivedMessages[or.keyID] = or.Clone();
            }
            
            return or as T;
        }

        #endregion

        #region MessageProcessing

        //split the message arrived from the photon.
        protected void OnEvent(byte eventcode, object content, int senderid)
		{
			// Content that is not a byte array reaches the handler as null.
			byte[] arr = content as byte[];

			RootNetworkManager.HandleMessage(eventcode, arr, senderid);
        }

		#endregion

		#region Callbacks

        public static PhotonPlayer GetMyPhotonPlayer()
        {
            return PhotonNetwork.player;
        }

		public static bool IsMaster()
		{
			return PhotonNetwork.isMasterClient;
		}

		public override void OnFailedToConnectToPhoton(DisconnectCause cause)
		{
            UnityEngine.Debug.LogError("[ERROR]--Connecting to photon failed for " + this.GetType());

            base.OnFailedToConnectToPhoton(cause);
		}

		public override void OnJoinedLobby()
		{
			UnityEngine.Debug.Log("--Connecting to photon succeed for " + this.GetType());

            base.OnJoinedLobby();

            // Every incoming Photon event is routed to OnEvent from now on.
            PhotonNetwork.OnEventCall += this.OnEvent;
		}

		public override void OnConnectedToMaster()
		{
            UnityEngine.Debug.Log("OnConnectedToMaster");

            base.OnConnectedToMaster();

			// Offline mode has no lobby, so the event hook and the transport are set up here, with
			// the true flag, instead of in the lobby and room callbacks.
			if(PhotonNetwork.offlineMode)  // photon works in offline mode only if we are running solo game.
			{
				PhotonNetwork.OnEventCall += this.OnEvent;  //just to be on the safe side
				RootNetworkManager.Initialize(true, RaiseEvent);
			}
			else		
			{
				PhotonNetwork.JoinLobby();
			}

            // Raised on both the offline and online paths.
            MHEventSystem.TriggerEvent(EventNames.ConnetedToMaster, this, null);		
		}

		public override void OnConnectedToPhoton()
		{		
            UnityEngine.Debug.Log("OnConnectedToPhoton");

			base.OnConnectedToPhoton();
			
		}

		public override void OnJoinedRoom()
		{
			base.OnJoinedRoom();

			// Only the master creates its own server-side player entry here. Other players are
			// added by OnPhotonPlayerConnected on the master.
			if (PhotonNetwork.isMasterClient)
			{
				UnityEngine.Debug.Log("--Connecting to room succeed. Is master: " + PhotonNetwork.isMasterClient);

				
				//create the profile on the server.
				Thea2.Server.GameInstance.Get().AddPlayer(PhotonNetwork.player);
			}
			
			MHEventSystem.TriggerEvent(EventNames.ConnectedToRoom, this, null);
            RootNetworkManager.Initialize(false, RaiseEvent);    //can set true to distinguish msg debug with different color
		}

		public override void OnCreatedRoom()
		{
			base.OnCreatedRoom();

            // Room creation initializes RootNetworkManager with the true flag, and room join uses
            // false.
            RootNetworkManager.Initialize(true, RaiseEvent);    //can set false to distinguish msg debug with different color
        }

		public override void OnConnectionFail(DisconnectCause cause)
		{
            base.OnConnectionFail(cause);

			MHEventSystem.TriggerEvent(EventNames.ConnectionError, this, cause);
		}

		public override void OnDisconnectedFromPhoton()
		{
			base.OnDisconnectedFromPhoton();

			// Removes the local Photon player from the game instance if one exists. The popup has
			// no close callback, unlike the one shown when another player disconnects.
			if (GameInstance.instance != null)
			{
				if (PhotonNetwork.player != null)
				{
					UnityEngine.Debug.Log("--This Player have been disconnected from Photon");

					GameInstance.instance.RemovePlayer(PhotonNetwork.player);
				}
			}

			MHEventSystem.TriggerEvent(EventNames.DisconnectedFromPhoton, this, null);

            if (FSMCoreGame.Get() != null)
            {
                PopupGeneral.OpenPopup(null, "UI_WARNING", "UI_CONNECTION_LOST", "UI_OK", null, null, null, null, null);
            }
        }

		public override void OnPhotonPlayerConnected(PhotonPlayer player)
		{
			base.OnPhotonPlayerConnected(player);

			UnityEngine.Debug.Log("--Player " + player.ID + ", is local: " + player.IsLocal + " connected ");

			// Only the master keeps the server-side player list.
			if(IsMaster())
			{
				Thea2.Server.GameInstance.Get().AddPlayer(player);
			}
		}

		public override void OnPhotonPlayerDisconnected(PhotonPlayer player)
		{
			UnityEngine.Debug.Log("--Player " + player.ID + " disconnected , is local: " + player.IsLocal);

            // The base callback and the player removal run only where a ServerManager exists.
            if (ServerManager.Get() != null)
            {
                base.OnPhotonPlayerDisconnected(player);

                Thea2.Server.GameInstance.Get().RemovePlayer(player);
            }

            if (FSMCoreGame.Get() != null)
            {
                // Any peer inside the core game is told the connection was lost, and confirming
                // the popup calls ExitGame.
                PopupGeneral.OpenPopup(null, "UI_WARNING", "UI_CONNECTION_LOST", "UI_OK", ExitGame, null, null, null, null);
            }

        }

        private void ExitGame(object o)
        {
            // Sends the "ExitToMM" event to the game state machine.
            GameFSM.SendEvent("ExitToMM");
        }

		public override void OnMasterClientSwitched(PhotonPlayer newMasterClient)
		{
			// A master change is reported as a connection error carrying the
			// "UI_MASTER_LEFT_THE_GAME" text key.
			MHEventSystem.TriggerEvent(EventNames.ConnectionError, this, "UI_MASTER_LEFT_THE_GAME");
		}

        public override void OnReceivedRoomListUpdate()
        {
            // Unlocks CheckIfExists, which returns -1 until this flag is set.
            roomListRecived = true;
        }

        #endregion
	}
}
