// Stands in for PUN classic's PhotonPlayer and its ScoreExtensions (PunPlayerScores).
using ExitGames.Client.Photon;

/// <summary>A player in a room: the local one (PhotonNetwork.player) or a remote one.</summary>
public class PhotonPlayer
{
    private string nickName;

    public PhotonPlayer(bool isLocal, int actorID, string name)
    {
        IsLocal = isLocal;
        ID = actorID;
        nickName = name ?? string.Empty;
        CustomProperties = new Hashtable();
    }

    /// <summary>The actor id in the room; -1 for the local player outside a room (1 in offline mode).</summary>
    public int ID { get; private set; }

    public bool IsLocal { get; private set; }

    public bool IsMasterClient
    {
        get { return PhotonNetwork.networkingPeer.MasterClientId == ID; }
    }

    /// <summary>The player's name. Only the local player's name can be changed (PhotonNetwork.playerName is the same value).</summary>
    public string NickName
    {
        get { return nickName; }
        set
        {
            if (!IsLocal)
            {
                UnityEngine.Debug.LogError("Error: Cannot change the name of a remote player!");
                return;
            }
            nickName = value ?? string.Empty;
        }
    }

    public Hashtable CustomProperties { get; private set; }

    /// <summary>Merges the given properties into CustomProperties; a null value removes its key.</summary>
    public void SetCustomProperties(Hashtable propertiesToSet)
    {
        if (propertiesToSet == null)
        {
            return;
        }
        foreach (System.Collections.Generic.KeyValuePair<object, object> pair in propertiesToSet)
        {
            if (pair.Value == null)
            {
                CustomProperties.Remove(pair.Key);
            }
            else
            {
                CustomProperties[pair.Key] = pair.Value;
            }
        }
    }

    internal void ChangeLocalID(int newID)
    {
        ID = newID;
    }

    public override string ToString()
    {
        return string.Format("#{0:00} '{1}'{2}", ID, NickName, IsMasterClient ? "(master)" : string.Empty);
    }
}

/// <summary>PUN's player score, kept in the player's custom properties under "score".</summary>
public static class ScoreExtensions
{
    public const string PlayerScoreProp = "score";

    public static void SetScore(this PhotonPlayer player, int newScore)
    {
        Hashtable score = new Hashtable();
        score[PlayerScoreProp] = newScore;
        player.SetCustomProperties(score);
    }

    public static int GetScore(this PhotonPlayer player)
    {
        object score = player.CustomProperties[PlayerScoreProp];
        return score is int ? (int)score : 0;
    }
}
