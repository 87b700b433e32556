using UnityEngine;
using UnityEngine.UI;


namespace Thea2.Client
{
    /// <summary>
    /// Keeps a toggle's value in PlayerPrefs under a key built from uniqueNames, or from the object
    /// name when uniqueNames is null or empty.
    /// </summary>
    [RequireComponent(typeof(Toggle))]
    public class StoreToggleState : MonoBehaviour
    {
        const string n = "StoreToggleState_";
        public string uniqueNames;
        void Awake()
        {
            // A null or empty uniqueNames falls back to the object name.
            if (string.IsNullOrEmpty(uniqueNames))
            {
                // With no saved key, the toggle keeps its scene value.
                if (PlayerPrefs.HasKey(n + name))
                    GetComponent<Toggle>().isOn = PlayerPrefs.GetInt(n + name) == 1;
            }
            else
            {
                if (PlayerPrefs.HasKey(n + uniqueNames))
                    GetComponent<Toggle>().isOn = PlayerPrefs.GetInt(n + uniqueNames) == 1;
            }
        }
        void OnDestroy()
        {
            if (string.IsNullOrEmpty(uniqueNames))
                PlayerPrefs.SetInt(n + name,GetComponent<Toggle>().isOn ? 1 : 0);
            else
                PlayerPrefs.SetInt(n + uniqueNames, GetComponent<Toggle>().isOn ? 1 : 0);
            // Saved on destroy, so a crash before then loses changes.
            PlayerPrefs.Save();
        }
    }
}
