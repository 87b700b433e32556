/*
 * Inspector-set domain icon, name and description labels for one trait row, with no logic.
 */
using UnityEngine.UI;

using TMPro;
using PrinoVio;

namespace Thea2
{
    public class TraitListItem : UnityEngine.MonoBehaviour
    {
        public RawImage domainIcon;
        public TextMeshProUGUI traitName;
        public TextMeshProUGUI traitDescription;
    }
}
