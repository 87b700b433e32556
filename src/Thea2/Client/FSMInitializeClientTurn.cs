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
    public class FSMInitializeClientTurn
        : StateBaseFSM
    {
        /// <summary>
        /// Polled every frame rather than driven by events; finishes the first time no busy flag is
        /// set.
        /// </summary>
        public override void OnUpdate()
        {
            base.OnUpdate();

            if (!ClientManager.Busy())
            { //wait for battlefield to appear and resolve all events
                Finish();
            }
        }
    }
}
