namespace DBDef {
   


    /// <summary>
    /// """ Enum class for possible quality of essence found on hexes """
    /// </summary>
    public enum EEssenceQuality {
        /// <summary>
        /// Ordered from lowest to highest quality.
        /// </summary>
        Gray,
        Essence,
        Ancient
    }
}
