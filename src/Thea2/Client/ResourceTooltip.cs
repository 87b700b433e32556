using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Thea2.Client
{
    /// <summary>
    /// Resource tooltip: name, description, icon, value, weight and the list of essences. TopLayer
    /// fills every field.
    /// </summary>
    public class ResourceTooltip : MonoBehaviour
    {
        public TextMeshProUGUI resourceName;
        public TextMeshProUGUI resourceDescription;
        public RawImage resourceIcon;
        public TextMeshProUGUI resourceValue;
        public TextMeshProUGUI resourceWeight;

        public GridItemManager essencesListItem;
    }
}
