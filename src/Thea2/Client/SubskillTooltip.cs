using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Thea2.Client
{
    /// <summary>
    /// Card game subskill tooltip: name, description, attack power, delay and the damage,
    /// targeting and trigger icons. TopLayer fills every field.
    /// </summary>
    public class SubskillTooltip : MonoBehaviour
    {
        public TextMeshProUGUI subskillName;
        public TextMeshProUGUI subskillDescription;
        public RawImage subskillIcon;
        public TextMeshProUGUI attackPower;

        /// <summary>
        /// Shown only for attack and cast triggers.
        /// </summary>
        public GameObject delayIcon;
        public TextMeshProUGUI delay;

        public RawImage damageTypeIcon;
        public RawImage targetIcon;
        public RawImage triggerTypeIcon;
    }
}
