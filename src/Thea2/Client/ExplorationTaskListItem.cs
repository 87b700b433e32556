/*
 * Holds the references for one exploration task entry: a location icon and name, a progress slider
 * with its text, a turns-left label, two GridItemManager grids and a remove-character Button. It
 * has no behavior of its own.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Thea2.Client
{
    using Common;
    using General;

    public class ExplorationTaskListItem : MonoBehaviour
    {
        public RawImage locationIcon;
        public Slider taskProgress;
        public GridItemManager characterSlotsGrid;
        public GridItemManager emptySlotsGrid;
        public Button removeCharacter;

        public TextMeshProUGUI locationName;
        public TextMeshProUGUI taskProgressText;
        public TextMeshProUGUI turnsLeft;
    }
}
