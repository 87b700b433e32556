/*
 * Runs the server's enemy phase of a turn as a state. On entry it records player groups per biome
 * and the hexes players can see, then clears stale expeditions and spawns faction groups, rogue
 * nests, roaming rogues, ruins and seasonal hordes. Each spawn or cleanup step reports whether it
 * changed the map, and any one change is enough to broadcast the visible groups to all players.
 * The per-biome player lists and the visible-hex set are filled first because the nest and ruin
 * steps read them. Movement then runs as a coroutine that waits on the movement job system and on
 * pending adventure events, and finally raises a flag that UpdateState turns into opening the
 * player turn.
 */
using System.Collections;
using System.Collections.Generic;
using JalveRa;
using PrinoVio;
using Thea2.Common;
using Thea2.Server;
using Unity.Collections;
using UnityEngine;

namespace Thea2.Server
{
    /// <summary>
    /// A state of the server turn manager. Starting performs the whole enemy phase as a coroutine,
    /// and UpdateState hands over to SMTM_PlayerTurn once that coroutine has set turnEnd.
    /// </summary>
    public class SMTM_EnemyTurn : State
    {
        /// <summary>
        /// Valid player groups keyed by the world biome whose area cells contain their position.
        /// Starting refills it for every biome, so a biome with no players maps to an empty list
        /// rather than being absent. Rogue nest and ruin spawning skip biomes whose list is empty.
        /// </summary>
        private Dictionary<Biome, List<Group>> plaerGroupsPerBiome = new Dictionary<Biome, List<Group>>();

        /// <summary>
        /// Lazily built cache from a terrain definition to the settlement definitions allowed to
        /// spawn on it. It is static, so GetSettlemetForTerrain builds it once and every instance
        /// shares it.
        /// </summary>
        private static Dictionary<DBDef.Terrain, List<DBDef.Settlement>> perTerrainSettlements;

        /// <summary>
        /// Union of the hexes within view of any valid player group, filled by
        /// FindHexesVisibleByPlayers. Nest spawning rejects any cell in this set.
        /// </summary>
        private HashSet<Vector3i> playerVisibleHexes = new HashSet<Vector3i>();

        /// <summary>
        /// Set at the end of MoveExpeditions and consumed by UpdateState to switch to the player
        /// turn.
        /// </summary>
        private bool turnEnd;        

        public SMTM_EnemyTurn()
        {

        }

        public override IEnumerator Starting()
        {
            // Base start-up runs to completion before any enemy processing, because this yield
            // waits on it.
            yield return base.Starting();

            // Every biome gets an entry, even an empty list, which SpawnRuins relies on when it
            // checks for biomes without players.
            foreach(Biome biome in World.worldBiomes)
            {
                List<Group> list = GameInstance.Get().GetValidPlayerGroups().FindAll((Group o) => biome.biomeAreaCells.ContainsKey(o.position));
                plaerGroupsPerBiome[biome] = list;
            }

            NOGameplayPlayersStatus noPlayerStatus = NOGameplayPlayersStatus.Create();
            PhotonManager.SendToAllPlayers(noPlayerStatus);

            Debug.Log("-= Enemy Turn =-");

            // Must run before SpawnRogueNests, which reads playerVisibleHexes to keep new nests
            // out of sight.
            FindHexesVisibleByPlayers();            

            // The compound |= evaluates every step, unlike ||, so a change reported by an early
            // step does not skip the later spawns.
            bool anyChanges = false;

            anyChanges |= ClearAbandonedExpeditions();
            anyChanges |= SpawnFactionGroups();
            anyChanges |= SpawnRogueNests();            
            anyChanges |= SpawnRogueNestGroups();
            anyChanges |= SpawnRogueFreeGroups();
            anyChanges |= SpawnRuins();
            anyChanges |= SpawnSwarmGroups();

            // A single broadcast of all visible groups covers any number of changes. When nothing
            // changed, nothing is sent.
            if (anyChanges)
            {                
                List<ClientGroup> visibleGroups = GameInstance.Get().GetVisibleGroups();
                NOVisibleMapGroups nOVisibleMapGroups = new NOVisibleMapGroups();
                nOVisibleMapGroups.AddGroups(visibleGroups);
                PhotonManager.SendToAllPlayers(nOVisibleMapGroups);
            }

            // MoveExpeditions sets turnEnd itself, so by the time this yield returns the switch to
            // the player turn is already pending.
            yield return MoveExpeditions();

            Debug.Log("-= Enemy Turn End =-");
        }

        public override void UpdateState()
        {
            base.UpdateState();
            // turnEnd is cleared before OpenState so that a later update of this state cannot open
            // the player turn a second time.
            if (turnEnd)
            {
                turnEnd = false;
                ServerManager.GetTurnManager().OpenState<SMTM_PlayerTurn>(true, null);
                return;
            }
        }

        /// <summary>
        /// The visible radius for each group is its viewRadius plus the terrain view bonus at its
        /// hex, raised to at least 1. For example, viewRadius 3 with a bonus of -5 gives -2, which
        /// is raised to 1.
        /// </summary>
        private void FindHexesVisibleByPlayers()
        {
            foreach (Group playerGroup in GameInstance.Get().GetValidPlayerGroups())
            {
                // Called before viewRadius is read below.
                playerGroup.EnsureAttributes();
                int viewBonusAt = DataCell.GetViewBonusAt(playerGroup.position);
                playerVisibleHexes.UnionWith(GroupUtils.GetVisibilityArea(playerGroup.position, Mathf.Max(1, playerGroup.viewRadius.ToInt() + viewBonusAt)));
            }
        }

        /// <summary>
        /// Queues one movement job per expedition of each biome faction, waits for the job system
        /// to finish, then sends each group along the path its job produced. Movement distance
        /// depends on the faction's loyalty tag value and, for hostile factions, on night and
        /// winter. After moving, it waits until AdventureManager has no event owners before setting
        /// turnEnd.
        /// </summary>
        private IEnumerator MoveExpeditions()
        {
            List<Group> players = GameInstance.Get().GetValidPlayerGroups();
            // Only player groups with at least one character are passed to the movement jobs. The
            // list uses Allocator.Persistent, so it has to be released with Destroy once the jobs
            // are done with it.
            MHJList<Vector3i> playerPos = new MHJList<Vector3i>(players.Count, Allocator.Persistent, false, NativeArrayOptions.ClearMemory);
            foreach(Group pGroup in players)
            {
                if(pGroup.characters != null && pGroup.characters.Count > 0)
                {
                    playerPos.Add(pGroup.position);
                }

            }

            Dictionary<Group, MovementJob> jobsPerGroup = new Dictionary<Group, MovementJob>();

            // Every expedition has its movement points reset to 5 each enemy turn.
            FInt fMp = new FInt(5);

            bool isNight = GameInstance.Get().sharedAttributes.Contains(DBDef.TAG.NIGHT);
            DBDef.Tag season = GameplayUtils.CalculateSeasonServer();
            // Here only winter counts as aggressive, while the rogue spawn steps also treat autumn
            // as aggressive.
            bool aggresiveSeason = season == DBDef.TAG.WINTER;

            foreach (Biome biome in World.worldBiomes)
            {
                if (biome.factions == null)
                {
                    continue;
                }

                foreach (EntityReference<Faction> entityRef in biome.factions)
                {
                    if (entityRef.Get().expeditions == null)
                    {
                        continue;
                    }
                    DBDef.Tag loyaltyTag = entityRef.Get().source.Get().loyaltyTag;
                    FInt loyaltyTagValue = GameInstance.Get().sharedAttributes.GetBase(loyaltyTag);
                    // distanceToMove stays 0 for a loyalty of 50 or more. Random.Range with ints
                    // excludes the upper bound: at loyalty 0 or below it rolls 0 to 4 at night or
                    // in winter and -1 to 3 otherwise, and between 0 and 50 it rolls -1 or 0.
                    // Negative rolls are clamped to 0 below, so the -1 to 3 range yields 0 twice
                    // as often as any other value, and the middle band always yields 0.
                    int distanceToMove = 0;
                    if ( loyaltyTagValue <= 0)
                    {
                        if(isNight || aggresiveSeason)
                        {
                            distanceToMove = UnityEngine.Random.Range(0, 5);
                        }
                        else
                        {
                            distanceToMove = UnityEngine.Random.Range(-1, 4);
                        }                        
                    }
                    else if( loyaltyTagValue < 50 )
                    {
                        distanceToMove = UnityEngine.Random.Range(-1, 1);
                    }

                    if(distanceToMove < 0)
                    {
                        distanceToMove = 0;
                    }

                    foreach (EntityReference<Group> groupRef in entityRef.Get().expeditions)
                    {
                        // Both mp and currentMp are set, so the group starts its move with the
                        // full 5 points.
                        groupRef.Get().mp = fMp;
                        groupRef.Get().currentMp = fMp;

                        MovementJob mJ = null;
                        // An expedition whose parentSpawner id resolves to a live Group gets a job
                        // that starts from the spawner's position, with its own position as the
                        // second point. Otherwise, or if the lookup fails, both points are its own
                        // position.
                        if(groupRef.Get().parentSpawner > 0)
                        {
                            Group parent = EntityManager.Get( groupRef.Get().parentSpawner, false) as Group;
                            if( parent != null)
                            {
                                mJ = MovementJobSystem.MoveGroup(parent.position, groupRef.Get().position, playerPos, distanceToMove);
                            }
                        }

                        if(mJ == null)
                        {
                            mJ = MovementJobSystem.MoveGroup(groupRef.Get().position, groupRef.Get().position, playerPos, distanceToMove);
                        }

                        // Jobs are keyed by group so that their results can be matched back after
                        // the job system finishes.
                        jobsPerGroup[(Group)groupRef] = mJ;
                    }
                }
            }

            // Results are read only after IsWorking turns false, with one frame between checks.
            while (MovementJobSystem.IsWorking())
            {
                yield return null;
            }

            foreach(KeyValuePair<Group, MovementJob> kvp in jobsPerGroup)
            {
                if(kvp.Value == null)
                {
                    Debug.LogWarning("Enemy turn Movement value is non-existing");
                    continue;
                }

                // A null buffer leaves the group where it is. Otherwise the path array is copied
                // into a list for TravelPath.
                Vector3i[] result = kvp.Value.bufferArea.Get();
                if ( result != null)
                {                    
                    List<Vector3i> list = new List<Vector3i>(result);

                    kvp.Key.TravelPath(list);
                }
            }

            // The job system is cleared and the native player-position list is destroyed only
            // after all results have been consumed, because the jobs were handed playerPos.
            MovementJobSystem.Clear();
            playerPos.Destroy();

            // turnEnd is raised only once no adventure event has an owner, so UpdateState does not
            // leave this state while any are outstanding.
            while(AdventureManager.eventOwners.Count > 0)
            {
                yield return null;
            }

            turnEnd = true;
        }

        /// <summary>
        /// Tops up each biome faction that owns settlements until its expedition count reaches a
        /// resourcePower derived from its settlement count, and returns whether any group spawned.
        /// Factions without settlements are skipped, and a missing expedition list is created
        /// before counting.
        /// </summary>
        private bool SpawnFactionGroups()
        {
            bool changes = false;            

            foreach (Biome biome in World.worldBiomes)
            {
                if(biome.factions == null)
                {
                    continue;
                }

                foreach(EntityReference<Faction> f in biome.factions)
                {
                    if(f.Get().settlements == null || f.Get().settlements.Count < 1)
                    {
                        continue;
                    }

                    if(f.Get().expeditions == null)
                    {
                        f.Get().expeditions = new List<EntityReference<Group>>();
                    }                    

                    if(f.Get().neutralFaction)
                    {                        
                        // Neutral factions get 1.5 power per settlement. With 3 settlements the
                        // power is 4.5, so with 2 expeditions the loop tries i = 2, 3 and 4. The
                        // break after the first successful spawn caps a neutral faction at one new
                        // group per turn.
                        f.Get().resourcePower = new FInt(f.Get().settlements.Count * 1.5f);                        

                        for(int i = f.Get().expeditions.Count; i < f.Get().resourcePower; ++i)
                        {                                        
                            int randomSettlementCheck = UnityEngine.Random.Range(0, f.Get().settlements.Count);
                            EntityReference<Group> groupRef = f.Get().settlements[randomSettlementCheck];
                            DBDef.Settlement settlement = (DBDef.Settlement)groupRef.Get().sourceGroup;
                            // Only settlements listing more than one spawn group are used. A
                            // settlement with exactly one is passed over, and that attempt is
                            // spent.
                            if( settlement != null && settlement.spawnGroups != null && settlement.spawnGroups.Length > 1)
                            {
                                // SelectByDiff chooses from the settlement's spawn groups using
                                // the settlement's position. A null pick spends the attempt.
                                DBDef.Group random = Group.SelectByDiff(groupRef.Get().position, settlement.spawnGroups);
                                if(random != null)
                                {
                                    if(f.Get().SpawnGroup(groupRef.Get(), random))
                                    {
                                        changes = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Other factions get 2 power per settlement and keep spawning without a
                        // break. With 3 settlements the power is 6, so 4 existing expeditions
                        // allow two attempts, each at a random settlement.
                        f.Get().resourcePower = new FInt(f.Get().settlements.Count * 2);

                        for (int i = f.Get().expeditions.Count; i < f.Get().resourcePower; ++i)
                        {
                            int randomSettlementCheck = UnityEngine.Random.Range(0, f.Get().settlements.Count);
                            if (f.Get().SpawnGroup((Group)f.Get().settlements[randomSettlementCheck], true))
                            {                                
                                changes = true;
                            }
                        }
                    }
                    
                }
            }

            return changes;
        }
                
        /// <summary>
        /// For each biome holding player groups, this may add up to two nests to the biome's first
        /// neutral faction. That happens only while the combined settlement count of the neutral
        /// factions is below a target scaled from land area and the rogue spawn difficulty setting.
        /// A candidate cell must be a non-sea biome cell out of player sight that passes
        /// ValidForGroupSpawn, and a nest needs a default defender group matching the cell's
        /// difficulty.
        /// </summary>
        private bool SpawnRogueNests() // per biome based
        {
            bool changes = false;

            bool isNight = GameInstance.Get().sharedAttributes.GetBase(DBDef.TAG.NIGHT) > FInt.ZERO;
            DBDef.Tag season = GameplayUtils.CalculateSeasonServer();
            bool aggresiveSeason = season == DBDef.TAG.AUTUMN || season == DBDef.TAG.WINTER;

            foreach(KeyValuePair<Biome, List<Group>> kvp in plaerGroupsPerBiome)
            {
                if(kvp.Value == null || kvp.Value.Count < 1)
                {
                    continue;
                }
                Biome biome = kvp.Key;

                if(biome.factions == null)
                {
                    continue;
                }

                // Random.Range with floats includes both ends, so the biome proceeds with about a
                // 40% chance at night or in autumn and winter, and about 15% otherwise.
                if (UnityEngine.Random.Range(0, 1f ) > (  (isNight || aggresiveSeason) ? 0.4f : 0.15f ) )
                {
                    continue;
                }

                List<Group> playerGroups = kvp.Value;

                if( playerGroups == null || playerGroups.Count < 1 )
                {
                    continue;
                }

                // The target nest count is land times the UI_ROGUE_SPAWN setting over 10000,
                // rounded. For example, 2000 land with a setting of 10 gives 20000 / 10000 = 2
                // nests.
                float nestPerBiomeLand = biome.landAmount * (float)NOGameDifficultySettings.GetInt("UI_ROGUE_SPAWN");

                int minNests = Mathf.RoundToInt(nestPerBiomeLand / 10000);

                int curNestCount = 0;

                Faction faction = null;
                // Nests are counted across all neutral factions of the biome, but new ones go to
                // the first neutral faction found.
                foreach(EntityReference<Faction> fRef in biome.factions)
                {
                    if(fRef.Get().neutralFaction)
                    {
                        if(faction == null)
                        {
                            faction = fRef.Get();
                        }

                        if(fRef.Get().settlements != null)
                        {
                            curNestCount += fRef.Get().settlements.Count;
                        }
                    }
                }

                if(faction == null)
                {
                    continue;
                }
                
                if(minNests <= curNestCount)
                {
                    continue;
                }

                // Sea cells are filtered out once per biome, so every attempt picks land.
                List<DataCell> cachedLand = new List<DataCell>(biome.biomeAreaCells.Values);
                cachedLand = cachedLand.FindAll((DataCell o) => !o.dataCellTerrainInfo.sea);
                List<DBDef.Settlement> settlementDB = Globals.GetTypeFromDB<DBDef.Settlement>();

                // Each outer pass makes up to 10 cell attempts and stops at its first placed nest,
                // so one biome can gain at most two nests per turn. The target count is not
                // rechecked between passes.
                for ( int j = 0; j < 2; ++j) // rotations per biome ( in all of these attempts, spawn will only happen if settlements exist )
                {
                    for (int i = 0; i < 10; ++i) // loop per settlement
                    {
                        int randomCellIndex = UnityEngine.Random.Range(0, cachedLand.Count);
                        DataCell cell = cachedLand[randomCellIndex];

                        if (playerVisibleHexes.Contains(cell.position))
                        {
                            continue;
                        }

                        if (!GameInstance.ValidForGroupSpawn(faction, cell.position, true))
                        {
                            continue;
                        }

                        // get all available nests per terrain type
                        if(cell.dataCellTerrainInfo == null || cell.dataCellTerrainInfo.terrainInfo == null || cell.dataCellTerrainInfo.terrainInfo.terrainData == null)
                        {
                            continue;
                        }

                        // Settlement candidates come from the cached per-terrain table for the
                        // cell's terrain definition.
                        List<DBDef.Settlement> settlementsAvaliable = GetSettlemetForTerrain(cell.dataCellTerrainInfo.terrainInfo.terrainData);

                        if(settlementsAvaliable == null || settlementsAvaliable.Count < 1)
                        {
                            continue;
                        }

                        // The difficulty window is the hex difficulty plus one and the two levels
                        // below it. A hex difficulty of 2 gives dif 3, so a defender group matches
                        // when its physical, mental and spirit challenge levels all lie in 1 to 3.
                        int dif = World.GetDifficulty(cell.position) + 1;

                        int randomTerrInd = UnityEngine.Random.Range(0, settlementsAvaliable.Count);
                        
                        bool foundNest = false;
                        for (int r = 0; r < settlementsAvaliable.Count; ++r)
                        {
                            // The search starts at a random settlement and wraps around, so every
                            // candidate is tried once. With 4 candidates and a start of 2, the
                            // order is 2, 3, 0, 1.
                            int settlementIndex = (randomTerrInd + r) % settlementsAvaliable.Count;
                            // Settlements without default defenders can never match and are
                            // skipped.
                            if(settlementsAvaliable[settlementIndex].defaultDefenders == null || settlementsAvaliable[settlementIndex].defaultDefenders.Length < 1)
                            {
                                continue;
                            }

                            bool avaliableGroup = false;

                            foreach(DBDef.ScaledGroup sGroup  in settlementsAvaliable[ settlementIndex ].defaultDefenders)
                            {
                                DBDef.Group group = sGroup.group;
                                if(group.challengeLvl.physical <= dif && group.challengeLvl.physical >= dif - 2)
                                {
                                    if (group.challengeLvl.mental <= dif && group.challengeLvl.mental >= dif - 2)
                                    {
                                        if (group.challengeLvl.spirit <= dif && group.challengeLvl.spirit >= dif - 2 )
                                        {
                                            // we have a match
                                            avaliableGroup = true;
                                            break;
                                        }
                                    }
                                }
                            }

                            if(!avaliableGroup)
                            {
                                continue;
                            }
                            
                            // A single matching defender group is enough to accept the settlement,
                            // which is then added at the cell.
                            faction.AddCustomSettlement(settlementsAvaliable[settlementIndex], cell.position);

                            foundNest = true;
                            changes = true;
                            break;
                        }

                        // A cell whose terrain offers no settlement with a matching defender logs
                        // a warning, and the pass moves on to another random cell.
                        if(!foundNest)
                        {
                            Debug.LogWarning("No nest settlements available for difficulty "+dif + " in biome "+ biome.source.dbName + "at terrain "+ cell.dataCellTerrainInfo.terrainInfo.terrainData.dbName );
                            continue;
                        }
                        break;
                    }
                }
            }

            return changes;
        }

        private bool SpawnRogueNestGroups()
        {
            bool changes = false;

            return changes;
        }

        /// <summary>
        /// Places roaming groups of the local neutral faction near each valid player group, based
        /// on how many neutral expeditions already wander within range of that player. Positions of
        /// neutral expeditions in every biome are gathered first, so groups in a neighbouring biome
        /// still count toward a player's nearby total.
        /// </summary>
        private bool SpawnRogueFreeGroups()
        {
            List<Vector3i> neutralFactionPositions = new List<Vector3i>();

            int maxDistanceFromPlayer = 8;
            bool isNight = GameInstance.Get().sharedAttributes.GetBase(DBDef.TAG.NIGHT) > FInt.ZERO;
            DBDef.Tag season = GameplayUtils.CalculateSeasonServer();
            bool aggresiveSeason = season == DBDef.TAG.AUTUMN || season == DBDef.TAG.WINTER;
            int maxPlayerAllowanceModifier = 10;

            // maxSpawn caps the number of nearby neutral groups per player: 5 at night or in
            // autumn and winter, otherwise 3. maxPlayerAllowanceModifier separately caps the
            // faction's total expeditions at 10.
            int maxSpawn = aggresiveSeason || isNight ? 5 : 3;

            List<DBDef.Biome> biomeDBs = Globals.GetTypeFromDB<DBDef.Biome>();

            foreach (Biome biome in World.worldBiomes)
            {                
                DBDef.Biome biomeDB = biomeDBs.Find((DBDef.Biome o) => o.name == biome.theme.name);

                if (biome.factions == null)
                {
                    continue;
                }

                foreach (EntityReference<Faction> entRef in biome.factions)
                {
                    if (!entRef.Get().neutralFaction)
                    {
                        continue;
                    }

                    if (entRef.Get().expeditions == null)
                    {
                        continue;
                    }

                    foreach (EntityReference<Group> gRef in entRef.Get().expeditions)
                    {
                        neutralFactionPositions.Add(gRef.Get().position);
                    }
                }
            }

            List<Group> players = GameInstance.Get().GetValidPlayerGroups();
            int abort = 0;
            foreach (Group pGroup in players)
            {
                // nearPlayerRange is viewRadius plus one, at least 1, and distanceMax adds 8 to
                // it, so viewRadius 4 gives 5 and 13. Both the nearby count and the GetRange call
                // below use these bounds.
                int nearPlayerRange = Mathf.Max(1, pGroup.viewRadius.ToInt() + 1);
                int distanceMax = nearPlayerRange + maxDistanceFromPlayer;

                int currentGroupCount = 0;

                // A player off land, or in a biome without rogue factions or a faction list, gets
                // no spawns.
                DataCell cell = World.GetIfLand(pGroup.position);
                if (cell == null)
                {
                    continue;
                }

                if (cell.biome.source.factionsRogue == null || cell.biome.source.factionsRogue.Length < 1 || cell.biome.factions == null)
                {
                    continue;
                }

                foreach (Vector3i vector3i in neutralFactionPositions)
                {
                    if (HexCoordinates.HexDistance(pGroup.position, vector3i) <= distanceMax)
                    {
                        currentGroupCount++;
                    }
                }

                // The first neutral faction of the player's biome receives the spawn. If there is
                // none, this player is skipped.
                Faction faction = (Faction)cell.biome.factions.Find((EntityReference<Faction> o) => o.Get().neutralFaction);

                if (faction == null)
                {
                    continue;
                }

                if (faction.expeditions == null)
                {
                    faction.expeditions = new List<EntityReference<Group>>();
                }

                List<Vector3i> list = HexNeighbors.GetRange(pGroup.position, distanceMax, nearPlayerRange);

                // The loop body runs at most once, because i starts at currentGroupCount and must
                // stay below currentGroupCount + 1. It runs only if fewer than maxSpawn neutral
                // groups are near and the faction has fewer than 10 expeditions. For example, 2
                // nearby groups with maxSpawn 3 give one attempt, and 3 nearby give none.
                for (int i = currentGroupCount; i < currentGroupCount + 1 && (i < maxSpawn && faction.expeditions.Count < maxPlayerAllowanceModifier); ++i)
                {
                    // A single random cell from the range is tried. If it is sea or fails
                    // ValidForGroupSpawn, nothing spawns for this player this turn.
                    int index = UnityEngine.Random.Range(0, list.Count);
                    DataCell cell2 =  World.GetIfLand(list[index]);

                    if (cell2 != null && GameInstance.ValidForGroupSpawn(faction, cell2.position, true))
                    {
                        faction.SpawnGroup(cell2.position);
                        abort++;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Adds up to three ruin settlements per biome per turn, bounded by a per-biome maximum of
        /// one ruin per 80 land. Only biomes that define settlements and do not have an empty
        /// player list take part. Each ruin is built from a random settlement definition of the
        /// biome at a random land cell that passes ValidForSettlementSpawn.
        /// </summary>
        private bool SpawnRuins()
        {
            bool changes = false;

            // Existing ruins are found among enemy settlements once, then split up by the biome of
            // their hex.
            List<Group> ruins = GameInstance.Get().GetEnemySettlements().FindAll(o => o.ruins);

            foreach (Biome biome in World.worldBiomes)
            {                
                if(biome.source.settlements == null || biome.source.settlements.Length == 0)
                {
                    continue;
                }

                if(plaerGroupsPerBiome.ContainsKey(biome) && plaerGroupsPerBiome[biome].Count == 0)
                {
                    continue;
                }

                List<Group> currentBiomeRuins = ruins.FindAll(o => World.GetHex(o.position) != null && World.GetHex(o.position).biome == biome);
                int currentRuins = currentBiomeRuins.Count;

                int gDif = NOGameDifficultySettings.GetInt("UI_RUINS");

                // Integer division: 400 land gives a maximum of 5, and with 3 ruins already
                // present spawnsToTriple is min(3, 2) = 2. When the biome is at or over its
                // maximum, the value is zero or negative and the loop does nothing.
                int maxForBiome = biome.landAmount / 80;
                int spawnsToTriple = Mathf.Min(3, maxForBiome - currentRuins);

                for (int i = 0; i < spawnsToTriple; ++i)
                {
                    // Each ruin gets up to 10 random cells. The first valid cell ends the attempt,
                    // and a failed factory call abandons this ruin without trying more cells.
                    for (int j = 0; j < 10; ++j)
                    {
                        List<DataCell> cells = biome.GetBiomeLand();

                        int randomCellIndex = UnityEngine.Random.Range(0, cells.Count);
                        DataCell dataCell = cells[randomCellIndex];

                        if(!GameInstance.ValidForSettlementSpawn(dataCell.position))
                        {
                            continue;
                        }

                        int randomSettlementIndex = UnityEngine.Random.Range(0, biome.source.settlements.Length);
                        DBDef.Settlement settlement = biome.source.settlements[randomSettlementIndex];

                        // The ruin is built with the UI_RUINS difficulty setting, then flagged
                        // with ruins so that later turns count it among the biome's ruins.
                        Group ruin = Group.FactoryFromDBGroup(settlement, -1, dataCell.position, gDif, false, true);

                        if(ruin == null)
                        {
                            break;
                        }

                        ruin.ruins = true;
                        changes = true;
                        break;
                    }                    
                }
            }

            return changes;
        }

        /// <summary>
        /// On first use, builds for every terrain definition the list of settlement definitions
        /// whose spawnTerrains name that terrain. Because of the break, a settlement naming the
        /// same terrain twice is added only once. The table is static and never rebuilt, so later
        /// calls only index it.
        /// </summary>
        private List<DBDef.Settlement> GetSettlemetForTerrain(DBDef.Terrain terrain)
        {
            if(perTerrainSettlements == null)
            {
                perTerrainSettlements = new Dictionary<DBDef.Terrain, List<DBDef.Settlement>>();

                List<DBDef.Terrain> terrains = Globals.GetTypeFromDB<DBDef.Terrain>();
                List<DBDef.Settlement> settlements = Globals.GetTypeFromDB<DBDef.Settlement>();

                foreach (DBDef.Terrain ter in terrains )
                {
                    List<DBDef.Settlement> spawnSettlementsForTerrain = new List<DBDef.Settlement>();

                    foreach ( DBDef.Settlement settlement in settlements)
                    {                        
                        if(settlement.spawnTerrains == null)
                        {
                            continue;
                        }

                        foreach(DBDef.SpawnTerrain sTerr in settlement.spawnTerrains)
                        {
                            if(sTerr.terrain != ter)
                            {
                                continue;
                            }

                            spawnSettlementsForTerrain.Add(settlement);
                            break;
                        }
                    }

                    perTerrainSettlements[ter] = spawnSettlementsForTerrain;
                }
            }

            return perTerrainSettlements[terrain];
        }

        /// <summary>
        /// Ages and destroys empty player expeditions and enemy expeditions far from players, using
        /// each group's removalCounter as a turn count. It returns true only if a group was
        /// destroyed; counter increments alone do not count as a change.
        /// </summary>
        private bool ClearAbandonedExpeditions()
        {
            // Player expeditions qualify when they are not settlements and have no characters. The
            // counter rises once per enemy turn, and the group is destroyed once it is above 9: a
            // counter starting at 0 reaches 10 after ten turns, and the group is destroyed on the
            // eleventh.
            List<Group> expeditions = GameInstance.Get().GetPlayerExpeditions().FindAll((Group o) => !o.settlement && ( o.characters == null || o.characters.Count < 1 ) );

            bool changes = false;
            foreach( Group group in expeditions )
            {
                if(group.removalCounter > 9)
                {
                    changes = true;
                    group.Destroy();
                }
                else
                {
                    group.removalCounter++;
                }
            }

            // Built from GetPlayerGroups rather than GetValidPlayerGroups.
            HashSet<Biome> playerBiomesSet = new HashSet<Biome>();

            foreach( Group player in GameInstance.Get().GetPlayerGroups())
            {
                DataCell dataCell = World.GetHex(player.position);
                if(dataCell == null)
                {
                    continue;
                }

                playerBiomesSet.Add(dataCell.biome);
            }

            List<Group> enemyExpeditions = GameInstance.Get().GetEnemyExpeditions();

            // An enemy expedition ages each turn it sits on a missing hex or in a biome with no
            // player group, and is destroyed once its counter is above 8. This method never lowers
            // the counter when players return to its biome.
            foreach( Group expedition in enemyExpeditions )
            {
                if(expedition.removalCounter > 8)
                {
                    changes = true;
                    expedition.Destroy();
                    continue;
                }

                DataCell dataCell = World.GetHex(expedition.position);

                if(dataCell == null)
                {
                    expedition.removalCounter++;
                    continue;
                }

                if(!playerBiomesSet.Contains(dataCell.biome))
                {
                    expedition.removalCounter++;
                }
            }

            return changes;
        }

        /// <summary>
        /// With a 5% chance per turn, and only in autumn or winter, picks one horde group
        /// definition from world difficulty and a random roll and tries to place it near random
        /// player groups. It makes two attempts per player plus one. It gives up when more than
        /// three ownerless enemy expeditions already exist, and returns true whenever placement is
        /// attempted, whether or not anything spawned.
        /// </summary>
        private bool SpawnSwarmGroups()
        {
            float percChange = UnityEngine.Random.Range(0, 1.0f);

            if (percChange > 0.05f)
            {
                return false;
            }

            List<Group> rogueSwarmCandidates = GameInstance.Get().GetEnemyExpeditions().FindAll(o => o.factionOwner == null || o.factionOwner.Get() == null);

            if(rogueSwarmCandidates.Count > 3)
            {
                return false;
            }


            // The season here comes from the turn index, while the other steps use
            // CalculateSeasonServer.
            DBDef.Tag tag = GameplayUtils.CalculateSeason(ServerManager.GetTurnManager().tunrIndex);
            // Horde targets are concrete player groups that have characters.
            List<Group> playerGroups = GameInstance.Get().GetPlayerGroups().FindAll(o => !o.abstractGroup && o.characters != null && o.characters.Count > 0);

            if (tag == DBDef.TAG.AUTUMN || tag == DBDef.TAG.WINTER)
            {
                int worldDif = World.GetWorldDifficulty();
                // The tier is 2 plus half of world difficulty plus a 0 to 2 roll, using integer
                // division. World difficulty 3 with a roll of 2 gives 5 attempts and tier 4. Any
                // tier not listed, such as 7 or more, uses the default table. randomBossModifier
                // is 0 to 3, so each tier's switch always assigns a group.
                int randomAttempts = worldDif + UnityEngine.Random.Range(0, 3);

                int randomBossModifier = UnityEngine.Random.Range(0, 4);

                int hordeIndex = 2 + randomAttempts / 2;
                int spawnNum = GameInstance.Get().GetPlayers().Count * 2 + 1;
                DBDef.Group group = null;
                switch (hordeIndex)
                {
                    case 2:
                        switch (randomBossModifier)
                        {
                            case 0:
                                group = DBDef.GROUP.LIGHT_2P_2M_2S;
                                break;
                            case 1:
                                group = DBDef.GROUP.WOLVES_STARVING_2P_1M_0S;
                                break;
                            case 2:
                                group = DBDef.GROUP.SPIDERS_2P_1M_0S;
                                break;
                            case 3:
                                group = DBDef.GROUP.RATS_1P_1M_1S;
                                break;
                        } 
                        break;
                    case 3:
                        switch (randomBossModifier)
                        {
                            case 0:
                                group = DBDef.GROUP.LIGHT_3P_3M_3S;
                                break;
                            case 1:
                                group = DBDef.GROUP.WOLVES_3P_1M_0S;
                                break;
                            case 2:
                                group = DBDef.GROUP.UNLI_MIX_3P_1M_1S;
                                break;
                            case 3:
                                group = DBDef.GROUP.HORDE_RATS_3P_3M_3S;
                                break;
                        }
                        break;
                    case 4:
                        switch (randomBossModifier)
                        {
                            case 0:
                                group = DBDef.GROUP.HORDE_SPIDERS_4P_3M_1S;
                                break;
                            case 1:
                                group = DBDef.GROUP.HUMS_4P_2M_2S;
                                break;
                            case 2:
                                group = DBDef.GROUP.CORPSE_4P_3M_3S;
                                break;
                            case 3:
                                group = DBDef.GROUP.LIGHT_4P_4M_4S;
                                break;
                        }
                        break;
                    case 5:
                        switch (randomBossModifier)
                        {
                            case 0:
                                group = DBDef.GROUP.LIGHT_5P_5M_5S;                            
                                break;
                            case 1:
                                group = DBDef.GROUP.WOLVES_STARVING_2P_1M_0S;
                                break;
                            case 2:
                                group = DBDef.GROUP.HORDE_RATS_3P_3M_3S;                            
                                break;
                            case 3:
                                group = DBDef.GROUP.GHOST_3P_4M_5S;
                                break;
                        }
                        break;
                    case 6:
                        switch (randomBossModifier)
                        {
                            case 0:
                                group = DBDef.GROUP.UNLI_MIX_4P_2M_3S;
                                break;
                            case 1:
                                group = DBDef.GROUP.WRAITH_5P_4M_5S;
                                break;
                            case 2:
                                group = DBDef.GROUP.STRIGA_MASTER_6P_6M_7S;
                                break;
                            case 3:
                                group = DBDef.GROUP.SKELETON_MIX_5P_3M_3S;
                                break;
                        }
                        break;
                    default:
                        switch (randomBossModifier)
                        {
                            case 0:
                                group = DBDef.GROUP.LIGHT_7P_7M_7S;
                                break;
                            case 1:
                                group = DBDef.GROUP.SKELETON_MIX_5P_3M_3S;
                                break;
                            case 2:
                                group = DBDef.GROUP.HORDE_ORC_SKELETON_7P_3M_4S;
                                break;
                            case 3:
                                group = DBDef.GROUP.BABA_YAGA_5P_6M_7S;
                                break;
                        }
                        break;                        
                    }


                // Two players give 2 * 2 + 1 = 5 placement attempts of the same group.
                for (int i = 0; i < spawnNum; i++)
                {
                    TryToSpawnHorde(group, playerGroups);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks one random player group and, if it stands on land, tries up to five random cells
        /// from HexNeighbors.GetRange with bounds 10 and 3. These come in the same argument order
        /// as distanceMax and nearPlayerRange in SpawnRogueFreeGroups. The first land cell that
        /// passes ValidForSettlementSpawn ends the search, and the method returns whether the
        /// factory built a group there. A sea start or five failed picks return false.
        /// </summary>
        private bool TryToSpawnHorde(DBDef.Group g, List<Group> pGroups)
        {
            int index = UnityEngine.Random.Range(0, pGroups.Count);
            if (!World.IsLand(pGroups[index].position))
            {
                return false;
            }

            DataCell cell = World.GetHex(pGroups[index].position);

            List<Vector3i> range = HexNeighbors.GetRange(pGroups[index].position, 10, 3);
            for (int i = 0; i < 5; i++)
            {
                int index2 = UnityEngine.Random.Range(0, range.Count);                
                DataCell cell2 = World.GetIfLand(range[index2]);
                if (cell2 != null && GameInstance.ValidForSettlementSpawn(cell2.position))
                {
                    Group group = Group.FactoryFromDBGroup(g, -1, cell2.position, false, true, true);
                    return !( group == null );
                }                
            }

            return false;
        }
    }
}
