using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Thea2.Client
{
    /// <summary>
    /// Character tooltip: portrait, class, level, the three health pools with shields, morale,
    /// movement, attributes, skills and encumbrance. TopLayer fills every field.
    /// </summary>
    public class CharacterTooltip : MonoBehaviour
    {
        public RawImage characterPortrait;
        public TextMeshProUGUI characterName;
        public RawImage characterClass;
        public RawImage maleIcon;
        public RawImage femaleIcon;

        public TextMeshProUGUI characterLevel;
        public Image levelProgressBar;
        public TextMeshProUGUI characterXP;

        public TextMeshProUGUI healthPhysical;
        public Slider sliderHealthPhysical;
        public TextMeshProUGUI shieldPhysical;
        public TextMeshProUGUI healthMental;
        public Slider sliderHealthMental;
        public TextMeshProUGUI shieldMental;
        public TextMeshProUGUI healthSpiritual;
        public Slider sliderHealthSpiritual;
        public TextMeshProUGUI shieldSpiritual;

        public TextMeshProUGUI morale;
        public TextMeshProUGUI movementPoints;
        /// <summary>
        /// "weight/limit", coloured when over the limit; hidden outside a group.
        /// </summary>
        public TextMeshProUGUI encumbrance;

        public TextMeshProUGUI wits;
        public TextMeshProUGUI strength;
        public TextMeshProUGUI perception;
        public TextMeshProUGUI intelligence;
        public TextMeshProUGUI wisdom;
        public TextMeshProUGUI mysticism;
        public TextMeshProUGUI destiny;
        public TextMeshProUGUI delay;

        public TextMeshProUGUI crafting;
        public TextMeshProUGUI gathering;
        public TextMeshProUGUI research;
        public TextMeshProUGUI luck;
        public TextMeshProUGUI rituals;
    }
}
