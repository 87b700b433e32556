/*
 * Inspector-set references for one active subskill row: name, power and delay labels, a
 * challenge-type image, several icons and an image series for the damage type. It has no logic.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using TMPro;
using PrinoVio;

using Thea2.Common;

namespace Thea2.Client
{
    public class SubskillActiveListItem : MonoBehaviour
    {
        public RawImage subskillIcon;
        public TextMeshProUGUI subskillName;
        public TextMeshProUGUI attackPower;
        public TextMeshProUGUI delay;
        public Image challengeType;
        public RawImage triggerTypeIcon;
        public RawImage targetIcon;
        public RawImage attribute1Icon;
        public RawImage attribute2Icon;
        public MHImageSeries damageTypeIcon;
    }
}
