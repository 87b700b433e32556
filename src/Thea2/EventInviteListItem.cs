/*
 * Holds the references for one invite entry: a god icon and group name and size labels, plus a
 * size icon. State GameObjects cover in challenge, too far, joined, waiting and refused. Buttons
 * invite or cancel the invitation.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Thea2
{
    using Client;
    using Thea2.Common;
    using Thea2.General;
    using UnityEngine.Events;

    public class EventInviteListItem : MonoBehaviour
    {
        public RawImage godIcon;
        public TextMeshProUGUI groupName;
        public TextMeshProUGUI groupSize;
        public GameObject inChallenge;
        public GameObject tooFar;
        public GameObject groupSizeIcon;
        public GameObject joined;
        public GameObject waiting;
        public GameObject refused;

        public Button btCancelInvitation;
        public Button btInvite;
    }
}
