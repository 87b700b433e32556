namespace DBDef {
   


    /// <summary>
    /// """ Base world biomes types. """
    /// </summary>
    public enum BIOME {
		/// <summary>
		/// DEFAULT is 0 and is the value an unset biome takes.
		/// </summary>
		DEFAULT,
		DARKNESS,
		ICY,
		VOLCANIC,
		ANCIENT_FOREST,
		METALLIC,
		SEA,
	}
}
