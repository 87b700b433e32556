using PrinoVio;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Thea2.Common;

namespace Thea2.Client
{
    /// <summary>
    /// Text-entry popup. Confirm passes the entered string to its callback; cancel passes null.
    /// </summary>
    public class PopupRename : ScreenBase 
    {
        public TMP_InputField inputField;

        private Callback confirm;
        private Callback cancel;

        /// <summary>
        /// The parent is optional; the input starts with defaultValue.
        /// </summary>
        public static void OpenPopup(string defaultValue, Callback confirm, Callback cancel = null, ScreenBase parent = null)
        {
            PopupRename popup = UIManager.Open<PopupRename>(UIManager.Layer.Popup, parent);
            popup.cancel = cancel;
            popup.confirm = confirm;
            popup.inputField.text = defaultValue;
        }

        protected override bool ButtonClick(Selectable s)
        {
            bool handled = base.ButtonClick(s);

            switch (s.name)
            {
                case "ButtonCancel":
                    UIManager.Close(this); //we process the popup after to allow for other popups now
                    if (cancel != null) cancel(null);
                    break;
                case "ButtonConfirm":
                    string text = inputField.text; //cache this here, Close will free it.
                    UIManager.Close(this); //we process the popup after to allow for other popups now
                    if (confirm != null) confirm(text);
                    break;
                default:
                    handled = false;
                    break;
            }
            return handled;
        }
    }
}
