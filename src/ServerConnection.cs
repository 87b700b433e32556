/// <summary>
/// The client is on one of these at a time; the Name Server only supplies the Master Server
/// address.
/// </summary>
public enum ServerConnection
{
    /// <summary>Your client is connected to a Master Server to find rooms or enter your own room.</summary>
    MasterServer,

    /// <summary>Your client is connected to game server to play in a room.</summary>
    GameServer,

    /// <summary>Your client is connected to a Name Server connection to get the Master Server address.</summary>
    NameServer
}
