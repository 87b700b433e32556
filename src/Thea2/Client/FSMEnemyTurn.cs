/*
 * Keeps both end-turn buttons off during the enemy turn. It sends PlayerTurnStart as soon as the
 * EnemyTurn busy flag is clear, checking once on entry and then on every EBusy change.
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
    public class FSMEnemyTurn
        : StateBaseFSM
    {
        public override void OnEnter()
        {
            //do hud stuff here
            HUD tHUD = HUD.Get();
            // Both buttons stay disabled so the player cannot end or cancel a turn while enemies
            // act.
            tHUD.EndTurnAvaliable(false);
            tHUD.EndTurnCancelAvaliable(false);

            if (!ClientManager.BusyByFlag(ClientManager.EBusy.EnemyTurn))
            {
                GameFSM.SendEvent("PlayerTurnStart");
            }
            else
            { //wait for EnemyTurn to change
                MHEventSystem.RegisterListener<ClientManager.EBusy>(BusyChanged, this);
            }
        }

        void BusyChanged(object sender, object e)
        {
            // Any change that still leaves EnemyTurn set is ignored.
            if (!ClientManager.BusyByFlag(ClientManager.EBusy.EnemyTurn))
            {
                GameFSM.SendEvent("PlayerTurnStart");
            }
        }
    }
}
