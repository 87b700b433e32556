/*
 * Grid item that broadcasts pointer enter and exit as ItemRollOver and ItemRollOut with itself as
 * sender. No payload is passed, so the sender's inherited manager and data fields are the only
 * context.
 */
using UnityEngine;
using UnityEngine.Events;
using PrinoVio;
using UnityEngine.EventSystems;
using Thea2.Client;
using UnityEngine.UI;
using Thea2.Common;
using UnityEngine.UI.Extensions;
using UnityEngine.SceneManagement;

namespace Thea2
{
	public class GICRollOverOut : GridItemComponent,
		IPointerEnterHandler, IPointerExitHandler
	{
		public void OnPointerEnter(PointerEventData eventData)
		{
			MHEventSystem.TriggerEvent(EventNames.ItemRollOver, this, null);
		}
		
		public void OnPointerExit(PointerEventData eventData)
		{
			MHEventSystem.TriggerEvent(EventNames.ItemRollOut, this, null);
		}
	}
}
