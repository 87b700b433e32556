/*
 * Builds a general popup with a localized heading and message and up to three buttons, each mapped
 * by object name to a stored callback. OpenPopup fills the texts and hides the cancel and third
 * buttons when their message is null, and ButtonClick closes the popup before running the
 * callback.
 */
using PrinoVio;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Thea2.General;
using Thea2.Common;

namespace Thea2.Client
{
    public class PopupGeneral : ScreenBase 
    {
        private Callback confirm;
        private Callback cancel;
        private Callback third;

        /// <summary>
        /// Button1 is cancel, Button2 the third choice and Button3 confirm. Confirm always shows,
        /// while the other two show only when given a message. Callbacks may be null, in which case
        /// the button just closes the popup.
        /// </summary>
        public static void OpenPopup(ScreenBase parent, string header, string message, string confirmMessage, Callback confirm = null, 
                                     string cancelMessage = null, Callback cancel = null, string thirdMessage = null, Callback third = null)
        {
            // Callbacks are stored on this new instance, so each open popup keeps its own three.
            PopupGeneral popup = UIManager.Open<PopupGeneral>(UIManager.Layer.Popup, parent);
            popup.cancel = cancel;
            popup.confirm = confirm;
            popup.third = third;

            TextMeshProUGUI label = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(popup.gameObject, "HeadingLabel");
            label.text = Localization.Get(header);

            label = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(popup.gameObject, "PopupText");
            label.text = Localization.Get(message, true, popup);

            if (cancelMessage == null)
            {
                GameObject button = GameObjectUtils.FindByName(popup.gameObject, "Button1");
                button.SetActive(false);
            }
            else
            {
                GameObject button = GameObjectUtils.FindByName(popup.gameObject, "Button1");
                button.GetComponentInChildren<TextMeshProUGUI>().text = Localization.Get(cancelMessage, true, popup);
            }

            if (thirdMessage == null)
            {
                GameObject button = GameObjectUtils.FindByName(popup.gameObject, "Button2");
                button.SetActive(false);
            }
            else
            {
                GameObject button = GameObjectUtils.FindByName(popup.gameObject, "Button2");
                button.GetComponentInChildren<TextMeshProUGUI>().text = Localization.Get(thirdMessage, true, popup);
            }

            GameObject confirmButton = GameObjectUtils.FindByName(popup.gameObject, "Button3");
            confirmButton.GetComponentInChildren<TextMeshProUGUI>().text = Localization.Get(confirmMessage, true, popup);
        }

        /// <summary>
        /// Picks the callback by the clicked object's name and invokes it with null; a name outside
        /// the three buttons makes this return false even if the base handled it.
        /// </summary>
        protected override bool ButtonClick(Selectable s)
        {
            bool handled = base.ButtonClick(s);

            switch (s.name)
            {
                case "Button1":
                    UIManager.Close(this); //we process the popup after to allow for other popups now
                    if (cancel != null) cancel(null);
                    break;
                case "Button2":
                    UIManager.Close(this); //we process the popup after to allow for other popups now
                    if (third != null) third(null);
                    break;
                case "Button3":
                    UIManager.Close(this); //we process the popup after to allow for other popups now
                    if (confirm != null) confirm(null);
                    break;
                default:
                    handled = false;
                    break;
            }
            return handled;
        }
    }
}
