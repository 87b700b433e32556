namespace DBDef {
   


    /// <summary>
    /// """ Enum class for possible type of resources found on hexes """
    /// </summary>
    public enum EResourceType {
		/// <summary>
		/// Ordered from plain to most special.
		/// </summary>
		Normal,
		Improved,
		Wild,
	}
}
