using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Thea2.Client
{
    /// <summary>
    /// Row of a crafting, cooking or ritual queue: the product, up to three materials with their
    /// amounts and state icons, progress, the worker slots and the queue controls. The owning
    /// screen fills and wires every field.
    /// </summary>
    public class CraftingTaskListItem : MonoBehaviour
    {
        public RawImage itemImage;
        public TextMeshProUGUI itemName;
        public TextMeshProUGUI taskRepetition;
        public TextMeshProUGUI packSize;

        public Slider progressBar;
        public TextMeshProUGUI productionProgress;
        public TextMeshProUGUI turnsToComplete;

        public GridItemManager characterSlotsGrid;
        public GridItemManager emptySlotsGrid;

        public UIRollOverOut rollOverOut;

        public GameObject material1;
        public RawImage material1Image;
        public TextMeshProUGUI material1Amounts;
        public GameObject material1Missing;
        public GameObject material1Tick;
        public UIRollOverOut m1RollOverOut;

        public GameObject material2;
        public RawImage material2Image;
        public TextMeshProUGUI material2Amounts;
        public GameObject material2Missing;
        public GameObject material2Tick;
        public UIRollOverOut m2RollOverOut;

        public GameObject material3;
        public RawImage material3Image;
        public TextMeshProUGUI material3Amounts;
        public GameObject material3Missing;
        public GameObject material3Tick;
        public UIRollOverOut m3RollOverOut;

        public GameObject noFuelIcon;
        public GameObject replaceBuildingIcon;

        /// <summary>
        /// Success chances; optional, only item and building tasks show them.
        /// </summary>
        public TextMeshProUGUI chanceFailure;
        public TextMeshProUGUI chanceMaster;

        public Toggle tgFavourite;
        public Toggle tgTaskOptions;
        public Toggle tgRepetitions;

        public Button btCancelTask;
        public Button btIncreaseByOne;
        public Button btReduceByOne;
        public Button btMaxPossible;
        public Button btInfinite;
        public Button btQueueTop;
        public Button btQueueBottom;
        public Button btQueueOneUp;
        public Button btQueueOneDown;
    }
}
