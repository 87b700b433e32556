// Stands in for PUN classic's PhotonHandler: the hidden "PhotonMono" object whose Update dispatches what the network delivered.
using UnityEngine;

/// <summary>
/// Created by PhotonNetwork on first need (a connect attempt, an offline RaiseEvent) on a
/// GameObject "PhotonMono" kept across scene loads. Each frame it runs
/// PhotonNetwork.networkingPeer.DispatchIncomingCommands().
/// </summary>
public class PhotonHandler : MonoBehaviour
{
    private void Update()
    {
        PhotonNetwork.networkingPeer.DispatchIncomingCommands();
    }
}
