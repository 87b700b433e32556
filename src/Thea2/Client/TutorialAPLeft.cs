/*
 * Tutorial screen closed by its OK button. If the toggle is on, the tutorialAPLeft screen is
 * recorded as done in PlayerProfile. It is recorded only when TutorialState says it is not yet
 * done. The screen closes whether or not the toggle is on.
 */
using UnityEngine;
using Thea2;
using Thea2.General;
using PrinoVio;
using UnityEngine.UI;
using Thea2.Common;

namespace Thea2.Client
{
    public class TutorialAPLeft : ScreenBase, ITutorials
    {
        public Button btOk;
        public Toggle toggle;

        protected override bool ButtonClick(Selectable s)
        {
            bool r = base.ButtonClick(s);
            if (r)
                return true;

            if (s == btOk)
            {
                if (toggle.isOn)
                {
                    if (PlayerProfile.TutorialState(PlayerProfile.TutorialScreens.tutorialAPLeft) == false)
                    {
                        PlayerProfile.TutorialDone(PlayerProfile.TutorialScreens.tutorialAPLeft);
                    }
                }
                UIManager.Close(this);
                return true;
            }
            return false;
        }
    }
}
