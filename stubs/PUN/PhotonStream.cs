// Stands in for PUN classic's PhotonStream and PhotonMessageInfo, which the game names only in IPunObservable's signature.
/// <summary>PUN's serialization stream for observed objects. No game object is observed, so it has no members.</summary>
public class PhotonStream
{
}

/// <summary>PUN's message context for observed objects. Named only in a signature, so it has no members.</summary>
public struct PhotonMessageInfo
{
}
