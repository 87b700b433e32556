/*
 * Lists seven weather kinds, numbered implicitly from WIND as zero to DARKNESS as six.
 */
namespace DBDef
{
	public enum WEATHER
	{
		WIND,
		RAIN,
		SNOW,
		SNOW_STORM,
		SUNNY_DAY,
		SCORCH,
		DARKNESS
	}
}
