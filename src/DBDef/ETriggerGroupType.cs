namespace DBDef {
   


    /// <summary>
    /// </para> Enum class for possible trigger type assigned to the Card.
    /// Determines in which situation the Path can be triggered.
    /// Never means that Path cannot be trigger by Card itself ( it might be triggered by other ways if it has 
    /// assigned some probability assigned or if it is a child of other path )
    /// </para>
    /// </para>Card knows how to map these types automatically, what must the character/game do to fulfill the assignment
    /// and display it to the player as hint e.g. Trigger: Combat - this card can me played during combat.
    /// </para>
    /// </para>Group type is special type, that can be assigned only to Idols and is checking if cards in idol radius has 
    /// the card.
    /// </summary>
    public enum ETriggerGroupType {
		/// <summary>
		/// A Never path is not started by the card itself, but it can still run by chance or as the
		/// child of another path.
		/// </summary>
		Never,
		Passive,
		/// <summary>
		/// Group values appear only on Idols and check the cards within the idol's radius.
		/// </summary>
		GroupPassive,
		/// <summary>
		/// EventTurnStart opens the range of world event groups that SkillManager keys by group;
		/// only groups after EventOnPlayerTurnInit and before COUNT are registered for triggering.
		/// </summary>
		EventTurnStart,
		EventOnPlayerTurnInit,
		OnMovement,
		GroupOnMovement,
		OnStartTurn,
		GroupOnStartTurn,
		OnEndTurn,
		GroupOnEndTurn,
		OnSezonEnd,
		GroupOnSezonEnd,
		OnYearEnd,
		GroupOnYearEnd,
		/// <summary>
		/// Ends the world event range; the challenge groups below are never registered by
		/// SkillManager.
		/// </summary>
		COUNT,
		/// <summary>
		/// Do values and On values come in pairs with the same stem, such as DoAttack and OnAttack;
		/// keep the pairs together.
		/// </summary>
		DoAttack,
		DoAlternateAttack,
		DoCast,
		DoCastInstant,
		OnAttack,
		OnAlternateAttack,
		OnCast,
		OnCastInstant,
		OnStartChallenge,
		OnEndChallenge,
		OnCardPlay,
		/// <summary>
		/// New triggers belong at the end, because values are numbered by position.
		/// </summary>
		OnDamage,
		/// <summary>
		/// Summoned cards skip groups from OnStartGame on, and groups from OnArmyCreated on must
		/// name a trigger script.
		/// </summary>
		OnStartGame,
		OnArmyCreated,
	}
}
