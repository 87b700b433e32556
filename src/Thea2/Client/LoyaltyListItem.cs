/*
 * Holds the faction name and loyalty labels plus the faction icon for one row.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Thea2.Client
{
    public class LoyaltyListItem : MonoBehaviour
    {
        public TextMeshProUGUI factionName;
        public TextMeshProUGUI loyalty;
        public RawImage factionIcon;
    }
}
