/*
 * Inspector-set references for one resource task row. They cover the icon and text labels, a bar
 * and a progress slider, marker objects for regrowing, no fuel, improved and wild, three grids and
 * a roll-over area. The class holds no logic.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using TMPro;
using PrinoVio;

using Thea2.Common;

namespace Thea2.Client
{
    public class ResourceTaskListItem : MonoBehaviour
    {
        public RawImage resourceIcon;
        public TextMeshProUGUI resourceName;
        public TextMeshProUGUI packSize;
        public TextMeshProUGUI productionProgress;
        public TextMeshProUGUI turnsLeft;
        public Image resourceBar;
        public Slider taskProgress;
        
        public GameObject regrows;
        public GameObject noFuelIcon;
        public GameObject improvedIcon;
        public GameObject wildIcon;

        public GridItemManager characterSlotsGrid;
        public GridItemManager emptySlotsGrid;
        public GridItemManager resourceTypeGrid;

        public UIRollOverOut rollOverOut;
    }
}
