/*
 * Carries the two sides of an upcoming fight and its challenge type to the client, where Activate
 * shows them in a FightInfo popup; the same data can also settle the fight automatically.
 * PopulateGroups wraps both character lists and counts the enemies that are researched.
 * CalculateAutoFight runs a seeded, round-by-round simulation on a clone of the order, dealing
 * damage through DealDamage to the health and shield attributes that cType selects. The
 * differences in health between the clone and the original then become a result code and a list of
 * per-entity losses.
 */
namespace Thea2.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using PrinoVio;
    using ProtoBuf;
    using Thea2.Client;
    using Thea2.Server;
    using UnityEngine;
    using UnityEngine.UI;
    //from server vers
    [ProtoContract]
    public class NOPreFightGroupsInfo : NOrder
    {
        [ProtoMember(1)]
        public ClientEntityList groupA = null;
        [ProtoMember(2)]
        public ClientEntityList groupB = null;
        /// <summary>
        /// Selects which health, max-health and shielding tags the auto fight uses, and which
        /// strength type is gathered; a value outside the three handled cases leaves those tags
        /// null.
        /// </summary>
        [ProtoMember(3)]
        public DBDef.EChallengeType cType = DBDef.EChallengeType.TypePhysical;
        [ProtoMember(4)]
        public int mainPlayer = -1;
        /// <summary>
        /// Seeds the MHRandom in CalculateAutoFight, so every roll of one simulation is drawn from
        /// this value.
        /// </summary>
        [ProtoMember(5)]
        public int seed = 0;
        /// <summary>
        /// When true, CalculateAutoFight turns a final result of 2 into 1.
        /// </summary>
        [ProtoMember(6)]
        public bool concept = false;
        /// <summary>
        /// Number of enemy characters whose subrace is researched; CalculateAutoFight weakens enemy
        /// power in proportion to it.
        /// </summary>
        [ProtoMember(7)]
        public int charactersResearchedCount = 0;
        [ProtoMember(8)]
        public bool orderlyFight = false;

        public NOPreFightGroupsInfo() { }

        public override void Activate(NONetworkOrder source)
        {
            // Hands this whole order to the popup, which reads the groups and settings from it.
            FightInfo fightInfo = UIManager.Open<FightInfo>(UIManager.Layer.Popup);
            fightInfo.infoData = this;
        }

        /// <summary>
        /// The researched count is reset before counting, so calling this twice does not double it.
        /// enemyGroup is enumerated twice, once to build groupB and once for the count, so it must
        /// give the same characters both times.
        /// </summary>
        public void PopulateGroups(IEnumerable<Character> playerGroup, IEnumerable<Character> enemyGroup)
        {
            groupA = GetClientEntityList(playerGroup);
            groupB = GetClientEntityList(enemyGroup);

            charactersResearchedCount = 0;
            foreach (var item in enemyGroup)
            {
                bool researched = GameInstance.Get().GetResearchArtifacts().IsSubraceResearched((DBDef.Subrace)item.subrace);
                if (researched) charactersResearchedCount++;
            }
        }

        /// <summary>
        /// Wraps each non-null character in a ClientEntityCharacter; an empty source still yields
        /// an empty list that is not null.
        /// </summary>
        private ClientEntityList GetClientEntityList(IEnumerable<Character> source)
        {
            ClientEntityList entityList = new ClientEntityList();
            entityList.entities = new List<ClientEntity>();
            foreach (var item in source)
            {
                if (item == null)
                    continue;
                ClientEntity e = new ClientEntityCharacter(item);
                entityList.GetEntities().Add(e);
            }
            entityList.MakeListDirty();
            return entityList;
        }

        /// <summary>
        /// Logs one side's star ratings and whole-number group powers for the physical, mental and
        /// spirit challenges. Each is built from the current and max strength pair of every
        /// character entity, and non-character entities are skipped. The output is the prefix, then
        /// the three stars in brackets separated by slashes, then the three powers separated by
        /// commas.
        /// </summary>
        private void DebugGroups(string prefix, List<ClientEntity> characters)
        {
            List<Multitype<FInt, FInt>> physicalPowers = new List<Multitype<FInt, FInt>>();
            List<Multitype<FInt, FInt>> mentalPowers = new List<Multitype<FInt, FInt>>();
            List<Multitype<FInt, FInt>> spiritPowers = new List<Multitype<FInt, FInt>>();

            foreach (ClientEntity entity in characters)
            {
                if (!(entity is ClientEntityCharacter)) continue;
                ClientEntityCharacter character = entity as ClientEntityCharacter;
                physicalPowers.Add(new Multitype<FInt, FInt>(
                    GameplayUtils.GetCharacterStrength(DBDef.EChallengeType.TypePhysical, character, false),
                    GameplayUtils.GetCharacterStrength(DBDef.EChallengeType.TypePhysical, character, true)));

                mentalPowers.Add(new Multitype<FInt, FInt>(
                    GameplayUtils.GetCharacterStrength(DBDef.EChallengeType.TypeMental, character, false),
                    GameplayUtils.GetCharacterStrength(DBDef.EChallengeType.TypeMental, character, true)));

                spiritPowers.Add(new Multitype<FInt, FInt>(
                    GameplayUtils.GetCharacterStrength(DBDef.EChallengeType.TypeSpirit, character, false),
                    GameplayUtils.GetCharacterStrength(DBDef.EChallengeType.TypeSpirit, character, true)));
            }

            FInt physicalPower = GameplayUtils.GetGroupStrength(physicalPowers);
            FInt mentalPower = GameplayUtils.GetGroupStrength(mentalPowers);
            FInt spiritPower = GameplayUtils.GetGroupStrength(spiritPowers);

            int physicalStar = GameplayUtils.ConvertPowerToStar(physicalPower);
            int mentalStar = GameplayUtils.ConvertPowerToStar(mentalPower);
            int spiritStar = GameplayUtils.ConvertPowerToStar(spiritPower);

            string debug = prefix + ", (" + physicalStar +
                            "/" + mentalStar + "/" +
                            spiritStar + ")," +
                        physicalPower.ToInt() + "," + mentalPower.ToInt() + "," + spiritPower.ToInt();

            Debug.Log(debug);
        }

        /// <summary>
        /// Fills changes with pairs of entity Id and health after the fight minus health before it,
        /// for each entity whose health moved, and returns a result code. An empty groupA returns 1
        /// and an empty groupB returns 5 before any simulation runs, leaving changes empty. A
        /// maxIterations of zero or less means the cap of 100 rounds.
        /// </summary>
        public int CalculateAutoFight(out List<Multitype<int, int>> changes, int maxIterations = -1)
        {
            changes = new List<Multitype<int, int>>();

            if (NetType.IsNullOrEmpty(groupA)) return 1;
            if (NetType.IsNullOrEmpty(groupB)) return 5;

            DebugGroups("Player ", groupA.entities);
            DebugGroups("Enemy ", groupB.entities);

            // The simulation works on a copy, so groupA and groupB keep their starting health;
            // both the result and the changes come from comparing the two once the loop ends.
            NOPreFightGroupsInfo clone = Clone2<NOPreFightGroupsInfo>();

            int c = 0;
            // Every roll below is drawn from this one seeded source in a fixed order within each
            // round.
            MHRandom random = new MHRandom(seed);

            DBDef.Tag h = null;
            DBDef.Tag m = null;
            DBDef.Tag s = null;
            switch (clone.cType)
            {
                case DBDef.EChallengeType.TypePhysical:
                    h = DBDef.TAG.HEALTH_PHYSICAL;
                    m = DBDef.TAG.MAX_HEALTH_PHYSICAL;
                    s = DBDef.TAG.SHIELDING_PHYSICAL;
                    break;
                case DBDef.EChallengeType.TypeMental:
                    h = DBDef.TAG.HEALTH_MENTAL;
                    m = DBDef.TAG.MAX_HEALTH_MENTAL;
                    s = DBDef.TAG.SHIELDING_MENTAL;
                    break;
                case DBDef.EChallengeType.TypeSpirit:
                    h = DBDef.TAG.HEALTH_SPIRIT;
                    m = DBDef.TAG.MAX_HEALTH_SPIRIT;
                    s = DBDef.TAG.SHIELDING_SPIRIT;
                    break;
            }

            // Each round these are refilled with the characters whose health is above zero; after
            // the loop, an empty list means that side has nobody left standing.
            List<ClientEntity> deadPlayers = null;
            List<ClientEntity> deadEnemies = null;

            // Researched enemies weaken the enemy side: with 2 of 4 enemies researched, this is 1
            // - 0.15 * 2 / 4 = 0.925. The difficulty setting lowers it further, so a setting of 20
            // gives 1 - 0.2 = 0.8.
            float profDamageIn = 1f - 0.15f * clone.charactersResearchedCount / clone.groupB.GetEntities().Count;
            float profDamageOut = 1f - 0.01f * NOGameDifficultySettings.GetInt("UI_AUTORESOLVE_PROFICIENCY");

            const int XYLOYD_HARD_BREAK = 100;
            if (maxIterations <= 0)
                maxIterations = XYLOYD_HARD_BREAK;
            for (; c < maxIterations; c++)
            {
                Dictionary<ClientEntity, Multitype<FInt, FInt>> allPlayers;
                // Powers are gathered again from the clone each round, so damage from earlier
                // rounds lowers current strength.
                GatherCharacters(clone.groupA, out allPlayers);
                Dictionary<ClientEntity, Multitype<FInt, FInt>> allEnemies;
                GatherCharacters(clone.groupB, out allEnemies);

                List<ClientEntity> allPlayerNodes = new List<ClientEntity>(allPlayers.Keys);
                List<ClientEntity> allEnemyNodes = new List<ClientEntity>(allEnemies.Keys);

                deadPlayers = allPlayerNodes.FindAll(o => { return o.GetAttribute(h) > 0; });
                deadEnemies = allEnemyNodes.FindAll(o => { return o.GetAttribute(h) > 0; });

                // The fight stops as soon as either side has nobody above zero health.
                if (deadPlayers.Count == 0 || deadEnemies.Count == 0)
                    break;

                List<Multitype<FInt, FInt>> playerPowers = new List<Multitype<FInt, FInt>>(allPlayers.Values);
                List<Multitype<FInt, FInt>> enemyPowers = new List<Multitype<FInt, FInt>>(allEnemies.Values);

                // SortNeg orders the pairs by their second value, the max strength, from highest
                // to lowest.
                playerPowers.Sort(SortNeg);
                enemyPowers.Sort(SortNeg);

                playerPowers = playerPowers.ToList();
                enemyPowers = enemyPowers.ToList();

                // One damage bound starts at the highest max strength and grows by the round
                // number, so later rounds hit harder. The other bound is the third highest max
                // strength, or the lowest one when fewer than three characters remain. Example:
                // max strengths 30, 20 and 10 in round 4 give 34 and 10.
                int playerMinDmg = playerPowers[0].t1.ToInt() + c;
                int playerMaxDmg = playerPowers[Mathf.Min(2, playerPowers.Count - 1)].t1.ToInt();
                int enemyMinDmg = enemyPowers[0].t1.ToInt() + c;
                int enemyMaxDmg = enemyPowers[Mathf.Min(2, enemyPowers.Count - 1)].t1.ToInt();

                FInt playerGroupStrength = GameplayUtils.GetGroupStrength(playerPowers);
                FInt enemyGroupStrength = GameplayUtils.GetGroupStrength(enemyPowers);

                // Clamping to one keeps the rolls and the ratio below from being built on a zero
                // strength.
                playerGroupStrength = FInt.Max(FInt.ONE, playerGroupStrength);
                enemyGroupStrength = FInt.Max(FInt.ONE, enemyGroupStrength);

                float mpow = 0.2f;
                // Each side rolls three times between 20% and 100% of its group strength and keeps
                // its best roll; with a strength of 50, every roll lies between 10 and 50.
                float pPower1 = random.GetFloat(playerGroupStrength.ToFloat() * mpow, playerGroupStrength.ToFloat());
                float pPower2 = random.GetFloat(playerGroupStrength.ToFloat() * mpow, playerGroupStrength.ToFloat());
                float pPower3 = random.GetFloat(playerGroupStrength.ToFloat() * mpow, playerGroupStrength.ToFloat());

                float ePower1 = random.GetFloat(enemyGroupStrength.ToFloat() * mpow, enemyGroupStrength.ToFloat());
                float ePower2 = random.GetFloat(enemyGroupStrength.ToFloat() * mpow, enemyGroupStrength.ToFloat());
                float ePower3 = random.GetFloat(enemyGroupStrength.ToFloat() * mpow, enemyGroupStrength.ToFloat());

                float playerPower = Mathf.Max(pPower1, pPower2, pPower3);
                float enemyPower = Mathf.Max(ePower1, ePower2, ePower3);
                enemyPower *= profDamageIn;
                enemyPower *= profDamageOut;

                // Example: a player power of 30 against an enemy power of 10 gives 3, which falls
                // in the band above 2, so players take damage scaled by 0.2 and enemies by 0.4.
                float relation = playerPower / enemyPower;

                const float biasStrong = 0.70f;
                const float biasMid = 0.40f;
                const float biasWeak = 0.20f;

                // Above 6 only the enemies are hit, and at 0.2 or below only the players are.
                // Between 0.5 and 2 both sides take the 0.2 share, and in the two bands on either
                // side of that the stronger side deals 0.4 against 0.2.
                if (relation > 6f)
                {
                    DealDamage(deadEnemies, (int)(playerMaxDmg * biasStrong), (int)(playerMinDmg * biasStrong), random, h, s);
                }
                else if (relation > 2f)
                {
                    DealDamage(deadPlayers, (int)(enemyMaxDmg * biasWeak), (int)(enemyMinDmg * biasWeak), random, h, s);
                    DealDamage(deadEnemies, (int)(playerMaxDmg * biasMid), (int)(playerMinDmg * biasMid), random, h, s);
                }
                else if (relation > 0.5f)
                {
                    DealDamage(deadPlayers, (int)(enemyMaxDmg * biasWeak), (int)(enemyMinDmg * biasWeak), random, h, s);
                    DealDamage(deadEnemies, (int)(playerMaxDmg * biasWeak), (int)(playerMinDmg * biasWeak), random, h, s);
                }
                else if (relation > 0.2f)
                {
                    DealDamage(deadPlayers, (int)(enemyMaxDmg * biasMid), (int)(enemyMinDmg * biasMid), random, h, s);
                    DealDamage(deadEnemies, (int)(playerMaxDmg * biasWeak), (int)(playerMinDmg * biasWeak), random, h, s);
                }
                else
                {
                    DealDamage(deadPlayers, (int)(enemyMaxDmg * biasStrong), (int)(enemyMinDmg * biasStrong), random, h, s);
                }
            }

            // Only a run that reaches the fixed cap of 100 logs an error; a loop ended by a
            // smaller maxIterations is logged normally.
            if (c == XYLOYD_HARD_BREAK)
            {
                Debug.LogError("[Error] Auto resolve in " + c + " iterations, finished by hard break!");
            }
            else
            {
                Debug.Log("Auto resolve in " + c + " iterations");
            }

            // The result starts at 1 when no player is alive and at 5 otherwise; no enemy alive
            // forces 5, so when both sides fall in the same round the result is 5.
            int result = (deadPlayers.Count == 0) ? 1 : 5;
            result = (deadEnemies.Count == 0) ? 5 : result;

            // Each player whose health changed pulls the result down to a mood: 4 above half of
            // max health, 3 above zero, 2 at zero or below. Example: with max 20 and 10 health
            // left, 10 is not above 10, so the mood is 3. The loss is after minus before, so
            // damage shows as a negative number.
            foreach (var item in clone.groupA.GetEntities())
            {
                var character = groupA.GetEntities().Find(p => { return p.Id == item.Id; });
                int hp = item.GetAttribute(h).ToInt();
                int loss = hp - character.GetAttribute(h).ToInt();
                if (loss != 0)
                {
                    int hpm = item.GetAttribute(m).ToInt();
                    changes.Add(new Multitype<int, int>(item.Id, loss));
                    int mood = 4;
                    if (hp > hpm / 2)
                        mood = 4;
                    else if (hp > 0)
                        mood = 3;
                    else
                        mood = 2;

                    result = Mathf.Min(result, mood);
                }
            }

            // Enemy losses are recorded the same way but never change the result.
            foreach (var item in clone.groupB.GetEntities())
            {
                var character = groupB.GetEntities().Find(p => { return p.Id == item.Id; });
                int loss = item.GetAttribute(h).ToInt() - character.GetAttribute(h).ToInt();
                if (loss != 0)
                    changes.Add(new Multitype<int, int>(item.Id, loss));
            }

            if (result == 2 && concept)
                result = 1;
            return result;
        }

        /// <summary>
        /// Compares the raw storage of the second values and negates the result, so larger values
        /// sort first.
        /// </summary>
        private static int SortNeg(Multitype<FInt, FInt> a, Multitype<FInt, FInt> b)
        {
            return -a.t1.storage.CompareTo(b.t1.storage);
        }

        /// <summary>
        /// Maps every character entity in the list to a pair of current strength and max strength
        /// for this order's cType; a null or empty list gives an empty map, and non-characters are
        /// left out.
        /// </summary>
        private void GatherCharacters(ClientEntityList list, out Dictionary<ClientEntity, Multitype<FInt, FInt>> powers)
        {
            powers = new Dictionary<ClientEntity, Multitype<FInt, FInt>>();
            if (list == null || NetType.IsNullOrEmpty(list)) return;

            var entities = list.GetEntities();
            foreach (var item in entities)
            {
                if (!item.IsCharacter())
                    continue;
                FInt maxStrength = GameplayUtils.GetCharacterStrength(cType, item as ClientEntityCharacter, true);
                FInt strength = GameplayUtils.GetCharacterStrength(cType, item as ClientEntityCharacter, false);
                powers[item] = new Multitype<FInt, FInt>(strength, maxStrength);
            }
        }

        /// <summary>
        /// Lands up to two hits on the given characters. Toughness is health plus 1.25 times
        /// shield, so health 10 with shield 4 gives 15. The list is re-sorted in place from
        /// toughest to least tough, and only characters at least half as tough as the toughest are
        /// candidates.
        /// </summary>
        private void DealDamage(List<ClientEntity> characters, int mindDmg, int maxDmg, MHRandom random, DBDef.Tag health, DBDef.Tag shield)
        {
            if (characters == null || characters.Count < 1) return;

            Dictionary<ClientEntity, FInt> toughness = new Dictionary<ClientEntity, FInt>();

            characters.ForEach(o =>
            {
                toughness[o] = o.GetAttribute(health) + o.GetAttribute(shield) * 1.25f;
            });

            characters.Sort((a, b) => { return -toughness[a].CompareTo(toughness[b]);});

            FInt minToughtnessToBeTarget = toughness[characters[0]] / 2;
            // Because the list is sorted with the toughest first, the candidates are its leading
            // entries, which is why a random index below their count can be used directly on
            // characters.
            List<ClientEntity> bestPotentialTargets = characters.FindAll(o => { return toughness[o] >= minToughtnessToBeTarget; });
            if (bestPotentialTargets.Count < 1)
            {
                bestPotentialTargets = characters;
            }

            int targetsCount = 2;
            for (int i = 0; i < targetsCount; i++)
            {
                int rn = random.GetInt(0, bestPotentialTargets.Count);
                int hp = characters[rn].GetAttribute(health).ToInt();
                // Picking a character that is already at zero or below uses up the hit with no
                // effect, and so does rolling damage of zero or less.
                if (hp <= 0)
                    continue;
                int sh = characters[rn].GetAttribute(shield).ToInt();
                int dmg = random.GetInt(mindDmg, maxDmg);

                if (dmg <= 0)
                    continue;
                // The shield absorbs damage first: a shield of 3 against damage of 5 empties the
                // shield and carries 2 into health, while a shield of 7 against 5 leaves 2 shield
                // and health untouched.
                if (sh > 0)
                {
                    if (sh >= dmg)
                    {
                        sh -= dmg;
                        characters[rn].SetAttribute(shield, new FInt(sh));
                        dmg = 0;
                    }
                    else
                    {
                        dmg -= sh;
                        characters[rn].SetAttribute(shield, FInt.ZERO);
                    }
                }
                if (dmg > 0)
                {
                    // Health is not clamped here, so it can drop below zero.
                    characters[rn].SetAttribute(health, new FInt(hp - dmg));
                }
            }
        }

    }
}
