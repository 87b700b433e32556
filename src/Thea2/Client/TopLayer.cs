/*
 * Runs the topmost UI layer. It owns one under-mouse object, which is either a drag-and-drop
 * visual or a tooltip, plus a click-catching cover and a delayed "receiving data" indicator. A
 * static instance set in OnStart backs every static entry point, so those calls need OnStart to
 * have run first. Drag methods clone a visual, collect drop targets from roll-over events into
 * dropHandlers, and when the drag ends send one DragDropEvent, either to a matching target or with
 * null. Show methods build a tooltip prefab, fill it and record its source; UpdateState keeps it
 * on screen and closes it once that source is gone. While a drag is active, the Show methods
 * return early and CloseTooltip leaves the drag visual alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using PrinoVio;
using TMPro;
using Thea2.Common;
using DBDef;
using Thea2.General;

namespace Thea2.Client
{
	public class TopLayer : ScreenBase
	{
		#region data

		/// <summary>
		/// Set in OnStart and read by every static method. Only CloseTooltip checks it for null, so
		/// the others throw if called before this layer has started.
		/// </summary>
		static TopLayer instance;
		
		// -----------------------
		
		public GameObject goClickCatch;
		/// <summary>
		/// Indicator shown by ShowRecivingDataWarning only after a 0.2 s delay, and hidden by
		/// SetDataReciving(false).
		/// </summary>
		public GameObject goRecivingDataFromServer;
		/// <summary>
		/// Parent for every drag visual and tooltip instance; UpdateState positions the under-mouse
		/// item in this container's local space.
		/// </summary>
		public GameObject goUnderMouseContainer;
		
		/// <summary>
		/// This class only ever resets it to zero, whenever a drag visual or tooltip is created.
		/// </summary>
		public Vector2 dragOffset;

		/// <summary>
		/// Drop targets the pointer is over during a drag, keyed by target object. Each holds the
		/// (dragged item, source) pair from its roll-over payload. Filled by OnEnterForDD, pruned
		/// by OnExitForDD, and cleared whenever a drag ends or is cancelled.
		/// </summary>
		Dictionary<GameObject, Multitype<object, object>> dropHandlers=new Dictionary<GameObject, Multitype<object, object>>();
		
		/// <summary>
		/// Object whose lifetime keeps the tooltip open. UpdateState closes the tooltip when it is
		/// null, a destroyed Unity object or an inactive GameObject.
		/// </summary>
		object tooltipSource = null;
		/// <summary>
		/// Data behind the open tooltip, read by UpdateState on right click to open an EntityInfo
		/// popup; the entity source is checked before the skill source.
		/// </summary>
		ClientEntity tooltipEntityDataSource = null;
		NetSkillData tooltipSkillDataSource = null;
		
		/// <summary>
		/// True from DragObject or DragEntity until DragEnd, DragEntityEnd or CancelDD. While set,
		/// the Show methods return early and CloseTooltip keeps underMouseItem.
		/// </summary>
		bool dragAndDrop = false;
		object draggedItemRef = null;
		
		/// <summary>
		/// The single under-mouse object, either the drag visual or the open tooltip. Drag methods
		/// destroy any existing one before cloning, and most Show methods close it first.
		/// </summary>
		GameObject underMouseItem = null;
		
		/// <summary>
		/// Handle of the pending warning coroutine; the coroutine clears it itself when it fires.
		/// </summary>
		Coroutine recivingDataAnimator = null;

		/// <summary>
		/// Extra check run on each UpdateState call while the tooltip source is valid. Only
		/// ShowMPCostTooltip sets it, and CloseTooltip always clears it.
		/// </summary>
		SimpleCallback customUpdate = null;

		// to be able to remove it after end of d&d
		DragDropItem ddItem = null;

		/// <summary>
		/// Arguments of the last ShowNetSkillInfo call. CloseTooltip(restoreSkillTooltip: true)
		/// uses them to reopen that tooltip after another one replaced it with clearSkillStorage
		/// false.
		/// </summary>
		Multitype<NetSkill, NetBattlefield, GameObject> skillTooltipStored = null;

		#endregion
		#region initialization
		
		public override void OnStart ()
		{
			base.OnStart();

			instance = this;

			// Both calls go through instance, so they must follow the assignment above.
			SetCover(false);
			SetDataReciving(false);

			// Roll-over events only matter during a drag; outside one the handlers ignore them.
			MHEventSystem.RegisterListener(EventNames.ItemRollOver, ItemRollOver, this);
			MHEventSystem.RegisterListener(EventNames.ItemRollOut, ItemRollOut, this);
		}

		#endregion
		#region misc

		/// <summary>
		/// Switches the click catcher and the layer's raycast blocking together, so while covered
		/// this layer swallows clicks and BlockInteractionBelow reports true.
		/// </summary>
		public static void SetCover(bool mode)
		{
			instance.goClickCatch.SetActive(mode);
			instance.gameObject.GetComponent<CanvasGroup>().blocksRaycasts = mode;
		}

		/// <summary>
		/// Static entry point for other screens: true shows the indicator after the 0.2 s delay,
		/// false hides it at once.
		/// </summary>
		public static void SetWaitForDataReciving(bool mode)
		{
			instance.SetDataReciving(mode);
		}

		void SetDataReciving(bool mode)
		{
			// Each true call stops any earlier coroutine before starting a new one and storing
			// its handle, so only one coroutine runs at a time and false can always stop it.
			if (mode)
			{
				if(recivingDataAnimator != null)
				{
					StopCoroutine(recivingDataAnimator);
				}
				recivingDataAnimator=StartCoroutine(ShowRecivingDataWarning());
			}
			else
			{
				if(recivingDataAnimator != null)
				{
					StopCoroutine(recivingDataAnimator);
				}
				goRecivingDataFromServer.SetActive(false);
			}
		}

		/// <summary>
		/// A false call within the 0.2 s stops this coroutine before it continues, so short waits
		/// never show the indicator; for example, data arriving after 0.1 s leaves it hidden.
		/// </summary>
		IEnumerator ShowRecivingDataWarning()
		{
			yield return new WaitForSeconds(0.2f);
			goRecivingDataFromServer.SetActive(true);
			// Clears the handle so a later false call has nothing to stop and just hides the
			// indicator.
			recivingDataAnimator = null;
		}

		/// <summary>
		/// Reports only the click catcher state set by SetCover.
		/// </summary>
		public override bool BlockInteractionBelow()
		{
			return instance.goClickCatch.activeSelf;
		}

		/// <summary>
		/// Expects a (target GameObject, dragged item, source) payload. Any other payload, or any
		/// call outside a drag, is ignored.
		/// </summary>
		void ItemRollOver(object source, object data)
		{
			if(instance.dragAndDrop)
			{
				Multitype<GameObject, object, object> d = data as Multitype<GameObject, object, object>;
				if(d == null)
				{
					return;
				}
				
				OnEnterForDD(d.t0, d.t1, d.t2);
			}
		}
		
		/// <summary>
		/// Same payload as ItemRollOver; only the target object is needed to drop its handler
		/// entry.
		/// </summary>
		void ItemRollOut(object source, object data)
		{
			if(instance.dragAndDrop)
			{
				Multitype<GameObject, object, object> d = data as Multitype<GameObject, object, object>;
				if(d == null)
				{
					return;
				}
				
				OnExitForDD(d.t0);
			}
		}

		/// <summary>
		/// Unity calls this when the application gains or loses focus. Losing focus closes any
		/// tooltip, but a drag visual stays because CloseTooltip skips it during a drag.
		/// </summary>
		void OnApplicationFocus(bool value)
		{
			if(!value)
			{
				CloseTooltip ();
			}
		}
		
		/// <summary>
		/// Besides its calls through the screen base, the creation methods here call it directly so
		/// a new object is placed at once.
		/// </summary>
		public override void UpdateState ()
		{
			base.UpdateState ();

			if(underMouseItem != null)
			{
				RectTransform rt = underMouseItem.transform as RectTransform;
				
				Rect r = rt.rect;
				
				// Converts mouse position and screen size into the item's unscaled units by
				// dividing by its world scale, so the edge checks compare like with like; at scale
				// 0.5 a 1920-wide screen counts as 3840 units.
				Vector2 mp = new Vector2(Input.mousePosition.x / rt.lossyScale.x, Input.mousePosition.y / rt.lossyScale.y);
				Vector2 dim = new Vector2(Screen.width / rt.lossyScale.x, Screen.height / rt.lossyScale.y);
				
				// Keeps the item inside the right edge. With dim.x 1920, width 300 and mouse x
				// 1800, the gap of 120 is too small, so x becomes 1620.
				if(dim.x - mp.x < r.width)
				{
					mp.x = dim.x - r.width;
				}
				
				// Keeps y at least the item's height; for example, mouse y 50 with height 200
				// gives y 200.
				if(mp.y < r.height)
				{
					mp.y = r.height;
				}
				
				underMouseItem.transform.localPosition = mp;

				GameObject assObj = tooltipSource as GameObject;

				// Equals(null) also catches a destroyed Unity object whose C# reference remains,
				// and an inactive GameObject source counts as gone too. During a drag,
				// CloseTooltip here only clears customUpdate and the stored skill tooltip, leaving
				// the drag visual in place.
				if(tooltipSource == null || tooltipSource.Equals(null) || (assObj != null && !assObj.activeInHierarchy))
				{
					CloseTooltip();

					if(!instance.dragAndDrop)
					{
						CancelDD();
					}
				}
				else
				{
					if(customUpdate != null)
					{
						customUpdate();
					}
				}
				
				// Right click on an open tooltip opens a fuller EntityInfo popup. Characters and
				// items other than resources and food use the entity; otherwise the skill data is
				// used, and resource or food items open nothing. The tooltip closes afterwards
				// whether or not a popup opened.
				if(Input.GetMouseButtonUp(1))
				{
					if(tooltipEntityDataSource != null)
					{
						if(tooltipEntityDataSource is ClientEntityCharacter)
						{
							EntityInfo ei = UIManager.Open<EntityInfo>(UIManager.Layer.Popup);
							ei.SetDisplayItem(tooltipEntityDataSource);
						}
						else if((tooltipEntityDataSource as ClientEntityItem).IsResource() || (tooltipEntityDataSource as ClientEntityItem).IsFood())
						{
						}
						else
						{
							EntityInfo ei = UIManager.Open<EntityInfo>(UIManager.Layer.Popup);
							ei.SetDisplayItem(tooltipEntityDataSource);
						}
					}
					else if(tooltipSkillDataSource != null)
					{
						EntityInfo ei = UIManager.Open<EntityInfo>(UIManager.Layer.Popup);
						ei.SetDisplayItem(tooltipSkillDataSource);
					}
					
					CloseTooltip();
				}

				// Once the left button is up while a drag item is stored, the drag is ended
				// through that item. ddItem is set only by DragObject and DragEntity and cleared
				// by every drag teardown.
				if(underMouseItem != null && ddItem != null && !Input.GetMouseButton(0))
				{
					ddItem.OnEndDrag(null);
				}
			}
		}
		
		#endregion
		#region dynamic tooltips
		
		/// <summary>
		/// Starts a generic drag. The clicked UI object is cloned as the visual, drag state is
		/// recorded, and DragDropEventStart fires with (draggedItem, source). A null draggedItem
		/// does nothing.
		/// </summary>
		public static void DragObject(GameObject triggeredItem, object draggedItem, object source, DragDropItem ddItem)
		{
			//drag current item
			if(draggedItem != null)
			{
				Debug.Log("-- DRAG " + draggedItem + " source "+source);
				
				// Destroys whatever was under the mouse, such as an open tooltip, because the drag
				// visual takes over the same slot.
				if(instance.underMouseItem != null)
				{
					Destroy(instance.underMouseItem);
				}
				
				instance.dragAndDrop = true;
				instance.draggedItemRef = draggedItem;
				instance.ddItem = ddItem;
				
				instance.dragOffset = Vector2.zero;
				instance.underMouseItem = Instantiate(triggeredItem, instance.goUnderMouseContainer.transform);
				
				// Without raycast blocking, pointer hits pass through the clone to the UI below
				// it, and a non-interactable group keeps the clone from reacting itself.
				CanvasGroup cg = instance.underMouseItem.GetOrAddComponent<CanvasGroup>();
				cg.interactable = false;
				cg.blocksRaycasts = false;
				// Places the clone under the pointer right away.
				instance.UpdateState();
				
				MHEventSystem.TriggerEvent(EventNames.DragDropEventStart, new Multitype<object, object>(draggedItem, source), null);
			}
		}

		/// <summary>
		/// Like DragObject, but the visual is only the image of triggeredItem that shows the
		/// entity, and the clone keeps its own raycast settings.
		/// </summary>
		public static void DragEntity(GameObject triggeredItem, ClientEntity draggedItem, object source, DragDropItem ddItem)
		{
			//drag current item
			if(draggedItem != null)
			{
				Debug.Log("-- DD2 " + draggedItem + " source "+source);
				if(instance.underMouseItem != null)
				{
					Destroy(instance.underMouseItem);
				}
				
				instance.dragAndDrop = true;
				instance.draggedItemRef = draggedItem;
				
				instance.ddItem = ddItem;
				
				instance.dragOffset = Vector2.zero;
				
				string graphicName = draggedItem.GetGraphicName();
				
				RawImage[] images = triggeredItem.GetComponentsInChildren<RawImage>();
				
				GameObject objToInstantiate = null;
				
				// Prefers a RawImage whose texture name equals the entity's graphic name,
				// otherwise the first one with any texture. For textures [none, "x", "sword"],
				// graphic "sword" picks the third and graphic "axe" picks the second.
				foreach(RawImage img in images)
				{
					if(img.texture != null)
					{
						if(img.texture.name == graphicName)
						{
							objToInstantiate = img.gameObject;
							break;
						}
						else if(objToInstantiate == null)
						{
							objToInstantiate = img.gameObject;
						}
					}
				}
				
				// When no RawImage has a texture, it logs an error and returns without creating a
				// visual or raising DragDropEventStart.
				if(!objToInstantiate)
				{
					Debug.LogError("[ERROR]Cannot find image for visual part of the drag! " + graphicName);
					return;
				}
				
				instance.underMouseItem = Instantiate(objToInstantiate, instance.goUnderMouseContainer.transform);
				instance.UpdateState();
				
				MHEventSystem.TriggerEvent(EventNames.DragDropEventStart, new Multitype<object, object>(draggedItem, source), null);
			}
		}
		
		/// <summary>
		/// Ends a generic drag: clears drag state, destroys the visual, and raises exactly one
		/// DragDropEvent carrying (draggedItem, source). Outside a drag it does nothing.
		/// </summary>
		public static void DragEnd(GameObject triggeredItem, object draggedItem, object source)
		{
			//end drag and check for drop on action bar
			if(instance.dragAndDrop)
			{
				Debug.Log("-- DD2 END " + draggedItem + " source "+source);
				
				instance.dragAndDrop = false;
				instance.draggedItemRef = null;
				instance.ddItem = null;
				Destroy(instance.underMouseItem);
				
				// The first entry the dictionary enumeration yields whose recorded source is a
				// different reference from this drag's source is passed as the event's third
				// argument. Entries from the drag's own source are skipped; the != compares object
				// references.
				foreach(var v in instance.dropHandlers)
				{
					if (v.Value.t1!=source)
					{
						MHEventSystem.TriggerEvent(EventNames.DragDropEvent, new Multitype<object, object>(draggedItem, source), v.Value);
						// Handlers are cleared before returning so the next drag starts empty.
						instance.dropHandlers.Clear ();
						return;
					}
				}
				// With no other target under the pointer, the event goes out with a null third
				// argument.
				MHEventSystem.TriggerEvent(EventNames.DragDropEvent, new Multitype<object, object>(draggedItem, source), null);
				instance.dropHandlers.Clear ();
			}
		}

		/// <summary>
		/// Tears down a drag the same way as DragEnd but raises no DragDropEvent, so no listener
		/// sees a drop.
		/// </summary>
		public static void CancelDD()
		{
			if(instance.dragAndDrop)
			{
				Debug.Log("-- DD2 END ");
				
				instance.dragAndDrop = false;
				instance.draggedItemRef = null;
				instance.ddItem = null;
				Destroy(instance.underMouseItem);

				instance.dropHandlers.Clear ();
			}
		}

		/// <summary>
		/// Same flow as DragEnd, except the payload is typed Multitype&lt;ClientEntity, object&gt;,
		/// so listeners can tell entity drops from generic ones by type; it writes no log line.
		/// </summary>
		public static void DragEntityEnd(GameObject triggeredItem, ClientEntity draggedItem, object source)
		{
			//end drag and check for drop on action bar
			if(instance.dragAndDrop)
			{
				instance.dragAndDrop = false;
				instance.draggedItemRef = null;
				instance.ddItem = null;
				Destroy(instance.underMouseItem);
				
				foreach(var v in instance.dropHandlers)
				{
					if (v.Value.t1!=source)
					{
						MHEventSystem.TriggerEvent(EventNames.DragDropEvent, new Multitype<ClientEntity, object>(draggedItem, source), v.Value);
						instance.dropHandlers.Clear ();
						return;
					}
				}
				MHEventSystem.TriggerEvent(EventNames.DragDropEvent, new Multitype<ClientEntity, object>(draggedItem, source), null);
				instance.dropHandlers.Clear ();
			}
		}

		/// <summary>
		/// Indexer assignment replaces an existing entry, so re-entering the same target updates
		/// its pair rather than throwing. Outside a drag nothing is recorded.
		/// </summary>
		public static void OnEnterForDD(GameObject triggeredItem, object draggedItem, object source)
		{
			if(instance.dragAndDrop)
			{
				instance.dropHandlers[triggeredItem] = new Multitype<object, object>(draggedItem, source);
			}
		}
		
		/// <summary>
		/// Runs even outside a drag; removing a target that was never entered does nothing.
		/// </summary>
		public static void OnExitForDD(GameObject triggeredItem)
		{
			if(instance.dropHandlers.ContainsKey(triggeredItem))
			{
				instance.dropHandlers.Remove(triggeredItem);
			}
		}

		public static bool DuringDrag()
		{
			return instance.dragAndDrop;
		}

		/// <summary>
		/// returns reference to currently dragged item or null otherwise
		/// </summary>
		/// <returns>The dragged item.</returns>
		public static object GetDraggedItem()
		{
			if(!DuringDrag())
			{
				return null;
			}
			
			return instance.draggedItemRef;
		}

		/// <summary>
		/// Shows or refreshes the movement-cost tooltip for livingOwner along path. A call for the
		/// same owner keeps the existing object and only recomputes the cost, while a different
		/// owner first closes whatever was open.
		/// </summary>
		public static void ShowMPCostTooltip(object livingOwner, List<Vector3i> path)
		{
			if(instance.dragAndDrop)
			{
				return;
			}
					
			if(instance.tooltipSource != livingOwner)
			{
				CloseTooltip();
			}
					
			if(instance.underMouseItem == null)
			{
				instance.tooltipSource = livingOwner;
						
				instance.underMouseItem = UIManager.Get().markerMPTooltip.InstantiateWithLocalization(instance.goUnderMouseContainer.transform);
				
				instance.underMouseItem.transform.localPosition = Input.mousePosition;
				instance.dragOffset = Vector2.zero;
			}
			else if(instance.tooltipSource != livingOwner)
			{
				Debug.LogWarning("Unexpected tooltip owner! " + instance.tooltipSource.ToString() + " vs " + (livingOwner==null ? "NULL" : livingOwner.ToString()));
				return;
			}

			PopulateTooltip(instance.underMouseItem, path);
			// Closes the tooltip as soon as the pointer is over UI. UpdateState runs this only
			// while the owner is still valid, and CloseTooltip drops it again.
			instance.customUpdate = delegate () 
			{
				if(UIManager.IsOverUI())
				{
					CloseTooltip();
				}
			};
			instance.UpdateState();
		}

		/// <summary>
		/// Sums GetMovementCost over consecutive path steps. A path of 0 or 1 points costs 0, and
		/// points A, B, C with step costs 2 and 3 give 5.
		/// </summary>
		public static void PopulateTooltip(GameObject item, List<Vector3i> path)
		{
			int cost = 0;
			for(int i=1; i<path.Count; i++)
			{
				cost += SearcherData.GetMovementCost(path[i-1], path[i]);
			}
			TextMeshProUGUI cg = item.FindByNameGetComponent<TextMeshProUGUI>("MovementCost");
			cg.text = cost.ToString();

			// Without a selected group the text keeps its existing color. Otherwise it turns red
			// when the group's Mp is below the cost (for example, Mp 4 against cost 5) and white
			// when it is enough.
			ClientGroupData group = GroupSelectionManager.Get().GetSelectedGroup();
			if(group == null)
			{
				return;
			}

			if(group.Get().Mp < cost)
			{
				cg.color = Color.red;
			}
			else
			{
				cg.color = Color.white;
			}
		}

		/// <summary>
		/// Shows an item tooltip, side by side with up to two current items when there is something
		/// to compare. Does nothing during a drag.
		/// </summary>
		public static void ShowItemCompare(ClientEntityItem newItem, ClientEntityItem curentItem, ClientEntityItem curentItem2, ClientEntityCharacter character, GameObject livingOwner)
		{
			if(instance.dragAndDrop)
			{
				return;
			}
			
			instance.tooltipSource = livingOwner;

			// no compare?
			if((curentItem == null && curentItem2 == null) || newItem == null)
			{
				// Picks the one item to show: newItem, else curentItem, else curentItem2. With
				// newItem and curentItem both null, it shows curentItem2.
				ClientEntityItem ce = newItem == null ? curentItem : newItem;
				if(ce == null)
				{
					ce = curentItem2;
				}
				
				instance.tooltipEntityDataSource = ce;

				instance.underMouseItem = UIManager.Get().itemTooltipSingle.InstantiateWithLocalization(instance.goUnderMouseContainer.transform);

				instance.underMouseItem.transform.localPosition = Input.mousePosition;
				instance.dragOffset = Vector2.zero;
				
				DynamicItem.Fill(instance.underMouseItem, ce, DynamicItem.MODE.ItemTooltip, character);
			}
			else // fill items
			{
				instance.tooltipEntityDataSource = newItem;

				instance.underMouseItem = UIManager.Get().itemTooltip.InstantiateWithLocalization(instance.goUnderMouseContainer.transform);
				
				instance.underMouseItem.transform.localPosition = Input.mousePosition;
				instance.dragOffset = Vector2.zero;
				
				// When both current slots hold the same reference, Item3 is filled with null so
				// that item is not passed twice.
				if(curentItem == curentItem2)
				{
					curentItem2 = null;
				}

				DynamicItem.Fill(instance.underMouseItem.FindByName("Item1"), newItem, DynamicItem.MODE.ItemTooltip, character);
				DynamicItem.Fill(instance.underMouseItem.FindByName("Item2"), curentItem, DynamicItem.MODE.ItemTooltip, character);
				DynamicItem.Fill(instance.underMouseItem.FindByName("Item3"), curentItem2, DynamicItem.MODE.ItemTooltip, character);

				instance.UpdateState();
			}
		}

		/// <summary>
		/// Chooses a tooltip by entity kind: characters get the character tooltip, items without a
		/// resource or with an ItemRecipe get the single item tooltip, and other items get the
		/// resource tooltip. A null item or an active drag does nothing.
		/// </summary>
		public static void ShowClientEntityInfo(ClientEntity item, GameObject livingOwner, ClientEntityCharacter itemOwner = null, ClientGroupData group = null)
		{
			if(item == null)
			{
				return;
			}

			if(instance.dragAndDrop)
			{
				return;
			}

			// Passing false keeps skillTooltipStored, so a stored subskill tooltip can still be
			// restored after this one.
			CloseTooltip(false);

			instance.tooltipSource = livingOwner;
			instance.tooltipEntityDataSource = item;

			if(item is ClientEntityCharacter)
			{
				instance.underMouseItem = UIManager.Get().characterTooltip.InstantiateWithLocalization(instance.goUnderMouseContainer.transform);
				PopulateTooltipByCharacter(instance.underMouseItem, item as ClientEntityCharacter, group);
			}
			else
			{
				// Any non-character entity is treated as a ClientEntityItem here.
				ClientEntityItem cei = item as ClientEntityItem;
				if(cei.GetResource() == null || cei.GetRecipe() is ItemRecipe)
				{
					instance.underMouseItem = UIManager.Get().itemTooltipSingle.InstantiateWithLocalization(instance.goUnderMouseContainer.transform);
					DynamicItem.Fill(instance.underMouseItem.FindByName("Item1"), cei, DynamicItem.MODE.ItemTooltip, itemOwner);
					// Food items hide the LabelInfo child of the single item tooltip.
					if(cei.IsFood())
					{
						instance.underMouseItem.FindByName("LabelInfo").SetActive(false);
					}
				}
				else
				{
					instance.underMouseItem = UIManager.Get().resourceTooltip.InstantiateWithLocalization(instance.goUnderMouseContainer.transform);
					PopulateTooltipByResource(instance.underMouseItem, cei, group);
				}
			}

			instance.underMouseItem.transform.localPosition = Input.mousePosition;
			instance.dragOffset = Vector2.zero;
			instance.UpdateState();
		}

		/// <summary>
		/// Fills a ResourceTooltip with name, description, icon, value and weight, and lists the
		/// item's essence attributes.
		/// </summary>
		static void PopulateTooltipByResource(GameObject underMouseItem, ClientEntityItem cei, ClientGroupData group)
		{
			if(cei == null) {return;}

			ResourceTooltip tooltip = underMouseItem.GetComponent<ResourceTooltip>();
			tooltip.resourceName.text = Localization.SimpleGet(cei.GetName(), true);
			tooltip.resourceDescription.text = Localization.Get(cei.GetDescriptionInfo().description, true);

			tooltip.resourceIcon.texture = cei.GetIcon();

			DBClass rec = cei.GetRecipe();

			// Essence tags are the children of ESSENCE_GRAY. Only reconstructed attributes whose
			// key is among them go into the list, in the attributes' enumeration order.
			Tag essenceRoot = (Tag)(System.Enum)TAG.ESSENCE_GRAY;
			HashSet<Tag> essences = DBTypeUtils<Tag>.GetChildrenOf(essenceRoot);
			
			List<Multitype<Tag, FInt>> list = new List<Multitype<Tag, FInt>>();
			foreach(var v in cei.GetReconstructedAttributes())
			{
				if(essences.Contains(v.Key))
				{
					list.Add(new Multitype<Tag, FInt>(v.Key, v.Value));
				}
			}
			
			// The row builder is set before UpdateGrid. Each row gets an icon, a localized name,
			// and the amount prefixed by the UI_AMOUNT text.
			tooltip.essencesListItem.CustomDynamicItem(delegate(GameObject go, object s, object d, int idx)
			                                           {
				Multitype<Tag, FInt> src = s as Multitype<Tag, FInt>;
				                                           
				RawImage mat = go.FindByNameGetComponent<RawImage>("EssenceIcon");
				mat.texture = AssetManager.GetTexture(src.t0);
				
				TextMeshProUGUI tex = go.FindByNameGetComponent<TextMeshProUGUI>("EssenceName");
				tex.text = Localization.SimpleGet(src.t0.descriptionInfo.name, true);
				
				tex = go.FindByNameGetComponent<TextMeshProUGUI>("EssenceAmount");
				tex.text = Localization.SimpleGet("UI_AMOUNT")+" "+src.t1;
			}, null
			);
			
			// An item with no essence attributes hides the whole list instead of showing an empty
			// grid.
			if(list == null || list.Count<1)
			{
				tooltip.essencesListItem.gameObject.SetActive(false);
			}
			else
			{
				tooltip.essencesListItem.gameObject.SetActive(true);
				tooltip.essencesListItem.UpdateGrid(list, null);
			}

			tooltip.resourceValue.text = cei.GetValue().ToString();
			tooltip.resourceWeight.text = cei.Weight.ToString();
		}

		/// <summary>
		/// Fills a CharacterTooltip: portrait, name, class icon, the three health pools with
		/// shields, level and XP, morale, stats, and, when a group is given, encumbrance.
		/// </summary>
		static void PopulateTooltipByCharacter(GameObject underMouseItem, ClientEntityCharacter character, ClientGroupData group, bool showClass = true)
		{
			CharacterTooltip characterTooltip = underMouseItem.GetComponent<CharacterTooltip>();
			
			characterTooltip.characterPortrait.texture = character.GetIcon();
			
			characterTooltip.characterName.text = character.GetName();
			
			Texture2D classTexture = AssetManager.GetTexture(TextureAtlasses.Classes, character.GetDescriptionInfo().iconName);
			
			// The class icon is hidden when the Classes atlas has no texture for the description's
			// icon name.
			if(classTexture != null)
			{
				characterTooltip.characterClass.gameObject.SetActive(true);
				characterTooltip.characterClass.texture = classTexture;
			}
			else
			{
				characterTooltip.characterClass.gameObject.SetActive(false);
			}
			
			FInt healthPhysicalValue = character.GetAttribute(TAG.HEALTH_PHYSICAL);
			FInt healthPhysicalMax = character.GetAttribute(TAG.MAX_HEALTH_PHYSICAL);
			FInt shieldPhysicalValue = character.GetAttribute(TAG.SHIELDING_PHYSICAL);
			
			FInt healthMentalValue = character.GetAttribute(TAG.HEALTH_MENTAL);
			FInt healthMentalMax = character.GetAttribute(TAG.MAX_HEALTH_MENTAL);
			FInt shieldMentalValue = character.GetAttribute(TAG.SHIELDING_MENTAL);
			
			FInt healthSpiritualValue = character.GetAttribute(TAG.HEALTH_SPIRIT);
			FInt healthSpiritualMax = character.GetAttribute(TAG.MAX_HEALTH_SPIRIT);
			FInt shieldSpiritualValue = character.GetAttribute(TAG.SHIELDING_SPIRIT);
			
			TextMeshProUGUI healthPhysicalText = characterTooltip.healthPhysical;
			Slider healthPhysicalSlider = characterTooltip.sliderHealthPhysical;
			TextMeshProUGUI healthPhysicalShield = characterTooltip.shieldPhysical;
			
			TextMeshProUGUI healthMentalText = characterTooltip.healthMental;
			Slider healthMentalSlider = characterTooltip.sliderHealthMental;
			TextMeshProUGUI healthMentalShield = characterTooltip.shieldMental;
			
			TextMeshProUGUI healthSpiritualText = characterTooltip.healthSpiritual;
			Slider healthSpiritualSlider = characterTooltip.sliderHealthSpiritual;
			TextMeshProUGUI healthSpiritualShield = characterTooltip.shieldSpiritual;
			
			// Each pool shows current as an int over the max, and the slider gets current/max
			// clamped to 0..1, or 0 when max is 0. For example, 7 of 10 gives 0.7 and 12 of 10
			// gives 1.
			healthPhysicalText.text = healthPhysicalValue.ToInt() + "/" + healthPhysicalMax;
			if (healthPhysicalMax == 0)
				healthPhysicalSlider.value = 0;
			else
				healthPhysicalSlider.value = Mathf.Clamp01((float)healthPhysicalValue.ToInt() / (float)healthPhysicalMax.ToInt());
			healthPhysicalShield.text = shieldPhysicalValue.ToString();
			
			healthMentalText.text = healthMentalValue.ToInt() + "/" + healthMentalMax;
			if (healthMentalMax == 0)
				healthMentalSlider.value = 0;
			else
				healthMentalSlider.value = Mathf.Clamp01((float)healthMentalValue.ToInt() / (float)healthMentalMax.ToInt());
			healthMentalShield.text = shieldMentalValue.ToString();
			
			healthSpiritualText.text = healthSpiritualValue.ToInt() + "/" + healthSpiritualMax;
			if (healthSpiritualMax == 0)
				healthSpiritualSlider.value = 0;
			else
				healthSpiritualSlider.value = Mathf.Clamp01((float)healthSpiritualValue.ToInt() / (float)healthSpiritualMax.ToInt());
			healthSpiritualShield.text = shieldSpiritualValue.ToString();
			
			characterTooltip.characterLevel.text = character.Level.ToString();
			// The XP bar fills to Xp over the amount needed for the next level, clamped; 50 of 200
			// fills a quarter.
			characterTooltip.levelProgressBar.fillAmount = Mathf.Clamp01(character.Xp.ToFloat() / GameplayUtils.XPRequiredForNextLevel(character.Level));
			characterTooltip.characterXP.text = character.Xp + "/" + GameplayUtils.XPRequiredForNextLevel(character.Level);

			// With a group, morale adds the group's morale per turn in parentheses, followed by
			// sprite 100 from the text's sprite asset.
			if(group == null)
			{
				characterTooltip.morale.text = character.GetAttribute(TAG.MORALE) + "";
			}
			else
			{
				characterTooltip.morale.text = character.GetAttribute(TAG.MORALE).ToInt() + " (+" + group.MoralePerTurn() + "/<sprite=100>)";
			}
			characterTooltip.movementPoints.text = character.GetAttribute(TAG.MOVEMENT_RANGE) + "";
			characterTooltip.wits.text = character.GetAttribute(TAG.WITS) + "";
			characterTooltip.strength.text = character.GetAttribute(TAG.STRENGTH) + "";
			characterTooltip.perception.text = character.GetAttribute(TAG.PERCEPTION) + "";
			characterTooltip.intelligence.text = character.GetAttribute(TAG.INTELLIGENCE) + "";
			characterTooltip.wisdom.text = character.GetAttribute(TAG.WISDOM) + "";
			characterTooltip.mysticism.text = character.GetAttribute(TAG.MYSTICISM) + "";
			characterTooltip.destiny.text = character.GetAttribute(TAG.DESTINY) + "";
			characterTooltip.delay.text = character.GetAttribute(TAG.DELAY) + "";
			characterTooltip.crafting.text = character.GetAttribute(TAG.CRAFTING) + "";
			characterTooltip.gathering.text = character.GetAttribute(TAG.GATHERING) + "";
			characterTooltip.research.text = character.GetAttribute(TAG.RESEARCH) + "";
			characterTooltip.luck.text = character.GetAttribute(TAG.LUCK) + "";
			characterTooltip.rituals.text = character.GetAttribute(TAG.RITUALS) + "";
			
			// Each gender icon shows when its attribute is positive, so both or neither can show.
			characterTooltip.maleIcon.gameObject.SetActive(character.GetAttribute(TAG.GENDER_MALE) > 0);
			characterTooltip.femaleIcon.gameObject.SetActive(character.GetAttribute(TAG.GENDER_FEMALE) > 0);


			// Encumbrance needs the group for TotalWeight. The text is tinted with the over-weight
			// color from the database when weight exceeds the carry limit (e.g. 55/50) and with
			// the normal color at or under it.
			if(group == null)
			{
				characterTooltip.encumbrance.gameObject.SetActive(false);
			}
			else
			{
				int current = character.TotalWeight(group).ToInt();
				int max = character.TotalCarryLimit().ToInt();
				if(current > max)
				{
					characterTooltip.encumbrance.color = ColorUtils.GetColor(Globals.GetInstanceFromDB<XmlColor>("XML_COLOR-OVER_WEIGHT"));
				}
				else
				{
					characterTooltip.encumbrance.color = ColorUtils.GetColor(Globals.GetInstanceFromDB<XmlColor>("XML_COLOR-NORMAL_WEIGHT"));
				}
				
				characterTooltip.encumbrance.text = current+"/"+max;
			}
		}
		
		/// <summary>
		/// Builds the skill tooltip from NetSkillData and remembers the data for the right-click
		/// popup. CloseTooltip() here uses defaults, so any stored subskill tooltip is discarded.
		/// </summary>
		public static void ShowClientSkillInfo(NetSkillData skillData, ClientEntityCharacter ceb, GameObject livingOwner)
		{
			if(instance.dragAndDrop)
			{
				return;
			}
			
			CloseTooltip();

			instance.tooltipSource = livingOwner;
			instance.tooltipSkillDataSource = skillData;

			GameObject objToUse = UIManager.Get().skillTooltip.InstantiateWithLocalization(instance.goUnderMouseContainer.transform);

			instance.underMouseItem = objToUse;
			instance.underMouseItem.transform.localPosition = Input.mousePosition;
			instance.dragOffset = Vector2.zero;

			// The same object is filled twice, once in the skill mode and once in the
			// subskill-root mode, with the character passed to both.
			DynamicItem.Fill(objToUse, skillData, DynamicItem.MODE.ItemSkillTooltip, ceb);
			DynamicItem.Fill(objToUse, skillData, DynamicItem.MODE.ItemSubskillTooltipRoot, ceb);
			instance.UpdateState();
		}

		/// <summary>
		/// Builds the subskill tooltip for a battlefield skill. Its arguments are stored at the
		/// end, after the opening CloseTooltip() has cleared the previous ones, so CloseTooltip can
		/// later restore this tooltip.
		/// </summary>
		public static void ShowNetSkillInfo(NetSkill skill, NetBattlefield bf, GameObject livingOwner)
		{
			if(instance.dragAndDrop)
			{
				return;
			}

			CloseTooltip();

			instance.tooltipSource = livingOwner;

			instance.underMouseItem = UIManager.Get().subskillTooltip.InstantiateWithLocalization(instance.goUnderMouseContainer.transform);
			instance.underMouseItem.transform.localPosition = Input.mousePosition;
			instance.dragOffset = Vector2.zero;

			SubskillTooltip subskillTooltip = instance.underMouseItem.GetComponentInChildren<SubskillTooltip>();

			DBDef.Subskill ss = skill.GetSubSkill();

			subskillTooltip.subskillName.text = Localization.Get(ss.descriptionInfo.name, true);
			subskillTooltip.subskillDescription.text = Localization.Get(ss.descriptionInfo.description, true);
			subskillTooltip.subskillIcon.texture = AssetManager.GetTexture(TextureAtlasses.Skills, ss.descriptionInfo.iconName);

			// The attack text is localized with (skill owner, skill, battlefield) as context for
			// the string.
			subskillTooltip.attackPower.text = Localization.Get(ss.shortInfo.attackInfo, true, new Multitype<NetCard, NetSkill, NetBattlefield>(skill.GetOwner(bf), skill, bf));

			// Only attack and cast trigger groups show a delay: the turn the skill would act,
			// skill delay plus current turn, so delay 2 on turn 5 shows 7. Other triggers hide the
			// icon and clear the text.
			if(ss.trigger.triggerGroup == ETriggerGroupType.DoAttack || ss.trigger.triggerGroup == ETriggerGroupType.DoAlternateAttack
			   ||ss.trigger.triggerGroup == ETriggerGroupType.DoCast || ss.trigger.triggerGroup == ETriggerGroupType.DoCastInstant)
			{
				subskillTooltip.delayIcon.SetActive(true);
				subskillTooltip.delay.text = (skill.GetSkillDelay(bf)+bf.CurentTurn)+"";
			}
			else
			{
				subskillTooltip.delayIcon.SetActive(false);
				subskillTooltip.delay.text = string.Empty;
			}
			
			// Each of the damage, targeting and trigger icons is paired with a tooltip applied to
			// the subskill object.
			subskillTooltip.damageTypeIcon.texture = TagUtils.GetDamageTexture(ss);
			TagUtils.ApplyDamageTagTooltip(ss, subskillTooltip.gameObject);
			
			subskillTooltip.targetIcon.texture = TagUtils.GetTargetingTexture(ss);
			TagUtils.ApplyTargetingTagTooltip(ss, subskillTooltip.gameObject);
			
			subskillTooltip.triggerTypeIcon.texture = TagUtils.GetTriggerTexture(ss);
			TagUtils.ApplyTriggerTagTooltip(ss, subskillTooltip.gameObject);

			instance.UpdateState();

			instance.skillTooltipStored = new Multitype<NetSkill, NetBattlefield, GameObject>(skill, bf, livingOwner);
		}

		/// <summary>
		/// Opens the simple tooltip for a recipe. A null recipe, or one without description info,
		/// logs a warning and returns before any text is set.
		/// </summary>
		public static void ShowRecipeBaseInfo(RecipeBase rb, GameObject livingOwner)
		{
			if(instance.dragAndDrop)
			{
				return;
			}

			CloseTooltip(false);

			instance.tooltipSource = livingOwner;

			instance.underMouseItem = UIManager.Get().simpleTooltip.InstantiateWithLocalization(instance.goUnderMouseContainer.transform);
			instance.underMouseItem.transform.localPosition = Input.mousePosition;
			instance.dragOffset = Vector2.zero;
			
			TextMeshProUGUI name = instance.underMouseItem.FindByNameGetComponent<TextMeshProUGUI>("Name");

			if(rb == null)
			{
				Debug.LogWarning("Missing Recipe!");
				return;
			}

			if(rb.descriptionInfo == null)
			{
				Debug.LogWarning("Missing tag description info for "+rb.dbName);
				return;
			}
			
			name.text = Localization.Get(rb.descriptionInfo.name, true);
			
			TextMeshProUGUI description = instance.underMouseItem.FindByNameGetComponent<TextMeshProUGUI>("Description");
			if(description != null)
			{
				description.text = Localization.Get(rb.descriptionInfo.description, true);
			}
			
			// Description and Icon are filled only if the prefab has them; the icon comes from the
			// recipe's icon name without an atlas.
			RawImage icon = instance.underMouseItem.FindByNameGetComponent<RawImage>("Icon");
			if(icon != null)
			{
				icon.texture = AssetManager.GetTexture(rb.descriptionInfo.iconName);
			}

			instance.UpdateState();
		}

		/// <summary>
		/// The same simple tooltip as for recipes, but for a tag, with its icon from the Tags
		/// atlas.
		/// </summary>
		public static void ShowTagInfo(Tag tag, GameObject livingOwner)
		{
			if(instance.dragAndDrop)
			{
				return;
			}

			CloseTooltip(false);

			instance.tooltipSource = livingOwner;

			instance.underMouseItem = UIManager.Get().simpleTooltip.InstantiateWithLocalization(instance.goUnderMouseContainer.transform);
			instance.underMouseItem.transform.localPosition = Input.mousePosition;
			instance.dragOffset = Vector2.zero;

			TextMeshProUGUI name = instance.underMouseItem.FindByNameGetComponent<TextMeshProUGUI>("Name");

			if(tag == null)
			{
				Debug.LogWarning("Missing tag!");
				return;
			}

			if(tag.descriptionInfo == null)
			{
				Debug.LogWarning("Missing tag description info for "+tag.dbName);
				return;
			}
			
			name.text = Localization.Get(tag.descriptionInfo.name, true);
			
			TextMeshProUGUI description = instance.underMouseItem.FindByNameGetComponent<TextMeshProUGUI>("Description");
			if(description != null)
			{
				description.text = Localization.Get(tag.descriptionInfo.description, true);
			}
			
			RawImage icon = instance.underMouseItem.FindByNameGetComponent<RawImage>("Icon");
			if(icon != null)
			{
				icon.texture = AssetManager.GetTexture(TextureAtlasses.Tags, tag.descriptionInfo.iconName);
			}

			instance.UpdateState();
		}

		/// <summary>
		/// Shows a tooltip whose text and image come straight from a RolloverSimpleTooltip
		/// component. That component's GameObject becomes the source, so deactivating it closes the
		/// tooltip.
		/// </summary>
		public static void ShowSimpleInfo(RolloverSimpleTooltip source)
		{
			if(instance.dragAndDrop)
			{
				return;
			}

			CloseTooltip(false);

			instance.tooltipSource = source.gameObject;

			instance.underMouseItem = UIManager.Get().simpleTooltip.InstantiateWithLocalization(instance.goUnderMouseContainer.transform);
			instance.underMouseItem.transform.localPosition = Input.mousePosition;
			instance.dragOffset = Vector2.zero;

			TextMeshProUGUI name = instance.underMouseItem.FindByNameGetComponent<TextMeshProUGUI>("Name");
			
			name.text = Localization.Get(source.title, true);
			
			TextMeshProUGUI description = instance.underMouseItem.FindByNameGetComponent<TextMeshProUGUI>("Description");
			if(description != null)
			{
				description.text = Localization.Get(source.description, true);
			}
			
			RawImage icon = instance.underMouseItem.FindByNameGetComponent<RawImage>("Icon");
			if(icon != null)
			{
				// Icon priority: a direct texture, then a texture looked up by imageName;
				// otherwise the icon's parent is hidden.
				if(source.image != null)
				{
					icon.texture = source.image;
				}
				else if(!string.IsNullOrEmpty(source.imageName))
				{
					icon.texture = AssetManager.GetTexture(source.imageName);
				}
				else
				{
					//remove part for rollover
					icon.transform.parent.gameObject.SetActive(false);
				}
			}
			
			instance.UpdateState();
		}

		/// <summary>
		/// Closes any open tooltip before the null check, so a null DescriptionInfo simply removes
		/// the current tooltip.
		/// </summary>
		public static void ShowSimpleTooltip(DescriptionInfo di, GameObject livingOwner)
		{
			if(instance.dragAndDrop)
			{
				return;
			}

			CloseTooltip(false);

			if(di == null)
			{
				return;
			}

			instance.tooltipSource = livingOwner;

			instance.underMouseItem = UIManager.Get().simpleTooltip.InstantiateWithLocalization(instance.goUnderMouseContainer.transform);
			instance.underMouseItem.transform.localPosition = Input.mousePosition;
			instance.dragOffset = Vector2.zero;

			TextMeshProUGUI name = instance.underMouseItem.FindByNameGetComponent<TextMeshProUGUI>("Name");
			
			name.text = Localization.Get(di.name, true);
			
			TextMeshProUGUI description = instance.underMouseItem.FindByNameGetComponent<TextMeshProUGUI>("Description");
			if(description != null)
			{
				description.text = Localization.Get(di.description, true);
			}
			
			RawImage icon = instance.underMouseItem.FindByNameGetComponent<RawImage>("Icon");
			if(icon != null)
			{
				icon.texture = AssetManager.GetTexture(di.iconName);
			}

			instance.UpdateState();
		}

		/// <summary>
		/// Like ShowSimpleTooltip, but for a trait: a null trait only closes the current tooltip,
		/// and the icon comes from the Tags atlas.
		/// </summary>
		public static void ShowGodTraitInfo(Trait t, GameObject livingOwner)
		{
			if(instance.dragAndDrop)
			{
				return;
			}

			CloseTooltip(false);

			if(t == null)
			{
				return;
			}
			

			instance.tooltipSource = livingOwner;

			instance.underMouseItem = UIManager.Get().simpleTooltip.InstantiateWithLocalization(instance.goUnderMouseContainer.transform);
			instance.underMouseItem.transform.localPosition = Input.mousePosition;
			instance.dragOffset = Vector2.zero;

			TextMeshProUGUI name = instance.underMouseItem.FindByNameGetComponent<TextMeshProUGUI>("Name");

			// Missing description info is logged as an error here, where the tag variant only
			// warns.
			if(t.descriptionInfo == null)
			{
				Debug.LogError("[ERROR]Missing tag description info for "+t.dbName);
				return;
			}
			
			name.text = Localization.Get(t.descriptionInfo.name, true);
			
			TextMeshProUGUI description = instance.underMouseItem.FindByNameGetComponent<TextMeshProUGUI>("Description");
			if(description != null)
			{
				description.text = Localization.Get(t.descriptionInfo.description, true);
			}
			
			RawImage icon = instance.underMouseItem.FindByNameGetComponent<RawImage>("Icon");
			if(icon != null)
			{
				icon.texture = AssetManager.GetTexture(TextureAtlasses.Tags, t.descriptionInfo.iconName);
			}

			instance.UpdateState();
		}

		/// <summary>
		/// Shows an attribute breakdown for one character: base value, flat bonuses, combined
		/// multiplier and final value, plus a row per contributing source. A null character or an
		/// active drag does nothing; without a log entry for the character it falls back to the
		/// plain tag tooltip.
		/// </summary>
		public static void ShowTagInfo(Tag tag, GameObject livingOwner, ClientEntityCharacter character)
		{
			if(character == null)
			{
				return;
			}
			
			if(instance.dragAndDrop)
			{
				return;
			}

			// The id keys the attribute log kept by FSMCoreGame.
			int id = character.Id;
			
			CloseTooltip(false);
			
			instance.tooltipSource = livingOwner;

			instance.underMouseItem = UIManager.Get().attributeTooltip.InstantiateWithLocalization(instance.goUnderMouseContainer.transform);
			
			instance.underMouseItem.transform.localPosition = Input.mousePosition;
			instance.dragOffset = Vector2.zero;

			AttributeTooltip attributeTooltip = instance.underMouseItem.GetComponent<AttributeTooltip>();

			if(attributeTooltip == null)
			{
				Debug.LogError("[ERROR]Missing Tooltip Attribute");
				return;
			}

			if(tag == null)
			{
				Debug.LogError("[ERROR]Missing tag!");
				return;
			}
			
			attributeTooltip.attributeName.text = Localization.Get(tag.descriptionInfo.name, true);
			attributeTooltip.attributeDescription.text = Localization.Get(tag.descriptionInfo.description, true);
			attributeTooltip.attributeIcon.texture = AssetManager.GetTexture(TextureAtlasses.Tags, tag.descriptionInfo.iconName);

			// Each row is (source id, tag, amount, percent flag). The source's description gives
			// the icon and name, and percent entries show as a whole number with %.
			attributeTooltip.bonusesGrid.CustomDynamicItem(delegate(GameObject item, object source, object data, int idx) 
			                                               {
				Multitype<long, DBReference<Tag>, FInt, bool> src = source as Multitype<long, DBReference<Tag>, FInt, bool>;

				DescriptionInfo di = DescriptionInfoUtils.GetDescriptionInfo(src.t0, true);

				RawImage mat = item.FindByNameGetComponent<RawImage>("SkillIcon");
				mat.texture = AssetManager.GetTexture(di);

				TextMeshProUGUI name = item.FindByNameGetComponent<TextMeshProUGUI>("SourceName");
				name.text = Localization.Get(di.name, true);

				name = item.FindByNameGetComponent<TextMeshProUGUI>("Amount");
				if(src.t3)
				{
					name.text = src.t2.ToInt()+"%";
				}
				else
				{
					name.text = src.t2.ToString();
				}
			}, null);

			if(FSMCoreGame.GetCaracterAttributeLog().ContainsKey(id))
			{
				NOAttributeFinalLog noafl = FSMCoreGame.GetCaracterAttributeLog()[id];

				if(noafl.log != null)
				{
					// Keeps only log entries whose tag reference resolves to this tag.
					List<Multitype<long, DBReference<Tag>, FInt, bool>> data = noafl.log.FindAll(o=> o.t1.Get()==tag);
					
					FInt flatSum = FInt.ZERO;
					float multSum = 1;
					// Flat entries add up; percent entries multiply as fractions. For +3, +2, 120%
					// and 50%, flat is 5 and the multiplier is 1 × 1.2 × 0.5 = 0.6, shown as 60%;
					// with no percent entries the multiplier stays 100%.
					foreach(var v in data)
					{
						if(v.t3)
						{
							multSum *= (v.t2.ToFloat()*0.01f);
						}
						else
						{
							flatSum += v.t2;
						}
					}

					FInt baseValue = FInt.ZERO;
					// The base value is 0 unless the log's base values contain this tag.
					if(noafl.baseValues.GetDict() != null && noafl.baseValues.GetDict().ContainsKey(tag))
					{
						baseValue = noafl.baseValues.GetDict()[tag];
					}
					int mult = Mathf.RoundToInt(multSum * 100);
					
					attributeTooltip.baseValue.text = baseValue.ToString();
					// Zero or positive sums get a leading plus sign.
					attributeTooltip.bonusesValue.text = (flatSum>=0 ? "+" : string.Empty ) + flatSum.ToString();
					attributeTooltip.multiplierValue.text = mult + "%";
					// The final value is read from the character, not computed from the parts
					// above.
					attributeTooltip.finalValue.text = character.GetAttribute(tag).ToString();
					
					attributeTooltip.bonusesGrid.UpdateGrid<Multitype<long, DBReference<Tag>, FInt, bool>>(data, null);
				}
				else
				{
					// A log entry without a list shows zeros in all four fields.
					attributeTooltip.baseValue.text = "0";
					attributeTooltip.bonusesValue.text = "0";
					attributeTooltip.multiplierValue.text = "0";
					attributeTooltip.finalValue.text = "0";
				}
			}
			else
			{
				// The fallback closes this attribute tooltip via CloseTooltip(false) and opens the
				// simple tag tooltip instead.
				ShowTagInfo(tag, livingOwner);
			}
			
			instance.UpdateState();
		}

		/// <summary>
		/// One-argument overload that ignores its argument and closes with default settings, which
		/// also discards the stored subskill tooltip.
		/// </summary>
		public static void CloseTooltip(object o)
		{
			CloseTooltip (true);
		}

		/// <summary>
		/// Closes the open tooltip and, depending on the flags, keeps or discards the stored
		/// subskill tooltip and can reopen it. During a drag the under-mouse object is the drag
		/// visual and stays; only customUpdate and the skill storage are touched.
		/// </summary>
		public static void CloseTooltip(bool clearSkillStorage = true, bool restoreSkillTooltip = false)
		{
			//prevent null reference issue
			if(instance == null)
			{
				return;
			}
			
			instance.customUpdate = null;
			
			if(!instance.dragAndDrop)
			{
				//close others
				if(instance.underMouseItem != null)
				{
					Destroy(instance.underMouseItem);
					instance.underMouseItem = null;
					instance.tooltipSource = null;
					instance.tooltipEntityDataSource = null;
					instance.tooltipSkillDataSource = null;
				}
			}

			if(clearSkillStorage)
			{
				instance.skillTooltipStored = null;
			}

			// Restoring needs the storage to have survived, so it only works with
			// clearSkillStorage false. CloseTooltip(false, true) reopens the last subskill tooltip
			// through ShowNetSkillInfo, which stores it again; during a drag that call returns
			// early.
			if(restoreSkillTooltip && instance.skillTooltipStored != null)
			{
				ShowNetSkillInfo(instance.skillTooltipStored.t0, instance.skillTooltipStored.t1, instance.skillTooltipStored.t2);
			}
		}

		#endregion
	}
}
