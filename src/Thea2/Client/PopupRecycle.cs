using System;
using PrinoVio;
using Thea2.Common;
using Thea2.General;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Thea2.Client
{
    /// <summary>
    /// Asks how many units of a stack to recycle. The slider runs from 1 to the stack count and
    /// starts at the whole stack; ButtonConfirm passes Multitype&lt;ClientGroupData,
    /// ClientEntityItem, int&gt;(group, item, count) to the confirm callback, ButtonCancel just
    /// closes.
    /// </summary>
    public class PopupRecycle : ScreenBase
    {
        public TextMeshProUGUI itemName;
        public RawImage itemIcon;
        public Slider amount;
        public TextMeshProUGUI amountLabel;

        private ClientGroupData group;
        private ClientEntityItem item;
        private int maxCount;
        private int count;
        private Callback confirm;

        /// <summary>
        /// Opens over owner for item of group, of which count units can be recycled; confirm gets
        /// the chosen amount.
        /// </summary>
        public static void OpenPopup(ScreenBase owner, ClientGroupData group, ClientEntityItem item, int count, Callback confirm)
        {
            PopupRecycle popup = UIManager.Open<PopupRecycle>(UIManager.Layer.Popup, owner);
            if (popup == null)
            {
                return;
            }

            popup.group = group;
            popup.item = item;
            popup.maxCount = Math.Max(1, count);
            popup.count = popup.maxCount;
            popup.confirm = confirm;

            popup.UpdateScreen();
        }

        private void UpdateScreen()
        {
            if (itemName != null && item != null)
            {
                itemName.text = item.GetName();
            }
            if (itemIcon != null && item != null)
            {
                itemIcon.texture = item.GetIcon();
            }

            if (amount != null)
            {
                // Filled before the listener is added, so setting the range does not count as a
                // choice.
                amount.onValueChanged.RemoveAllListeners();
                amount.wholeNumbers = true;
                amount.minValue = 1;
                amount.maxValue = maxCount;
                amount.value = count;
                amount.onValueChanged.AddListener(AmountChanged);
            }
            UpdateAmountLabel();
        }

        private void AmountChanged(float value)
        {
            count = Mathf.Clamp(Mathf.RoundToInt(value), 1, maxCount);
            UpdateAmountLabel();
        }

        private void UpdateAmountLabel()
        {
            if (amountLabel != null)
            {
                // For example "3/5".
                amountLabel.text = count + "/" + maxCount;
            }
        }

        protected override bool ButtonClick(Selectable s)
        {
            bool handled = base.ButtonClick(s);
            if (handled)
            {
                return true;
            }

            switch (s.name)
            {
                case "ButtonConfirm":
                    {
                        var result = new Multitype<ClientGroupData, ClientEntityItem, int>(group, item, count);
                        UIManager.Close(this); //closed first, so the callback may open other popups
                        if (confirm != null) confirm(result);
                        return true;
                    }
                case "ButtonCancel":
                    UIManager.Close(this);
                    return true;
                default:
                    return false;
            }
        }
    }
}
