/*
 * Moves the minimap camera to the point pressed or dragged on this UI rectangle. OnPointerDown and
 * OnDrag both convert the screen position into this RectTransform's local space with the press
 * camera. They pass that local point to MinimapManager.MoveCameraTo, so the point is relative to
 * the rectangle's pivot.
 */
using UnityEngine.EventSystems;
using UnityEngine;
using Thea2.Common;
using PrinoVio;
using Thea2;

namespace Thea2.Client
{
    public class UIMouseClick : MonoBehaviour, IDragHandler,IPointerDownHandler
    {
        public void OnDrag(PointerEventData eventData)
        {
            UpdateOnPress(eventData);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            UpdateOnPress(eventData);
        }

        private void UpdateOnPress(PointerEventData eventData)
        {
            Vector2 pos;
            // When the screen point cannot be mapped onto the rectangle's plane, the event is
            // ignored.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(GetComponent<RectTransform>(), eventData.position, eventData.pressEventCamera, out pos))
                return;

            Vector3 scale = transform.lossyScale;
            MinimapManager.MoveCameraTo(pos);        
        }
    }
}
