/*
 * Shows a character tooltip anchored to this object while the pointer is over it. SetCharacter
 * attaches the component, or reuses one already there, and replaces the character it shows.
 */
using Thea2.Client;
using PrinoVio;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Thea2.Client
{
    public class RolloverCharacterTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Thea2.Common.ClientEntityCharacter character;

        public static void SetCharacter(GameObject go,Thea2.Common.ClientEntityCharacter c)
        {
            RolloverCharacterTooltip r = go.GetOrAddComponent<RolloverCharacterTooltip>();
            r.character = c;
        }
        public void OnPointerEnter(PointerEventData eventData)
        {
            TopLayer.ShowClientEntityInfo(character, this.gameObject);
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            TopLayer.CloseTooltip();
        }
    }
}
