namespace DBDef
{
/// <summary>
/// Generated key enum for the Subrace records ("SUBRACE-X" in the database, reached through
/// SUBRACE.X). Only the names the code uses are listed. Values are positional, so append new
/// names at the end.
/// </summary>
public enum SUBRACE { HUM_TEST, HUM_BANDIT_CAP_BEAR, RAT }
}
