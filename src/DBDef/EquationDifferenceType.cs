/*
 * Result of comparing two values: equal, over, or under.
 */
namespace DBDef {
   


    public enum EquationDifferenceType {
		EqualType,
		OverType,
		UnderType,
	}
}
