/*
 * Runs a two-party trade screen. Each refresh splits local lists of both groups' entities into
 * inventory and offer grids, using the offered id and count lists from the latest server update,
 * then filters, sorts and values them. OnStart wires the grids, tooltips, drag-and-drop listener
 * and dropdowns. LoadData stores each update and re-renders once the screen has started. A drag
 * calls Transfer, which either sends the new offered amount at once or opens a quantity panel
 * whose coroutine applies button, slider and text changes through transferOffest. Offers change
 * only when LoadData receives the server's next update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PrinoVio;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Thea2.Common;
using Thea2.General;
using Thea2.Server;
using DBDef;

namespace Thea2.Client
{
	public class TradeCoop : ScreenBase
	{
		/// <summary>
		/// Inventory grids show entities not currently offered; left holds the local player's group
		/// and right holds the other group, as arranged by InitializeItems.
		/// </summary>
		public GridItemManager inventoryLeftGrid;
		public GridItemManager inventoryRightGrid;

		/// <summary>
		/// Offer grids are filled from playerOffer and traderOffer on every UpdateScreen.
		/// </summary>
		public GridItemManager offerLeftGrid;
		public GridItemManager offerRightGrid;

		public DropDownFilters filterBy;
		public DropDownFilters sortBy;

		public Button btCancel;
		public Button btConfirm;

		public Toggle tgCategoryAll;
		public Toggle tgCategoryCharacters;
		public Toggle tgCategoryEquipment;
		public Toggle tgCategoryResources;
		public Toggle tgCategoryFood;
		public Toggle tgShowEquipped;

		public TextMeshProUGUI offerLeftValue;
		public TextMeshProUGUI offerRightValue;

		public TextMeshProUGUI groupLeftName;
		public TextMeshProUGUI groupRightName;

		public TextMeshProUGUI totalValue;

		public GameObject readyLeft;
		public GameObject readyRight;

		/// <summary>
		/// Loaded in AddFiltersAndSorts; a dropdown's selection index picks the script from these
		/// packs in FilterItems.
		/// </summary>
		private ScriptPack filtersPack = null;
		private ScriptPack sortingPack = null;

		/// <summary>
		/// Id and amount sent by SendTransferInfo; the amount is the quantity meant to sit in the
		/// offer, so 0 withdraws the entity.
		/// </summary>
		private int transferredItem = 0;
		private int transferCount = 0;

		/// <summary>
		/// Id of the local player's group, set in InitializeItems; LoadData compares it with
		/// groupPlayer1 to decide which offered lists belong to the local side.
		/// </summary>
		private int group1 = 0;

		/// <summary>
		/// Entities of the local group (pItems) and the other group (tItems); filled only while
		/// both lists are empty.
		/// </summary>
		List<ClientEntity> pItems = new List<ClientEntity>();
		List<ClientEntity> tItems = new List<ClientEntity>();

		List<ClientEntity> playerOffer = new List<ClientEntity>();
		List<ClientEntity> traderOffer = new List<ClientEntity>();

		/// <summary>
		/// Parallel lists: the entity at pOffer[i] is offered with the amount pOfferCount[i], and
		/// likewise for tOffer and tOfferCount.
		/// </summary>
		List<int> pOffer = new List<int>();
		List<int> pOfferCount = new List<int>();
		List<int> tOffer = new List<int>();
		List<int> tOfferCount = new List<int>();

		/// <summary>
		/// Pending change to the right-hand quantity of the transfer panel; the UpdateTransfer loop
		/// applies it and then resets it to 0.
		/// </summary>
		private int transferOffest = 0;
		private Coroutine transferCoroutine = null;

		private bool lockExits = false;

		private int balance = 0;

		/// <summary>
		/// Latest trade update; null until LoadData runs, and OnStart renders only once it is set.
		/// </summary>
		private NOTradeUpdate source = null;

		private int pOfferValue = 0;
		private int tOfferValue = 0;

		public void LoadData(NOTradeUpdate source)
		{
			// Maps server slots to sides. If the local group is groupPlayer2, the "2" lists become
			// ours and the "1" lists become the other party's. Missing lists become empty so
			// Contains and IndexOf work.
			if(group1 == source.tradeStatus.groupPlayer1)
			{
				pOffer = source.tradeStatus.offeredItems1 ?? new List<int>();
				tOffer = source.tradeStatus.offeredItems2 ?? new List<int>();

				pOfferCount = source.tradeStatus.offeredItemsCount1 ?? new List<int>();
				tOfferCount = source.tradeStatus.offeredItemsCount2 ?? new List<int>();
			}
			else
			{
				pOffer = source.tradeStatus.offeredItems2 ?? new List<int>();
				tOffer = source.tradeStatus.offeredItems1 ?? new List<int>();

				pOfferCount = source.tradeStatus.offeredItemsCount2 ?? new List<int>();
				tOfferCount = source.tradeStatus.offeredItemsCount1 ?? new List<int>();
			}

			this.source = source;
			// Before the screen has started, OnStart performs the first render instead.
			if (stateStatus >= StateStatus.Started)
			{
				UpdateScreen();
			}
		}

		/// <summary>
		/// Each dropdown lists its pack's script names in pack order, so option index equals script
		/// index. Both dropdowns refresh through the same handler, and option 0 is preselected.
		/// </summary>
		private void AddFiltersAndSorts()
		{
			filtersPack = DBHelpers.GetDBInstance<ScriptPack>(SCRIPT_PACK.INV_FILTERS);
			List<string> textOptions = new List<string>();
			foreach (var script in filtersPack.script)
			{
				textOptions.Add(script.nameString);
			}

			filterBy.SetOptions(textOptions);
			filterBy.SelectOption(0);
			filterBy.onChange += OnFiltersChanged;

			sortingPack = DBHelpers.GetDBInstance<ScriptPack>(SCRIPT_PACK.INV_SORT);
			textOptions = new List<string>();
			foreach (var script in sortingPack.script)
			{
				textOptions.Add(script.nameString);
			}
			sortBy.SetOptions(textOptions);
			sortBy.SelectOption(0);
			sortBy.onChange += OnFiltersChanged;
		}

		public override IEnumerator PreStart()
		{
			return base.PreStart();
		}

		public override void OnStart()
		{
			base.OnStart();

			MHEventSystem.RegisterListener(EventNames.DragDropEvent, DropEvent, this);
			// Each grid gets UpdateScreen as its callback, so grid-driven changes re-render the
			// whole screen.
			inventoryLeftGrid.SetMode(DynamicItem.MODE.InventoryTradeEntityDisplay, UpdateScreen);
			inventoryRightGrid.SetMode(DynamicItem.MODE.InventoryTradeEntityDisplay, UpdateScreen);
			offerLeftGrid.SetMode(DynamicItem.MODE.InventoryTradeEntityDisplay, UpdateScreen);
			offerRightGrid.SetMode(DynamicItem.MODE.InventoryTradeEntityDisplay, UpdateScreen);

			inventoryLeftGrid.AddComponent<RolloverEntityTooltip>();
			inventoryRightGrid.AddComponent<RolloverEntityTooltip>();

			offerLeftGrid.AddComponent<RolloverEntityTooltip>();
			offerRightGrid.AddComponent<RolloverEntityTooltip>();

			AddFiltersAndSorts();

			// Covers the case where LoadData arrived before the screen started.
			if (source != null)
			{
				UpdateScreen();
			}
		}

		/// <summary>
		/// Resolves both groups of the trade. If either group or its entity list is missing, it
		/// logs and leaves both lists empty, so the next UpdateScreen tries again.
		/// </summary>
		public void InitializeItems()
		{
			if (source != null)
			{
				ClientGroupData cgd1 = ClientGroupData.GetFor(source.tradeStatus.groupPlayer1);
				ClientGroupData cgd2 = ClientGroupData.GetFor(source.tradeStatus.groupPlayer2);

				if (cgd1 == null || cgd1.Entities == null || cgd2 == null || cgd2.Entities == null)
				{
					Debug.LogError("Error during initializing transfer items");
					return;
				}

				// Swaps so that cgd1 is always the group owned by this client's player, whichever
				// server slot it occupies.
				if (cgd1.GetOwnerID() != RootNetworkManager.GetMyPlayerID())
				{
					var tcgd = cgd2;
					cgd2 = cgd1;
					cgd1 = tcgd;
				}

				group1 = cgd1.GetID();

				if (cgd1 != null && cgd1.Entities != null)
				{
					foreach (var v in cgd1.Entities)
					{
						var vv = v.Clone2<ClientEntity>();
						pItems.Add(vv);
					}
				}

				if (cgd2 != null && cgd2.Entities != null)
				{
					foreach (var v in cgd2.Entities)
					{
						var vv = v.Clone2<ClientEntity>();
						tItems.Add(vv);
					}
				}
			}
		}

		/// <summary>
		/// The base handler gets first chance. Any category or equipped toggle click re-renders.
		/// Buttons matched by object name fall through and return false.
		/// </summary>
		protected override bool ButtonClick(Selectable s)
		{
			if (base.ButtonClick(s))
				return true;

			// filters clicks
			if (s == tgShowEquipped || s == tgCategoryAll || s == tgCategoryCharacters || s == tgCategoryEquipment || s == tgCategoryResources || s == tgCategoryFood)
			{
				OnFiltersChanged(null);
				return true;
			}

			switch (s.name)
			{
				case "ButtonCancel":
					// Cancel locks both buttons and Confirm locks only itself; the next
					// UpdateScreen unlocks them again and keeps Confirm locked if this player has
					// confirmed.
					btConfirm.interactable = false;
					btCancel.interactable = false;
					PhotonManager.SendToServer(new NOCSTradeUpdate()
					{
						finish = NOCSTradeUpdate.Finish.Cancel,
						player1 = source.tradeStatus.player1,
						player2 = source.tradeStatus.player2,
					});
					// inform server 
					break;

				case "ButtonConfirm":
					btConfirm.interactable = false;
					PhotonManager.SendToServer(new NOCSTradeUpdate()
					{
						finish = NOCSTradeUpdate.Finish.Confirm,
						player1 = source.tradeStatus.player1,
						player2 = source.tradeStatus.player2,
					});
					break;

				// transfer buttons
				case "Button10Left":
					// Step buttons only queue a change of the right-hand quantity; the running
					// UpdateTransfer loop applies it on its next frame.
					transferOffest -= 10;
					break;

				case "Button1Left":
					transferOffest -= 1;
					break;

				case "Button1Right":
					transferOffest += 1;
					break;

				case "Button10Right":
					transferOffest += 10;
					break;

				//end transfer
				case "ButtonCancelTransfer":
					// Closing the panel stops the coroutine without sending, so the offer stays as
					// the server last reported.
					var go = GameObjectUtils.FindByName(gameObject, "ResourcesTransfer");
					go.SetActive(false);
					if (transferCoroutine != null)
						StopCoroutine(transferCoroutine);
					break;

				case "ButtonConfirmTransfer":
					go = GameObjectUtils.FindByName(gameObject, "ResourcesTransfer");
					go.SetActive(false);
					// Sends the amount the coroutine kept in transferCount, then stops it.
					SendTransferInfo();
					if (transferCoroutine != null)
						StopCoroutine(transferCoroutine);
					break;

				default:
					break;
			}

			return false;
		}

		private void OnFiltersChanged(object obj)
		{
			UpdateScreen();
		}

		public void UpdateScreen()
		{
			// Lazy initialisation, so entities are loaded on the first render after group data
			// exists.
			if (pItems.Count == 0 && tItems.Count == 0)
			{
				InitializeItems();
			}

			List<ClientEntity> leftGridEntities = new List<ClientEntity>();
			List<ClientEntity> rightGridEntities = new List<ClientEntity>();

			playerOffer = new List<ClientEntity>();
			traderOffer = new List<ClientEntity>();

			// Splits each local entity. Non-offered entities go to inventory and characters go
			// whole to the offer. Items whose full count is offered move whole; otherwise the
			// stack is divided. Example: Count 10 with 4 offered gives 6 in inventory and 4 in the
			// offer.
			foreach (var v in pItems)
			{
				if (!pOffer.Contains(v.Id))
				{
					leftGridEntities.Add(v);
				}
				else
				{
					if (v is ClientEntityCharacter)
					{
						playerOffer.Add(v);
					}
					else
					{
						ClientEntityItem item = v as ClientEntityItem;

						int reductionIndex = pOffer.IndexOf(v.Id);
						// The count is looked up at the first index of this id in pOffer, relying
						// on the two lists staying aligned.
						int reductionCount = pOfferCount[reductionIndex];

						if (item.Count == reductionCount)
						{
							playerOffer.Add(v);
						}
						else
						{
							ClientEntityItem residual = item.Clone2<ClientEntityItem>();
							residual.Count = item.Count - reductionCount;
							leftGridEntities.Add(residual);

							residual = item.Clone2<ClientEntityItem>();
							residual.Count = reductionCount;
							playerOffer.Add(residual);
						}
					}
				}
			}

			// Same split for the other party's entities, using tOffer and tOfferCount.
			foreach (var v in tItems)
			{
				if (!tOffer.Contains(v.Id))
				{
					rightGridEntities.Add(v);
				}
				else
				{
					if (v is ClientEntityCharacter)
					{
						traderOffer.Add(v);
					}
					else
					{
						ClientEntityItem item = v as ClientEntityItem;

						int reductionIndex = tOffer.IndexOf(v.Id);
						int reductionCount = tOfferCount[reductionIndex];

						if (item.Count == reductionCount)
						{
							traderOffer.Add(v);
						}
						else
						{
							ClientEntityItem residual = item.Clone2<ClientEntityItem>();
							residual.Count = item.Count - reductionCount;
							rightGridEntities.Add(residual);

							residual = item.Clone2<ClientEntityItem>();
							residual.Count = reductionCount;
							traderOffer.Add(residual);
						}
					}
				}
			}

			// Remove building that don't represents ships
			Tag building = TAG.BUILDING;
			Tag ships = TAG.SHIP;
			// Hides entities with the building attribute unless they also have a positive ship
			// attribute; this applies to inventory grids only, not to offers.
			leftGridEntities = leftGridEntities.FindAll(o => o.GetAttribute(building) == 0 || (o.GetAttribute(ships) > 0));
			rightGridEntities = rightGridEntities.FindAll(o => o.GetAttribute(building) == 0 || (o.GetAttribute(ships) > 0));

			// Filters
			leftGridEntities = FilterItems(leftGridEntities);
			rightGridEntities = FilterItems(rightGridEntities);

			inventoryLeftGrid.UpdateGrid(leftGridEntities);
			inventoryRightGrid.UpdateGrid(rightGridEntities);

			offerLeftGrid.UpdateGrid(playerOffer);
			offerRightGrid.UpdateGrid(traderOffer);

			// Offer value is the sum of value times count. Example: 3 items worth 5 plus one worth
			// 2 gives 17.
			int leftValue = 0;
			foreach (var v in playerOffer)
			{
				leftValue += (v.GetValue() * v.GetCount());
			}

			int rightValue = 0;
			foreach (var v in traderOffer)
			{
				rightValue += (v.GetValue() * v.GetCount());
			}

			offerLeftValue.text = leftValue.ToString();
			offerRightValue.text = rightValue.ToString();

			// Ready markers and buttons are reset and then re-derived from the statuses. A
			// confirmed slot lights the left marker and locks Confirm when that slot is this
			// player, otherwise it lights the right marker.
			readyLeft.SetActive(false);
			readyRight.SetActive(false);

			btConfirm.interactable = true;
			btCancel.interactable = true;

			if (source.tradeStatus.playerStatus1 == TradeCoopMaster.Status.Confirmed)
			{
				if (source.tradeStatus.player1 == RootNetworkManager.GetMyPlayerID())
				{
					readyLeft.SetActive(true);
					btConfirm.interactable = false;
				}
				else readyRight.SetActive(true);
			}

			if (source.tradeStatus.playerStatus2 == TradeCoopMaster.Status.Confirmed)
			{
				if (source.tradeStatus.player2 == RootNetworkManager.GetMyPlayerID())
				{
					readyLeft.SetActive(true);
					btConfirm.interactable = false;
				}
				else readyRight.SetActive(true);
			}
		}

		/// <summary>
		/// Applies in order the first active category toggle, the equipped filter when Show
		/// Equipped is off, the dropdown filter, and the sort. A step whose result is not a List of
		/// ClientEntity yields null, and the later steps are skipped.
		/// </summary>
		private List<ClientEntity> FilterItems(List<ClientEntity> entities)
		{
			if (entities == null)
				return entities;

			if (tgCategoryAll.isOn)
				entities = Globals.CallFunction("UIF_NoFilter", entities) as List<ClientEntity>;

			else if (tgCategoryCharacters.isOn)
				entities = Globals.CallFunction("UIF_CharactersFilter", entities) as List<ClientEntity>;

			else if (tgCategoryEquipment.isOn)
				entities = Globals.CallFunction("UIF_EquipmentFilter", entities) as List<ClientEntity>;

			else if (tgCategoryResources.isOn)
				entities = Globals.CallFunction("UIF_ResourcesFilter", entities) as List<ClientEntity>;

			else if (tgCategoryFood.isOn)
				entities = Globals.CallFunction("UIF_FoodFilter", entities) as List<ClientEntity>;

			if (entities != null)
			{
				if (!tgShowEquipped.isOn)
					entities = Globals.CallFunction("UIF_ForbidEquippedFilter", entities) as List<ClientEntity>;
			}

			// filter filtering
			if (entities != null)
			{
				// The selection index addresses the pack directly; AddFiltersAndSorts built the
				// options in the same order.
				int curSelection = filterBy.GetSelectionNR();
				var curFilter = filtersPack.script[curSelection];
				entities = Globals.CallFunction(curFilter.script, entities) as List<ClientEntity>;
			}

			// filter sorting
			if (entities != null)
			{
				int curSelection = sortBy.GetSelectionNR();
				var curSortFunction = sortingPack.script[curSelection];
				entities = Globals.CallFunction(curSortFunction.script, entities) as List<ClientEntity>;
			}

			return entities;
		}

		/// <summary>
		/// dataA holds the dragged entity and its source grid; dataB is null when dropped outside
		/// any grid. Only the source grid decides what happens, and dataB is only checked for null.
		/// </summary>
		private void DropEvent(object dataA, object dataB)
		{
			var dataAM = dataA as Multitype<ClientEntity, object>;
			var dataBM = dataB as Multitype<object, object>;

			Debug.Log("Dragged " + dataAM.t0.GetName() + " from " + dataAM.t1 + " to " + (dataBM != null ? dataBM.t1 : "NULL"));

			GridItemManager gm = dataAM.t1 as GridItemManager;
			if (gm == null)
			{
				return;
			}

			// do nothing if dragged outside grids
			if (dataBM == null)
			{
				Debug.Log("Item dragged nowhere");
				return;
			}

			Transfer(gm, dataAM.t0);
		}

		/// <summary>
		/// The owner is found by id in pItems, then tItems. isLeftSide is false when the drag
		/// starts in that owner's offer grid, meaning a withdrawal. Characters and single items
		/// send 1 or 0 at once. Stacks open the panel with the stack's full count as maximum.
		/// </summary>
		public void Transfer(GridItemManager grid, ClientEntity item)
		{
			ClientEntity clItem = pItems.Find(o => o.Id == item.Id);
			bool isLeftGrid = true;
			bool isLeftSide = true;

			if (clItem != null)
			{
				if (offerLeftGrid == grid)
				{ 
					isLeftSide = false;
				}
			}
			else
			{
				clItem = tItems.Find(o => o.Id == item.Id);
				isLeftGrid = false;

				if (offerRightGrid == grid)
				{
					isLeftSide = false;
				}
			}

			// handle ClientCharacter instances (not 'item')
			if (clItem is ClientEntityCharacter)
			{
				transferredItem = clItem.Id;
				transferCount = isLeftSide ? 1 : 0;

				SendTransferInfo();
				return;
			}

			if (clItem is ClientEntityItem )
			{
				ClientEntityItem clientEntityItem = clItem as ClientEntityItem;
				if (clientEntityItem.Count == 1)
				{
					transferredItem = clItem.Id;
					transferCount = isLeftSide ? 1 : 0;

					SendTransferInfo();
					return;
				}
			}

			// handle 'items' with count feature
			int c = (clItem as ClientEntityItem).Count;

			var go = GameObjectUtils.FindByName(gameObject, "ResourcesTransfer");
			go.SetActive(true);

			if (transferCoroutine != null)
				StopCoroutine(transferCoroutine);
			// The initial offer is the whole stack when dragged from inventory and 0 when dragged
			// from an offer. Example: a stack of 20 from the inventory opens at 20.
			transferCoroutine = StartCoroutine(UpdateTransfer(go, clItem, isLeftSide ? c : 0, c, isLeftGrid));
		}

		/// <summary>
		/// offer is the amount to be offered, and player is true for the local group's items. The
		/// left field shows the kept amount for own items and the offered amount for the other's
		/// items; the right field and the slider show the opposite. Runs until stopped, applying
		/// transferOffest each frame.
		/// </summary>
		private IEnumerator UpdateTransfer(GameObject go, ClientEntity item, int offer, int maxCount, bool player)
		{
			TextMeshProUGUI tf = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(go, "TransferAmount");
			TextMeshProUGUI curentValue = GameObjectUtils.FindByNameGetComponentInChildren<TextMeshProUGUI>(go, "CurrentTradeValue");

			transferredItem = item.Id;
			transferCount = offer;

			RawImage imgL = GameObjectUtils.FindByNameGetComponent<RawImage>(go, "ItemLeft");
			RawImage imgR = GameObjectUtils.FindByNameGetComponent<RawImage>(go, "ItemRight");
			imgL.texture = item.GetIcon();
			imgR.texture = item.GetIcon();

			TMP_InputField tfL = GameObjectUtils.FindByNameGetComponentInChildren<TMP_InputField>(go, "InputAmountLeft");
			TMP_InputField tfR = GameObjectUtils.FindByNameGetComponentInChildren<TMP_InputField>(go, "InputAmountRight");

			// Listeners are cleared because the panel objects are reused for each transfer.
			tfL.onEndEdit.RemoveAllListeners();
			tfR.onEndEdit.RemoveAllListeners();

			tf.text = offer.ToString();
			tfL.text = (player ? (maxCount - offer) : offer).ToString();
			tfR.text = (player ? offer : (maxCount - offer)).ToString();

			int itemValue = 0;

			// Only the local group's items contribute their value to the running total; for the
			// other party's items, itemValue stays 0.
			if (player)
			{
				itemValue = item.GetValue();
			}

			Slider s = GameObjectUtils.FindByNameGetComponent<Slider>(go, "SliderTransferAmount");
			s.onValueChanged.RemoveAllListeners();

			s.maxValue = maxCount;
			int sliderIntValue = player ? offer : (maxCount - offer);
			s.value = sliderIntValue;

			s.onValueChanged.AddListener(delegate (float v)
			{
				int vInt = Mathf.RoundToInt(v);
				// Converts the slider position into a change of the right-hand value relative to
				// the last applied position.
				transferOffest = vInt - sliderIntValue;
			});

			tfL.onEndEdit.AddListener(delegate (string st)
			{
				int o = player ? (maxCount - offer) : offer;
				try
				{
					int vInt = Convert.ToInt32(st);
					if (vInt != o)
					{
						// The left field moves opposite to the right-hand value, so its difference
						// is negated. Example: for an own item with max 20 and offer 5, left shows
						// 15; typing 12 queues +3, giving offer 8 and left 12.
						transferOffest = ((vInt - o) * -1);
					}

				}
				catch
				{
					// Non-numeric input makes Convert throw, and the field reverts to the current
					// amount.
					tfL.text = o.ToString();
				}
			});

			tfR.onEndEdit.AddListener(delegate (string st)
			{
				int o = player ? offer : (maxCount - offer);
				try
				{
					int vInt = Convert.ToInt32(st);
					if (vInt != o)
					{
						transferOffest = vInt - o;
					}
				}
				catch
				{
					tfR.text = o.ToString();
				}
			});

			int pOValue = 0;
			int tOValue = 0;

			// The dragged item is skipped here because it is counted at its current amount
			// instead.
			foreach (var v in playerOffer)
			{
				if (player && v.Id == item.Id)
				{
					continue;
				}
				pOValue += (v.GetValue() * v.GetCount());
			}

			foreach (var v in traderOffer)
			{
				if (!player && v.Id == item.Id)
				{
					continue;
				}

				tOValue += (v.GetValue() * v.GetCount());
			}

			// The dragged item's own list entry is skipped above and counted at the panel amount
			// instead. Example: own item worth 5 at offer 3, other offered entries 10, trader side
			// 12. The total is 25 and the balance is 13.
			int totalValueInt = (itemValue * offer) * (player ? 1 : -1) + pOValue;
			int ballance = totalValueInt - tOValue - (player ? 0 : item.GetValue() * offer);

			curentValue.text = Localization.Get("UI_CURRENT_TRADE_VALUE") + " " + ballance.ToString();

			totalValue.text = Localization.Get("UI_TOTAL_VALUE") + " " + totalValueInt.ToString();

			while (true)
			{
				if (transferOffest != 0)
				{
					// The right-hand change raises the offer for own items and lowers it for the
					// other's items; Clamp keeps it within 0 to maxCount, so 18 plus 10 with max
					// 20 gives 20.
					offer += player ? transferOffest : -transferOffest;
					offer = Mathf.Clamp(offer, 0, maxCount);
					tf.text = offer.ToString();
					transferCount = offer;
					tfL.text = (player ? (maxCount - offer) : offer).ToString();
					tfR.text = (player ? offer : (maxCount - offer)).ToString();
					// sliderIntValue is updated before s.value, so the slider listener fired by
					// this assignment computes a zero change instead of re-queuing the same step.
					sliderIntValue = player ? offer : (maxCount - offer);
					s.value = sliderIntValue;
					pOValue = 0;
					tOValue = 0;
					foreach (var v in playerOffer)
					{
						if (player && v.Id == item.Id)
						{
							continue;
						}
						pOValue += (v.GetValue() * v.GetCount());
					}

					foreach (var v in traderOffer)
					{
						if (!player && v.Id == item.Id)
						{
							continue;
						}

						tOValue += (v.GetValue() * v.GetCount());
					}

					totalValueInt = (itemValue * offer) * (player ? 1 : -1) + pOValue;
					ballance = totalValueInt - tOValue - (player ? 0 : item.GetValue() * offer);

					curentValue.text = Localization.Get("UI_CURRENT_TRADE_VALUE") + " " + ballance.ToString();
					totalValue.text = Localization.Get("UI_TOTAL_VALUE") + " " + totalValueInt.ToString();

					transferOffest = 0;
				}

				yield return null;
			}
		}

		/// <summary>
		/// Sends the local group id with the chosen entity and amount. No finish value is set here,
		/// unlike the Cancel and Confirm messages.
		/// </summary>
		public void SendTransferInfo()
		{
			PhotonManager.SendToServer(new NOCSTradeUpdate()
			{
				player1 = source.tradeStatus.player1,
				player2 = source.tradeStatus.player2,
				sourceGroup = group1,
				tradeItem = transferredItem,
				tradeCount = transferCount
			});
		}
	}
}
