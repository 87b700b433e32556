/// <summary>
/// Byte-sized target set for a message: other clients, all clients, or only the master client.
/// </summary>
public enum ReceiverGroup : byte
{
    Others,
    All,
    MasterClient
}
