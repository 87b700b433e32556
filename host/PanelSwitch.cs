using PrinoVio;
using Thea2.Client;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// Stands in for a persistent onClick call set in a prefab (GameObject.SetActive on another
    /// object of the screen): clicking the button on this object shows the object named
    /// <see cref="shows"/> and hides the one named <see cref="hides"/>, both looked up under the
    /// screen that holds the button. Set from screens.txt, e.g. <c>shows=Profiles</c>.
    /// </summary>
    public class PanelSwitch : MonoBehaviour
    {
        public string shows;
        public string hides;

        void Awake()
        {
            Button button = GetComponent<Button>();
            if (button != null)
            {
                button.onClick.AddListener(Switch);
            }
        }

        void Switch()
        {
            ScreenBase screen = GetComponentInParent<ScreenBase>();
            GameObject root = screen != null ? screen.gameObject : gameObject;
            if (!string.IsNullOrEmpty(shows))
            {
                GameObject target = root.FindByName(shows);
                if (target != null)
                {
                    target.SetActive(true);
                }
            }
            if (!string.IsNullOrEmpty(hides))
            {
                GameObject target = root.FindByName(hides);
                if (target != null)
                {
                    target.SetActive(false);
                }
            }
        }
    }
}
