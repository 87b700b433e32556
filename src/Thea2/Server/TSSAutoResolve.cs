/*
 * Plays a whole battle without player input. Each Update plays at most one planned card through
 * PlayTurn, which pays the card's cost from its owner's AP. The turn counter advances when the
 * acting side runs out of AP or its plan ends. When the counter reaches 8, the whole queue is
 * simulated at once, the counter returns to 0, and DiceRollAndInitialize starts a new round. The
 * plan in curentPlan is kept between Update calls and consumed one step at a time, and finished
 * stops all work once one side has no living cards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using Thea2.Common;

namespace Thea2.Server
{
    /// <summary>
    /// Plays the battle automatically with the card planner and resolves the whole queue after the last turn.
    /// </summary>
    public class TSSAutoResolve : TSSTurn
    {
        private float debugTime;
        /// <summary>
        /// Planner result kept across Update calls. Steps are taken from the end of the list, one
        /// per PlayTurn call, and null means a new plan must be requested.
        /// </summary>
        private List<AIPlanAtomic> curentPlan;
        /// <summary>
        /// While true, Update does nothing. It stays true only after a resolve leaves one side with
        /// no living cards.
        /// </summary>
        private bool finished;

        public TSSAutoResolve()
        {
        }

        public override void PostStart()
        {
            // DiceRollAndInitialize runs ahead of base.PostStart, so cards are drawn and the
            // ApOrder tables are set before the base start-up.
            DiceRollAndInitialize();
            base.PostStart();

            Fibonacci.GetSequence();
            Fibonacci.GetSequenceB();
            Fibonacci.GetSequenceExtended();

            finished = false;

            return;
        }

        public override void Update()
        {
            if (finished == false)
            {
                // Turn 8 is the resolve point. PlayTurn moves the counter up through the turns,
                // and when it reaches 8 the whole queue is simulated at once instead of another
                // action being played.
                if (this.GetBattlefield().CurentTurn == 8)
                {
                    Debug.Log("Resolve fight in auto resolve");

                    // Set before resolving, so a return from either end-of-battle branch below
                    // leaves this state idle. It is cleared again further down when both sides
                    // still have living cards.
                    finished = true;

                    GetBattlefield().SimulateWholeQueue(parentMachine.randomizer);
                    // Reset to 0 before DiceRollAndInitialize, which copies CurentTurn into
                    // parentMachine.turnNumber, so the new round starts at turn 0.
                    this.GetBattlefield().CurentTurn = 0;

                    DiceRollAndInitialize();

                    int enemyCount = this.GetBattlefield().GetLivingEnemyCards().Count;
                    int friendlyCount = this.GetBattlefield().GetLivingFriendlyCards().Count;

                    // Either side having no living cards ends the battle: the local event receiver
                    // is disabled and finished stays true.
                    if (enemyCount == 0)
                    {
                        this.parentMachine.localEventReciver.Disable();
                        return;
                    }
                    else if (friendlyCount == 0)
                    {
                        this.parentMachine.localEventReciver.Disable();
                        return;
                    }
                    finished = false;

                    
                }
                else
                {
                    PlayTurn();
                }
            }

            return;
        }

        public void DiceRollAndInitialize()
        {
            parentMachine.localEventReciver.roundNumber++;

            this.GetBattlefield().ReshuffleAndDraw(parentMachine.randomizer);
            parentMachine.turnNumber = this.GetBattlefield().CurentTurn;

            var battlefield = this.GetBattlefield();

            // A roll of 0 from GetInt(0, 2) makes the friendly side go first. The flag then picks
            // which ApOrder table each player order gets.
            battlefield.FriendlyFirst = parentMachine.randomizer.GetInt(0, 2) == 0;

            if (battlefield.FriendlyFirst == true)
            {
                // Each ApOrder holds four entries. With two players the sides get mirrored tables:
                // friendly first gives order 0 {2,2,2,1} and order 1 {1,2,2,2}, both totaling 7.
                battlefield.GetPlayerByOrder(0).ApOrder = new NetListInt(new List<int>(new int[] { 2, 2, 2, 1 }), -1);
            }
            else
            {
                battlefield.GetPlayerByOrder(0).ApOrder = new NetListInt(new List<int>(new int[] { 1, 2, 2, 2 }), -1);
            }

            // Player counts other than 2, 3 or 4 match no case, so only order 0 gets a new table
            // and any other players keep their previous ApOrder.
            switch (battlefield.Players.value.Count)
            {
                case 2:
                    {
                        if (battlefield.FriendlyFirst == true)
                        {
                            battlefield.GetPlayerByOrder(1).ApOrder = new NetListInt(new List<int>(new int[] { 1, 2, 2, 2 }), -1);
                        }
                        else
                        {
                            battlefield.GetPlayerByOrder(1).ApOrder = new NetListInt(new List<int>(new int[] { 2, 2, 2, 1 }), -1);
                        }
                    }
                    break;
                // With three players, order 0 keeps its 7-point table while orders 1 and 2 get 4
                // points each, e.g. {1,1,1,1} and {0,1,1,2} when friendly goes first.
                case 3:
                    {
                        if (battlefield.FriendlyFirst == true)
                        {
                            battlefield.GetPlayerByOrder(1).ApOrder = new NetListInt(new List<int>(new int[] { 1, 1, 1, 1 }), -1);
                            battlefield.GetPlayerByOrder(2).ApOrder = new NetListInt(new List<int>(new int[] { 0, 1, 1, 2 }), -1);
                        }
                        else
                        {
                            battlefield.GetPlayerByOrder(1).ApOrder = new NetListInt(new List<int>(new int[] { 1, 1, 1, 1 }), -1);
                            battlefield.GetPlayerByOrder(2).ApOrder = new NetListInt(new List<int>(new int[] { 1, 1, 1, 1 }), -1);
                        }
                    }
                    break;
                // With four players, orders 2 and 3 get 3 points each, with their zero in the
                // first slot when friendly goes first and in the last slot otherwise.
                case 4:
                    {
                        if (battlefield.FriendlyFirst == true)
                        {
                            battlefield.GetPlayerByOrder(1).ApOrder = new NetListInt(new List<int>(new int[] { 1, 1, 1, 1 }), -1);
                            battlefield.GetPlayerByOrder(2).ApOrder = new NetListInt(new List<int>(new int[] { 0, 1, 1, 1 }), -1);
                            battlefield.GetPlayerByOrder(3).ApOrder = new NetListInt(new List<int>(new int[] { 0, 1, 1, 1 }), -1);
                        }
                        else
                        {
                            battlefield.GetPlayerByOrder(1).ApOrder = new NetListInt(new List<int>(new int[] { 1, 1, 1, 1 }), -1);
                            battlefield.GetPlayerByOrder(2).ApOrder = new NetListInt(new List<int>(new int[] { 1, 1, 1, 0 }), -1);
                            battlefield.GetPlayerByOrder(3).ApOrder = new NetListInt(new List<int>(new int[] { 1, 1, 1, 0 }), -1);
                        }
                    }
                    break;
            }

            // Builds a per-round log of every character card as (owner)name current/max health,
            // tagging cards whose health is below 1 as [DEAD].
            StringBuilder s = new StringBuilder();
            s.AppendLine("[Character Summary] Round: " + this.parentMachine.localEventReciver.roundNumber);

            foreach (NetCard c in GetBattlefield().Cards.value)
            {
                if (c.CharacterType == true)
                {
                    var mhp = c.GetCA_MAX_HEALTH();
                    var chp = c.GetCA_HEALTH();
                    var o = c.PlayerOwnerID;
                    var name = c.Name.value;

                    if (chp.ToInt() < 1)
                        s.AppendLine("(" + o + ")" + name + "[DEAD] " + chp.ToString(false) + "/" + mhp.ToString(false));
                    else
                        s.AppendLine("(" + o + ")" + name + " " + chp.ToString(false) + "/" + mhp.ToString(false));
                }
            }

            Debug.LogWarning(s);

            return;
        }

        public void PlayTurn()
        {
            base.Update();

            var timer = new MHTimer();

            bool turnPlayEnds = false;

            // During an enemy turn only the player at order 0 is checked. Otherwise play continues
            // while any player from order 1 up still has AP; e.g. with three players holding 0 and
            // 1 AP at orders 1 and 2, the turn goes on.
            if (GetBattlefield().IsEnemyTurn() == true)
            {
                var p = GetBattlefield().GetPlayerByOrder(0);

                turnPlayEnds = p.ApLeft == 0;
            }
            else
            {
                turnPlayEnds = true;

                for (int i = 1; i < GetBattlefield().Players.value.Count; i++)
                {
                    var p = GetBattlefield().GetPlayerByOrder(i);

                    if (p.ApLeft > 0)
                    {
                        turnPlayEnds = false;
                        break;
                    }
                }
            }

            if (turnPlayEnds == false)
            {
                if (curentPlan == null)
                {
                    // A plan is requested only when none is held, and each request gets a clone of
                    // the battlefield. Before turn 6 the planner looks across two own turns; from
                    // turn 6 on it plans only the current turn.
                    if (this.GetBattlefield().CurentTurn < 6)
                    {
                        this.curentPlan = parentMachine.cardPlanner.Start(
                            GetBattlefield().Clone() as NetBattlefield,
                            parentMachine.randomizer,
                            AICardPlanner.PlanningRange.TwoOwnTurns
                            );
                    }
                    else
                    {
                        this.curentPlan = parentMachine.cardPlanner.Start(
                            GetBattlefield().Clone() as NetBattlefield,
                            parentMachine.randomizer,
                            AICardPlanner.PlanningRange.Curent
                            );
                    }
                }

                if ((curentPlan != null) && (curentPlan.Count > 0))
                {
                    // The next step is the last entry of the list, and it is removed before it is
                    // used.
                    var plan = curentPlan[curentPlan.Count - 1];
                    curentPlan.RemoveAt(curentPlan.Count - 1);

                    // A step with no action marks the end of the planned moves for this turn, so
                    // the plan is dropped and the turn ends.
                    if (plan.action == null)
                    {
                        curentPlan = null;
                        turnPlayEnds = true;
                    }
                    else
                    {
                        // A step planned for a different turn number than the live one is not
                        // played; the plan is dropped and the turn ends.
                        if (!(plan.battelfield.CurentTurn == GetBattlefield().CurentTurn))
                        {
                            curentPlan = null;
                            turnPlayEnds = true;
                        }
                        else
                        {
                            var currentCard = plan.action.GetNetSkill(GetBattlefield()).GetOwner(GetBattlefield());

                            // If the owner's player cannot pay the card's casting cost, nothing is
                            // played and the turn ends. The plan is then cleared in the
                            // end-of-turn block below.
                            if (GetBattlefield().GetPlayerByCard(currentCard).ApLeft < GetBattlefield().GetCardByID(plan.action.CardID).GetCastingCost())
                            {
                                Debug.LogError("[ERROR]Planned move cannot be played! Plan flawed! at this stage should only plan what is doable in single turn!");
                                turnPlayEnds = true;
                            }
                            else
                            {
                                // The cost is subtracted before PlayCard. The log then lists this
                                // play and the remaining planned plays from the end of the list
                                // backwards, skipping null-action steps and tagging each with the
                                // current turn number.
                                GetBattlefield().GetPlayerByCard(currentCard).ApLeft -= GetBattlefield().GetCardByID(plan.action.CardID).GetCastingCost();
                                GetBattlefield().PlayCard(plan.action, parentMachine.randomizer);

                                StringBuilder s = new StringBuilder();
                                s.AppendLine("[PLAN]");

                                var p = plan;
                                var c = GetBattlefield().GetCardByID(p.action.CardID);
                                s.AppendLine("- play " + c.ToString() + " to " + p.action.CastingPosition + " for " + c.GetCastingCost() + " [" + GetBattlefield().CurentTurn + "]");

                                for (int i = curentPlan.Count - 1; i >= 0; i--)
                                {
                                    p = curentPlan[i];
                                    if (p.action == null)
                                        continue;
                                    c = GetBattlefield().GetCardByID(p.action.CardID);
                                    s.AppendLine("- play " + c.ToString() + " to " + p.action.CastingPosition + " for " + c.GetCastingCost() + " [" + GetBattlefield().CurentTurn + "]");
                                }

                                Debug.Log(s);
                            }

                            // When the player still has AP and steps remain, the battlefield
                            // stored on the step just played is compared with the live one. Any
                            // difference drops the plan, so the next call replans from the real
                            // state.
                            if (GetBattlefield().GetPlayerByCard(currentCard).ApLeft > 0)
                            {
                                if (curentPlan.Count > 0)
                                    if (!NetType.ValueEqual(plan.battelfield, GetBattlefield()))
                                    {
                                        curentPlan = null;
                                    }
                            }
                        }
                    }
                }
                else
                {
                    turnPlayEnds = true;
                }
            }

            // Ending the turn always clears the plan. When AdvanceBFToNextTurn returns false,
            // CurentTurn is incremented here instead, so the counter still moves toward the turn-8
            // resolve in Update.
            if (turnPlayEnds == true)
            {
                curentPlan = null;
                if (this.GetBattlefield().AdvanceBFToNextTurn() == false)
                {
                    this.GetBattlefield().CurentTurn++;
                }
            }

            Debug.Log("++ Plan action time: " + timer.Stop());
        }
    }
}
