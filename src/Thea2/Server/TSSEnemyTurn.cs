/*
 * Runs the turn of the player with ID -1. PostStart calls SendCurentBattlefieldIfNeeded and posts
 * an EnemyTurnStart event carrying the turn number. Each unfrozen Update then calls CastCard,
 * which asks the planner for one play, pays its casting cost from that player's AP and plays it.
 * When no card is cast, the remaining AP is logged and AdvanceToNextTurn is called. A resolved
 * challenge opens TSSChallengeConclusion and freezes updates.
 */
using System.Collections.Generic;
using UnityEngine;
using Thea2.Common;

namespace Thea2.Server
{
    /// <summary>
    /// Chooses and plays the AI player's cards until no action points or no valid plan are left, then advances the turn.
    /// </summary>
    public class TSSEnemyTurn : TSSTurn
    {
        private float debugTime;
        private List<AIPlanAtomic> curentPlan;

        /// <summary>
        /// Passed to every ProducePlan call; nothing in this class changes it.
        /// </summary>
        private bool TWO_STAGES_ALLOWED = true;

        public TSSEnemyTurn()
        {
        }

        public override void PostStart()
        {
            base.PostStart();

            Fibonacci.GetSequence();
            Fibonacci.GetSequenceB();
            Fibonacci.GetSequenceExtended();

            SendCurentBattlefieldIfNeeded(true);

            var e = new TSESimpleInt(TSEvent.Events.EnemyTurnStart, parentMachine.turnNumber);
            TSEventSystem.Get().SendMessage(parentMachine.localEventReciver, TSEventSystem.Direction.ToMainThread, e);
        }

        public override void Update()
        {
            if (freezeUpdates == true)
            {
                return;
            }

            base.Update();

            var timer = new MHTimer();

            bool endAction = false;

            {
                // action selecting

                if (CastCard() == true)
                {
                    endAction = false;
                }
                else
                {
                    endAction = true;
                }


            }

            // Checked after every cast attempt, so a play that ends the challenge moves straight
            // to the conclusion instead of advancing the turn.
            if (this.GetBattlefield().IsChallengeResolved() == true)
            {
                parentMachine.OpenState(new TSSChallengeConclusion());
                freezeUpdates = true;
            }
            else if (endAction == true)
            {
                var p = GetBattlefield().GetPlayerByPlayerID(-1);

                Debug.LogWarning("AP left by AI: " + p.ApLeft);

                AdvanceToNextTurn();
            }

            Debug.Log("AI action time: " + timer.Stop());

            return;
        }

        private bool CastCard()
        {
            // Planning starts only while player -1 has AP left this turn. Otherwise CastCard
            // returns false and Update ends the turn.
            if (this.GetBattlefield().LeftAPThisTurn(-1) > 0)
            {
                CardAI AI = new CardAI();
                AI.playerID = -1;
                // The planner is given the AP of this turn and the next, e.g. 1 left now and 2
                // next gives totalAP 3. Only the first play of its plan is used here.
                AI.totalAP = this.GetBattlefield().LeftAPThisTurn(-1) + this.GetBattlefield().APNextTurn(-1);
                AI.r = parentMachine.randomizer;

                CardAIPlanData answer;
                answer = new CardAIPlanData();
                answer.bf = GetBattlefield().Clone2<NetBattlefield>();

                CardAIPlanData plan0 = (CardAIPlanData)(Globals.CallFunction("ProducePlan", AI, answer, TWO_STAGES_ALLOWED));

                // A plan is rebuilt on every call. When it is invalid, or its first play costs
                // more than the AP left, false is returned and no AP is spent.
                if (plan0.valid == false || plan0.firstPlay.valid == false)
                {
                    Debug.LogWarning("No valid plan produced.");
                    return false;
                }

                NetQueueItem item = plan0.firstPlay.q;
                this.GetBattlefield().CleanupCacheBuffers();

                var player = this.GetBattlefield().GetPlayerByPlayerID(-1);
                var card = item.GetNetSkill(GetBattlefield()).GetOwner(GetBattlefield());

                if (player.ApLeft < card.GetCastingCost())
                {
                    Debug.LogWarning(" card planned to cast costed more than available AP. AP left:" + player.ApLeft + ", cost:" + card.GetCastingCost());
                    return false;
                }

                player.ApLeft -= card.GetCastingCost();
                item = this.GetBattlefield().PlayCard(item.GetNetSkill(GetBattlefield()), parentMachine.turnNumber, item.CastingPosition, parentMachine.randomizer);

                this.GetBattlefield().CheckForDuplicates();

                SendCurentBattlefieldIfNeeded(false);

                return true;
            }

            return false;
        }
    }
}
