/*
 * Tag tooltip shown on hover. dbTag can be set directly through SetTag. Otherwise it is looked up
 * from sTag on the first hover and cached.
 */
using Thea2.Client;
using UnityEngine;
using UnityEngine.EventSystems;
using PrinoVio;

namespace Thea2.Client
{
    public class RolloverTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public string sTag;
        public DBDef.Tag dbTag;
        public static void SetTag(GameObject go, DBDef.Tag t)
        {
            go.GetOrAddComponent<RolloverTooltip>().dbTag = t;
        }
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (dbTag == null)
                dbTag = Thea2.Common.Globals.GetInstanceFromDB<DBDef.Tag>(sTag);
            // A failed lookup stays null, so the warning repeats on each hover and ShowTagInfo
            // still receives null.
            if (dbTag == null)
                Debug.LogWarning("Missing Tag for " + sTag);
            TopLayer.ShowTagInfo(dbTag, this.gameObject);
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            TopLayer.CloseTooltip();
        }
    }
}
