/*
 * Inspector-set references for one research task row in a list. They cover the icon and labels,
 * the progress slider, a no-fuel marker, two character-slot grids and a remove button. The class
 * holds no logic of its own.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using TMPro;
using PrinoVio;

using Thea2.Common;

namespace Thea2.Client
{
    public class ResearchTaskListItem : MonoBehaviour
    {
        public RawImage researchIcon;
        public TextMeshProUGUI researchName;
        public TextMeshProUGUI taskProgressText;
        public Slider taskProgress;
        
        public TextMeshProUGUI turnsLeft;
        public TextMeshProUGUI rpAmount;
        
        public GameObject noFuelIcon;

        public GridItemManager characterSlotsGrid;
        public GridItemManager emptySlotsGrid;

        public Button removeCharacter;
    }
}
