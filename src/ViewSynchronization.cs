/// <summary>
/// How a view sends updates: off, reliable delta-compressed, unreliable, or unreliable only on
/// change.
/// </summary>
public enum ViewSynchronization
{
    Off,
    ReliableDeltaCompressed,
    Unreliable,
    UnreliableOnChange
}
