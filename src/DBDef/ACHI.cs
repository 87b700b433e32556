/*
 * Lists achievement identifiers as plain sequential values, with LONE_FIGHTER at 0.
 */
namespace DBDef {
   


    /// <summary>
    /// """ Achievment list. """
    /// </summary>
    public enum ACHI {
		LONE_FIGHTER,
		LONE_WOLF,
		BOOKWORM,
		FACTIONSHIP,
		FOUR_VS_WORLD,
		WORKSHOP,
		DEMON_KITCHEN,
		PET_LOVER,
		AWEKENED,
		CHALLENGER,
	}
}
