/*
 * Resolves a cancelled end-turn request in the client turn state machine. On entry it disables
 * both end-turn buttons, then sends EnemyTurnStart if the enemy turn has already begun, or
 * CancelConfirmed if the EndingTurn flag is clear. Otherwise it registers for EBusy changes and
 * repeats the same checks on each change.
 */
using HutongGames.PlayMaker;
using PrinoVio;
using UnityEngine;
using Thea2.Common;

namespace Thea2.Client
{
    /// <summary>
    /// Client Turn Manager
    /// </summary>
    [ActionCategory("MH Client Turn Manager")]
    public class FSMCancelling
        : StateBaseFSM
    {
        public override void OnEnter ()
        {
            HUD tHUD = HUD.Get();
            tHUD.EndTurnAvaliable(false);
            tHUD.EndTurnCancelAvaliable(false);

            // EnemyTurn is checked first, so it wins over the cancel even when EndingTurn is still
            // set.
            if (ClientManager.BusyByFlag(ClientManager.EBusy.EnemyTurn))
            {
                // pressed end turn too late, call the Enemy Events
                GameFSM.SendEvent("EnemyTurnStart");
            }
            else if(!ClientManager.BusyByFlag(ClientManager.EBusy.EndingTurn))
            { //proceed to go to PlayerTurn state
                GameFSM.SendEvent("CancelConfirmed");
            }
            else
            { //wait for EndingTurn to change
                MHEventSystem.RegisterListener<ClientManager.EBusy>(BusyChanged, this);
            }
        }
        
        /// <summary>
        /// Runs on each EBusy change while waiting. While EndingTurn stays set and EnemyTurn is
        /// clear, it sends nothing and the state keeps waiting.
        /// </summary>
        void BusyChanged(object sender, object e)
        {
            if (ClientManager.BusyByFlag(ClientManager.EBusy.EnemyTurn))
            {
                GameFSM.SendEvent("EnemyTurnStart");
            }
            else if (!ClientManager.BusyByFlag(ClientManager.EBusy.EndingTurn))
            {
                GameFSM.SendEvent("CancelConfirmed");
            }
        }
    }
}
