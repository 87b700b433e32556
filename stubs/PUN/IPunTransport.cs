// Stand-in extension point (not part of PUN): the network under PhotonNetwork when it is not in offline mode.
/// <summary>
/// A network for the PUN stand-in. Set <see cref="PhotonNetwork.Transport"/> before
/// PhotonNetwork.ConnectUsingSettings; without one, connecting fails on the next frame as it does
/// when no server can be reached.
///
/// PhotonNetwork calls these methods on the main thread after checking the client state; a
/// method returns false if the request cannot be sent. The transport answers through the
/// NetworkingPeer given to <see cref="Connect"/>: its Report* methods may be called from any
/// thread; the reports are applied, and the callbacks sent, on the main thread at the next
/// NetworkingPeer.DispatchIncomingCommands (each frame, by the PhotonHandler object).
/// </summary>
public interface IPunTransport
{
    /// <summary>Starts connecting; answer with ReportConnectedToMaster or ReportConnectFailed.</summary>
    bool Connect(NetworkingPeer peer, ServerSettings settings, string gameVersion);

    /// <summary>Closes the connection; answer with ReportDisconnected.</summary>
    void Disconnect();

    /// <summary>Answer with ReportJoinedLobby, then ReportRoomList whenever the list changes.</summary>
    bool JoinLobby(TypedLobby lobby);

    /// <summary>Answer with ReportLeftLobby.</summary>
    bool LeaveLobby();

    /// <summary>Answer with ReportJoinedRoom(created: true) or ReportJoinRoomFailed(creating: true).</summary>
    bool CreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby);

    /// <summary>Answer with ReportJoinedRoom(created: false) or ReportJoinRoomFailed(creating: false).</summary>
    bool JoinRoom(string roomName);

    /// <summary>Answer with ReportLeftRoom.</summary>
    bool LeaveRoom(bool becomeInactive);

    /// <summary>
    /// Sends an event to the receivers in the options (TargetActors when set, else Receivers).
    /// The receivers, the sender included when it is one of them, get it through ReportEvent.
    /// </summary>
    bool RaiseEvent(byte eventCode, object eventContent, bool sendReliable, RaiseEventOptions options);

    /// <summary>Asks the server to drop that player (master client only).</summary>
    bool CloseConnection(int actorId);

    /// <summary>Called on the main thread once per frame, before the reports are dispatched.</summary>
    void Service();
}
