/*
 * Lists the event sets a unit can draw from, as plain sequential values with no explicit numbers.
 * Each named faction gets a small village, a medium village and an army entry. Neutral armies
 * follow, then ruins, cemetery, cave, abandoned house and nest locations. Inserting an entry
 * shifts every later value.
 */
namespace DBDef {
   


    /// <summary>
    /// Selector of events, that unit have access to
    /// </summary>
    public enum EVENTC {



        /// <summary>
        /// Every faction block keeps the same order: small village, then medium village, then army.
        /// </summary>
        SLAVYAN_VILLAGE_SMALL,


        SLAVYAN_VILLAGE_MED,
        ARMY_SLAVYAN,



        SCAVENGERS_VILLAGE_SMALL,


        SCAVENGERS_VILLAGE_MED,
        ARMY_SCAVENGERS,



        STINGERS_VILLAGE_SMALL,


        STINGERS_VILLAGE_MED,
        ARMY_STINGERS,



        WOODKIN_VILLAGE_SMALL,


        WOODKIN_VILLAGE_MED,
        ARMY_WOODLANDKIN,



        ALPHACLAN_VILLAGE_SMALL,


        ALPHACLAN_VILLAGE_MED,
        ARMY_ALPHACLAN,



        EARTHBOUND_VILLAGE_SMALL,


        EARTHBOUND_VILLAGE_MED,
        ARMY_EARTHBOUND,



        SPIRIT_TALKERS_VILLAGE_SMALL,


        SPIRIT_TALKERS_VILLAGE_MED,
        ARMY_SPIRIT_TALKERS,



        FOREST_DEMONS_VILLAGE_SMALL,


        FOREST_DEMONS_VILLAGE_MED,
        ARMY_FOREST_DEMONS,



        NIGHT_DEMONS_VILLAGE_SMALL,


        NIGHT_DEMONS_VILLAGE_MED,
        ARMY_NIGHT_DEMONS,



        ICE_DEMONS_VILLAGE_SMALL,


        ICE_DEMONS_VILLAGE_MED,
        ARMY_ICE_DEMONS,



        SHADOWKIN_VILLAGE_SMALL,


        SHADOWKIN_VILLAGE_MED,
        ARMY_SHADOWKIN,



        LIGHTBRINGERS_VILLAGE_SMALL,


        LIGHTBRINGERS_VILLAGE_MED,
        ARMY_LIGHTBRINGERS,



        /// <summary>
        /// Neutral groups have no village entries, only one army entry each.
        /// </summary>
        ARMY_NEUTRAL_BEAST,



        ARMY_NEUTRAL_HUMANOID,



        ARMY_NEUTRAL_SPIRIT,



        ARMY_NEUTRAL_SOCIAL,



        ARMY_NEUTRAL_MYTHICAL,



        ARMY_NEUTRAL_TROLL,



        ARMY_NEUTRAL_PHYSICAL_DEMON,



        ARMY_NEUTRAL_UNLIVING,



        /// <summary>
        /// RUINS is the plain entry, RUINS_DEF is the default variant, and the rest carry
        /// biome-style suffixes.
        /// </summary>
        RUINS,
        RUINS_DEF,
        RUINS_ANCIENT_FOREST,
        RUINS_METAL,
        RUINS_ICE,
        RUINS_VULCANIC,
        RUINS_DARKNESS,

        CEMENTARY,
        CEMENTARY_DEF,
        CEMENTARY_ANCIENT_FOREST,
        CEMENTARY_VULCANIC,
        CEMENTARY_METAL,
        CEMENTARY_DARKNESS,
        CAVE,

        ABANDONED_HOUSE,

        /// <summary>
        /// NEST is the plain entry; the following entries name which creature kind occupies the
        /// nest.
        /// </summary>
        NEST,
        BEAST_NEST,
        UNDEAD_NEST,
        DEMON_NEST,
        LIGHTBRINGERS_NEST,
    }
}
