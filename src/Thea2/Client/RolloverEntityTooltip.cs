/*
 * Grid item that, on hover, shows entity info anchored to itself. instanceData and additionalData
 * are cast; a value of another type passes as null.
 */
using Thea2.Client;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Thea2.Client
{
    public class RolloverEntityTooltip : GridItemComponent, IPointerEnterHandler, IPointerExitHandler
    {
        public void OnPointerEnter(PointerEventData eventData)
        {
            TopLayer.ShowClientEntityInfo(instanceData as Thea2.Common.ClientEntity, this.gameObject, additionalData as Thea2.Common.ClientEntityCharacter);
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            TopLayer.CloseTooltip();
        }
    }
}
