/*
 * Shows one warning indicator for an alert entry. Start maps each GroupWarnings.WarningType it
 * knows to the matching inspector-assigned GameObject. SwitchOn then walks that map so that at
 * most one indicator is active and the rest are hidden. The map is built in Start, so SwitchOn
 * needs Start to have run first.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Thea2.Client
{
    public class HUDAlertListItem : MonoBehaviour
    {
        public GameObject noFood;
        
        public GameObject noFuel;
        
        public GameObject lowFood;

        public GameObject lowFuel;

        public GameObject lowHealth;

        public GameObject lowSpirit;

        public GameObject lowSanity;

        public GameObject lowMorale;

        public GameObject overburdenedCharacter;

        public GameObject overburdenedGroup;

        /// <summary>
        /// Filled once in Start with ten entries, one per warning type, so each type has exactly
        /// one indicator.
        /// </summary>
        Dictionary<GroupWarnings.WarningType, GameObject> gos;

        public void Start()
        {
            gos = new Dictionary<GroupWarnings.WarningType, GameObject>()
            {
                { GroupWarnings.WarningType.LowFood, lowFood },
                { GroupWarnings.WarningType.NoFood, noFood },
                { GroupWarnings.WarningType.LowFuel, lowFuel },
                { GroupWarnings.WarningType.NoFuel, noFuel },
                { GroupWarnings.WarningType.CharEncumbered, overburdenedCharacter },
                { GroupWarnings.WarningType.GroupEncumbered, overburdenedGroup },
                { GroupWarnings.WarningType.LowHealth, lowHealth },
                { GroupWarnings.WarningType.LowSanity, lowSanity },
                { GroupWarnings.WarningType.LowSpirit, lowSpirit },
                { GroupWarnings.WarningType.LowMorale, lowMorale }
            };
        }

        /// <summary>
        /// Activates the entry whose key equals warning and deactivates every other entry, so a
        /// type with no entry leaves all indicators hidden. For example, SwitchOn(NoFuel) shows
        /// noFuel and hides the other nine.
        /// </summary>
        public void SwitchOn(GroupWarnings.WarningType warning)
        {
            foreach (var kvp in gos)
            {
                if (kvp.Key == warning)
                {
                    kvp.Value.SetActive(true);
                }
                else
                {
                    kvp.Value.SetActive(false);
                }
            }
        }
    }
}
