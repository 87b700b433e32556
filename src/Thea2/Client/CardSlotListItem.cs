using UnityEngine;
using UnityEngine.UI;

namespace Thea2.Client
{
    /// <summary>
    /// Trait slot of a domain: the domain icon and the card of the trait placed in it (hidden
    /// while empty). The owning screen fills both.
    /// </summary>
    public class CardSlotListItem : MonoBehaviour
    {
        public GameObject traitCard;
        public RawImage domainIcon;
    }
}
