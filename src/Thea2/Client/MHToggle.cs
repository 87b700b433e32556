/*
 * Toggle that flips the active state of each object in toggledObjects whenever its value really
 * changes. prevState drops repeated callbacks with an unchanged value. Each object is inverted
 * rather than set to the value, so the states set in the scene decide which objects show when on.
 * Null entries are logged and skipped.
 */
using Thea2.Client;
using UnityEngine;
using UnityEngine.UI;

namespace Thea2.Client
{
    public class MHToggle : Toggle
    {
        [SerializeField]
        public GameObject[] toggledObjects;

        bool prevState;
        protected override void Start()
        {
            prevState = isOn;
            onValueChanged.AddListener(FlipGraphics);
        }
        void FlipGraphics(bool value)
        {
            if (prevState == value)
                return;
            prevState = value;
            if (toggledObjects != null && toggledObjects.Length > 0)
            {
                foreach (GameObject go in toggledObjects)
                {
                    if (go == null)
                    {
                        Debug.LogError("[ERROR]Null element on toggledObjects for toggle " + gameObject.name);
                    }
                    else
                    {
                        go.SetActive(!go.activeSelf);
                    }
                }
            }
        }
    }
}
