namespace DBDef {
   


    /// <summary>
    /// Enum class for possible god type assigned to the domain card. 
    /// Determines the group of cards it can be played with.
    /// </summary>
    public enum GOD {
		/// <summary>
		/// The god on a domain card decides which cards it can be played with.
		/// </summary>
		DZIEVANNA,
		ZORYA,
		LADA,
		STRIBOG,
		HORZ,
		MAROVIT,
		SVAROG,
		TRIGLAV,
		/// <summary>
		/// Values are numbered by position, so a new god belongs at the end.
		/// </summary>
		NYIA,
	}
}
