namespace DBDef {
   


    /// <summary>
    /// Enum class for tags can be used by Cards effects. 
    /// </summary>
    public enum ETagType {
        /// <summary>
        /// Values are numbered by position, so new tags belong at the end to keep stored numbers
        /// valid.
        /// </summary>
        GodType,
		WorldType,
        EssenceType,
        DomainType,
        ItemType,
        ResourcesType,
        CharacterType,
        BuildingType,
        TerrainType,
        LoyaltyType,
        QuestType,
    }
}
