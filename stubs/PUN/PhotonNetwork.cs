// Stands in for PUN classic's static PhotonNetwork: offline mode and rooms work locally; online play goes through a pluggable IPunTransport (none yet: connecting fails as with an unreachable server).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>
/// The PUN classic API the game uses.
///
/// Offline mode (as in PUN): <c>offlineMode = true</c> makes the local player actor 1 and master
/// client, <c>connected</c> true, and sends OnConnectedToMaster at once. CreateRoom/JoinRoom then
/// make a local room and send OnCreatedRoom and OnJoinedRoom at once; LeaveRoom sends OnLeftRoom;
/// Disconnect ends offline mode and sends OnDisconnectedFromPhoton. RaiseEvent delivers to
/// <see cref="OnEventCall"/> on the next frame when the receivers include the local player.
///
/// Online: ConnectUsingSettings hands the connection to <see cref="Transport"/>. Without one,
/// the next frame sends OnFailedToConnectToPhoton(DisconnectCause.ExceptionOnConnect) and then
/// OnDisconnectedFromPhoton, as PUN does when no server can be reached.
///
/// Callbacks are sent by name, like PUN's SendMessage, to every live MonoBehaviour (found with
/// Object.FindObjectsOfType, plus every Photon.MonoBehaviour made and not destroyed). Exceptions
/// in a callback are logged with Debug.LogError and do not stop the others. Queued work (the
/// transport's reports, offline events, the failure of a connect without transport) runs in
/// networkingPeer.DispatchIncomingCommands(), which the "PhotonMono" PhotonHandler object calls
/// every frame; a host without a player loop can call it itself.
/// </summary>
public static class PhotonNetwork
{
    public delegate void EventCallback(byte eventCode, object content, int senderId);

    /// <summary>Receives the events sent with RaiseEvent (eventCode, content, sender's actor id).</summary>
    public static EventCallback OnEventCall;

    private static readonly NetworkingPeer peer = new NetworkingPeer();
    private static readonly List<UnityEngine.MonoBehaviour> punBehaviours = new List<UnityEngine.MonoBehaviour>();
    private static readonly Dictionary<string, MethodInfo> callbackCache = new Dictionary<string, MethodInfo>();
    private static ServerSettings serverSettings;
    private static bool isOfflineMode;
    private static PhotonHandler handler;

    /// <summary>The network used when not in offline mode; null: no server can be reached.</summary>
    public static IPunTransport Transport { get; set; }

    /// <summary>The low-level peer (public here; internal in PUN).</summary>
    public static NetworkingPeer networkingPeer
    {
        get { return peer; }
    }

    /// <summary>The connection settings; never null (a new default ServerSettings when none was set or it was destroyed).</summary>
    public static ServerSettings PhotonServerSettings
    {
        get
        {
            if (serverSettings == null)
            {
                serverSettings = new ServerSettings();
            }
            return serverSettings;
        }
        set
        {
            serverSettings = value;
        }
    }

    /// <summary>The version given to ConnectUsingSettings.</summary>
    public static string gameVersion { get; set; }

    #region State

    public static bool offlineMode
    {
        get
        {
            return isOfflineMode;
        }
        set
        {
            if (value == isOfflineMode)
            {
                return;
            }
            if (value && connected)
            {
                Debug.LogError("Can't start OFFLINE mode while connected!");
                return;
            }
            if (value && peer.State == ClientState.ConnectingToMasterserver)
            {
                IPunTransport transport = Transport;
                if (transport != null)
                {
                    transport.Disconnect();
                }
            }

            isOfflineMode = value;
            if (value)
            {
                peer.EnterOfflineMode();
                SendMonoMessage("OnConnectedToMaster");
            }
            else
            {
                peer.ResetToDisconnected();
            }
        }
    }

    public static ClientState connectionStateDetailed
    {
        get { return peer.State; }
    }

    /// <summary>True in offline mode, or once connected to a server (not while connecting or disconnecting).</summary>
    public static bool connected
    {
        get
        {
            if (isOfflineMode)
            {
                return true;
            }
            ClientState state = peer.State;
            return state != ClientState.PeerCreated && state != ClientState.Disconnected
                && state != ClientState.ConnectingToMasterserver && state != ClientState.Disconnecting;
        }
    }

    /// <summary>True when operations (create, join, raise) can be called: offline, on the master server, in the lobby or in a room.</summary>
    public static bool connectedAndReady
    {
        get
        {
            if (isOfflineMode)
            {
                return true;
            }
            ClientState state = peer.State;
            return state == ClientState.ConnectedToMaster || state == ClientState.JoinedLobby || state == ClientState.Joined;
        }
    }

    public static bool inRoom
    {
        get { return peer.State == ClientState.Joined && peer.CurrentRoom != null; }
    }

    public static bool insideLobby
    {
        get { return !isOfflineMode && peer.State == ClientState.JoinedLobby; }
    }

    public static bool isMasterClient
    {
        get { return isOfflineMode || (inRoom && peer.MasterClientId == peer.LocalPlayer.ID); }
    }

    /// <summary>The local player (never null; actor -1 outside a room, 1 in offline mode).</summary>
    public static PhotonPlayer player
    {
        get { return peer.LocalPlayer; }
    }

    public static PhotonPlayer masterClient
    {
        get { return isOfflineMode ? peer.LocalPlayer : peer.GetPlayer(peer.MasterClientId); }
    }

    /// <summary>The players of the current room, the local one included (only the local one outside a room).</summary>
    public static PhotonPlayer[] playerList
    {
        get { return inRoom ? peer.Players : new PhotonPlayer[] { peer.LocalPlayer }; }
    }

    /// <summary>The players of the current room without the local one.</summary>
    public static PhotonPlayer[] otherPlayers
    {
        get
        {
            List<PhotonPlayer> others = new List<PhotonPlayer>();
            if (inRoom)
            {
                foreach (PhotonPlayer p in peer.Players)
                {
                    if (!p.IsLocal)
                    {
                        others.Add(p);
                    }
                }
            }
            return others.ToArray();
        }
    }

    /// <summary>The local player's name (the same value as player.NickName).</summary>
    public static string playerName
    {
        get { return peer.LocalPlayer.NickName; }
        set { peer.LocalPlayer.NickName = value; }
    }

    /// <summary>The current room, or null.</summary>
    public static Room room
    {
        get { return inRoom ? peer.CurrentRoom : null; }
    }

    #endregion

    #region Connection

    /// <summary>
    /// Connects as PhotonServerSettings say: HostType OfflineMode switches offline mode on;
    /// otherwise the connection goes to <see cref="Transport"/> (callbacks follow on later
    /// frames). False if the client is not disconnected.
    /// </summary>
    public static bool ConnectUsingSettings(string gameVersion)
    {
        ClientState state = peer.State;
        if (state != ClientState.PeerCreated && state != ClientState.Disconnected)
        {
            Debug.LogWarning("ConnectUsingSettings() failed. Can only connect while in state 'Disconnected'. Current state: " + state);
            return false;
        }
        PhotonNetwork.gameVersion = gameVersion;
        if (PhotonServerSettings.HostType == ServerSettings.HostingOption.OfflineMode)
        {
            offlineMode = true;
            return true;
        }
        if (isOfflineMode)
        {
            offlineMode = false;
            Debug.LogWarning("ConnectUsingSettings() disabled the offline mode. No longer offline.");
        }
        EnsureHandler();
        peer.BeginConnect(Transport, PhotonServerSettings, gameVersion);
        return true;
    }

    /// <summary>Ends offline mode (OnDisconnectedFromPhoton at once) or closes the connection (OnDisconnectedFromPhoton follows).</summary>
    public static void Disconnect()
    {
        if (isOfflineMode)
        {
            isOfflineMode = false;
            peer.ResetToDisconnected();
            SendMonoMessage("OnDisconnectedFromPhoton");
            return;
        }
        ClientState state = peer.State;
        if (state == ClientState.PeerCreated || state == ClientState.Disconnected || state == ClientState.Disconnecting)
        {
            return;
        }
        EnsureHandler();
        peer.BeginDisconnect(Transport);
    }

    /// <summary>Asks the server to drop a player. Master client only; false offline, where there is no one else.</summary>
    public static bool CloseConnection(PhotonPlayer kickPlayer)
    {
        if (!isMasterClient)
        {
            Debug.LogError("CloseConnection: Only the masterclient can kick another player.");
            return false;
        }
        if (kickPlayer == null)
        {
            Debug.LogError("CloseConnection: No such player connected!");
            return false;
        }
        if (isOfflineMode || Transport == null)
        {
            return false;
        }
        return Transport.CloseConnection(kickPlayer.ID);
    }

    #endregion

    #region Lobby and rooms

    public static bool JoinLobby()
    {
        if (isOfflineMode || peer.State != ClientState.ConnectedToMaster || Transport == null)
        {
            return false;
        }
        return Transport.JoinLobby(TypedLobby.Default);
    }

    public static bool LeaveLobby()
    {
        if (!insideLobby || Transport == null)
        {
            return false;
        }
        return Transport.LeaveLobby();
    }

    /// <summary>The rooms of the last room list the lobby sent (empty offline).</summary>
    public static RoomInfo[] GetRoomList()
    {
        return isOfflineMode ? new RoomInfo[0] : peer.RoomList;
    }

    public static bool CreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby)
    {
        if (isOfflineMode)
        {
            if (peer.CurrentRoom != null)
            {
                Debug.LogError("CreateRoom failed. In offline mode you still have to leave a room to enter another.");
                return false;
            }
            peer.EnterOfflineRoom(string.IsNullOrEmpty(roomName) ? Guid.NewGuid().ToString() : roomName, roomOptions, true);
            return true;
        }
        if (!OnMasterOrInLobby("CreateRoom"))
        {
            return false;
        }
        peer.BeginJoin();
        if (!Transport.CreateRoom(roomName, roomOptions, typedLobby ?? TypedLobby.Default))
        {
            peer.CancelJoin();
            return false;
        }
        return true;
    }

    public static bool JoinRoom(string roomName)
    {
        if (isOfflineMode)
        {
            if (peer.CurrentRoom != null)
            {
                Debug.LogError("JoinRoom failed. In offline mode you still have to leave a room to enter another.");
                return false;
            }
            peer.EnterOfflineRoom(roomName, null, true);
            return true;
        }
        if (string.IsNullOrEmpty(roomName))
        {
            Debug.LogError("JoinRoom failed. A roomname is required. If you don't know one, how will you join?");
            return false;
        }
        if (!OnMasterOrInLobby("JoinRoom"))
        {
            return false;
        }
        peer.BeginJoin();
        if (!Transport.JoinRoom(roomName))
        {
            peer.CancelJoin();
            return false;
        }
        return true;
    }

    /// <summary>Leaves the current room: offline at once (OnLeftRoom); online the transport answers.</summary>
    public static bool LeaveRoom(bool becomeInactive = true)
    {
        if (isOfflineMode)
        {
            if (peer.CurrentRoom == null)
            {
                return false;
            }
            peer.LeaveOfflineRoom();
            return true;
        }
        if (!inRoom || Transport == null)
        {
            Debug.LogWarning("PhotonNetwork.LeaveRoom() failed. The client is not in a room.");
            return false;
        }
        peer.BeginLeave();
        return Transport.LeaveRoom(becomeInactive);
    }

    private static bool OnMasterOrInLobby(string operation)
    {
        ClientState state = peer.State;
        if ((state != ClientState.ConnectedToMaster && state != ClientState.JoinedLobby) || Transport == null)
        {
            Debug.LogError(operation + " failed. Client is not on Master Server or not yet ready to call operations. Wait for callback: OnJoinedLobby or OnConnectedToMaster.");
            return false;
        }
        return true;
    }

    #endregion

    #region Events

    /// <summary>
    /// Sends an event to the room (codes 0..199, in a room only). Receivers: TargetActors when
    /// set, else the ReceiverGroup. Offline, an event that reaches the local player (All,
    /// MasterClient, or its actor id) is handed to OnEventCall on the next frame.
    /// </summary>
    public static bool RaiseEvent(byte eventCode, object eventContent, bool sendReliable, RaiseEventOptions options)
    {
        if (!inRoom || eventCode >= 200)
        {
            Debug.LogWarning("RaiseEvent() failed. Your event is not being sent! Check if your are in a Room and the eventCode must be less than 200 (0..199).");
            return false;
        }
        if (options == null)
        {
            options = RaiseEventOptions.Default;
        }
        if (isOfflineMode)
        {
            if (ReachesLocalPlayer(options))
            {
                int sender = peer.LocalPlayer.ID;
                EnsureHandler();
                peer.Post(() => peer.DeliverEvent(eventCode, eventContent, sender));
            }
            return true;
        }
        if (Transport == null)
        {
            return false;
        }
        return Transport.RaiseEvent(eventCode, eventContent, sendReliable, options);
    }

    private static bool ReachesLocalPlayer(RaiseEventOptions options)
    {
        if (options.TargetActors != null)
        {
            return Array.IndexOf(options.TargetActors, peer.LocalPlayer.ID) >= 0;
        }
        return options.Receivers == ReceiverGroup.All || (options.Receivers == ReceiverGroup.MasterClient && isMasterClient);
    }

    #endregion

    #region Callbacks

    /// <summary>Remembers a Photon.MonoBehaviour so that callbacks reach it (called by its constructor).</summary>
    internal static void RegisterBehaviour(UnityEngine.MonoBehaviour behaviour)
    {
        lock (punBehaviours)
        {
            punBehaviours.Add(behaviour);
        }
    }

    /// <summary>
    /// Calls the method of that name on every live MonoBehaviour that has one, with the given
    /// arguments, or without arguments when it takes none (as Unity's SendMessage does).
    /// </summary>
    internal static void SendMonoMessage(string methodName, params object[] parameters)
    {
        if (parameters == null)
        {
            parameters = new object[0];
        }
        foreach (UnityEngine.MonoBehaviour target in LiveBehaviours())
        {
            MethodInfo method = FindCallback(target.GetType(), methodName, parameters);
            if (method == null)
            {
                continue;
            }
            try
            {
                method.Invoke(target, method.GetParameters().Length == 0 ? null : parameters);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException != null ? e.InnerException.ToString() : e.ToString());
            }
        }
    }

    private static List<UnityEngine.MonoBehaviour> LiveBehaviours()
    {
        List<UnityEngine.MonoBehaviour> live = new List<UnityEngine.MonoBehaviour>();
        List<object> seen = new List<object>();
        UnityEngine.MonoBehaviour[] found = UnityEngine.Object.FindObjectsOfType<UnityEngine.MonoBehaviour>();
        if (found != null)
        {
            foreach (UnityEngine.MonoBehaviour behaviour in found)
            {
                AddIfLive(behaviour, live, seen);
            }
        }
        lock (punBehaviours)
        {
            punBehaviours.RemoveAll(b => b == null);
            foreach (UnityEngine.MonoBehaviour behaviour in punBehaviours.ToArray())
            {
                AddIfLive(behaviour, live, seen);
            }
        }
        return live;
    }

    private static void AddIfLive(UnityEngine.MonoBehaviour behaviour, List<UnityEngine.MonoBehaviour> live, List<object> seen)
    {
        if (behaviour == null || seen.Exists(s => ReferenceEquals(s, behaviour)))
        {
            return;
        }
        GameObject go = behaviour.gameObject;
        if (!ReferenceEquals(go, null) && !go.activeInHierarchy)
        {
            return;
        }
        seen.Add(behaviour);
        live.Add(behaviour);
    }

    private static MethodInfo FindCallback(Type type, string methodName, object[] parameters)
    {
        string key = type.AssemblyQualifiedName + "|" + methodName + "|" + parameters.Length;
        lock (callbackCache)
        {
            MethodInfo cached;
            if (callbackCache.TryGetValue(key, out cached))
            {
                return cached;
            }
            MethodInfo method = FindMethod(type, methodName, parameters) ?? (parameters.Length > 0 ? FindMethod(type, methodName, new object[0]) : null);
            callbackCache[key] = method;
            return method;
        }
    }

    private static MethodInfo FindMethod(Type type, string methodName, object[] parameters)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (Type t = type; t != null && t != typeof(UnityEngine.MonoBehaviour); t = t.BaseType)
        {
            foreach (MethodInfo method in t.GetMethods(flags))
            {
                if (method.Name != methodName || method.IsAbstract || method.ContainsGenericParameters)
                {
                    continue;
                }
                ParameterInfo[] declared = method.GetParameters();
                if (declared.Length != parameters.Length)
                {
                    continue;
                }
                bool fits = true;
                for (int i = 0; i < declared.Length && fits; i++)
                {
                    Type p = declared[i].ParameterType;
                    fits = parameters[i] == null ? !p.IsValueType : p.IsInstanceOfType(parameters[i]);
                }
                if (fits)
                {
                    return method;
                }
            }
        }
        return null;
    }

    /// <summary>Makes the "PhotonMono" object that dispatches queued work every frame (main thread only).</summary>
    private static void EnsureHandler()
    {
        if (handler != null)
        {
            return;
        }
        GameObject go = new GameObject("PhotonMono");
        handler = go.AddComponent<PhotonHandler>();
        UnityEngine.Object.DontDestroyOnLoad(go);
    }

    #endregion
}
