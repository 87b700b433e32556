/*
 * Declares skill enums: activator blocks as power-of-two bit values, plus fixed numeric ranks and
 * weights.
 */
namespace Thea2.Common
{
	public enum EActivatorBlocks
	{
		Gray = 1,
		Essence = 2,
		Ancient = 4,
		TrueDamage = 8,
		PoisonDamage = 16,
		AOE = 32,
		LifeLeech = 64,
		ShieldLeech = 128,
		Additive = 512
	}

	public enum ESkillRank
	{
		Gray = 9,
		Essence = 24,
		Ancient = 44
	}

	public enum ESkillWeight
	{
		Light = 100,
		Heavy = 160,
		Shield = 135,
		Robes = 110,
		MediumArmours = 175,
		HeavyArmours = 250
	}
}
