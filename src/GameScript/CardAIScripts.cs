using System.Collections.Generic;
using PrinoVio;
using Thea2.Common;
using Thea2.Server;
using UnityEngine;

namespace GameScript
{
    /// <summary>
    /// The card battle AI: the planner workers' node expansion and the enemy turn's card choice
    /// (both called "ProducePlan", told apart by their parameters), and the choice of cards worth
    /// planning with.
    /// </summary>
    public class CardAIScripts : ScriptBase
    {
        /// <summary>
        /// Cards the planner considers, per casting cost, at each AI level: the strongest ones by
        /// expected power.
        /// </summary>
        static int CardsPerCost()
        {
            switch (Globals.aiLevel)
            {
                case Globals.AILevel.Fast:
                    return 2;
                case Globals.AILevel.Normal:
                    return 3;
                case Globals.AILevel.Extended:
                    return 5;
                default:
                    return int.MaxValue;
            }
        }

        /// <summary>
        /// Narrows the affordable cards down to those worth simulating: cards with a skill that
        /// can be played (an attack or a spell), and of those at most a few per casting cost, the
        /// ones of the highest expected power first. The order of the input is kept.
        /// </summary>
        [Script(null)]
        public static List<NetCard> AIPickInterestingCards(List<NetCard> cards, NetBattlefield bf)
        {
            if (cards == null)
            {
                return null;
            }

            var byCost = new Dictionary<int, List<NetCard>>();
            foreach (NetCard c in cards)
            {
                if (c == null || (c.GetBothRangesSkills().Count == 0 && c.GetSpells().Count == 0))
                {
                    continue;
                }
                int cost = c.GetCastingCost();
                if (!byCost.ContainsKey(cost))
                {
                    byCost[cost] = new List<NetCard>();
                }
                byCost[cost].Add(c);
            }

            int limit = CardsPerCost();
            var chosen = new HashSet<NetCard>();
            foreach (List<NetCard> group in byCost.Values)
            {
                var sorted = new List<NetCard>(group);
                // Stable for equal power: earlier cards first.
                sorted.Sort((a, b) =>
                {
                    int r = -a.GetExpectedPower().storage.CompareTo(b.GetExpectedPower().storage);
                    return r != 0 ? r : group.IndexOf(a).CompareTo(group.IndexOf(b));
                });
                for (int i = 0; i < sorted.Count && i < limit; i++)
                {
                    chosen.Add(sorted[i]);
                }
            }

            return cards.FindAll(o => o != null && chosen.Contains(o));
        }

        /// <summary>
        /// Planner worker step: expands one node by every play of the interesting cards that cost
        /// exactly the node's casting cost, scores the resulting battlefields and records them in
        /// the master plan. Signals future work when a card costs more than this pass allows. The
        /// worker is always signed off, whatever happens.
        /// </summary>
        [Script(null)]
        public static void ProducePlan(AICardPlannerData data)
        {
            if (data == null)
            {
                return;
            }
            try
            {
                AICardPlannerNode parent = data.parentNode;
                int castingCost = data.castingCost;
                MHRandom random = data.random ?? new MHRandom(0);

                NetBattlefield parentBF = parent.GetBFForNewPlan();
                bool isEnemyTurn = parentBF.IsEnemyTurn();

                // Player order 0 acts in the enemy turn, every other order in the friendly turn.
                var sidePlayers = new List<NetCardPlayerData>();
                if (isEnemyTurn)
                {
                    sidePlayers.Add(parentBF.GetPlayerByOrder(0));
                }
                else
                {
                    for (int i = 1; i < parentBF.Players.value.Count; i++)
                    {
                        sidePlayers.Add(parentBF.GetPlayerByOrder(i));
                    }
                }

                bool canCast = false;
                var allCards = new List<NetCard>();
                foreach (NetCardPlayerData p in sidePlayers)
                {
                    if (p == null)
                    {
                        continue;
                    }
                    if (p.ApLeft >= castingCost)
                    {
                        canCast = true;
                    }
                    if (p.HandCards == null || p.HandCards.value == null)
                    {
                        continue;
                    }
                    foreach (int cardID in p.HandCards.value)
                    {
                        NetCard card = parentBF.GetCardByID(cardID);
                        if (card != null && card.GetCastingCost() <= p.ApLeft)
                        {
                            allCards.Add(card);
                        }
                    }
                }
                if (!canCast)
                {
                    return;
                }

                List<NetCard> interesting = Globals.CallFunction("AIPickInterestingCards", allCards, parentBF) as List<NetCard>;
                if (interesting == null)
                {
                    return;
                }

                var chosen = new List<NetCard>();
                foreach (NetCard c in interesting)
                {
                    int cost = c.GetCastingCost();
                    NetCardPlayerData owner = parentBF.GetPlayerByPlayerID(c.PlayerOwnerID);
                    if (owner == null || owner.ApLeft < cost)
                    {
                        continue;
                    }
                    if (cost == castingCost)
                    {
                        chosen.Add(c);
                    }
                    else if (cost > castingCost)
                    {
                        data.FuturePlansPossible();
                    }
                }

                Dictionary<NetBattlefield, NetQueueItem> results = SimulatePlays(parentBF, SkillsOf(chosen), random);
                if (results.Count > 0)
                {
                    AIPlan subPlan = new AIPlan(results, parent);
                    subPlan.CalculateBFValue(random, data.stackIterations, false);
                    data.RecordPlan(subPlan.GetWholePlan());
                }
            }
            finally
            {
                data.NotAtWork();
            }
        }

        /// <summary>
        /// Enemy turn: picks the card play for the AI player that leaves the best battlefield for
        /// it, each play scored by simulating the queue (intensity runs). With two stages allowed
        /// the best few first plays (refiningSize) are tried with a follow-up play paid from the AP
        /// left of both turns (totalAP), and a first play wins by its best pair. The returned plan
        /// is valid only when a play was found; its first play is affordable now.
        /// </summary>
        [Script(null)]
        public static CardAIPlanData ProducePlan(CardAI ai, CardAIPlanData answer, bool twoStagesAllowed)
        {
            answer.valid = false;
            NetBattlefield bf = answer.bf;
            if (ai == null || bf == null)
            {
                return answer;
            }
            NetCardPlayerData player = bf.GetPlayerByPlayerID(ai.playerID);
            if (player == null)
            {
                return answer;
            }
            MHRandom random = ai.r ?? new MHRandom(0);
            int runs = Mathf.Max(1, ai.intensity);

            List<Play> firsts = ScorePlays(bf, ai.playerID, player.ApLeft, random, runs);
            if (firsts.Count == 0)
            {
                return answer;
            }
            firsts.Sort((a, b) => -a.value.CompareTo(b.value));

            Play best = firsts[0];
            Play bestFollowUp = null;
            float bestValue = best.value;

            if (twoStagesAllowed)
            {
                int refine = Mathf.Min(Mathf.Max(1, ai.refiningSize), firsts.Count);
                for (int i = 0; i < refine; i++)
                {
                    Play first = firsts[i];
                    int apAfter = ai.totalAP - first.cost;
                    if (apAfter <= 0)
                    {
                        continue;
                    }
                    List<Play> seconds = ScorePlays(first.bf, ai.playerID, apAfter, random, runs);
                    foreach (Play second in seconds)
                    {
                        if (second.value > bestValue)
                        {
                            best = first;
                            bestFollowUp = second;
                            bestValue = second.value;
                        }
                    }
                }
            }

            answer.AddCardPlay(best.cardID, best.skillID, best.q);
            if (bestFollowUp != null)
            {
                answer.AddCardPlay(bestFollowUp.cardID, bestFollowUp.skillID, bestFollowUp.q);
            }
            answer.value = bestValue;
            answer.valid = true;
            return answer;
        }

        class Play
        {
            public int cardID;
            public int skillID;
            public int cost;
            public NetQueueItem q;
            public NetBattlefield bf;
            public float value;
        }

        /// <summary>
        /// Every play of the player's interesting hand cards that the AP pool pays for, each on its
        /// own clone of the battlefield, scored for the side to move.
        /// </summary>
        static List<Play> ScorePlays(NetBattlefield bf, int playerID, int apPool, MHRandom random, int runs)
        {
            var plays = new List<Play>();
            NetCardPlayerData player = bf.GetPlayerByPlayerID(playerID);
            if (player == null || player.HandCards == null || player.HandCards.value == null)
            {
                return plays;
            }

            var hand = new List<NetCard>();
            foreach (int cardID in player.HandCards.value)
            {
                NetCard card = bf.GetCardByID(cardID);
                if (card != null && card.GetCastingCost() <= apPool)
                {
                    hand.Add(card);
                }
            }
            List<NetCard> interesting = Globals.CallFunction("AIPickInterestingCards", hand, bf) as List<NetCard>;
            if (interesting == null || interesting.Count == 0)
            {
                return plays;
            }

            Dictionary<NetBattlefield, NetQueueItem> results = SimulatePlays(bf, SkillsOf(interesting), random);
            foreach (KeyValuePair<NetBattlefield, NetQueueItem> r in results)
            {
                NetSkill skill = r.Value.GetNetSkill(r.Key);
                NetCard card = skill.GetOwner(r.Key);
                plays.Add(new Play
                {
                    cardID = card.CardID,
                    skillID = skill.SkillInBattleID,
                    cost = bf.GetCardByID(card.CardID).GetCastingCost(),
                    q = r.Value,
                    bf = r.Key,
                    value = r.Key.GetValueByCloneSimulation(runs, random)
                });
            }
            return plays;
        }

        static List<NetSkill> SkillsOf(List<NetCard> cards)
        {
            var skills = new List<NetSkill>();
            foreach (NetCard card in cards)
            {
                skills.AddRange(card.GetBothRangesSkills());
                skills.AddRange(card.GetSpells());
            }
            return skills;
        }

        /// <summary>
        /// Plays each skill on a clone of the battlefield: attacks at every free slot of their
        /// range, spells once when enough valid targets exist (instant spells resolve at once).
        /// The owner pays the card's cost on the clone only.
        /// </summary>
        static Dictionary<NetBattlefield, NetQueueItem> SimulatePlays(NetBattlefield bf, List<NetSkill> skills, MHRandom random)
        {
            var results = new Dictionary<NetBattlefield, NetQueueItem>();
            foreach (NetSkill skill in skills)
            {
                NetCard owner = skill.GetOwner(bf);
                if (owner == null)
                {
                    continue;
                }
                if (!skill.IsCastingSpell())
                {
                    for (int position = 0; position < bf.BattlefieldSize; position++)
                    {
                        if (skill.IsMeleeType())
                        {
                            TryPlay(bf, skill, owner, bf.GetMeleeSlot(position, skill), random, results);
                        }
                        if (skill.IsRangedType())
                        {
                            TryPlay(bf, skill, owner, bf.GetRangedSlot(position, skill), random, results);
                        }
                    }
                }
                else
                {
                    DBDef.Subskill subskill = skill.GetSubSkill();
                    List<int> targets = skill.FindValidTargets(bf, -1, null);
                    int minimum = subskill.targets != null && subskill.targets.targetCountRange != null ? subskill.targets.targetCountRange.minimumCount : 1;
                    if (targets == null || targets.Count < minimum)
                    {
                        continue;
                    }
                    NetBattlefield future = bf.CloneAndRemember();
                    future.GetPlayerByPlayerID(owner.PlayerOwnerID).ApLeft -= owner.GetCastingCost();
                    results[future] = future.PlayCard(skill, bf.CurentTurn + skill.GetSkillDelay(owner), -1, random);
                    if (skill.IsInstantSpell())
                    {
                        future.ResolveLocalStack(random);
                    }
                }
            }
            return results;
        }

        static void TryPlay(NetBattlefield bf, NetSkill skill, NetCard owner, int slot, MHRandom random, Dictionary<NetBattlefield, NetQueueItem> results)
        {
            if (bf.GetCardFromBattleSlot(slot) != null)
            {
                return;
            }
            NetBattlefield future = bf.CloneAndRemember();
            future.GetPlayerByPlayerID(owner.PlayerOwnerID).ApLeft -= owner.GetCastingCost();
            results[future] = future.PlayCard(skill, bf.CurentTurn + skill.GetSkillDelay(owner), slot, random);
        }
    }
}
