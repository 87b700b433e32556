/// <summary>
/// Byte-sized lobby kinds: Default is 0, SqlLobby is 2 and AsyncRandomLobby is 3, so value 1 is
/// unused.
/// </summary>
public enum LobbyType : byte
{
    Default,
    SqlLobby = 2,
    AsyncRandomLobby = 3
}
