/// <summary>
/// Byte-sized strategy for picking a random room: fill, serial, or random matching.
/// </summary>
public enum MatchmakingMode : byte
{
    FillRoom,
    SerialMatching,
    RandomMatching
}
