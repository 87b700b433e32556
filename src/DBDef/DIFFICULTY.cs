namespace DBDef {
   


    /// <summary>
    /// """ List of selectable possible gameplay difficulty modes. """
    /// </summary>
    public enum DIFFICULTY {
		/// <summary>
		/// BASE is the single selectable mode for now.
		/// </summary>
		BASE,
	}
}
