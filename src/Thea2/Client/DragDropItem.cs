/*
 * Turns pointer input on a UI GameObject into drag-and-drop calls and hover or click events. Drag
 * start and end go to TopLayer, using its entity-specific calls when item is a ClientEntity and
 * its generic calls otherwise. Click, enter and exit are broadcast through MHEventSystem, with
 * this component as sender and the GameObject, item and manager bundled together.
 */
using Thea2.Common;
using PrinoVio;
using UnityEngine;
using UnityEngine.Video;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using AssetBundles;

using UnityEngine.Networking;
using Prime31;
using Thea2.Client;
using UnityEngine.EventSystems;


namespace Thea2.Client
{
	public class DragDropItem : MonoBehaviour,
		IPointerClickHandler, IDragHandler,
		IBeginDragHandler, IEndDragHandler,
		IPointerEnterHandler, IPointerExitHandler
	{
		//args to set DragAndDrop behaviour
		public int dragAndDropGroup = 0;
		/// <summary>
		/// The dragged or clicked payload; while it is null, dragging does nothing.
		/// </summary>
		public object item = null;
		public object manager = null;
		
		public void OnBeginDrag(PointerEventData eventData)
		{
			// A group of 0 turns dragging off even when an item is set.
			if (item != null && dragAndDropGroup != 0)
			{
				if (item is ClientEntity)
				{
					TopLayer.DragEntity(gameObject, item as ClientEntity, manager, this);
				}
				else
				{
					TopLayer.DragObject(gameObject, item, manager, this);
				}
			}
		}

		public void OnDrag(PointerEventData eventData)
		{
		}

		public void OnEndDrag(PointerEventData eventData)
		{
			// Only item is checked here, not the group, so DragEnd can fire without a matching
			// drag start.
			if (item != null)
			{
				if (item is ClientEntity)
				{
					TopLayer.DragEntityEnd(gameObject, item as ClientEntity, manager);
				}
				else
				{
					TopLayer.DragEnd(gameObject, item, manager);
				}
			}
		}
		
		public void OnPointerClick(PointerEventData eventData)
		{
			// The enter and exit handlers below send the same three values in the same order.
			MHEventSystem.TriggerEvent(EventNames.ItemClick, this, new Multitype<GameObject, object, object>(gameObject, item, manager));
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			MHEventSystem.TriggerEvent(EventNames.ItemRollOver, this, new Multitype<GameObject, object, object>(gameObject, item, manager));
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			MHEventSystem.TriggerEvent(EventNames.ItemRollOut, this, new Multitype<GameObject, object, object>(gameObject, item, manager));
		}
	}

}
