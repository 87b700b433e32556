/*
 * Holds the icon, the name and standing labels, and a pair of negative and positive Sliders for
 * one faction entry.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Thea2.Client
{
    public class FactionListItem : MonoBehaviour
    {
        public RawImage factionIcon;

        public TextMeshProUGUI factionName;
        public TextMeshProUGUI factionStanding;

        public Slider negativeSlider;
        public Slider positiveSlider;
    }
}
