namespace DBDef {
   


    /// <summary>
    /// Enum class for possible restriction types applied to Cards.
    /// It is used to determine Cards behavior when being played during game.
    /// </summary>
    public enum EScopeType {
		/// <summary>
		/// Necessary, Optional and Forbidden decide whether a card needs a match, may have one, or
		/// must not.
		/// </summary>
		NecessaryType,
		OptionalType,
		ForbiddenType,
	}
}
