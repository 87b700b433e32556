using System;
using System.Collections;
using System.Net.Sockets;
using ExitGames.Client.Photon;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using SupportClassPun = ExitGames.Client.Photon.SupportClass;
using UnityEngine;
using SupportClass = ExitGames.Client.Photon.SupportClass;

public enum AuthModeOption {
    /// <summary>Uses the connect-and-forget authentication which does not support Custom Authentication (equal to the v1 client SDK API).</summary>
    Auth,
    /// <summary>Uses the new AuthOnce feature which allows to use Custom Authentication and improves reliability in cases of bad networking but might cause additional messages.</summary>
    AuthOnce,
    /// <summary>Uses the new AuthOnce feature as fallback where AUthOnce would work but connection is using TCP and SSL (WSS) to achieve a secure connection.</summary>
    AuthOnceWss
}

/// <summary>
/// A region is identified by its number, not its position. none is 4 and sits between jp and au, so
/// members must not be renumbered.
/// </summary>
public enum CloudRegionCode
{
    eu = 0,
    us = 1,
    asia = 2,
    jp = 3,
    au = 5,
    usw = 6,
    sa = 7,
    cae = 8,
    kr = 9,
    @in = 10,
    ru = 11,
    rue = 12,
    none = 4
}

/// <summary>
/// One bit per region, so regions combine with |. Bits do not equal the CloudRegionCode values: eu
/// is code 0 but flag 0x1.
/// </summary>
[Flags]
public enum CloudRegionFlag
{
    eu = 0x1,

    us = 0x2,

    asia = 0x4,

    jp = 0x8,

    au = 0x10,

    usw = 0x20,

    sa = 0x40,

    cae = 0x80,

    kr = 0x100,

    @in = 0x200,

    ru = 0x400,

    rue = 0x800,
}

/// <summary>
/// No explicit values, so members are ordered by declaration and inserting one shifts those after
/// it.
/// </summary>
public enum ConnectionState {
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    InitializingApplication
}
/// <summary>
/// None is 255 so it stays clear of the numbered providers.
/// </summary>
public enum CustomAuthenticationType : byte {
    /// <summary>Use a custom authentification service. Currently the only implemented option.</summary>
    Custom = 0,
    /// <summary>Authenticates users by their Steam Account. Set auth values accordingly!</summary>
    Steam = 1,
    /// <summary>Authenticates users by their Facebook Account. Set auth values accordingly!</summary>
    Facebook = 2,
    /// <summary>Authenticates users by their Oculus Account and token.</summary>
    Oculus = 3,
    /// <summary>Authenticates users by their PlayStation Account and token.</summary>
    PlayStation = 4,
    /// <summary>Authenticates users by their Xbox Account and XSTS token.</summary>
    Xbox = 5,
    /// <summary>Disables custom authentification. Same as not providing any AuthenticationValues for connect (more precisely for OpAuthenticate).</summary>
    None = byte.MaxValue
}

/// <summary>
/// Explicit codes. AuthenticationTicketExpired is given in decimal, unlike its neighbours.
/// </summary>
public enum DisconnectCause {
    DisconnectByServerUserLimit = 1042,
    ExceptionOnConnect = 1023,
    DisconnectByServerTimeout = 1041,
    DisconnectByServerLogic = 1043,
    Exception = 1026,
    InvalidAuthentication = 0x7FFF, // 32767 (0x00007FFF) Authenticate in the Photon Cloud with invalid AppId
    MaxCcuReached = 0x7FF5, //32757 	(0x00007FF5) Authenticate (temporarily) failed when using a Photon Cloud subscription without CCU Burst
    InvalidRegion = 0x7FF4, // 32756 (0x00007FF4) Authenticate when the app's Photon Cloud subscription is locked to some (other) region(s).
    SecurityExceptionOnConnect = 1022,
    DisconnectByClientTimeout = 1040,
    InternalReceiveException = 1039,
    AuthenticationTicketExpired = 32753 // 32753 (0x00007FF1) Authentication ticket expired. See OpAuthenticate.
}

public static class EncryptionDataParameters {
    public const byte Mode = 0; // param key 0, to be used in EventData
    public const byte Secret1 = 1;
    public const byte Secret2 = 2;
}

/// <summary>
/// Explicit values 0 and 10 are kept as they stand. They are not a sequence.
/// </summary>
public enum EncryptionMode {
    PayloadEncryption = 0,
    DatagramEncryption = 10
}

/// <summary>
/// Obsolete members still hold values 1 to 3, and 8 and 9 are unused. The slice operations start at
/// 10.
/// </summary>
public enum EventCaching : byte {
    DoNotCache = (byte)0,
    /// <summary>OBSOLETE: This operation/feature is not available in Photon v4.</summary>
    [Obsolete("This operation/feature is not available in Photon v4.")]
    MergeCache = (byte)1,
    /// <summary>OBSOLETE: This operation/feature is not available in Photon v4.</summary>
    [Obsolete("This operation/feature is not available in Photon v4.")]
    ReplaceCache = (byte)2,
    /// <summary>OBSOLETE: This operation/feature is not available in Photon v4.</summary>
    [Obsolete("This operation/feature is not available in Photon v4.")]
    RemoveCache = (byte)3,
    AddToRoomCache = (byte)4,
    AddToRoomCacheGlobal = (byte)5,
    RemoveFromRoomCache = (byte)6,
    RemoveFromRoomCacheForActorsLeft = (byte)7,
    SliceIncreaseIndex = (byte)10,
    SliceSetIndex = (byte)11,
    SlicePurgeIndex = (byte)12,
    SlicePurgeUpToIndex = (byte)13
}
