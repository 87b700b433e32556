namespace DBDef {
   


    /// <summary>
    /// """ Character behaviors list. """
    /// </summary>
    public enum BEH {
		/// <summary>
		/// Ordered from least to most hostile, so numeric comparisons follow how aggressive a
		/// character is.
		/// </summary>
		CALM,
		NORMAL,
		AGGRESSIVE,
		VERY_AGGRESSIVE,
	}
}
