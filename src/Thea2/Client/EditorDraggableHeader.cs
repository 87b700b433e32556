using UnityEngine;
using UnityEngine.EventSystems;

namespace Thea2.Client
{
    /// <summary>
    /// Drag handle (e.g. an editor node's heading) that moves another rectangle, usually the whole
    /// node. Each callback gets the target's local position as a boxed Vector3.
    /// </summary>
    public class EditorDraggableHeader : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public Callback dragStarted;
        public Callback dragUpdate;
        /// <summary>
        /// Gets the final position, already snapped.
        /// </summary>
        public Callback dragEnd;

        RectTransform target;
        int snap = 1;
        Vector2 lastPointer;
        bool dragging;

        /// <summary>
        /// target is the rectangle to move; a drag ends on a multiple of snap (1 gives whole
        /// units).
        /// </summary>
        public void Initialize(RectTransform target, int snap)
        {
            this.target = target;
            this.snap = Mathf.Max(1, snap);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (target == null)
            {
                return;
            }
            dragging = true;
            lastPointer = eventData.position;
            if (dragStarted != null)
            {
                dragStarted(target.localPosition);
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!dragging || target == null)
            {
                return;
            }
            // The pointer moves in screen pixels; the target moves in its parent's units, which
            // differ while the editor is zoomed.
            Vector2 delta = eventData.position - lastPointer;
            lastPointer = eventData.position;
            Vector3 scale = target.parent != null ? target.parent.lossyScale : Vector3.one;
            float sx = scale.x != 0 ? scale.x : 1f;
            float sy = scale.y != 0 ? scale.y : 1f;
            target.localPosition = target.localPosition + new Vector3(delta.x / sx, delta.y / sy, 0f);

            if (dragUpdate != null)
            {
                dragUpdate(target.localPosition);
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!dragging || target == null)
            {
                return;
            }
            dragging = false;

            Vector3 pos = target.localPosition;
            pos.x = Mathf.RoundToInt(pos.x / snap) * snap;
            pos.y = Mathf.RoundToInt(pos.y / snap) * snap;
            target.localPosition = pos;

            if (dragEnd != null)
            {
                dragEnd(pos);
            }
        }
    }
}
