/*
 * Holds one planner node and its parent AICardPlanner for a worker. Through it the worker updates
 * the planner's shared counters and appends results to the planner's master plan. Initialize must
 * run first, because every other method goes through parentPlanner.
 */
namespace Thea2.Server
{
    using System.Collections.Generic;
    using System.Threading;

    using Thea2.Common;

    using PrinoVio;

    using UnityEngine;

    public class AICardPlannerData
    {
        private AICardPlanner parentPlanner;


        public AICardPlannerNode parentNode;
        public int castingCost;
        public MHRandom random;
        public int stackIterations = 5;

        public AICardPlannerData() { }

        internal void Initialize(AICardPlanner parent, AICardPlannerNode node, MHRandom random)
        {
            parentPlanner = parent;
            parentNode = node;
            castingCost = node.doCastFor;
            this.random = random;
        }

        public void AtWork()
        {
            // Interlocked keeps the busy-worker count correct when several workers start or finish
            // at the same moment.
            Interlocked.Increment(ref parentPlanner.workersAtWork);
        }

        public void NotAtWork()
        {
            Interlocked.Decrement(ref parentPlanner.workersAtWork);
        }


        public void FuturePlansPossible()
        {
            if(parentPlanner.workersSeeFutureWork == 0)
                Interlocked.Increment(ref parentPlanner.workersSeeFutureWork);
        }

        public void RecordPlan(List<AIPlanAtomic> planActions)
        {
            // masterPlanAccess serializes appends, so concurrent workers never add to the shared
            // list at the same time.
            parentPlanner.masterPlanAccess.WaitOne();
            parentPlanner.masterPlan.GetWholePlan().AddRange(planActions);
            parentPlanner.masterPlanAccess.ReleaseMutex();
        }
    }
}
