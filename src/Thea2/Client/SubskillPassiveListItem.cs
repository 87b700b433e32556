/*
 * Inspector-set icon, damage-type icon, name and attack-power label for one passive subskill row.
 * There is no logic here.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using TMPro;
using PrinoVio;

using Thea2.Common;

namespace Thea2.Client
{
    public class SubskillPassiveListItem : MonoBehaviour
    {
        public RawImage subskillIcon;
        public RawImage damageTypeIcon;
        public TextMeshProUGUI subskillName;
        public TextMeshProUGUI attackPower;
    }
}
