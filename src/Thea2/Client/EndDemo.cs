/*
 * Screen whose quit button, once the base handler declines the click, sends the ExitToMM event
 * through GameFSM and reports the click handled.
 */
using Thea2;
using UnityEngine;
using UnityEngine.UI;

namespace Thea2.Client
{
    public class EndDemo : ScreenBase
    {
        public Button quit;

        protected override bool ButtonClick(Selectable s)
        {
            if (base.ButtonClick(s))
                return true;
            if (s == quit)
            {
                GameFSM.SendEvent("ExitToMM");
                return true;
            }
            return false;
        }
    }
}
