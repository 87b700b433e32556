using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Thea2.Client
{
    /// <summary>
    /// Row of the settings' database version list. The settings screen fills and wires every
    /// field.
    /// </summary>
    public class DBListItem : MonoBehaviour
    {
        public TextMeshProUGUI gameVersion;
        public TextMeshProUGUI databaseVersion;
        public TextMeshProUGUI databaseDate;
        public Button deleteEntry;
    }
}
