/// <summary>
/// Enum of PropertyTypes, which should be updated.
/// </summary>
[System.FlagsAttribute]
public enum PropertyTypeFlag : byte
{
    /// <summary>
    /// None means neither property set is refreshed; test members with bitwise AND, not equality.
    /// </summary>
    None = 0,

    Game = 1 << 0, // Binary 01 = 1,
    Actor = 1 << 1, // Binary 10 = 2,
    /// <summary>
    /// Equals 3, both bits set, so a check for Game or for Actor alone also matches this value.
    /// </summary>
    GameAndActor = Game|Actor
}
