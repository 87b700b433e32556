/*
 * Lists the technologies that can be researched, starting at IDOL = 0. Most names match BUILD_REC,
 * but the order differs, so the two enums' integer values do not line up.
 */
namespace DBDef {
   


    /// <summary>
    /// """ Type of possible researches/technologies. """
    /// </summary>
    public enum BUILDING_TECH {
		IDOL,
		WAREHOUSE,
		FORGE,
		ARMOURY,
		SCHOOL,
		DWELLING_BEDS,
		HERBALIST_HUT,
		WISHING_WELL,
		LUMBER_MILL,
		CHILD_PLAYGROUND,
		GUARD_TOWER,
		WITCH_HUT,
		CROP_FIELD,
		MINE,
		TRADING_POST,
		SPIRITUAL_HEALING,
		CURSE_REMOVAL,
		UPGRADE_IDOL,
	}
}
