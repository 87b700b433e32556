/// <summary>
/// Chooses which transform parts are synchronized: position, rotation, scale, position with
/// rotation, or all.
/// </summary>
public enum OnSerializeTransform
{
    OnlyPosition,
    OnlyRotation,
    OnlyScale,
    PositionAndRotation,
    All
}
