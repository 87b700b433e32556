/*
 * Defines a settlement: rarity, an event collection, a description, terrain model names, spawn
 * groups, default defenders and spawn terrains. Faction lists settlements for its small and big
 * villages. Four Set_ methods convert untyped lists into the four arrays, each named after its
 * Prototype key, and the casts resolve a settlement by Enum or string key. Spawn groups and
 * default defenders share the ScaledGroup type, so each pairs a Group with a scale range.
 */
namespace DBDef
{
    using System;
    using System.Collections.Generic;
    using Thea2.Common;

    public class Settlement : DBClass
    {
        [Prototype("Rarity", false, true)]
        public int rarity;
        [Prototype("EventsCollection", false, true)]
        public EventCollection eventsCollection;
        [Prototype("DescriptionInfo", false, true)]
        public DescriptionInfo descriptionInfo;
        [Prototype("TerrainModel", false, false)]
        public string[] terrainModels;
        [Prototype("SpawnGroup", false, false)]
        public ScaledGroup[] spawnGroups;
        [Prototype("DefaultDefender", false, false)]
        public ScaledGroup[] defaultDefenders;
        [Prototype("SpawnTerrain", false, false)]
        public SpawnTerrain[] spawnTerrains;

        public static explicit operator Settlement(Enum e)
        {
            return Globals.GetInstanceFromDB<Settlement>(e);
        }

        public static explicit operator Settlement(string e)
        {
            return Globals.GetInstanceFromDB<Settlement>(e);
        }

        /// <summary>
        /// Returns early on null or empty input and keeps terrainModels. Otherwise each item is
        /// cast with as string, so a non-string item becomes null.
        /// </summary>
        public void Set_TerrainModel(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.terrainModels = new string[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.terrainModels[i] = list[i] as string;
            }
        }

        /// <summary>
        /// Fills spawnGroups in list order, so 3 ScaledGroup items become spawnGroups[0] to
        /// spawnGroups[2]. An item of the wrong type gives null.
        /// </summary>
        public void Set_SpawnGroup(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.spawnGroups = new ScaledGroup[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.spawnGroups[i] = list[i] as ScaledGroup;
            }
        }

        /// <summary>
        /// Same pattern for defaultDefenders. An empty list does not clear an array that was set
        /// before.
        /// </summary>
        public void Set_DefaultDefender(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.defaultDefenders = new ScaledGroup[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.defaultDefenders[i] = list[i] as ScaledGroup;
            }
        }

        /// <summary>
        /// Same pattern for spawnTerrains, with SpawnTerrain items.
        /// </summary>
        public void Set_SpawnTerrain(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.spawnTerrains = new SpawnTerrain[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.spawnTerrains[i] = list[i] as SpawnTerrain;
            }
        }
    }
}
