// Stands in for PUN classic's room types: RoomInfo, Room, RoomOptions, TypedLobby and RaiseEventOptions.
/// <summary>A room as listed in the lobby.</summary>
public class RoomInfo
{
    public RoomInfo(string roomName, int playerCount, byte maxPlayers, bool isOpen, bool isVisible)
    {
        Name = roomName;
        listedPlayerCount = playerCount;
        MaxPlayers = maxPlayers;
        IsOpen = isOpen;
        IsVisible = isVisible;
    }

    private readonly int listedPlayerCount;

    public string Name { get; private set; }
    public virtual int PlayerCount { get { return listedPlayerCount; } }
    /// <summary>0 means no limit.</summary>
    public byte MaxPlayers { get; private set; }
    public bool IsOpen { get; private set; }
    public bool IsVisible { get; private set; }

    public override string ToString()
    {
        return string.Format("Room: '{0}' {1},{2} {3}/{4} players.", Name, IsVisible ? "visible" : "hidden", IsOpen ? "open" : "closed", PlayerCount, MaxPlayers);
    }
}

/// <summary>The room the client is in (PhotonNetwork.room).</summary>
public class Room : RoomInfo
{
    public Room(string roomName, RoomOptions options)
        : base(roomName, 0, options == null ? (byte)0 : options.MaxPlayers, options == null || options.IsOpen, options == null || options.IsVisible)
    {
    }

    /// <summary>The players in the room while this is the current room, otherwise 0.</summary>
    public override int PlayerCount
    {
        get { return PhotonNetwork.room == this ? PhotonNetwork.playerList.Length : 0; }
    }
}

/// <summary>The settings of a room to create.</summary>
public class RoomOptions
{
    public RoomOptions()
    {
        IsVisible = true;
        IsOpen = true;
        CleanupCacheOnLeave = true;
    }

    public bool IsVisible { get; set; }
    public bool IsOpen { get; set; }
    /// <summary>0 means no limit.</summary>
    public byte MaxPlayers;
    /// <summary>Milliseconds a player who left stays inactive in the room.</summary>
    public int PlayerTtl;
    /// <summary>Milliseconds an empty room is kept.</summary>
    public int EmptyRoomTtl;
    public bool CleanupCacheOnLeave { get; set; }
}

/// <summary>A lobby: a name and a type.</summary>
public class TypedLobby
{
    /// <summary>The default lobby (no name, LobbyType.Default).</summary>
    public static readonly TypedLobby Default = new TypedLobby();

    public string Name;
    public LobbyType Type;

    public TypedLobby()
    {
        Name = string.Empty;
        Type = LobbyType.Default;
    }

    public TypedLobby(string name, LobbyType type)
    {
        Name = name;
        Type = type;
    }

    public bool IsDefault
    {
        get { return Type == LobbyType.Default && string.IsNullOrEmpty(Name); }
    }

    public override string ToString()
    {
        return string.Format("lobby '{0}'[{1}]", Name, Type);
    }
}

/// <summary>Who receives an event sent with PhotonNetwork.RaiseEvent.</summary>
public class RaiseEventOptions
{
    public static readonly RaiseEventOptions Default = new RaiseEventOptions();

    /// <summary>The group that receives the event, when TargetActors is null (default: Others).</summary>
    public ReceiverGroup Receivers;

    /// <summary>The actor ids that receive the event; when set, Receivers is not used.</summary>
    public int[] TargetActors;
}
