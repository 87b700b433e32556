/// <summary>Options for mechanics of ownership handover for PhotonViews. Defines how a PhotonView will handover ownership</summary>
public enum OwnershipOption
{
    /// <summary>Ownership of a PhotonView is fixed</summary>
    Fixed,

    /// <summary>Ownership can be taken away from the current owner</summary>
    Takeover,

    /// <summary>
    /// Unlike Takeover, ownership changes only after the current owner agrees to the request.
    /// </summary>
    Request
}
