namespace DBDef {
   


    /// <summary>
    /// </para> Enum class for possible behavioral category of Monsters.
    /// Behavior Thirdiary determines if monster structure behavior and is not compatible
    /// with Secondary Territorial / Nomadic flags
    /// </para>
    /// </para>Behavior Primary of type Peaceful will never build anything other
    /// than the main structure.
    /// </para>
    /// </para>Peaceful of type Trophies will build Trophies regardless 
    /// of monster nature
    /// </para>
    /// </para>Peaceful of type Treasures will build Treasures regardless
    /// of monster nature
    /// </para>
    /// </para>Peaceful of type Blacksmiths will build Blacksmiths regardless
    /// of monster nature
    /// <para>
    /// </para></para>
    /// </para>Aggressive and Neutral of type Blacksmiths will build Blacksmiths for Nature
    /// Humanoid, otherwise it will act like Secondary Builder behavior
    /// <para>
    /// </para>Aggressive and Neutral of type Trophies will build Trophies for Nature
    /// Beast/Sea Beast,otherwise it will act like Secondary Builder behavior.
    /// <para>
    /// </para>Aggressive and Neutral of type Treasures will build Treasures
    /// for Nature Spirit/Mythical, otherwise it will act like Secondary Builder behavior.
    /// </summary>
    public enum EUnitBehaviorThirdiary {
		/// <summary>
		/// Does not work with the Secondary Territorial or Nomadic flags.
		/// </summary>
		Blacksmiths,
		/// <summary>
		/// Aggressive or Neutral monsters build treasures only for Spirit or Mythical natures, and
		/// otherwise act like Builders.
		/// </summary>
		Treasurers,
		/// <summary>
		/// Aggressive or Neutral monsters build trophies for Beast or Sea Beast natures; Peaceful
		/// monsters build them for any nature.
		/// </summary>
		Trophies,
	}
}
