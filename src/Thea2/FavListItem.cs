/*
 * Holds the references for one entry and has no logic. It has an add-task Button, an item image
 * and two material images, tick and missing markers for each material, and item1H and item2H
 * objects with two count labels. There are also three UIRollOverOut handlers and a
 * production-needed label.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Thea2
{
    using Client;
    using Common;
    using General;

    public class FavListItem : MonoBehaviour
    {
        public Button addTask;

        public RawImage itemImage;
        public RawImage material1Image;
        public RawImage material2Image;

        public GameObject material1Tick;
        public GameObject material2Tick;
        public GameObject material1Missing;
        public GameObject material2Missing;
        public GameObject item1H;
        public GameObject item2H;

        public TextMeshProUGUI item1Count;
        public TextMeshProUGUI item2Count;
        public UIRollOverOut itemRollOverOut;
        public UIRollOverOut m1RollOverOut;
        public UIRollOverOut m2RollOverOut;
        public TextMeshProUGUI productionNeeded;
    }
}
