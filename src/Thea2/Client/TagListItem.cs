/*
 * Inspector-set icon, name and value label for one tag row in a list, with no logic.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using TMPro;
using PrinoVio;

using Thea2.Common;

namespace Thea2.Client
{
    public class TagListItem : MonoBehaviour
    {
        public RawImage tagIcon;
        public TextMeshProUGUI tagName;
        public TextMeshProUGUI tagValue;
    }
}
