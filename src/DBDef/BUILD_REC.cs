namespace DBDef {
   


    /// <summary>
    /// """ Type of building that can be built by book recipes. """
    /// </summary>
    public enum BUILD_REC {
		/// <summary>
		/// Shares names with BUILDING_TECH but numbers them differently, and ships exist only here;
		/// convert by name, not by number.
		/// </summary>
		IDOL,
		WAREHOUSE,
		FORGE,
		ARMOURY,
		SCHOOL,
		DWELLING_BEDS,
		HERBALIST_HUT,
		WISHING_WELL,
		LUMBER_MILL,
		GUARD_TOWER,
		CHILD_PLAYGROUND,
		CROP_FIELD,
		WITCH_HUT,
		MINE,
		TRADING_POST,
		SHIP_SMALL,
		SHIP_MEDIUM,
		SHIP_LARGE,
		SHIP_SMALL_STRIBOG,
	}
}
