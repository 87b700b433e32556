/// <summary>
/// Options for levels of logging available in Photon Unity Networking.
/// </summary>
/// <remarks>
/// Most opertions by Photon and PUN log when errors occur. This can help finding problems and issues quickly.
/// 
/// Photon Unity Networking also shows warnings about wrong usage or likely problems. This can be disabled with PhotonLogLevel.ErrorsOnly.
/// As third option, all logging can be turned off.
/// </remarks>
public enum PhotonLogLevel
{
    /// <summary>
    /// Each level adds to the one before it: ErrorsOnly hides warnings, and Full adds the most
    /// detailed output.
    /// </summary>
    ErrorsOnly,
    Informational,
    Full
}
