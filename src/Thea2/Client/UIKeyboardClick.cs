/*
 * Turns a key release into a click on this object's Button or Toggle. It acts only while the
 * control and the enclosing CanvasGroup are interactable, the group's alpha is at least 0.9, and
 * the enclosing screen is top for keyboard input.
 */
using UnityEngine;
using UnityEngine.UI;
using Thea2.Client;

namespace Thea2.Client
{
    public class UIKeyboardClick : MonoBehaviour
    {
        public KeyCode button = KeyCode.Return;
        private Selectable selectable;
        private ScreenBase parent;
        private CanvasGroup cg;
        void Start()
        {
            selectable = GetComponent<Selectable>();
            if (selectable == null) { Debug.LogError("[ERROR]UIKeyboardClick is not attached to gameobject with selectable to click!"); }

            parent = GetComponentInParent<ScreenBase>();
            cg = GetComponentInParent<CanvasGroup>();
        }

        void Update()
        {
            if(!selectable.interactable  || !cg.interactable || cg.alpha < 0.9f) { return; } 
            if (Input.GetKeyUp(button) && UIManager.IsTopForInput(parent))
            {
                // A Button fires onClick, a Toggle flips isOn, and any other Selectable type is
                // ignored.
                if (selectable is Button)
                {
                    (selectable as Button).onClick.Invoke();
                }
                else if (selectable is Toggle)
                {
                    (selectable as Toggle).isOn = !(selectable as Toggle).isOn;
                }
            }
        }
    }
}
