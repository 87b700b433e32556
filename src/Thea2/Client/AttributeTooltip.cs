using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Thea2.Client
{
    /// <summary>
    /// Attribute tooltip: the attribute, the list of bonuses on it and how base value, bonuses
    /// and multiplier give the final value. TopLayer fills every field.
    /// </summary>
    public class AttributeTooltip : MonoBehaviour
    {
        public TextMeshProUGUI attributeName;
        public TextMeshProUGUI attributeDescription;
        public RawImage attributeIcon;

        public GridItemManager bonusesGrid;

        public TextMeshProUGUI baseValue;
        public TextMeshProUGUI bonusesValue;
        public TextMeshProUGUI multiplierValue;
        public TextMeshProUGUI finalValue;
    }
}
