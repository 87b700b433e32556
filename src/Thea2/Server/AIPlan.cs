/*
 * Scores candidate card-game actions by simulation and ranks them. Each AIPlanAtomic pairs a
 * battlefield with a queued action and links back to the planner node that produced it. AIPlan
 * builds these from a battlefield-to-action map and simulates them several times in
 * CalculateBFValue. It sorts them best first and then gives out either the best one or a
 * Fibonacci-spaced sample. Scores are stored both on the atomic plans and on their nodes.
 */
using Thea2.Common;
using ProtoBuf;
using System.Collections.Generic;
using System.IO;
using PrinoVio;
using UnityEngine;

namespace Thea2.Server
{
    [ProtoContractAttribute]
    public class AIPlanAtomic
    {
        /// <summary>
        /// Only the battlefield and the action are protobuf members, so a serialized copy carries
        /// none of the scores, the finished flag or processingNode.
        /// </summary>
        [ProtoMember(1)]
        public NetBattlefield battelfield;
        [ProtoMember(2)]
        public NetQueueItem action;
        public float bfValue;
        public float bfValue2;
        public float bfFinalValue;
        public bool finished = false;

        public AICardPlannerNode processingNode;


        public AIPlanAtomic() { }

        public AIPlanAtomic(NetBattlefield bf, NetQueueItem q, AICardPlannerNode owner)
        {
            battelfield = bf;
            action = q;
            processingNode = owner;
            // Links both ways: the node can reach this atomic plan, and CalculateBFValue reaches
            // the node through processingNode.
            owner.atomicPlan = this;
        }

        public int CompareTo(AIPlanAtomic b)
        {
            if (b == null) return 1;
            // Negation sorts in descending order. For finals 5 and 3, 5.CompareTo(3) is 1, which
            // negates to -1, so the 5 plan sorts first; equal finals fall back to comparing the
            // minimum value bfValue.
            int ret = -bfFinalValue.CompareTo(b.bfFinalValue);
            if (ret == 0)
                ret = -bfValue.CompareTo(b.bfValue);
            return ret;
        }


        public static int Sorter(AIPlanAtomic a, AIPlanAtomic b)
        {
            if (a == null && b == null) return 0;
            // A null first argument sorts before anything, while a null second argument reaches
            // CompareTo, which returns 1.
            if (a == null) return -1;
            return a.CompareTo(b);
        }

        public string GetStatus()
        {
            string ret = "Value: MIN:" + bfValue + ", AVG:" + bfValue2 + ", FIN:"+ bfFinalValue + "\n";
            foreach (NetCard c in battelfield.Cards.value)
            {
                ret += c + "[" + c.GetExpectedPower().ToFloat() + "] " + c.GetCA_SHIELD().ToInt() + "; " + c.GetCA_HEALTH().ToInt() + "/" + c.GetCA_MAX_HEALTH().ToInt() + "\n";
            }
            return ret;
        }
    }

    public class AIPlan
    {
        private List<AIPlanAtomic> plan = new List<AIPlanAtomic>();
        public AIPlan() { }

        public AIPlan(Dictionary<NetBattlefield, NetQueueItem> d, AICardPlannerNode parentPlan)
        {
            plan = new List<AIPlanAtomic>(d.Count);
            foreach (KeyValuePair<NetBattlefield, NetQueueItem> a in d)
            {
                // Each key battlefield and its queued action become one atomic plan with a fresh
                // node whose casting card is the skill's owner on that battlefield.
                NetSkill skFinal = a.Value.GetNetSkill(a.Key);
                AICardPlannerNode node = new AICardPlannerNode();

                node.castingCard = skFinal.GetOwner(a.Key);
                node.finalBattelfield = a.Key;
                node.parent = parentPlan;

                plan.Add(new AIPlanAtomic(a.Key, a.Value, node));
            }
        }

        public float CalculateBFValue(MHRandom random, int stackIterations, bool sort = true)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The plan is serialized once and a fresh copy is deserialized on every iteration,
                // so each simulation runs on its own battlefields and leaves those in plan as they
                // were. Results are written back by index j.
                ProtoBuf.Serializer.Serialize(ms, plan);
                float best = 0;

                float iterVal = 1.0f / stackIterations;

                //repeat it few times using different random to get some real value
                for (int i = 0; i < stackIterations; i++)
                {
                    ms.Position = 0;
                    List<AIPlanAtomic> tmpPlan = ProtoBuf.Serializer.Deserialize<List<AIPlanAtomic>>(ms);
                    for (int j = 0; j < tmpPlan.Count; j++)
                    {
                        tmpPlan[j].battelfield.SimulateWholeQueue(random);
                        float curValue = tmpPlan[j].battelfield.CalculateBattlefieldValue();
                        // bfValue keeps the lowest result across iterations, and bfValue2 their
                        // mean, with each iteration adding 1/stackIterations of its value. With
                        // two iterations scoring 4 and 8, bfValue is 4, bfValue2 is 2 + 4 = 6, and
                        // the final value is Lerp(4, 6, 0.5) = 5.
                        if (i == 0 || curValue < plan[j].bfValue)
                            plan[j].bfValue = curValue;
                        plan[j].bfValue2 += curValue * iterVal;
                    }
                    for (int j = 0; j < tmpPlan.Count; j++)
                    {
                        // These are rewritten on every iteration, so the node's planValue and
                        // enemy-turn flag end up holding the values from the last pass.
                        plan[j].bfFinalValue = Mathf.Lerp(plan[j].bfValue, plan[j].bfValue2, 0.5f);
                        plan[j].processingNode.planValue = plan[j].bfFinalValue;
                        plan[j].processingNode.producedInEnemyTurn = plan[j].battelfield.IsEnemyTurn();
                    }
                }


                // Sorting puts the best plan first, and GetBestScenerio relies on this when it
                // returns index 0.
                if (sort)
                    plan.Sort(AIPlanAtomic.Sorter);

                return best;
            }
        }

        public List<AIPlanAtomic> GetWholePlan()
        {
            return plan;
        }

        public AIPlanAtomic GetBestScenerio()
        {
            if (plan != null && plan.Count > 0)
                return plan[0];
            return null;
        }

        public List<AIPlanAtomic> SelectAtomicPlansAndTheirCosts()
        {
            if (plan != null)
            {
                List<AIPlanAtomic> ret = new List<AIPlanAtomic>();
                int[] fibo;

                switch (Globals.aiLevel)
                {
                    case Globals.AILevel.Fast:
                    case Globals.AILevel.Normal:
                        fibo = Fibonacci.GetSequence();
                        break;
                    case Globals.AILevel.Extended:
                    case Globals.AILevel.Full:
                        fibo = Fibonacci.GetSequenceExtended();
                        break;
                    default:
                        fibo = Fibonacci.GetSequence();
                        break;
                }

                // Indices come from the Fibonacci sequence chosen for the current AI level, and
                // the loop stops at the first index past the end. For a sequence 0, 1, 2, 3, 5, 8
                // and six plans, indices 0 to 3 and 5 are taken.
                for (int i = 0; i < fibo.Length && fibo[i] < plan.Count; i++)
                {
                    AIPlanAtomic p = plan[fibo[i]];
                    ret.Add(p);
                }

                return ret;
            }
            return null;
        }
    }
}
