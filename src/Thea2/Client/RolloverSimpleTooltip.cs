/*
 * Tooltip source configured in the inspector: on hover it passes itself to
 * TopLayer.ShowSimpleInfo, and on exit it closes the tooltip.
 */
using Thea2.Client;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Thea2.Client
{
    public class RolloverSimpleTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public string title;
        public string description;
        public string imageName;
        public Texture2D image;

        public void OnPointerEnter(PointerEventData eventData)
        {
            TopLayer.ShowSimpleInfo(this);
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            TopLayer.CloseTooltip(false,false);
        }

    }
}
