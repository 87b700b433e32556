namespace DBDef {
   


    /// <summary>
    /// </para> Enum class for possible behavioral category of Monsters.
    /// Main behavior category determines what monster will do in Neutral Hex.
    /// </para>
    /// </para>Aggressive monster is most likely to attack the Domain on Neutral Hex,
    /// Neutral will most likely to attack only if domain is weak and will not move from actual Hex,
    /// Peaceful monster will most likely not attack player and will not move from actual position.
    /// </para>
    /// </para>For all behavior types the chance to attack the player is verified based on domain power
    /// then the domain position and actual state is checked, if it has anything that can aggravate certain behaviors
    /// </para>
    /// </para>There is possibility to add that gold/trophy/en check in this list too for specific monsters.
    /// </para>
    /// </para>Monster can try to attack character only if character is in range and monster has higher power than the domain.
    /// </summary>
    public enum EUnitBehaviorPrimary {
		/// <summary>
		/// Listed from most to least likely to attack.
		/// </summary>
		Aggressive,
		/// <summary>
		/// A Neutral monster stays on its hex and attacks mainly when the domain is weak.
		/// </summary>
		Neutral,
		/// <summary>
		/// A Peaceful monster rarely attacks and does not move from its position.
		/// </summary>
		Peaceful,
	}
}
