using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Thea2.Client
{
    /// <summary>
    /// Level-up row of one character: either three attribute boosts (tagGroup) or two skills
    /// (skillGroup) to choose from. The progression screen fills and wires every field.
    /// </summary>
    public class CharacterProgressionListItem : MonoBehaviour
    {
        public TextMeshProUGUI characterName;
        public TextMeshProUGUI previousLevel;
        public TextMeshProUGUI newLevel;
        public RawImage characterIcon;
        public GameObject levelUpIndicator;
        /// <summary>
        /// Object that receives the character tooltip.
        /// </summary>
        public GameObject characterInputCatch;

        public GameObject tagGroup;
        public Toggle attribute1;
        public Toggle attribute2;
        public Toggle attribute3;
        public RawImage attribute1Icon;
        public RawImage attribute2Icon;
        public RawImage attribute3Icon;
        public TextMeshProUGUI attribute1Value;
        public TextMeshProUGUI attribute2Value;
        public TextMeshProUGUI attribute3Value;

        public GameObject skillGroup;
        public GameObject skill1Group;
        public Toggle skill1;
        public RawImage skill1Icon;
        public GameObject skill1New;
        public GameObject skill2Group;
        public Toggle skill2;
        public RawImage skill2Icon;
        public GameObject skill2New;
    }
}
