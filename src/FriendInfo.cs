/// <summary>Container class for info about a particular user, coming from Photon Friend Search in the Cloud.</summary>
/// <remarks>Access users in a Room via PhotonNetwork.playerList. Find AppUsers via PhotonNetwork.FindFriends().</remarks>
public class FriendInfo
{
    /// <summary>The userID is what you set in PhotonNetwork.AuthValues before connecting.</summary>
    [System.Obsolete("Use UserId.")]
    public string Name { get { return this.UserId; } }

    /// <summary>The userID is what you set in PhotonNetwork.AuthValues before connecting.</summary>
    public string UserId { get; protected internal set; }
    /// <summary>Is true if the user is currently online.</summary>
    public bool IsOnline { get; protected internal set; }
    /// <summary>Is null if not in a room. Otherwise the room's name.</summary>
    public string Room { get; protected internal set; }
    /// <summary>Is true of this user is in a room. Then Room is not null.</summary>
    public bool IsInRoom { get { return this.IsOnline && !string.IsNullOrEmpty(this.Room); }  }

    /// <summary>Simplified string of this user's name, online and room states.</summary>
    public override string ToString()
    {
        // Offline wins over any room name. An online user with a null or empty Room shows as "on
        // master", and one with a room name shows as "playing". A tab separates the id from the
        // state.
        return string.Format("{0}\t is: {1}", this.UserId, !this.IsOnline?"offline":this.IsInRoom?"playing":"on master");
    }
}
