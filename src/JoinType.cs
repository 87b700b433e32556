/// <summary>
/// Internal tag for the room operation requested: create, join, random join, or join-or-create.
/// </summary>
internal enum JoinType
{
    CreateRoom,
    JoinRoom,
    JoinRandomRoom,
    JoinOrCreateRoom
}
