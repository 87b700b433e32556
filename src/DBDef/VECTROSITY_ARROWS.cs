/*
 * Declares one arrow style as an enum with a single member.
 */
namespace DBDef
{
	public enum VECTROSITY_ARROWS
	{
	   ARROW_1
	}
}
