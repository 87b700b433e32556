namespace DBDef {

    /// <summary>
    /// Bits of a subskill's "ProceduralFlags" attribute (NetSkill.Flags holds the same integer).
    /// Callers test a bit with (flags &amp; (int)ESkillFlags.X) &gt; 0.
    /// </summary>
    [System.Flags]
    public enum ESkillFlags {
		/// <summary>
		/// The subskill's damage gets an additive part (DamageNormalToAdditive of its base damage)
		/// on top of the part scaled by the main attribute.
		/// </summary>
		IsAdditive = 1,
	}
}
