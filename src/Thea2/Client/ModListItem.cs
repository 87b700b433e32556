/*
 * Holds a mod's icon, its label and a Toggle for using it.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Thea2.Client
{
    public class ModListItem : MonoBehaviour
    {
        public RawImage icon;

        public TextMeshProUGUI label;

        public Toggle useMod;
    }
}
