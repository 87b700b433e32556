using UnityEngine;
using Thea2;
using Thea2.General;
using PrinoVio;
using UnityEngine.UI;
using Thea2.Common;

namespace Thea2.Client
{
    /// <summary>
    /// Tutorial popup about settling, opened by the HUD on turn 10; recorded as seen on activation,
    /// not on close.
    /// </summary>
    public class TutorialSettle : ScreenBase, ITutorials
    {
        public Button close;

        public override void Activated()
        {
            base.Activated();
            // Marked after base activation, every time.
            PlayerProfile.MarkAsUsedTutorial(PlayerProfile.TutorialScreens.tutorialSettle);
        }

        protected override bool ButtonClick(Selectable s)
        {
            if (base.ButtonClick(s))
                return true;
            if (s == close)
            {
                UIManager.Close(this);
                return true;
            }
            return false;
        }
    }
}
