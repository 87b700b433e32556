// Stands in for PUN classic's NetworkingPeer (PhotonNetwork.networkingPeer): the client state, the players of the room, and the queue of what the network delivered.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The client's connection state (PhotonNetwork.connectionStateDetailed).</summary>
public enum ClientState
{
    PeerCreated,
    ConnectingToMasterserver,
    ConnectedToMaster,
    JoinedLobby,
    Joining,
    Joined,
    Leaving,
    Disconnecting,
    Disconnected
}

/// <summary>
/// Holds what PhotonNetwork reports: the state, the local player, the current room and its
/// players, and the room list. A transport (<see cref="IPunTransport"/>) reports to it through
/// the Report* methods, from any thread; each report is applied on the main thread, with its
/// callbacks, by <see cref="DispatchIncomingCommands"/>.
/// </summary>
public class NetworkingPeer : ExitGames.Client.Photon.PhotonPeer
{
    private readonly object queueLock = new object();
    private readonly Queue<Action> incoming = new Queue<Action>();
    private readonly Dictionary<int, PhotonPlayer> actors = new Dictionary<int, PhotonPlayer>();
    private RoomInfo[] roomList = new RoomInfo[0];
    private ClientState stateBeforeJoin = ClientState.ConnectedToMaster;
    private int connectAttempt;

    internal NetworkingPeer()
    {
        LocalPlayer = new PhotonPlayer(true, -1, string.Empty);
        State = ClientState.PeerCreated;
    }

    public ClientState State { get; private set; }

    public PhotonPlayer LocalPlayer { get; private set; }

    /// <summary>The actor id of the master client of the current room (0 outside a room).</summary>
    public int MasterClientId { get; private set; }

    public Room CurrentRoom { get; private set; }

    internal RoomInfo[] RoomList
    {
        get { return (RoomInfo[])roomList.Clone(); }
    }

    internal PhotonPlayer GetPlayer(int actorId)
    {
        PhotonPlayer found;
        return actors.TryGetValue(actorId, out found) ? found : null;
    }

    /// <summary>The players of the current room, the local one included, by actor id.</summary>
    internal PhotonPlayer[] Players
    {
        get
        {
            List<int> ids = new List<int>(actors.Keys);
            ids.Sort();
            PhotonPlayer[] players = new PhotonPlayer[ids.Count];
            for (int i = 0; i < ids.Count; i++)
            {
                players[i] = actors[ids[i]];
            }
            return players;
        }
    }

    #region Dispatch

    /// <summary>
    /// Lets the transport work (<see cref="IPunTransport.Service"/>), then applies the reports
    /// queued so far, in order, sending their callbacks. An exception in one is logged and the
    /// rest still run. Returns true if anything was applied.
    /// </summary>
    public override bool DispatchIncomingCommands()
    {
        IPunTransport transport = PhotonNetwork.Transport;
        if (transport != null && !PhotonNetwork.offlineMode)
        {
            transport.Service();
        }

        Action[] batch;
        lock (queueLock)
        {
            batch = incoming.ToArray();
            incoming.Clear();
        }
        foreach (Action action in batch)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
            }
        }
        return batch.Length > 0;
    }

    /// <summary>Queues work for the next DispatchIncomingCommands (thread-safe).</summary>
    internal void Post(Action action)
    {
        lock (queueLock)
        {
            incoming.Enqueue(action);
        }
    }

    #endregion

    #region State changes (main thread, from PhotonNetwork)

    internal void EnterOfflineMode()
    {
        ClearRoom();
        connectAttempt++;
        LocalPlayer.ChangeLocalID(1);
        MasterClientId = 1;
        State = ClientState.ConnectedToMaster;
    }

    internal void EnterOfflineRoom(string roomName, RoomOptions options, bool created)
    {
        CurrentRoom = new Room(roomName, options);
        actors.Clear();
        LocalPlayer.ChangeLocalID(1);
        actors[1] = LocalPlayer;
        MasterClientId = 1;
        State = ClientState.Joined;
        if (created)
        {
            PhotonNetwork.SendMonoMessage("OnCreatedRoom");
        }
        PhotonNetwork.SendMonoMessage("OnJoinedRoom");
    }

    internal void LeaveOfflineRoom()
    {
        CurrentRoom = null;
        actors.Clear();
        State = ClientState.ConnectedToMaster;
        PhotonNetwork.SendMonoMessage("OnLeftRoom");
    }

    /// <summary>Back to "not connected": no room, no players, no master, local id -1; a pending connect attempt is dropped.</summary>
    internal void ResetToDisconnected()
    {
        ClearRoom();
        roomList = new RoomInfo[0];
        connectAttempt++;
        LocalPlayer.ChangeLocalID(-1);
        MasterClientId = 0;
        State = ClientState.Disconnected;
    }

    private void ClearRoom()
    {
        CurrentRoom = null;
        actors.Clear();
    }

    /// <summary>Starts connecting through the transport, or, with none, fails on the next dispatch as an unreachable server does.</summary>
    internal void BeginConnect(IPunTransport transport, ServerSettings settings, string gameVersion)
    {
        ResetToDisconnected();
        State = ClientState.ConnectingToMasterserver;
        int attempt = connectAttempt;
        if (transport == null)
        {
            Post(() => ApplyConnectFailed(attempt, DisconnectCause.ExceptionOnConnect));
            return;
        }
        if (!transport.Connect(this, settings, gameVersion))
        {
            Post(() => ApplyConnectFailed(attempt, DisconnectCause.ExceptionOnConnect));
        }
    }

    /// <summary>Drops the connection or the attempt under way; OnDisconnectedFromPhoton follows (from the transport, or on the next dispatch without one).</summary>
    internal void BeginDisconnect(IPunTransport transport)
    {
        State = ClientState.Disconnecting;
        connectAttempt++;
        if (transport == null)
        {
            Post(ApplyDisconnected);
            return;
        }
        transport.Disconnect();
    }

    internal void BeginJoin()
    {
        stateBeforeJoin = State;
        State = ClientState.Joining;
    }

    internal void CancelJoin()
    {
        State = stateBeforeJoin;
    }

    internal void BeginLeave()
    {
        State = ClientState.Leaving;
    }

    /// <summary>Hands an event to PhotonNetwork.OnEventCall.</summary>
    internal void DeliverEvent(byte eventCode, object content, int senderId)
    {
        PhotonNetwork.EventCallback callback = PhotonNetwork.OnEventCall;
        if (callback != null)
        {
            callback(eventCode, content, senderId);
        }
    }

    private void ApplyConnectFailed(int attempt, DisconnectCause cause)
    {
        if (attempt != connectAttempt || State != ClientState.ConnectingToMasterserver)
        {
            return;
        }
        ResetToDisconnected();
        PhotonNetwork.SendMonoMessage("OnFailedToConnectToPhoton", cause);
        PhotonNetwork.SendMonoMessage("OnDisconnectedFromPhoton");
    }

    private void ApplyDisconnected()
    {
        if (State == ClientState.Disconnected || State == ClientState.PeerCreated)
        {
            return;
        }
        ResetToDisconnected();
        PhotonNetwork.SendMonoMessage("OnDisconnectedFromPhoton");
    }

    #endregion

    #region Reports from a transport (any thread)

    /// <summary>The connection to the server is up: OnConnectedToPhoton, then OnConnectedToMaster.</summary>
    public void ReportConnectedToMaster()
    {
        Post(() =>
        {
            if (State != ClientState.ConnectingToMasterserver)
            {
                return;
            }
            State = ClientState.ConnectedToMaster;
            PhotonNetwork.SendMonoMessage("OnConnectedToPhoton");
            PhotonNetwork.SendMonoMessage("OnConnectedToMaster");
        });
    }

    /// <summary>The connection could not be made: OnFailedToConnectToPhoton(cause), then OnDisconnectedFromPhoton.</summary>
    public void ReportConnectFailed(DisconnectCause cause)
    {
        Post(() => ApplyConnectFailed(connectAttempt, cause));
    }

    /// <summary>An established connection broke: OnConnectionFail(cause), then OnDisconnectedFromPhoton.</summary>
    public void ReportConnectionLost(DisconnectCause cause)
    {
        Post(() =>
        {
            if (State == ClientState.Disconnected || State == ClientState.PeerCreated)
            {
                return;
            }
            ResetToDisconnected();
            PhotonNetwork.SendMonoMessage("OnConnectionFail", cause);
            PhotonNetwork.SendMonoMessage("OnDisconnectedFromPhoton");
        });
    }

    /// <summary>The connection was closed (after Disconnect, or by the server): OnDisconnectedFromPhoton.</summary>
    public void ReportDisconnected()
    {
        Post(ApplyDisconnected);
    }

    public void ReportJoinedLobby()
    {
        Post(() =>
        {
            if (State != ClientState.ConnectedToMaster)
            {
                return;
            }
            State = ClientState.JoinedLobby;
            PhotonNetwork.SendMonoMessage("OnJoinedLobby");
        });
    }

    public void ReportLeftLobby()
    {
        Post(() =>
        {
            if (State != ClientState.JoinedLobby)
            {
                return;
            }
            State = ClientState.ConnectedToMaster;
            PhotonNetwork.SendMonoMessage("OnLeftLobby");
        });
    }

    /// <summary>The lobby's room list (PhotonNetwork.GetRoomList): OnReceivedRoomListUpdate.</summary>
    public void ReportRoomList(RoomInfo[] rooms)
    {
        RoomInfo[] copy = rooms == null ? new RoomInfo[0] : (RoomInfo[])rooms.Clone();
        Post(() =>
        {
            roomList = copy;
            PhotonNetwork.SendMonoMessage("OnReceivedRoomListUpdate");
        });
    }

    /// <summary>
    /// The client is in the room, as actor localActorId; otherPlayers maps the other actors' ids
    /// to their names. Sends OnCreatedRoom (if created) and OnJoinedRoom.
    /// </summary>
    public void ReportJoinedRoom(string roomName, RoomOptions options, int localActorId, int masterClientId, IDictionary<int, string> otherPlayers, bool created)
    {
        Dictionary<int, string> others = otherPlayers == null ? new Dictionary<int, string>() : new Dictionary<int, string>(otherPlayers);
        Post(() =>
        {
            if (State != ClientState.Joining)
            {
                return;
            }
            CurrentRoom = new Room(roomName, options);
            actors.Clear();
            LocalPlayer.ChangeLocalID(localActorId);
            actors[localActorId] = LocalPlayer;
            foreach (KeyValuePair<int, string> other in others)
            {
                if (other.Key != localActorId)
                {
                    actors[other.Key] = new PhotonPlayer(false, other.Key, other.Value);
                }
            }
            MasterClientId = masterClientId;
            State = ClientState.Joined;
            if (created)
            {
                PhotonNetwork.SendMonoMessage("OnCreatedRoom");
            }
            PhotonNetwork.SendMonoMessage("OnJoinedRoom");
        });
    }

    /// <summary>Creating or joining failed: OnPhotonCreateRoomFailed / OnPhotonJoinRoomFailed with { returnCode, message }.</summary>
    public void ReportJoinRoomFailed(short returnCode, string message, bool creating)
    {
        Post(() =>
        {
            if (State != ClientState.Joining)
            {
                return;
            }
            State = stateBeforeJoin;
            object[] codeAndMsg = new object[] { returnCode, message };
            PhotonNetwork.SendMonoMessage(creating ? "OnPhotonCreateRoomFailed" : "OnPhotonJoinRoomFailed", new object[] { codeAndMsg });
        });
    }

    /// <summary>The client left the room: OnLeftRoom, then OnConnectedToMaster (back on the master server).</summary>
    public void ReportLeftRoom()
    {
        Post(() =>
        {
            if (State != ClientState.Leaving && State != ClientState.Joined)
            {
                return;
            }
            ClearRoom();
            LocalPlayer.ChangeLocalID(-1);
            MasterClientId = 0;
            State = ClientState.ConnectedToMaster;
            PhotonNetwork.SendMonoMessage("OnLeftRoom");
            PhotonNetwork.SendMonoMessage("OnConnectedToMaster");
        });
    }

    public void ReportPlayerConnected(int actorId, string nickName)
    {
        Post(() =>
        {
            if (State != ClientState.Joined || actorId == LocalPlayer.ID)
            {
                return;
            }
            PhotonPlayer player = new PhotonPlayer(false, actorId, nickName);
            actors[actorId] = player;
            PhotonNetwork.SendMonoMessage("OnPhotonPlayerConnected", player);
        });
    }

    public void ReportPlayerDisconnected(int actorId)
    {
        Post(() =>
        {
            PhotonPlayer player;
            if (State != ClientState.Joined || !actors.TryGetValue(actorId, out player) || player.IsLocal)
            {
                return;
            }
            actors.Remove(actorId);
            PhotonNetwork.SendMonoMessage("OnPhotonPlayerDisconnected", player);
        });
    }

    public void ReportMasterClientSwitched(int actorId)
    {
        Post(() =>
        {
            if (State != ClientState.Joined || MasterClientId == actorId)
            {
                return;
            }
            MasterClientId = actorId;
            PhotonNetwork.SendMonoMessage("OnMasterClientSwitched", GetPlayer(actorId));
        });
    }

    /// <summary>An event for this client: handed to PhotonNetwork.OnEventCall.</summary>
    public void ReportEvent(byte eventCode, object content, int senderId)
    {
        Post(() => DeliverEvent(eventCode, content, senderId));
    }

    #endregion
}
