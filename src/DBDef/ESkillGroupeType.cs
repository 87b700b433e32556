namespace DBDef {
   


    /// <summary>
    /// Enum class for possible speciality of entity. 
    /// Skill can be assigned to character or group ( affecting all domain members ).
    /// </summary>
    public enum ESkillGroupeType {
		/// <summary>
		/// A Group skill applies to every domain member, while a Character skill applies to one
		/// character.
		/// </summary>
		Character,
		Group,
	}
}
