/*
 * Inspector-set text labels for one save-slot row, showing its number, name, date and turn. There
 * is no logic here.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using TMPro;
using PrinoVio;

using Thea2.Common;

namespace Thea2.Client
{
    public class SaveSlotListItem : MonoBehaviour
    {
        public TextMeshProUGUI saveNumber;
        public TextMeshProUGUI saveName;
        public TextMeshProUGUI saveDate;
        public TextMeshProUGUI saveTurn;
    }
}
