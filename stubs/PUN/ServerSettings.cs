// Stands in for PUN classic's ServerSettings (the PhotonServerSettings asset) as a plain object with its defaults.
using UnityEngine;

/// <summary>How and where PhotonNetwork.ConnectUsingSettings connects.</summary>
public class ServerSettings : ScriptableObject
{
    public enum HostingOption
    {
        NotSet = 0,
        PhotonCloud = 1,
        SelfHosted = 2,
        OfflineMode = 3,
        BestRegion = 4
    }

    public HostingOption HostType = HostingOption.NotSet;
    public CloudRegionCode PreferredRegion;
    public string ServerAddress = string.Empty;
    public int ServerPort = 5055;
    public bool RunInBackground = true;

    public override string ToString()
    {
        return "ServerSettings: " + HostType + " " + PreferredRegion + " " + ServerAddress + ":" + ServerPort;
    }
}
