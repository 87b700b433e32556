/*
 * Inspector-set references for one ritual task row: icon, name, progress text and slider, turns
 * left, two character-slot grids and a remove button. It has no logic.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using TMPro;
using PrinoVio;

using Thea2.Common;

namespace Thea2.Client
{
    public class RitualsTaskListItem : MonoBehaviour
    {
        public RawImage ritualIcon;
        public TextMeshProUGUI ritualName;
        public TextMeshProUGUI taskProgressText;
        public Slider taskProgress;
        
        public TextMeshProUGUI turnsLeft;

        public GridItemManager characterSlotsGrid;
        public GridItemManager emptySlotsGrid;

        public Button removeCharacter;
    }
}
