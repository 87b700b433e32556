// Stands in for PUN classic's callback types: IPunCallbacks, Photon.MonoBehaviour and Photon.PunBehaviour.
using System.Collections.Generic;

/// <summary>
/// The callbacks PhotonNetwork sends. They are sent by name to every live MonoBehaviour (as PUN
/// does with SendMessage), so a class receives them by declaring a method of that name, or by
/// deriving from <see cref="Photon.PunBehaviour"/> and overriding.
/// </summary>
public interface IPunCallbacks
{
    void OnConnectedToPhoton();
    void OnLeftRoom();
    void OnMasterClientSwitched(PhotonPlayer newMasterClient);
    /// <summary>codeAndMsg: { short returnCode, string message }.</summary>
    void OnPhotonCreateRoomFailed(object[] codeAndMsg);
    /// <summary>codeAndMsg: { short returnCode, string message }.</summary>
    void OnPhotonJoinRoomFailed(object[] codeAndMsg);
    void OnCreatedRoom();
    void OnJoinedLobby();
    void OnLeftLobby();
    void OnFailedToConnectToPhoton(DisconnectCause cause);
    void OnConnectionFail(DisconnectCause cause);
    void OnDisconnectedFromPhoton();
    void OnReceivedRoomListUpdate();
    void OnJoinedRoom();
    void OnPhotonPlayerConnected(PhotonPlayer newPlayer);
    void OnPhotonPlayerDisconnected(PhotonPlayer otherPlayer);
    void OnConnectedToMaster();
}

namespace Photon
{
    /// <summary>
    /// PUN's MonoBehaviour. Every instance is remembered (until it is destroyed) so that
    /// PhotonNetwork's callbacks reach it even where the engine's object search does not.
    /// </summary>
    public class MonoBehaviour : UnityEngine.MonoBehaviour
    {
        public MonoBehaviour()
        {
            PhotonNetwork.RegisterBehaviour(this);
        }
    }

    /// <summary>PUN's base class with every callback as an overridable method that does nothing.</summary>
    public class PunBehaviour : MonoBehaviour, IPunCallbacks
    {
        public virtual void OnConnectedToPhoton() { }
        public virtual void OnLeftRoom() { }
        public virtual void OnMasterClientSwitched(PhotonPlayer newMasterClient) { }
        public virtual void OnPhotonCreateRoomFailed(object[] codeAndMsg) { }
        public virtual void OnPhotonJoinRoomFailed(object[] codeAndMsg) { }
        public virtual void OnCreatedRoom() { }
        public virtual void OnJoinedLobby() { }
        public virtual void OnLeftLobby() { }
        public virtual void OnFailedToConnectToPhoton(DisconnectCause cause) { }
        public virtual void OnConnectionFail(DisconnectCause cause) { }
        public virtual void OnDisconnectedFromPhoton() { }
        public virtual void OnReceivedRoomListUpdate() { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnPhotonPlayerConnected(PhotonPlayer newPlayer) { }
        public virtual void OnPhotonPlayerDisconnected(PhotonPlayer otherPlayer) { }
        public virtual void OnConnectedToMaster() { }
    }
}
