using PrinoVio;
using Thea2.Common;
using UnityEngine;
using UnityEngine.UI;

namespace Thea2.Client
{
    /// <summary>
    /// Greeting popup the main menu opens over itself in demo mode. Its close button shuts it and
    /// raises WelcomeClick, with this screen as the sender.
    /// </summary>
    public class Welcome : ScreenBase
    {
        public Button close;

        protected override bool ButtonClick(Selectable s)
        {
            if (base.ButtonClick(s))
                return true;
            if (s == close)
            {
                UIManager.Close(this);
                MHEventSystem.TriggerEvent(EventNames.WelcomeClick, this);
                return true;
            }
            return false;
        }
    }
}
