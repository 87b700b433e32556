/*
 * Lists factions as sequential values. Named factions come first, then demon and kin factions,
 * then neutral groups split by creature kind and region. The list ends with a tutorial beast
 * entry.
 */
namespace DBDef {
   


    public enum FAC {
        SLAVYAN,
		SCAVENGERS,
		/// <summary>
		/// These names are spelled differently from the matching EVENTC entries (WOODKIN,
		/// ALPHACLAN, SHADOWKIN), so the two enums cannot be paired by matching text.
		/// </summary>
		WOODLAND_KIN,
		EARTHBOUND,
		ALPHA_CLANS,
		SPIRIT_TALKERS,
        LIGHTBRINGERS,





        FOREST_DEMONS,
        NIGHT_DEMONS,
        WATER_DEMONS,
        ICE_DEMONS,
        STINGERS,
        SHADOW_KIN,


        NEUTRAL_BEAST,


        NEUTRAL_WATER_BEAST,
        NEUTRAL_WATER_MYTHICAL,


        NEUTRAL_HUM_BANDITS,
        NEUTRAL_HUM,
        NEUTRAL_ELF,
        NEUTRAL_ORCS,
        NEUTRAL_GOBLINS,
        NEUTRAL_DWARVES,


        NEUTRAL_SPIRIT,


        NEUTRAL_MYTHICAL,
        NEUTRAL_MROKI,


        NEUTRAL_TROLL,
        NEUTRAL_ICE_TROLL,
        NEUTRAL_LAVA_TROLL,


        /// <summary>
        /// Neutral demons come in physical and social kinds, each with forest, night, water, ice
        /// and light variants.
        /// </summary>
        NEUTRAL_PHYSICAL_DEMON_FOREST,
        NEUTRAL_PHYSICAL_DEMON,
        NEUTRAL_PHYSICAL_DEMON_NIGHT,
        NEUTRAL_PHYSICAL_DEMON_WATER,
        NEUTRAL_PHYSICAL_DEMON_ICE,
        NEUTRAL_PHYSICAL_DEMON_LIGHT,


        NEUTRAL_SOCIAL_DEMON,
        NEUTRAL_SOCIAL_DEMON_FOREST,
        NEUTRAL_SOCIAL_DEMON_NIGHT,
        NEUTRAL_SOCIAL_DEMON_WATER,
        NEUTRAL_SOCIAL_DEMON_ICE,
        NEUTRAL_SOCIAL_DEMON_LIGHT,


        NEUTRAL_UNLIVING,


        TUTORIAL_NEUTRAL_BEAST,
	}
}
