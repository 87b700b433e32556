/*
 * Opens the player's turn by enabling the end-turn button and disabling cancel. It sends EndTurn
 * when the EndingTurn busy flag is set, either already on entry or upon a later EBusy change.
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
    public class FSMPlayerTurn
        : StateBaseFSM
    {
        public override void OnEnter()
        {
            HUD tHUD = HUD.Get();
            tHUD.EndTurnAvaliable(true);
            tHUD.EndTurnCancelAvaliable(false);

            // Checking on entry covers the flag being set before this state was entered.
            if (ClientManager.BusyByFlag(ClientManager.EBusy.EndingTurn))
            {
                GameFSM.SendEvent("EndTurn");
            }
            else
            { //wait for Player select end turn
                MHEventSystem.RegisterListener<ClientManager.EBusy>(BusyChanged, this);
            }
        }

        void BusyChanged(object sender, object e)
        {
            // Changes with EndingTurn still clear send nothing, so the player's turn continues.
            if (ClientManager.BusyByFlag(ClientManager.EBusy.EndingTurn))
            {
                GameFSM.SendEvent("EndTurn");
            }
        }
    }
}
