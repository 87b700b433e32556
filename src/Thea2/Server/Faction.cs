/*
 * Keeps a faction's settlements and roaming groups and creates new ones from its database
 * definition. Each creation path follows the same steps. It builds a Group from a database group
 * and marks it as faction-owned unless the faction is neutral. It then names it, usually with an
 * event collection, adds it to settlements or expeditions, sets the owner back to this faction,
 * and grows it to its power. Neutral factions use the lair or enemy-group names and, where events
 * are attached, the spawned definition's own events; other factions use their village, army or
 * civilian events. RemoveGroup takes groups out of the lists and feeds the destroyed-town counter
 * in the game data.
 */
using System.Collections.Generic;
using System;
using ProtoBuf;
using UnityEngine;
using Thea2.Common;

namespace Thea2.Server
{
    [ProtoContract]
    public class Faction : Entity
    {
        [ProtoMember(1)]
        public string name;
        [ProtoMember(2)]
        public List<EntityReference<Group>> settlements;
        [ProtoMember(3)]
        public List<EntityReference<Group>> expeditions;
        [ProtoMember(4)]
        public DBReference<DBDef.Faction> source;
        [ProtoMember(5)]
        public FInt resourcePower = new FInt(0);
        /// <summary>
        /// When set, groups created here are not flagged as faction groups, and their names and
        /// events come from fixed keys or their own definitions.
        /// </summary>
        [ProtoMember(6)]
        public bool neutralFaction = false;

        public Faction()
        {
        }

        public void RemoveGroup(Group g)
        {
            // Settlements and expeditions are told apart by the group's own flag. For a
            // non-neutral faction, the destroyed-town counter and achievement check run on every
            // settlement removal, even when the group was not listed.
            if (g.settlement) {
                if (settlements != null && settlements.Contains(g))
                    settlements.Remove(g);
                if (!neutralFaction) {
                    GameInstance.Get().gameData.totalFactionTownsDestroyed += 1;
                    AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.LikeThePlague);
                }
            } else {
                if (expeditions != null && expeditions.Contains(g))
                    expeditions.Remove(g);
            }
        }

        public void SpawnCityAt(PrinoVio.Vector3i position)
        {
            if (source.Get().bigVillages == null || source.Get().bigVillages.Length < 1) {
                Debug.LogError("[ERROR]Missing big village type for " + source.Get().dbName);
                return;
            }

            // Unity's integer Random.Range excludes its upper bound, so the index stays within the
            // array and every village type can be chosen.
            int index = UnityEngine.Random.Range(0, source.Get().bigVillages.Length);
            AddSettlement(source.Get().bigVillages[index], position, true);
        }

        public void SpawnTownAt(PrinoVio.Vector3i position)
        {
            if (source.Get().smallVillages == null || source.Get().smallVillages.Length < 1) {
                Debug.LogError("[ERROR]Missing small village type for " + source.Get().dbName);
                return;
            }

            int index = UnityEngine.Random.Range(0, source.Get().smallVillages.Length);
            AddSettlement(source.Get().smallVillages[index], position, false);
        }

        /// <summary>
        /// Neutral settlements get their own event collection and the lair name; faction
        /// settlements get the faction's big or small village event and the faction's name. Returns
        /// quietly if the group factory yields null.
        /// </summary>
        public void AddSettlement(DBDef.Settlement settlementData, PrinoVio.Vector3i position, bool big)
        {
            if (settlementData == null) {
                Debug.LogError("[ERROR]Settlement null!");
                return;
            }

            Group newGroup = Group.FactoryFromDBGroup(settlementData, -1, position);
            if (newGroup == null) {
                return;
            }

            if (neutralFaction) {
                Group.AddEventFromCollection(newGroup, settlementData.eventsCollection);
            } else {
                if (big)
                    Group.AddEventFromCollection(newGroup, source.Get().bigVillageEvent);
                else
                    Group.AddEventFromCollection(newGroup, source.Get().smallVillageEvent);
            }

            newGroup.faction = !neutralFaction;
            if (neutralFaction)
                newGroup.groupName = Thea2.General.Localization.Get("DES_LAIR");
            else
                newGroup.groupName = Thea2.General.Localization.Get(source.Get().descriptionInfo.name);
            if (settlements == null)
                settlements = new List<EntityReference<Group>>();
            settlements.Add(newGroup);
            newGroup.factionOwner = this;
            newGroup.GrowGroupToPower();
        }

        public Group AddCustomSettlement(DBDef.Settlement settlementData, PrinoVio.Vector3i position)
        {
            if (settlementData == null) {
                Debug.LogError("[ERROR]Settlement null!");
                return null;
            }

            // Built without the group's own event, and no event collection is attached afterwards;
            // defenders come from the settlement's default list instead.
            Group newGroup = Group.FactoryFromDBGroup(settlementData, -1, position, useGroupEvent: false);

            if (newGroup == null) {
                return null;
            }
            
            newGroup.faction = !neutralFaction;
            if (neutralFaction)
                newGroup.groupName = Thea2.General.Localization.Get(settlementData.descriptionInfo.name);
            else
                newGroup.groupName = Thea2.General.Localization.Get(source.Get().descriptionInfo.name);
            if (settlements == null)
                settlements = new List<EntityReference<Group>>();
            settlements.Add(newGroup);
            newGroup.factionOwner = this;

            // Defenders are matched against a target one above the world difficulty at the
            // position.
            int targetDifficulty = 1 + PrinoVio.World.GetDifficulty(position);
            // Add defaults
            if (settlementData.defaultDefenders != null && settlementData.defaultDefenders.Length > 0) {
                int lenDefender = settlementData.defaultDefenders.Length;
                // The loop visits every default defender once, stepping backwards from a random
                // start: with 4 entries and start 1, d runs 1, 0, 3, 2. Every defender that passes
                // the check is spawned, not just the first.
                int startPoint = UnityEngine.Random.Range(0, lenDefender);

                for (int j = 0; j < lenDefender; j++) {
                    int d = (lenDefender - j + startPoint) % lenDefender;
                    // The check below accepts a defender when none of its three challenge levels
                    // exceeds the target and at least one is within 2 below it: target 4 accepts
                    // 4/2/1 but rejects 1/1/1.
                    DBDef.Group defaultDefender = settlementData.defaultDefenders[d].group;

                    // difficulty check - we accept up to 2 below the target
                    if (defaultDefender.challengeLvl.physical <= targetDifficulty
                         && defaultDefender.challengeLvl.mental <= targetDifficulty
                         && defaultDefender.challengeLvl.spirit <= targetDifficulty
                        && (defaultDefender.challengeLvl.physical >= targetDifficulty - 2
                         || defaultDefender.challengeLvl.mental >= targetDifficulty - 2
                         || defaultDefender.challengeLvl.spirit >= targetDifficulty - 2)
                        ) {

                        foreach (DBDef.CountedMembers cm in defaultDefender.members) {
                            // Integer Random.Range excludes its maximum, so with differing bounds
                            // the count runs from minimum to maximum minus one. Levels follow the
                            // same rule and default to 1 without a range.
                            int count = cm.membersCount.minimumCount;
                            if (cm.membersCount.minimumCount != cm.membersCount.maximumCount)
                                count = UnityEngine.Random.Range(cm.membersCount.minimumCount, cm.membersCount.maximumCount);

                            for (; count > 0; count--) {
                                int level = 1;
                                if (cm.membersLevelRange != null)
                                    level = UnityEngine.Random.Range(cm.membersLevelRange.minimumCount, cm.membersLevelRange.maximumCount);

                                DBDef.Subrace subrace = cm.membersSubrace;

                                Character.Instantiate(newGroup, subrace, level, true);
                            }
                        }
                    }
                }
                // Growth to power runs only when default defenders exist; otherwise the settlement
                // is returned as the factory built it.
                newGroup.GrowGroupToPower();
            }

            return newGroup;
        }

        /// <summary>
        /// Picks a database group to spawn from parent. A coin flip, or an empty civilian list,
        /// favours armies; if no army is picked, a civilian group is used instead. respectDiff
        /// chooses by difficulty at parent's position, otherwise the pick is uniform. Returns false
        /// when neither list has entries or the chosen definition cannot be spawned.
        /// </summary>
        public bool SpawnGroup(Group parent, bool respectDiff)
        {
            DBDef.Group spawnGroup = null;
            bool spawnSettler = UnityEngine.Random.Range(0, 2) == 0;

            if (spawnSettler || source.Get().civilians == null || source.Get().civilians.Length == 0) {
                if (source.Get().armies != null && source.Get().armies.Length > 0) {
                    if (respectDiff) {
                        spawnGroup = Group.SelectByDiff(parent.position, source.Get().armies);
                    } else {
                        // Uniform pick over all armies; the exclusive upper bound of Range keeps
                        // the index valid.
                        List<DBDef.Group> sourceGroup = new List<DBDef.Group>(source.Get().armies);
                        int tmpIndex = UnityEngine.Random.Range(0, sourceGroup.Count);
                        spawnGroup = sourceGroup[tmpIndex];
                    }
                }
            }

            if (spawnGroup == null) {
                if (source.Get().civilians == null || source.Get().civilians.Length == 0) {
                    Debug.LogError("[ERROR]No civilian and possibly no army groups for faction " + source.Get().dbName);
                    return false;
                }

                if (respectDiff) {
                    spawnGroup = Group.SelectByDiff(parent.position, source.Get().civilians);
                } else {
                    List<DBDef.Group> sourceGroup = new List<DBDef.Group>(source.Get().civilians);
                    int tmpIndex = UnityEngine.Random.Range(0, sourceGroup.Count);
                    spawnGroup = sourceGroup[tmpIndex];
                }
            }

            return SpawnGroup(parent, spawnGroup);
        }

        /// <summary>
        /// Places the new group at parent's position and records parent's ID as its spawner. A null
        /// definition or a failed factory call returns false.
        /// </summary>
        public bool SpawnGroup(Group parent, DBDef.Group spawnSource)
        {
            if (spawnSource == null) {
                return false;
            }

            Group newGroup = Group.FactoryFromDBGroup(spawnSource, -1, parent.position, false, false, true);
            if (newGroup == null) {
                return false;
            }
            newGroup.faction = !neutralFaction;
            if (neutralFaction) {
                newGroup.groupName = Thea2.General.Localization.Get("DES_ENEMY_GROUP");
                Group.AddEventFromCollection(newGroup, spawnSource.eventRoaming);
            } else {
                newGroup.groupName = Thea2.General.Localization.Get(spawnSource.descriptionInfo.name);
                Group.AddEventFromCollection(newGroup, source.Get().armyEvent);
            }
            if (expeditions == null)
                expeditions = new List<EntityReference<Group>>();
            expeditions.Add(newGroup);
            newGroup.parentSpawner = parent.ID;
            newGroup.factionOwner = this;
            newGroup.GrowGroupToPower();

            return true;
        }

        /// <summary>
        /// Location-based variant that always selects by difficulty at location and records no
        /// parent spawner. If the army branch is taken but no army fits the difficulty, it returns
        /// false without trying civilians. Civilian groups of non-neutral factions get the
        /// faction's civilian event rather than the army event.
        /// </summary>
        public bool SpawnGroup(PrinoVio.Vector3i location)
        {
            bool spawnSettler = UnityEngine.Random.Range(0, 2) == 0;

            if (spawnSettler || source.Get().civilians == null || source.Get().civilians.Length == 0) {
                if (source.Get().armies != null && source.Get().armies.Length > 0) {

                    if (expeditions == null)
                        expeditions = new List<EntityReference<Group>>();

                    DBDef.Group spawnGroup = Group.SelectByDiff(location, source.Get().armies);
                    if (spawnGroup == null) {
                        return false;
                    }

                    Group newGroup = Group.FactoryFromDBGroup(spawnGroup, -1, location, false, false, true);
                    if (newGroup == null) {
                        return false;
                    }
                    newGroup.faction = !neutralFaction;
                    if (neutralFaction) {
                        newGroup.groupName = Thea2.General.Localization.Get("DES_ENEMY_GROUP");
                        Group.AddEventFromCollection(newGroup, spawnGroup.eventRoaming);
                    } else {
                        newGroup.groupName = Thea2.General.Localization.Get(spawnGroup.descriptionInfo.name);
                        Group.AddEventFromCollection(newGroup, source.Get().armyEvent);
                    }
                    expeditions.Add(newGroup);
                    newGroup.GrowGroupToPower();
                    newGroup.factionOwner = this;

                    return true;
                }
            }
            // Reached when the coin chose civilians or no armies exist; an empty civilian list
            // here only logs and falls through to false.
            if (source.Get().civilians == null || source.Get().civilians.Length == 0) {
                Debug.LogError("[ERROR]No civilian and possibly no army groups for faction " + source.dbName);
            } else {

                if (expeditions == null)
                    expeditions = new List<EntityReference<Group>>();

                DBDef.Group spawnGroup = Group.SelectByDiff(location, source.Get().civilians);
                if (spawnGroup == null) {
                    return false;
                }


                Group newGroup = Group.FactoryFromDBGroup(spawnGroup, -1, location, false, false, true);
                if (newGroup == null) {
                    return false;
                }

                newGroup.faction = !neutralFaction;
                if (neutralFaction) {
                    newGroup.groupName = Thea2.General.Localization.Get("DES_ENEMY_GROUP");
                    Group.AddEventFromCollection(newGroup, spawnGroup.eventRoaming);
                } else {
                    newGroup.groupName = Thea2.General.Localization.Get(spawnGroup.descriptionInfo.name);
                    Group.AddEventFromCollection(newGroup, source.Get().CivilianEvent);
                }
                expeditions.Add(newGroup);
                newGroup.GrowGroupToPower();
                newGroup.factionOwner = this;

                return true;
            }
            return false;
        }


    }
}
