/*
 * Plays named sound effects through AudioLibrary on pointer click, enter and exit. When
 * linkedComponent is set and not interactable, each handler returns without sound. A null or empty
 * effect name plays nothing for that event, so each of the three sounds is optional.
 */
using Thea2.General;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Thea2.Client
{
    public class PlaySFX : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        public string clickEffect;
        public string rollOverEffect;
        public string rollOutEffect;

        public Selectable linkedComponent;

        public void OnPointerClick(PointerEventData eventData)
        {
            // The interactable check is skipped when no component is linked, so the sound always
            // plays then.
            if (linkedComponent != null)
                if (linkedComponent.interactable == false)
                    return;
            if (!string.IsNullOrEmpty(clickEffect))
                AudioLibrary.RequestSFX(clickEffect);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (linkedComponent != null)
                if (linkedComponent.interactable == false)
                    return;
            if (!string.IsNullOrEmpty(rollOverEffect))
                AudioLibrary.RequestSFX(rollOverEffect);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (linkedComponent != null)
                if (linkedComponent.interactable == false)
                    return;
            if (!string.IsNullOrEmpty(rollOutEffect))
                AudioLibrary.RequestSFX(rollOutEffect);
        }
    }
}
