/*
 * Broadcasts ComponentRollOver and ComponentRollOut through MHEventSystem with itself as the
 * source. Listeners can then tell components apart by identifier.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using PrinoVio;

namespace Thea2
{
    public class RollOverOutEvent : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public string identifier;
        public void OnPointerEnter(PointerEventData eventData)
        {
            MHEventSystem.TriggerEvent(PrinoVio.EventNames.ComponentRollOver, this);
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            MHEventSystem.TriggerEvent(PrinoVio.EventNames.ComponentRollOut, this);
        }

    }
}
