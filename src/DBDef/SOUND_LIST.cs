/*
 * Names seven sound categories: effects, weather, main menu, world, and three card kinds.
 */
namespace DBDef
{
	public enum SOUND_LIST
	{
		SFX,
		WEATHER,
		MAINMENU,
		WORLD,
		CARD_PHYSICAL,
		CARD_MENTAL,
		CARD_SPIRIT
	}
}
