/*
 * Holds a module name label and its on and off state GameObjects.
 */
using UnityEngine;
using TMPro;

namespace Thea2.Client
{
    public class ModuleListItem : MonoBehaviour
    {
        public TextMeshProUGUI moduleName;

        public GameObject isOn;

        public GameObject isOff;
    }
}
