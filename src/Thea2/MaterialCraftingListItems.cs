/*
 * Two field-only components for material crafting. The row holds the result icon, pack counts, a
 * material slot grid, plus, improved and wild markers, and a selection Toggle. The slot holds a
 * resource icon, a quantity label, and not-enough and not-researched markers.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Thea2.Client;

namespace Thea2
{
    public class MaterialCraftingRowListItem : MonoBehaviour
    {
        public RawImage resultResourceIcon;

        public TextMeshProUGUI packsPossible;

        public TextMeshProUGUI packSize;

        public GameObject materialSlotsGrid;

        public GameObject plus1;

        public GameObject plus2;

        public GameObject improvedIcon;

        public GameObject wildIcon;

        public Toggle tgSelection;
    }

    public class MaterialCraftingSlotListItem : MonoBehaviour
    {
        public RawImage resourceIcon;

        public GameObject notEnough;

        public GameObject notResearched;

        public TextMeshProUGUI quantity;
    }
}
