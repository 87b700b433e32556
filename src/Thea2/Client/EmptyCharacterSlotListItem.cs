/*
 * Holds only the add-character Button reference for an empty slot entry.
 */
using Thea2.Common;
using Thea2.General;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Thea2.Client
{
    public class EmptyCharacterSlotListItem : MonoBehaviour
    {
        public Button btAddCharacter;
    }
}
