/*
 * Inspector-set icon and turns-left label for one settlement task row, with no logic.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using TMPro;
using PrinoVio;

namespace Thea2.Client
{
    public class SettlementTaskListItem : MonoBehaviour
    {
        public RawImage taskIcon;
        public TextMeshProUGUI turnsLeft;
    }
}
