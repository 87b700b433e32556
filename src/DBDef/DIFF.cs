namespace DBDef {
   


    /// <summary>
    /// """ Modifiers affecting the game difficulty. """
    /// </summary>
    public enum DIFF {
		/// <summary>
		/// Only one value exists, so every variable of this type holds BASE.
		/// </summary>
		BASE,
	}
}
