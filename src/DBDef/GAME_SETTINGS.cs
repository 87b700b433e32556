namespace DBDef {
   


    /// <summary>
    /// """ Special game settings, that can be enabled gameplay can mark on/off. """
    /// </summary>
    public enum GAME_SETTINGS {
		/// <summary>
		/// DDDEMO is the only setting so far.
		/// </summary>
		DDDEMO,
	}
}
