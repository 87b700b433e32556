namespace Thea2.Common
{
	/// <summary>
	/// Turn calendar shared by server and client. A day has TURNS_IN_DAY turns: the first
	/// TURNS_IN_HALF_DAY are daytime, and it splits into six parts of TURNS_IN_DAY_PERIOD turns,
	/// one per GameplayUtils.DayCycle value (Morning .. Dawn).
	/// </summary>
	public static class NetTurnData
	{
		public const int TURNS_IN_DAY = 18;
		public const int TURNS_IN_HALF_DAY = TURNS_IN_DAY / 2;
		public const int TURNS_IN_DAY_PERIOD = TURNS_IN_DAY / (int)GameplayUtils.DayCycle.MAX;
	}
}
