/*
 * Singleton that ties the per-player sequenced messaging of RootNetworkComponent to Photon event
 * codes and routes game messages to the server and client managers. Initialize creates the object.
 * Until the host's player list arrives, Update only keeps requesting it; afterwards, each frame it
 * flushes outgoing queues, delivers incoming ones through HandleIncomingMessages, and sends
 * periodic pings carrying the received-message index as an acknowledgement. On the master,
 * messages addressed to itself skip the network and are handled directly. Messages sent to clients
 * can be delta-encoded against the last full copy sent, and ReadOnClient rebuilds them from the
 * copy the client kept.
 */
using Thea2.Common;
using Thea2.Server;
using Thea2.Client;
using System.Collections.Generic;
using UnityEngine;

namespace Thea2.General
{
    public class RootNetworkManager : MonoBehaviour
    {
        /// <summary>
        /// These values are used as raw event-code bytes on the wire. Any code not listed as Ping,
        /// PlayerList or RequestPlayerList is treated as a sequenced data message.
        /// </summary>
        public enum EMessageType
        {
            ServerToClient = 5,
            ClientToServer = 6,
            Ping = 7,
            PlayerList = 8,
            RequestPlayerList = 9
        }

        /// <summary>
        /// Receives a delivered message together with the event code it came in on.
        /// </summary>
        public delegate void MessageHandlerCallback(byte messageType, NetworkBase data);
        /// <summary>
        /// Transport hook: target network ID, event code, payload, and reliable flag.
        /// </summary>
        public delegate void MessageSenderCallback(int target, byte messageType, byte[] data, bool reliable);

        static RootNetworkManager instance = null;

        /// <summary>
        /// Seconds between pings, and between player-list requests while the list is missing.
        /// </summary>
        const float pingDelay = 0.6f;

        /// <summary>
        /// Game-level player IDs for the host and this machine; the network IDs are Photon player
        /// IDs.
        /// </summary>
        int hostID;
        int ownID;
        int ownNetworkID;

        /// <summary>
        /// Time of the last incoming data message or outgoing ping. Pings are sent only after more
        /// than pingDelay has passed since then.
        /// </summary>
        float pingTime;
        /// <summary>
        /// Countdown until the next player-list request while no mapping exists.
        /// </summary>
        float freezeTime;

        /// <summary>
        /// Holds all per-player send and receive queues, for both the server and the client role.
        /// </summary>
        RootNetworkComponent client;
        Dictionary<int, int> netowrkToPlayerID;
        Dictionary<int, int> playerToNetworkID;

        /// <summary>
        /// Last full copy of each delta-capable message received on this client, keyed by keyID,
        /// used as the base for rebuilding deltas.
        /// </summary>
        public Dictionary<string, NetworkBase> clientRecivedMessages = new Dictionary<string, NetworkBase>();

        MessageSenderCallback senderCallback;

        /// <summary>
        /// A second call is ignored while an instance exists, so the callback from the first call
        /// stays in use.
        /// </summary>
        public static void Initialize(bool server, MessageSenderCallback senderCallback)
        {
            if (instance != null)
                return;

            GameObject controller = new GameObject("RootNetworkManager");
            instance = controller.AddComponent<RootNetworkManager>();

            instance.client = new RootNetworkComponent();

            instance.senderCallback = senderCallback;
        }

        public static void DestroyInstance()
        {
            if (instance != null)
            {
                GameObject.Destroy(instance.gameObject);
                instance = null;
            }

            PhotonManager.Disconnect();

            GameInstance.Clear();
        }

        /// <summary>
        /// On the master the message never touches the network: it is handed straight to
        /// HandleIncomingMessages as ClientToServer. If the master's own ID is still 0, its player
        /// maps are first built locally so the sender stamp is correct.
        /// </summary>
        public static void SendToServer(NetworkBase message)
        {
            if (instance == null || instance.client == null)
                Debug.LogError("Sending to server impossible");

            if(IsMaster() && GetMyPlayerID() == 0)
            {
                ServerSelfPlayerList();
            }

            message.sender = GetMyPlayerID();

            // keyID is what delta encoding and client-side baselines are keyed by, so it must be
            // filled in before sending.
            if (string.IsNullOrEmpty(message.keyID))
                message.keyID = message.GetKeyID();

            if(IsMaster())
            {
                instance.HandleIncomingMessages((byte)EMessageType.ClientToServer, message);
                return;
            }

            if (GetHostID() == 0)
                Debug.LogError("Player sending message to server zero");

            instance.client.SendMessage(GetHostID(), message);
        }

        /// <summary>
        /// Messages the master sends to its own player are delivered locally as ServerToClient; all
        /// others are delta-encoded for the target and then queued.
        /// </summary>
        public static void SendToClient(NetworkBase message, int playerID)
        {
            if (playerID == 0)
                Debug.LogError("Player zero sending message to client");

            if (instance == null || instance.client == null)
                Debug.LogError("Sending to client impossible");

            message.sender = GetMyPlayerID();

            if (string.IsNullOrEmpty(message.keyID))
                message.keyID = message.GetKeyID();

            if (IsMaster() && playerID == GetMyPlayerID())
            {
                instance.HandleIncomingMessages((byte)EMessageType.ServerToClient, message);
                return;
            }

            instance.client.SendMessage(playerID, DeltaForClient(message, playerID));
        }

        /// <summary>
        /// Entry point for raw incoming Photon events. Ping, PlayerList and RequestPlayerList are
        /// control traffic handled on the spot; everything else goes into the sequenced receive
        /// queue.
        /// </summary>
        public static void HandleMessage(byte eventcode, byte[] content, int senderid)
        {
            if (instance == null)
                return;

            EMessageType type = (EMessageType)eventcode;

            if (type == EMessageType.Ping)
            {
                // The ping payload is the peer's highest in-order received ID. Applying it with
                // clearOld drops the acknowledged messages and rewinds the send index so the
                // unacknowledged ones go out again.
                int newIndex = GetByteArrayIntTo(content);
                instance.client.SetTemporalSendIndex(GetPlayerFromNetworkID(senderid), newIndex, true);
            }
            else if(type == EMessageType.PlayerList)
            {
                // Only the Photon master client may define the player mapping.
                if (senderid != GetHostNetworkID())
                {
                    Debug.LogError("Player list received from non-host sender " + senderid);
                    return;
                }

                instance.netowrkToPlayerID = new Dictionary<int, int>();
                instance.playerToNetworkID = new Dictionary<int, int>();

                // Payload layout is (playerID, networkID) byte pairs, with the host's pair first.
                // An odd trailing byte is ignored by the integer division.
                for (int i=0;i< (content.Length/2); i++)
                {
                    byte playerID = content[i * 2];
                    byte networkID = content[i * 2 + 1];

                    instance.netowrkToPlayerID[networkID] = playerID;
                    instance.playerToNetworkID[playerID] = networkID;

                    if (i == 0)
                    {
                        instance.hostID = playerID;

                        if (GetHostNetworkID() != networkID)
                            Debug.LogError("Difference between assigned host id and received host id!");
                    }

                    // The pair whose network ID matches the local Photon player gives this machine
                    // its own player ID.
                    if(PhotonNetwork.player.ID == networkID)
                    {
                        instance.ownID = playerID;
                        instance.ownNetworkID = networkID;
                    }
                }
            }
            else if(type == EMessageType.RequestPlayerList)
            {
                BroadcastPlayers();
            }
            else
            {
                // Any data arrival resets the ping timer, so acknowledgements are sent only after
                // pingDelay with no incoming data.
                instance.pingTime = Time.realtimeSinceStartup;
                instance.client.ReciveMessage(eventcode, content, senderid);
            }
        }

        /// <summary>
        /// The order is fixed: no traffic flows until the player maps exist, because sending and
        /// receiving both depend on them. The outgoing direction is ServerToClient on the master
        /// and ClientToServer elsewhere, and incoming messages are tagged with the opposite one.
        /// </summary>
        private void Update()
        {
            if(netowrkToPlayerID == null)
            {
                freezeTime -= Time.unscaledDeltaTime;
                if (freezeTime < 0)
                {
                    pingTime++;
                    freezeTime = pingDelay;
                    RequestPlayerList();
                }

                return;
            }

            if(client != null)
            {
                byte curMessageType = IsMaster() ? (byte)EMessageType.ServerToClient : (byte)EMessageType.ClientToServer;
                client.SenderUpdate(senderCallback, curMessageType);
                curMessageType = !IsMaster() ? (byte)EMessageType.ServerToClient : (byte)EMessageType.ClientToServer;
                client.PullMessages(HandleIncomingMessages, curMessageType);
            }

            if (Time.realtimeSinceStartup - pingTime > pingDelay)
            {
                pingTime = Time.realtimeSinceStartup;

                if(IsMaster())
                {
                    // The master pings every non-host player with the index of what it has
                    // received from that player; a client pings only the host.
                    if (!NetType.IsNullOrEmpty(ConnectionManager.GetPlayerList()))
                    {
                        foreach (int player in ConnectionManager.GetPlayerList().playerIDs)
                        {
                            if (player != hostID)
                            {
                                int curIndex = client.GetTemporalRecivedIndex(player);
                                senderCallback(GetNetworkFromPlayerID(player), (byte)EMessageType.Ping, GetIntToByteArray(curIndex), false);
                            }
                        }
                    }
                }
                else
                {
                    int curIndex = client.GetTemporalRecivedIndex(hostID);
                    senderCallback(GetHostNetworkID(), (byte)EMessageType.Ping, GetIntToByteArray(curIndex), false);
                }
            }
        }

        /// <summary>
        /// Big-endian encoding: 258 becomes {0,0,1,2}.
        /// </summary>
        static byte[] GetIntToByteArray(int i)
        {
            byte[] bytes = new byte[4];
            
            bytes[0] = (byte)((i >> 24) & 0xff);
            bytes[1] = (byte)((i >> 16) & 0xff);
            bytes[2] = (byte)((i >> 8) & 0xff);
            bytes[3] = (byte)((i >> 0) & 0xff);

            return bytes;
        }

        /// <summary>
        /// Reverses GetIntToByteArray; {0,0,1,2} gives 258. Any length other than 4 is logged and
        /// gives -1.
        /// </summary>
        static int GetByteArrayIntTo(byte[] a)
        {
            if(a.Length!=4)
            {
                Debug.LogError("Wrong array length. " + a.Length.ToString());
                return -1;
            }

            int ret = a[0] << 24 | a[1] << 16 | a[2] << 8 | a[3];

            return ret;
        }

        /// <summary>
        /// Callback for delivered messages, and also the local loopback path. ClientToServer goes
        /// to the server manager; ServerToClient is first rebuilt from any delta and then passed to
        /// the client manager.
        /// </summary>
        void HandleIncomingMessages(byte messageType, NetworkBase data)
        {
            EMessageType type = (EMessageType)messageType;

            switch (type)
            {
                case EMessageType.ClientToServer:
                    NetworkBase message = data;

                    if (ServerManager.Get() != null)
                        ServerManager.Get().HandleMessage(message);
                    else
                        Debug.LogError("[ERROR]This player received request designed for server! ServerRequest");

                    pingTime = Time.realtimeSinceStartup;
                    break;
                case EMessageType.ServerToClient:
                    NetworkBase serverMessage = ReadOnClient<NetworkBase>(data);

                    ClientManager.Get().HandleMessage(serverMessage);

                    pingTime = Time.realtimeSinceStartup;
                    break;
                default:
                    Debug.LogError("[ERROR]Event message error, enum unhandled: " + type);
                    break;
            }
        }

        public static bool IsMaster()
        {
            return ServerManager.Get() != null;
        }

        /// <summary>
        /// Delta encoding on the server side. The previous full copy sent to this client under the
        /// same keyID becomes the base, and a clone of the current full message replaces it, but
        /// only if the library already has an entry for this client. With a base present, a cloned
        /// message is stripped against it and flagged useDelta; otherwise the full message is sent
        /// with useDelta false.
        /// </summary>
        static NetworkBase DeltaForClient(NetworkBase data, int clientTarget)
        {
            if (data.SupportDelta())
            {
                NetworkBase delta = null;

                if (ServerManager.Get().GetDeltaLibary().ContainsKey(clientTarget) &&
                    ServerManager.Get().GetDeltaLibary()[clientTarget].ContainsKey(data.keyID) &&
                    delta == null)
                {
                    delta = ServerManager.Get().GetDeltaLibary()[clientTarget][data.keyID];
                }

                NetworkBase dataClone = data.Clone();
                if (ServerManager.Get().GetDeltaLibary().ContainsKey(clientTarget))
                    ServerManager.Get().GetDeltaLibary()[clientTarget][data.keyID] = dataClone;

                if (delta != null)
                {
                    // TSEData has its own clone method, used instead of the general Clone.
                    if (!(data is TSEData))
                        data = data.Clone();
                    else
                        data = (data as TSEData).CloneTSEData();

                    NetworkBase copy = data.StripForDelta(delta);
                    copy.useDelta = true;

                    return copy;
                }
                else
                {
                    data.useDelta = false;
                    return data;
                }
            }
            else
            {
                data.useDelta = false;
                return data;
            }
        }

        /// <summary>
        /// Client-side counterpart of DeltaForClient. A delta-flagged message is repaired from the
        /// stored copy for its keyID, and a clone of the result becomes the new base. This keeps
        /// the client's base in step with the full copy the server recorded.
        /// </summary>
        static T ReadOnClient<T>(NetworkBase data) where T : NetworkBase
        {
            if(instance==null)
                return default(T);

            if (data.SupportDelta())
            {
                if (data.useDelta && instance.clientRecivedMessages.ContainsKey(data.keyID))
                    data.RepairFromDelta(instance.clientRecivedMessages[data.keyID]);

                instance.clientRecivedMessages[data.keyID] = data.Clone();
            }

            return data as T;
        }

        /// <summary>
        /// Resolved once and cached: from the player list's host if a list exists, otherwise from
        /// the Photon master client's ID.
        /// </summary>
        public static int GetHostID()
        {
            if (instance == null)
                return 0;

            if(instance.hostID == 0)
            {
                if (ConnectionManager.GetPlayerList() == null)
                    instance.hostID = PhotonNetwork.masterClient.ID;
                else
                    instance.hostID = ConnectionManager.GetPlayerList().host;
            }

            return instance.hostID;
        }

        /// <summary>
        /// Always read live from Photon, unlike hostID, which is cached.
        /// </summary>
        public static int GetHostNetworkID()
        {
            return PhotonNetwork.masterClient.ID;
        }

        public static int GetMyPlayerID()
        {
            return instance.ownID;
        }

        /// <summary>
        /// Returns 0 and logs an error if the maps are missing or the ID is unknown.
        /// </summary>
        public static int GetNetworkFromPlayerID(int id)
        {
            if(instance == null || instance.playerToNetworkID == null)
            {
                Debug.LogError("Requesting player data before its received");
                return 0;
            }

            if (instance.playerToNetworkID.ContainsKey(id))
                return instance.playerToNetworkID[id];

            Debug.LogError("Requesting player data before its received");

            return 0;
        }

        public static int GetPlayerFromNetworkID(int id)
        {
            if (instance == null || instance.netowrkToPlayerID == null)
            {
                Debug.LogError("Requesting player data before its received");
                return 0;
            }

            if (instance.netowrkToPlayerID.ContainsKey(id))
                return instance.netowrkToPlayerID[id];

            Debug.LogError("Requesting player data before its received");

            return 0;
        }

        /// <summary>
        /// Server only. Packs each player as a (ID, network ID) byte pair in GameInstance order and
        /// sends the same array to every player, including the sender. Casting to byte keeps only
        /// the low 8 bits, so IDs above 255 wrap around.
        /// </summary>
        public static void BroadcastPlayers()
        {
            if (instance.senderCallback == null)
                return;

            if (ServerManager.Get() != null && GameInstance.Get() != null)
            {
                int playerCount = GameInstance.Get().GetPlayers().Count;
                byte[] bytes = new byte[playerCount * 2];

                for (int i=0;i< playerCount; i++)
                {
                    bytes[i * 2] = (byte)GameInstance.Get().GetPlayers()[i].ID;
                    bytes[i * 2 + 1] = (byte)GameInstance.Get().GetPlayers()[i].NetowrkID;
                }

                for (int i=0; i< playerCount; i++)
                {
                    instance.senderCallback(GameInstance.Get().GetPlayers()[i].NetowrkID, (byte)EMessageType.PlayerList, bytes, false);
                }
            }
            else
            {
                Debug.LogError("Broadcast players is not possible outside server");
            }
        }

        /// <summary>
        /// Builds the same maps as a received PlayerList, but straight from GameInstance. This lets
        /// the master work without sending the list to itself.
        /// </summary>
        public static void ServerSelfPlayerList()
        {
            int playerCount = GameInstance.Get().GetPlayers().Count;

            instance.netowrkToPlayerID = new Dictionary<int, int>();
            instance.playerToNetworkID = new Dictionary<int, int>();

            for (int i = 0; i < playerCount; i++)
            {
                int playerID = GameInstance.Get().GetPlayers()[i].ID;
                int networkID = GameInstance.Get().GetPlayers()[i].NetowrkID;

                instance.netowrkToPlayerID[networkID] = playerID;
                instance.playerToNetworkID[playerID] = networkID;

                if (i == 0)
                {
                    instance.hostID = playerID;

                    if (GetHostNetworkID() != networkID)
                        Debug.LogError("Difference between assigned host id and received host id!");
                }

                if (PhotonNetwork.player.ID == networkID)
                {
                    instance.ownID = playerID;
                    instance.ownNetworkID = networkID;
                }
            }
        }

        /// <summary>
        /// Stops sending once a mapping exists; otherwise Update calls it every pingDelay.
        /// </summary>
        public void RequestPlayerList()
        {
            if (senderCallback == null)
                return;

            if (netowrkToPlayerID != null)
                return;

            senderCallback(GetHostNetworkID(), (byte)EMessageType.RequestPlayerList, null, false);
        }
    }
}
