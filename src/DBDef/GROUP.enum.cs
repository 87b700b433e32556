namespace DBDef
{
/// <summary>
/// Generated key enum for the Group records: the record named "GROUP-X" in the database is
/// reached through GROUP.X (DBHelpers.enumTypes maps "GROUP" here). Only the names the code uses
/// are listed; a record whose name is missing here is still loaded but cannot be reached by enum.
/// Values are positional, so append new names at the end.
/// </summary>
public enum GROUP { TUT_WARRIOR_YANEK, TUT_HUM_CHILD, TUT_DWARF, RATS_1P_1M_1S, WOLVES_STARVING_2P_1M_0S, SPIDERS_2P_1M_0S, LIGHT_2P_2M_2S, WOLVES_3P_1M_0S, UNLI_MIX_3P_1M_1S, HORDE_RATS_3P_3M_3S, LIGHT_3P_3M_3S, GHOST_3P_4M_5S, HUMS_4P_2M_2S, HORDE_SPIDERS_4P_3M_1S, CORPSE_4P_3M_3S, UNLI_MIX_4P_2M_3S, LIGHT_4P_4M_4S, SKELETON_MIX_5P_3M_3S, WRAITH_5P_4M_5S, LIGHT_5P_5M_5S, BABA_YAGA_5P_6M_7S, STRIGA_MASTER_6P_6M_7S, HORDE_ORC_SKELETON_7P_3M_4S, LIGHT_7P_7M_7S }
}
