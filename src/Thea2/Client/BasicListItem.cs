using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Thea2.Client
{
    /// <summary>
    /// Plain row of an icon and a label, filled by the owning screen.
    /// </summary>
    public class BasicListItem : MonoBehaviour
    {
        public RawImage icon;
        public TextMeshProUGUI label;
    }
}
