namespace DBDef {
   


    /// <summary>
    /// Enum class for possible items types an entity can have,
    /// Main class that determines slot where the entity can place the card.
    /// </summary>
    public enum EInventorySlot {
		/// <summary>
		/// Values are numbered by position, so LeftHand is 0, not None.
		/// </summary>
		LeftHand,
		RightHand,
		Armour,
		Jewellery,
		Tool,
		SpecialItem,
		Companion,
		/// <summary>
		/// None comes last, so a default or zeroed value means LeftHand, not "no slot".
		/// </summary>
		None,
	}
}
