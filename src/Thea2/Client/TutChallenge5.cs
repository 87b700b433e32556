/*
 * Tutorial screen closed by its close button. The base handler gets the click first, and any other
 * unhandled click returns false.
 */
using UnityEngine;
using Thea2;
using Thea2.General;
using PrinoVio;
using UnityEngine.UI;
using Thea2.Common;

namespace Thea2.Client
{
    public class TutChallenge5 : ScreenBase,ITutorials
    {
        public Button close;
        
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
