/*
 * Starts a round by notifying the main thread, raising the round number and drawing cards, then
 * waits for RollEnd events. Once enough have arrived, the bool carried by the last one decides who
 * goes first. Fixed ApOrder tables are then assigned by player order, the battlefield is sent, and
 * the friendly or enemy turn state is opened. A challenge already resolved by the draw opens the
 * conclusion state instead.
 */
using System.Collections.Generic;
using UnityEngine;
using Thea2.Common;

namespace Thea2.Server
{
    /// <summary>
    /// Represents single counter increment round. Draws the cards, decides who goes first
    /// and sets the action points order of each player, then opens the first turn.
    /// </summary>
    public class TSSDiceRolls : TSState
    {
        /// <summary>
        /// Counts RollEnd events received by this state; nothing here resets it.
        /// </summary>
        private int confirmationCount;

        public TSSDiceRolls()
        {
        }

        public override void PostStart()
        {
            base.PostStart();
            var e = new TSEvent(TSEvent.Events.RollStart);
            TSEventSystem.Get().SendMessage(parentMachine.localEventReciver, TSEventSystem.Direction.ToMainThread, e);

            parentMachine.localEventReciver.roundNumber++;

            this.GetBattlefield().ReshuffleAndDraw(parentMachine.randomizer);

            // If the draw already resolves the challenge, the conclusion state is opened and
            // updates are frozen. The rest of PostStart still runs, setting turnNumber and sending
            // the battlefield.
            if (this.GetBattlefield().IsChallengeResolved() == true)
            {
                parentMachine.OpenState(new TSSChallengeConclusion());
                freezeUpdates = true;
            }

            parentMachine.turnNumber = this.GetBattlefield().CurentTurn;

            SendCurentBattlefieldIfNeeded(false);
        }

        public override bool ReciveEvent(TSEvent o)
        {
            if (o == null)
            {
                return false;
            }

            base.ReciveEvent(o);

            if (o.name == TSEvent.Events.RollEnd)
            {
                confirmationCount++;

                var bf = this.GetBattlefield();
                var count = bf.Players.value.Count;
                // Play waits until the RollEnd count is at least one less than the player count:
                // with 2 players the first event proceeds, with 4 players the third.
                if (confirmationCount < count - 1)
                {
                    return false;
                }

                // Only a TSESimpleBool carries the first-mover flag. Any other RollEnd still
                // counts toward confirmationCount but changes nothing else.
                var e = o as TSESimpleBool;
                if (e == null)
                {
                    return false;
                }

                bf.FriendlyFirst = e.b;

                // The tables match those in TSSAutoResolve.DiceRollAndInitialize: order 0 gets
                // {2,2,2,1} when friendly goes first and {1,2,2,2} otherwise. Player counts
                // outside 2 to 4 leave the other players' ApOrder unchanged.
                if (e.b == true)
                {
                    bf.GetPlayerByOrder(0).ApOrder = new NetListInt(new List<int>(new int[] { 2, 2, 2, 1 }), -1);
                }
                else
                {
                    bf.GetPlayerByOrder(0).ApOrder = new NetListInt(new List<int>(new int[] { 1, 2, 2, 2 }), -1);
                }

                switch (count)
                {
                    case 2:
                        {
                            if (e.b == true)
                            {
                                bf.GetPlayerByOrder(1).ApOrder = new NetListInt(new List<int>(new int[] { 1, 2, 2, 2 }), -1);
                            }
                            else
                            {
                                bf.GetPlayerByOrder(1).ApOrder = new NetListInt(new List<int>(new int[] { 2, 2, 2, 1 }), -1);
                            }
                        }
                        break;
                    case 3:
                        {
                            if (e.b == true)
                            {
                                bf.GetPlayerByOrder(1).ApOrder = new NetListInt(new List<int>(new int[] { 1, 1, 1, 1 }), -1);
                                bf.GetPlayerByOrder(2).ApOrder = new NetListInt(new List<int>(new int[] { 0, 1, 1, 2 }), -1);
                            }
                            else
                            {
                                bf.GetPlayerByOrder(1).ApOrder = new NetListInt(new List<int>(new int[] { 1, 1, 1, 1 }), -1);
                                bf.GetPlayerByOrder(2).ApOrder = new NetListInt(new List<int>(new int[] { 1, 1, 1, 1 }), -1);
                            }
                        }
                        break;
                    case 4:
                        {
                            if (e.b == true)
                            {
                                bf.GetPlayerByOrder(1).ApOrder = new NetListInt(new List<int>(new int[] { 1, 1, 1, 1 }), -1);
                                bf.GetPlayerByOrder(2).ApOrder = new NetListInt(new List<int>(new int[] { 0, 1, 1, 1 }), -1);
                                bf.GetPlayerByOrder(3).ApOrder = new NetListInt(new List<int>(new int[] { 0, 1, 1, 1 }), -1);
                            }
                            else
                            {
                                bf.GetPlayerByOrder(1).ApOrder = new NetListInt(new List<int>(new int[] { 1, 1, 1, 1 }), -1);
                                bf.GetPlayerByOrder(2).ApOrder = new NetListInt(new List<int>(new int[] { 1, 1, 1, 0 }), -1);
                                bf.GetPlayerByOrder(3).ApOrder = new NetListInt(new List<int>(new int[] { 1, 1, 1, 0 }), -1);
                            }
                        }
                        break;
                }

                // The battlefield is sent after the ApOrder tables are set, and then the side
                // chosen to go first gets its turn state.
                SendCurentBattlefieldIfNeeded(false);

                if (bf.FriendlyFirst == true)
                {
                    parentMachine.OpenState(new TSSFriendlyTurn());
                }
                else
                {
                    parentMachine.OpenState(new TSSEnemyTurn());
                }

                return true;
            }

            return false;
        }
    }
}
