/*
 * Waits, after end turn is pressed, for the enemy turn to begin. It disables the end-turn button,
 * enables cancel, and sends EnemyTurnStart once the EnemyTurn busy flag is set, either on entry or
 * from an EBusy listener.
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
    public class FSMEndTurnPressed
        : StateBaseFSM
    {
        public override void OnEnter()
        {
            HUD tHUD = HUD.Get();
            tHUD.EndTurnAvaliable(false);
            // Cancel stays available during the wait so the player can withdraw the request.
            tHUD.EndTurnCancelAvaliable(true);

            if (ClientManager.BusyByFlag(ClientManager.EBusy.EnemyTurn))
            {
                // pressed end turn too late, call the Enemy Events
                GameFSM.SendEvent("EnemyTurnStart");
            }
            else
            { //wait for EnemyTurn to change
                MHEventSystem.RegisterListener<ClientManager.EBusy>(BusyChanged, this);
            }
        }

        /// <summary>
        /// Changes that leave EnemyTurn unset send nothing, so the state keeps waiting.
        /// </summary>
        void BusyChanged(object sender, object e)
        {
            if (ClientManager.BusyByFlag(ClientManager.EBusy.EnemyTurn))
            {
                GameFSM.SendEvent("EnemyTurnStart");
            }
        }
    }
}
