/*
 * Holds the references for a card entry and has no logic of its own. They are a domain icon,
 * unlocked and locked perk text, unlock and trait cost labels and an unlock Button. There are also
 * GameObjects for the locked state, the cost block, a trait background and four kind icons.
 */
using Thea2.Common;
using Thea2.General;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Thea2.Client
{
    public class GodCardListItem : MonoBehaviour
    {
        public RawImage domainIcon;
        public TextMeshProUGUI perkDescription;
        public TextMeshProUGUI perkDescriptionLocked;
        public TextMeshProUGUI unlockCost;
        public TextMeshProUGUI traitCost;
        public GameObject locked;
        public GameObject itemIcon;
        public GameObject characterIcon;
        public GameObject resourceIcon;
        public GameObject boostIcon;
        public GameObject costGO;
        public GameObject deityTraitBg;

        public Button btUnlock;
    }
}
