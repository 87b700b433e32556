/// <summary>
/// Byte-sized join behaviour: plain join, create if absent, join or rejoin, or rejoin only.
/// </summary>
public enum JoinMode : byte
{
    Default,
    CreateIfNotExists,
    JoinOrRejoin,
    RejoinOnly,
}
