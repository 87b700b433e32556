namespace DBDef {
   


    /// <summary>
    /// """ Used to fight it's own type enemies. """
    /// </summary>
    public enum EV_EXP {
		/// <summary>
		/// Only one value exists.
		/// </summary>
		BASE,
	}
}
