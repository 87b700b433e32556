/*
 * Names four spell recipes, one lightning spell and three kinds of summoning.
 */
namespace DBDef
{
	public enum SPELL_RECIPE
	{
		LIGHTNING_SPELL,
		SUMMON_DEMON,
		SUMMON_WILD_BEAST,
		SUMMON_UNLIVING
	}
}
