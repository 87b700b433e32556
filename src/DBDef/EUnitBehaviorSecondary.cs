namespace DBDef {
   


    /// <summary>
    /// </para> Enum class for possible behavioral category of Monsters.
    /// Secondary behavior category determines what monster will do in Neutral Hex.
    /// Behavior Secondary determines if monster will move after his combat turn.
    /// </para>
    /// </para>For Behavior Primary of type Aggressive it will be resolved as follows:
    /// Territorial - Monster will move back on Neutral Hex if it will not conquer players from it
    /// Nomadic - Monster will not move back on Neutral Hex if it will not conquer players from it
    /// Builders - Monster will place Structure on Domain Hex, this structure is random and depends
    /// on monster nature e.g. sea monster will build shipyard, cave monster will start building mine, land monsters
    /// 50/50 decide between herbalist hut and farm, demon monster will build witch hut
    /// </para>
    /// </para>For Behavior Primary of type Neutral:
    /// Its the same as above with exception that monster will not move back on Neutral Hex ever
    /// however it will still can build structure
    /// <para>
    /// </para>For Behavior Primary of type Peaceful:
    /// Monster will never move even if it will take over Domain, it can still build Structures though.
    public enum EUnitBehaviorSecondary {
		/// <summary>
		/// For an Aggressive monster that fails to drive players off a Neutral Hex, Territorial
		/// moves back to it and Nomadic does not.
		/// </summary>
		Territorial,
		Nomadic,
		/// <summary>
		/// Builders place a structure chosen by the monster's nature, such as a shipyard for sea
		/// monsters.
		/// </summary>
		Builders,
	}
}
