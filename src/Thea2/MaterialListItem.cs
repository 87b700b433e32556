/*
 * Holds a material icon with its quantity and name labels.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using PrinoVio;

namespace Thea2
{
    public class MaterialListItem : MonoBehaviour
    {
        public RawImage icon;

        public TextMeshProUGUI quantity;
        public TextMeshProUGUI resName;
    }
}
