/*
 * Reports the pointer entering and leaving this UI object, paired with its data. It raises a
 * global event when triggerEvents is set and calls the optional onEnter and onExit callbacks.
 */
using PrinoVio;
using Thea2;
using UnityEngine;
using UnityEngine.EventSystems;

public class UIRollOverOut : MonoBehaviour , IPointerEnterHandler, IPointerExitHandler
{

	/// <summary>
	/// When this is false, only the callbacks run.
	/// </summary>
	public bool triggerEvents;
	public Callback onEnter;
	public Callback onExit;

	public object data;
	public void OnPointerEnter(PointerEventData eventData){
		if (triggerEvents) {
			MHEventSystem.TriggerEvent (EventNames.ItemRollOver, this, new Multitype<UIRollOverOut, object>(this, data));
		}
		if (onEnter != null) {
			onEnter.Invoke (new Multitype<UIRollOverOut, object>(this, data));
		}
	}

	public void OnPointerExit(PointerEventData eventData){
		if (triggerEvents) {
			MHEventSystem.TriggerEvent (EventNames.ItemRollOut, this, new Multitype<UIRollOverOut, object>(this, data));
		}
		if (onExit != null) {
			onExit.Invoke (new Multitype<UIRollOverOut, object>(this, data));
		}
	}
}    
