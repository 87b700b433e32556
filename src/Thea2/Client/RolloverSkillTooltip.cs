/*
 * Shows a skill tooltip for the stored skill data and character while hovered. SetSkill adds the
 * component, or reuses the existing one, and overwrites both fields, so repeated calls on one
 * object keep only the latest skill.
 */
using Thea2.Client;
using PrinoVio;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Thea2.Client
{
    public class RolloverSkillTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Thea2.Common.ClientEntityCharacter character;
        public Thea2.Common.NetSkillData data;

        public static void SetSkill(GameObject go, Thea2.Common.NetSkillData data, Thea2.Common.ClientEntityCharacter c)
        {
            RolloverSkillTooltip r = go.GetOrAddComponent<RolloverSkillTooltip>();
            r.character = c;
            r.data = data;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            TopLayer.ShowClientSkillInfo(data, this.character, this.gameObject);
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            TopLayer.CloseTooltip();
        }
    }
}
