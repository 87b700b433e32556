using UnityEngine;
using Thea2.Common;

namespace Thea2.Server
{
    /// <summary>
    /// Waits for client to percieve KO animations and returns signal to terminate the Popup.
    /// </summary>
    public class TSSChallengeConclusion : TSState
    {
        public TSSChallengeConclusion()
        {
        }

        /// <summary>
        /// Sends the end result with the Kill event so the client can show the outcome.
        /// </summary>
        public override void PostStart()
        {
            base.PostStart();

            var e = new TSESimpleInt(TSEvent.Events.Kill, this.GetBattlefield().GetEndResult());
            TSEventSystem.Get().SendMessage(parentMachine.localEventReciver, TSEventSystem.Direction.ToMainThread, e);
        }

        public override bool ReciveEvent(TSEvent o)
        {
            if (o == null)
            {
                return false;
            }

            // Events are passed to the base class, but this state never reports one as handled.
            base.ReciveEvent(o);

            return false;
        }
    }
}
