/*
 * Tutorial screen closed by its OK button. It marks tutorialCast as used in PlayerProfile only
 * when the toggle is on at that moment. Otherwise it just closes, so it can appear again.
 */
using UnityEngine;
using Thea2;
using Thea2.General;
using PrinoVio;
using UnityEngine.UI;
using Thea2.Common;

namespace Thea2.Client
{
    public class TutorialCast : ScreenBase,ITutorials
    {
        public Button btOk;
        public Toggle toggle;
        protected override bool ButtonClick(Selectable s)
        {
            bool r = base.ButtonClick(s);
            if (r)
                return true;
            if(s == btOk)
            {
                if(toggle.isOn)
                {
                    PlayerProfile.MarkAsUsedTutorial(PlayerProfile.TutorialScreens.tutorialCast);
                }
                UIManager.Close(this);
                return true;
            }
            return false;
        }
    }
}
