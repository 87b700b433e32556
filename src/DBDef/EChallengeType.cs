namespace DBDef {
   


    /// <summary>
    /// Enum class for possible challenge type.
    /// Each Challenge should have only 1 Type assigned form this Enum.
    /// </summary>
    public enum EChallengeType {
		/// <summary>
		/// Each challenge carries exactly one of these types.
		/// </summary>
		TypeMental,
		TypePhysical,
		TypeSpirit,
	}
}
