/*
 * Holds the quest name label, a track Toggle and the DBDef.Tag of the entry it shows.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace Thea2.Client
{
    using Common;
    using UnityEngine.EventSystems;

    public class LogbookEntryListItem : MonoBehaviour
    {
        public TextMeshProUGUI questName;
        public Toggle tgTrack;

        public DBDef.Tag tag;
    }
}
