/*
 * Holds header and message text fields for a popup that has no buttons.
 */
using PrinoVio;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Thea2.General;
using Thea2.Common;

namespace Thea2.Client
{
    public class PopupNoButtons : ScreenBase 
    {
        public TextMeshProUGUI header;
        public TextMeshProUGUI message;
    }
}
