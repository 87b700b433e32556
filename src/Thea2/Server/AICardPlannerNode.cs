/*
 * A node in the card planner's search tree, holding the card to cast, the battlefield reached, its
 * score and a link to its parent node.
 */
namespace Thea2.Server
{
    using Thea2.Common;

    using PrinoVio;

    using UnityEngine;

    public class AICardPlannerNode
    {
        public NetCard castingCard;
        /// <summary>
        /// Stays at float.MinValue until CalculateBFValue writes a score.
        /// </summary>
        public float planValue = float.MinValue;
        public AICardPlannerNode parent;
        public int stage;
        public NetBattlefield finalBattelfield;
        private NetBattlefield progressingBattlefield;
        public AIPlanAtomic atomicPlan;
        public int doCastFor;
        public bool producedInEnemyTurn;

        public AICardPlannerNode() { }

        public NetBattlefield GetBFForNewPlan()
        {
            // The Clone2 copy is made on the first call only, and later calls return that same
            // instance, so new plans build on it rather than on finalBattelfield.
            if(progressingBattlefield == null)
                progressingBattlefield = finalBattelfield.Clone2<NetBattlefield>();
            return progressingBattlefield;
        }

        public override string ToString()
        {
            return base.ToString()+"("+planValue+")";
        }

        public float GetValue()
        {
            return planValue;
        }
    }
}
