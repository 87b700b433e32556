/*
 * Tutorial screen that marks tutorialAdvancement as used in PlayerProfile every time it activates,
 * after the base activation. The close button closes it once the base handler declines the click.
 */
using UnityEngine;
using Thea2;
using Thea2.General;
using PrinoVio;
using UnityEngine.UI;
using Thea2.Common;

namespace Thea2.Client
{
    public class TutorialAdvancement : ScreenBase,ITutorials
    {
        public Button close;
       
        public override void Activated()
        {
            base.Activated();
            PlayerProfile.MarkAsUsedTutorial(PlayerProfile.TutorialScreens.tutorialAdvancement);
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
