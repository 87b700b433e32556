/*
 * Runs a two-sided trade screen that keeps its own copies of the player's and trader's entities,
 * plus the offer lists the server sends (entity ids with counts at the same index), and rebuilds
 * four grids from them: each side's remaining inventory and each side's offer. UpdateScreen splits
 * partly offered stacks into two entries, passes inventories through script filters and sorts,
 * values both offers with the trader profile's modifiers, and derives the balance that gates
 * confirming. Player actions never change the offer lists here: drags and the quantity popup send
 * NOCSTradeOfferChanges to the server, and DataUpdate replaces the lists when the server answers.
 * Only the controlling player can send changes. For stacks larger than one, a coroutine drives the
 * quantity popup by applying, once per frame, the step that buttons, slider and input fields write
 * into transferOffest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Thea2.Common;
using Thea2.General;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Slider = UnityEngine.UI.Slider;

namespace Thea2.Client
{
	public class Trade : ScreenBase
	{
		//==============================================================================================================
		// Public members
		//--------------------------------------------------------------------------------------------------------------
		public GridItemManager inventoryLeftGrid;
		public GridItemManager inventoryRightGrid;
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

		public TextMeshProUGUI groupMembersCount;
		public TextMeshProUGUI encumbrance;
		public TextMeshProUGUI fuel;
		public TextMeshProUGUI food;

		public TextMeshProUGUI offerLeftValue;
		public TextMeshProUGUI offerRightValue;
		public TextMeshProUGUI groupLeftName;
		public TextMeshProUGUI groupRightName;
		public TextMeshProUGUI screenHeader;
		public TextMeshProUGUI totalValue;
		public GameObject requirement1;
		public GameObject requirement2;
		/// <summary>
		/// Server snapshot of the trade; controllingPlayer, traderProfile and startingBalance are
		/// read throughout, so it must be set before UpdateScreen runs.
		/// </summary>
		public NOAdventureTrade data;

		//==============================================================================================================
		// Private members
		//--------------------------------------------------------------------------------------------------------------
		private DBDef.ScriptPack filtersPack;
		/// <summary>
		/// Script indexes match the dropdown option indexes, which FilterItems relies on when it
		/// looks up the selected script.
		/// </summary>
		private DBDef.ScriptPack sortingPack;

		List<ClientEntity> pItems = new List<ClientEntity>(); //Player items
		List<ClientEntity> tItems = new List<ClientEntity>(); //Trader items

		/// <summary>
		/// Entity ids the player offers, with the offered count at the same index in pOfferCount;
		/// both are replaced together by DataUpdate.
		/// </summary>
		List<int> pOffer = new List<int>();
		List<int> pOfferCount = new List<int>();

		List<int> tOffer = new List<int>();
		List<int> tOfferCount = new List<int>();

		/// <summary>
		/// Rebuilt on every UpdateScreen; UpdateTransfer reads these to total the other offered
		/// entries while the popup is open.
		/// </summary>
		List<ClientEntity> playerOffer = new List<ClientEntity>();
		List<ClientEntity> traderOffer = new List<ClientEntity>();

		/// <summary>
		/// Request being built by the open quantity popup; ButtonConfirmTransfer sends it as the
		/// coroutine last left it.
		/// </summary>
		private NOCSTradeOfferChanges transferPopupData = null;
		/// <summary>
		/// Pending change to the popup amount; a positive step moves units toward the right-hand
		/// field. The coroutine applies it and resets it to zero.
		/// </summary>
		private int transferOffest;

		private Coroutine transferCoroutine = null;

		/// <summary>
		/// Once set by cancel or confirm, ManageLockScreenExit keeps both buttons disabled.
		/// </summary>
		private bool lockExits = false;

		/// <summary>
		/// pOfferValue - tOfferValue + data.startingBalance, computed in UpdateScreen.
		/// </summary>
		private int balance = 0;
		private int pOfferValue = 0;
		private int tOfferValue = 0;

		//==============================================================================================================
		// Public methods
		//--------------------------------------------------------------------------------------------------------------

		#region Initialization

		//--------------------------------------------------------------------------------------------------------------
		public void InitializeWithData(NOAdventureTrade data)
		{
			this.data = data;

			// If the screen is not active yet, OnStart calls InitializeItems later, so the data is
			// only stored here.
			if (stateStatus == State.StateStatus.Active)
				InitializeItems();
		}

		//--------------------------------------------------------------------------------------------------------------
		public override void OnStart()
		{
			base.OnStart();

			// Drops from any grid arrive in DropEvent, which turns them into transfer requests.
			PrinoVio.MHEventSystem.RegisterListener(PrinoVio.EventNames.DragDropEvent, DropEvent, this);

			// Each grid calls UpdateScreen as its refresh callback.
			inventoryLeftGrid.SetMode(DynamicItem.MODE.InventoryTradeEntityDisplay, UpdateScreen);
			inventoryRightGrid.SetMode(DynamicItem.MODE.InventoryTradeEntityDisplay, UpdateScreen);
			offerLeftGrid.SetMode(DynamicItem.MODE.InventoryTradeEntityDisplay, UpdateScreen);
			offerRightGrid.SetMode(DynamicItem.MODE.InventoryTradeEntityDisplay, UpdateScreen);

			inventoryLeftGrid.AddComponent<RolloverEntityTooltip>();
			inventoryRightGrid.AddComponent<RolloverEntityTooltip>();
			offerLeftGrid.AddComponent<RolloverEntityTooltip>();
			offerRightGrid.AddComponent<RolloverEntityTooltip>();

			// Must run before InitializeItems, because UpdateScreen filters through filtersPack
			// and sortingPack.
			AddFiltersAndSorts();

			InitializeItems();
		}

		//--------------------------------------------------------------------------------------------------------------
		public void InitializeItems()
		{
			if (data != null)
			{
				if (data.playerList != null && data.playerList.entities != null)
				{
					foreach (var item in data.playerList.entities)
					{
						var e = item.Clone2<ClientEntity>();
						pItems.Add(e);
					}
				}

				if (data.traderList != null && data.traderList.entities != null)
				{
					foreach (var item in data.traderList.entities)
					{
						tItems.Add(item.Clone2<ClientEntity>());
					}
				}

				// With no data, the grids stay empty.
				UpdateScreen();
			}
		}

		//--------------------------------------------------------------------------------------------------------------
		private void AddFiltersAndSorts()
		{
			filtersPack = DBDef.DBHelpers.GetDBInstance<DBDef.ScriptPack>(DBDef.SCRIPT_PACK.INV_FILTERS);
			List<string> filters = new List<string>();

			// One option per script, in script order, so option index N runs script N.
			foreach (var item in filtersPack.script)
			{
				filters.Add(item.nameString);
			}

			filterBy.SetOptions(filters);
			filterBy.SelectOption(0);
			filterBy.onChange += OnFiltersChanged;

			//Sorting
			sortingPack = DBDef.DBHelpers.GetDBInstance<DBDef.ScriptPack>(DBDef.SCRIPT_PACK.INV_SORT);
			filters = new List<string>();

			foreach (var item in sortingPack.script)
			{
				filters.Add(item.nameString);
			}

			sortBy.SetOptions(filters);
			sortBy.SelectOption(0);
			sortBy.onChange += OnFiltersChanged;
		}

		#endregion

		#region Button handling

		//--------------------------------------------------------------------------------------------------------------
		protected override bool ButtonClick(Selectable s)
		{
			// The base screen handles the selectable first; if it does, nothing below runs.
			if (base.ButtonClick(s))
			{
				return true;
			}

			//Toggle handling-------
			if (s == tgShowEquipped || s == tgCategoryAll || s == tgCategoryCharacters || s == tgCategoryEquipment || s == tgCategoryResources || s == tgCategoryFood)
			{
				OnFiltersChanged(null);
				return true;
			}

			// Dispatch by GameObject name, so these cases depend on the names used in the scene.
			switch (s.name)
			{
				case "ButtonCancel":
					//Network handling

					if (data.controllingPlayer == RootNetworkManager.GetMyPlayerID())
					{
						PhotonManager.SendToServer(new NOCSTradeOfferChanges { cancel = true });
						lockExits = true;
						ManageLockScreenExit();
					}
					break;

				case "ButtonConfirm":
					
					if (data.controllingPlayer == RootNetworkManager.GetMyPlayerID())
					{
						PhotonManager.SendToServer(new NOCSTradeOfferChanges { confirm = true });
						// Achievement check: the offer must be worth at least 3000 and every
						// offered entity must have the FOOD tag attribute at 1 or more. For
						// example, three food stacks worth 3200 together qualify, but a single
						// non-food item in the offer prevents it.
						if (pItems != null && pOffer != null && pOfferValue >= 3000)
						{
							var tag = (DBDef.Tag)DBDef.TAG.FOOD;
							bool playerCanAfford = true;
							foreach (int offered in pOffer)
							{
								ClientEntity entity = pItems.Find(o => o.Id == offered);
								if (entity.GetAttribute(tag) < 1)
								{
									playerCanAfford = false;
								}
							}
							if (playerCanAfford)
							{
								AchievementsManager.CheckAndTriggerClient(AchievementsManager.Achievement.PierogiHut);
							}
						}
						lockExits = true;
						ManageLockScreenExit();						
					}
					break;

				// The four step buttons only change transferOffest; the popup coroutine applies
				// the change on its next frame, clamped to the stack.
				case "Button10Left":
					transferOffest -= 10;
					break;

				case "Button1Left":
					transferOffest--;
					break;

				case "Button1Right":
					transferOffest++;
					break;

				case "Button10Right":
					transferOffest += 10;
					break;

				// Closing the popup this way sends nothing; transferPopupData is discarded when
				// the next popup starts.
				case "ButtonCancelTransfer":
					GameObject transferObject = PrinoVio.GameObjectUtils.FindByName(gameObject, "ResourcesTransfer", false);
					transferObject.SetActive(false);
					if(transferCoroutine != null)
						StopCoroutine(transferCoroutine);
					break;

				case "ButtonConfirmTransfer":
					{
						// Non-controlling players can open the popup, but cannot submit its
						// amount.
						if (data.controllingPlayer != RootNetworkManager.GetMyPlayerID())
							return true;

						GameObject confirmObject = PrinoVio.GameObjectUtils.FindByName(gameObject, "ResourcesTransfer", false);
						confirmObject.SetActive(false);

						PhotonManager.SendToServer(transferPopupData);

						if (transferCoroutine != null)
							StopCoroutine(transferCoroutine);
					}
					break;
			}

			// Named buttons, even when handled above, return false.
			return false;
		}
		#endregion

		//--------------------------------------------------------------------------------------------------------------
		private List<ClientEntity> FilterItems(List<ClientEntity> entities)
		{
			// Null is returned unchanged. Otherwise the pipeline runs in this order: category
			// filter, then the equipped filter, then the dropdown filter, then the sort. Each step
			// is a script called by name, and a null result skips the steps after it.
			if (entities == null)
				return entities;

			// Only the first toggle that is on, in this order, picks the category script; if none
			// is on, the category step is skipped.
			if (tgCategoryAll.isOn == true)
			{
				entities = Globals.CallFunction("UIF_NoFilter", entities) as List<ClientEntity>;
			}
			else if (tgCategoryCharacters.isOn == true)
			{
				entities = Globals.CallFunction("UIF_CharactersFilter", entities) as List<ClientEntity>;
			}
			else if (tgCategoryEquipment.isOn == true)
			{
				entities = Globals.CallFunction("UIF_EquipmentFilter", entities) as List<ClientEntity>;
			}
			else if (tgCategoryResources.isOn == true)
			{
				entities = Globals.CallFunction("UIF_ResourcesFilter", entities) as List<ClientEntity>;
			}
			else if (tgCategoryFood.isOn == true)
			{
				entities = Globals.CallFunction("UIF_FoodFilter", entities) as List<ClientEntity>;
			}

			// Equipped entities are removed unless tgShowEquipped is on.
			if (entities != null && tgShowEquipped.isOn == false)
			{
				entities = Globals.CallFunction("UIF_ForbidEquippedFilter", entities) as List<ClientEntity>;
			}

			if (entities != null)
			{
				int optionNR = filterBy.GetSelectionNR();
				DBDef.ScriptInfo scriptInfo = filtersPack.script[optionNR];
				entities = Globals.CallFunction(scriptInfo.script, entities) as List<ClientEntity>;
			}

			if (entities != null)
			{
				int optionNR = sortBy.GetSelectionNR();
				DBDef.ScriptInfo scriptInfo = sortingPack.script[optionNR];
				entities = Globals.CallFunction(scriptInfo.script, entities) as List<ClientEntity>;
			}

			return entities;
		}

		//--------------------------------------------------------------------------------------------------------------
		public void ManageLockScreenExit()
		{
			// After a cancel or confirm both buttons stay off; before that the trader profile
			// decides.
			if (lockExits == true)
			{
				GetSelectable<Button>("ButtonCancel").interactable = false;
				GetSelectable<Button>("ButtonConfirm").interactable = false;
			}
			else
			{
				DBDef.TraderProfile tp = Globals.GetInstanceFromDB<DBDef.TraderProfile>(data.traderProfile);

				GetSelectable<Button>("ButtonCancel").interactable = !tp.cancelLock;

				// Without a profile script, confirming needs a balance of zero or more; for
				// example, -50 disables it. A profile script gets the balance and must return a
				// bool.
				if (tp.confirmLockScript == null)
				{
					GetSelectable<Button>("ButtonConfirm").interactable = balance >= 0;
				}
				else
				{
					bool result = (bool)Globals.CallFunction(tp.confirmLockScript, balance);
					GetSelectable<Button>("ButtonConfirm").interactable = result;
				}
			}
		}

		//--------------------------------------------------------------------------------------------------------------
		public void UpdateScreen()
		{
			// Rebuilds all four grids and the totals from pItems/tItems and the current offer
			// lists; nothing here changes the offers.
			DBDef.TraderProfile tp = Globals.GetInstanceFromDB<DBDef.TraderProfile>(data.traderProfile);

			List<ClientEntity> left = new List<ClientEntity>();
			List<ClientEntity> right = new List<ClientEntity>();

			playerOffer = new List<ClientEntity>();
			traderOffer = new List<ClientEntity>();

			//Fill in player inventory and offer
			foreach (var item in pItems)
			{
				// Entities not offered stay in the inventory list.
				if (pOffer.Contains(item.Id) == false)
				{
					left.Add(item);
					continue;
				}

				// Characters are offered whole, so their offer count is not read.
				if (item is ClientEntityCharacter)
				{
					playerOffer.Add(item);
				}
				else
				{
					ClientEntityItem ci = item as ClientEntityItem;

					// The count comes from the same index as the id in the parallel list.
					int index = pOffer.IndexOf(item.Id);
					int countOffered = pOfferCount[index];

					// Whole stack offered: the entity itself moves to the offer. Otherwise, for
					// example a stack of 10 with 4 offered shows a clone of 6 in the inventory and
					// a clone of 4 in the offer.
					if (ci.Count == countOffered)
					{
						playerOffer.Add(item);
					}
					else
					{
						ClientEntityItem lItem = ci.Clone2<ClientEntityItem>();
						lItem.Count = ci.Count - countOffered;

						left.Add(lItem);

						lItem = ci.Clone2<ClientEntityItem>();
						lItem.Count = countOffered;

						playerOffer.Add(lItem);
					}
				}
			}

			//Fill in trader inventory and offer
			foreach (var item in tItems)
			{
				if (tOffer.Contains(item.Id) == false)
				{
					right.Add(item);
					continue;
				}

				if (item is ClientEntityCharacter)
				{
					traderOffer.Add(item);
				}
				else
				{
					ClientEntityItem ci = item as ClientEntityItem;

					int index = tOffer.IndexOf(item.Id);
					int countOffered = tOfferCount[index];

					if (ci.Count == countOffered)
					{
						traderOffer.Add(item);
					}
					else
					{
						ClientEntityItem rItem = ci.Clone2<ClientEntityItem>();
						rItem.Count = ci.Count - countOffered;

						right.Add(rItem);

						rItem = ci.Clone2<ClientEntityItem>();
						rItem.Count = countOffered;

						traderOffer.Add(rItem);
					}					
				}
			}

			//Filtering
			left = FilterItems(left);
			right = FilterItems(right);

			//Update the grids
			inventoryLeftGrid.UpdateGrid(left, tp.buingValueModify);
			inventoryRightGrid.UpdateGrid(right, tp.sellingValueModify);

			offerLeftGrid.UpdateGrid(playerOffer, tp.buingValueModify);
			offerRightGrid.UpdateGrid(traderOffer, tp.sellingValueModify);

			//Update values
			pOfferValue = 0;
			tOfferValue = 0;

			//Player
			foreach (var item in playerOffer)
			{
				// Unit value times count; for example, 4 units worth 25 each add 100.
				pOfferValue += item.GetValue(tp.buingValueModify) * item.GetCount();
			}

			//Trader
			foreach (var item in traderOffer)
			{
				tOfferValue += item.GetValue(tp.sellingValueModify) * item.GetCount();
			}

			// For example, a player offer of 300, a trader offer of 250 and a startingBalance of
			// -20 give 30.
			balance = pOfferValue - tOfferValue + data.startingBalance;

			//Manage button
			this.ManageLockScreenExit();

			//Manage requirments
			//Ballance

			TextMeshProUGUI tmpBallance = PrinoVio.GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(requirement1, "Req1Text", false);
			tmpBallance.text = Localization.Get("UI_CURRENT_BALANCE") + ": " + balance;

			GameObject tickBallance = PrinoVio.GameObjectUtils.FindByName(gameObject, "Req1Tick", false);

			// The tick shows whenever the balance is zero or more, even when a profile script
			// decides the confirm button.
			tickBallance.SetActive(balance >= 0);

			//Trade allowed

			TextMeshProUGUI tmpAllowed = PrinoVio.GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(requirement2, "Req2Text", false);
			bool interable = GetSelectable<Button>("ButtonConfirm").interactable;

			if (interable)
			{
				tmpAllowed.text = Localization.Get("UI_TRADE_ALLOWED");
			}
			else
			{
				tmpAllowed.text = Localization.Get("UI_TRADE_NOT_ALLOWED");
			}

			GameObject tickAllowed = PrinoVio.GameObjectUtils.FindByName(gameObject, "Req2Tick", false);

			tickAllowed.SetActive(interable);

			offerLeftValue.text = pOfferValue.ToString();
			offerRightValue.text = tOfferValue.ToString();

			// Applied last, so non-controlling players still see the profile's "trade allowed"
			// result while their own buttons stay disabled.
			if (data.controllingPlayer != RootNetworkManager.GetMyPlayerID())
			{
				btCancel.interactable = false;
				btConfirm.interactable = false;
			}
		}

		//--------------------------------------------------------------------------------------------------------------
		private void OnFiltersChanged(object obj)
		{
			UpdateScreen();
		}

		//--------------------------------------------------------------------------------------------------------------
		private void DropEvent(object dataA, object dataB)
		{
			// Drags by non-controlling players are ignored, so they never reach Transfer.
			if (data.controllingPlayer != RootNetworkManager.GetMyPlayerID())
				return;

			// dataA carries the dragged entity and its source grid; dataB carries the drop target,
			// of which only t1 is logged.
			PrinoVio.Multitype<Common.ClientEntity, System.Object> pair = dataA as PrinoVio.Multitype<Common.ClientEntity, System.Object>;
			PrinoVio.Multitype<System.Object, System.Object> target = dataB as PrinoVio.Multitype<System.Object, System.Object>;
			//Response from Image/Icon that was dragged -[Grid of the icon, icon dragged]
			Debug.Log("Dragged " + pair.t0.GetName() + " from " + pair.t1 + " to " + (target != null ? target.t1 : "NULL"));

			//Get Grid of the icon that was dragged
			GridItemManager grid = pair.t1 as GridItemManager;

			// Drags that did not start from a grid are ignored.
			if (grid == null)
				return;

			if (target == null)
			{
				Debug.Log("Item dragged nowhere");
				return;
			}

			ClientEntity item = pair.t0;

			// The drop target's identity is not used; Transfer decides direction from the source
			// grid alone.
			this.Transfer(grid, item);
		}

		//--------------------------------------------------------------------------------------------------------------
		public void DataUpdate(NOAdventureTradeUpdate data)
		{
			if (data == null)
			{
				Debug.LogError("[ERROR]Cannot update non-existing data!");
				return;
			}

			// The server ends the trade by closing the screen.
			if (data.finished == true)
			{
				UIManager.Close(this);
				return;
			}
			
			// Null lists become empty lists, so UpdateScreen's Contains/IndexOf calls have a list
			// to work on.
			this.pOffer = data.playerOffer == null ? new List<int>() : data.playerOffer;
			this.pOfferCount = data.playerOfferCounts == null ? new List<int>() : data.playerOfferCounts;

			this.tOffer = data.traderOffer == null ? new List<int>() : data.traderOffer;
			this.tOfferCount = data.traderOfferCounts == null ? new List<int>() : data.traderOfferCounts;

			// An inactive screen keeps the lists; OnStart's InitializeItems redraws with them
			// later.
			if (stateStatus == State.StateStatus.Active)
			{
				UpdateScreen();
			}
		}

		//--------------------------------------------------------------------------------------------------------------
		public void Transfer(GridItemManager grid, ClientEntity item)
		{
			// The side comes from which list holds the id. isPlayer stays true when the drag
			// starts from an inventory grid (a request to offer) and turns false when it starts
			// from that side's offer grid (a request to withdraw).
			ClientEntity pItem = pItems.Find(o => o.Id == item.Id);
			bool left = true;
			bool isPlayer = true;

			if (pItem != null)
			{
				if (offerLeftGrid == grid)
					isPlayer = false;
			}
			else
			{
				pItem = tItems.Find(o => o.Id == item.Id);
				left = false;

				if (offerRightGrid == grid)
					isPlayer = false;
			}

			// Characters and single items skip the popup: the count sent is 1 to offer or 0 to
			// withdraw.
			if (pItem is ClientEntityCharacter)
			{
				this.SendTransferInfo(pItem, isPlayer ? 1 : 0);
				return;
			}

			if (pItem is ClientEntityItem)
			{
				ClientEntityItem craftItem = pItem as ClientEntityItem;

				if (craftItem.Count == 1)
				{
					this.SendTransferInfo(pItem, isPlayer ? 1 : 0);
					return;
				}

			}
			//OPEN TRANSFER POPUP

			int maxCount = (pItem as ClientEntityItem).Count;

			GameObject transferObject = PrinoVio.GameObjectUtils.FindByName(gameObject, "ResourcesTransfer", false);
			transferObject.SetActive(true);

			// Only one popup coroutine runs at a time.
			if (transferCoroutine != null)
				StopCoroutine(transferCoroutine);
			transferCoroutine = StartCoroutine(this.UpdateTransfer(transferObject, pItem, isPlayer ? maxCount : 0, maxCount, left));
		}

		//--------------------------------------------------------------------------------------------------------------
		private IEnumerator UpdateTransfer(GameObject go, ClientEntity item, int offer, int maxCount, bool player)
		{
			TextMeshProUGUI tf = PrinoVio.GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(go, "TransferAmount", false);
			TextMeshProUGUI curentValue = PrinoVio.GameObjectUtils.FindByNameGetComponentInChildren<TextMeshProUGUI>(go, "CurrentTradeValue");

			// A new request per popup, so an earlier popup's amount is never sent for this item.
			this.transferPopupData = new NOCSTradeOfferChanges();

			this.transferPopupData.item = item.Id;
			this.transferPopupData.offerCount = offer;

			RawImage imgL = PrinoVio.GameObjectUtils.FindByNameGetComponent<RawImage>(go, "ItemLeft", false);
			RawImage imgR = PrinoVio.GameObjectUtils.FindByNameGetComponent<RawImage>(go, "ItemRight", false);
			imgL.texture = item.GetIcon();
			imgR.texture = item.GetIcon();


			TMP_InputField tfL = PrinoVio.GameObjectUtils.FindByNameGetComponentInChildren<TMP_InputField>(go, "InputAmountLeft");
			TMP_InputField tfR = PrinoVio.GameObjectUtils.FindByNameGetComponentInChildren<TMP_InputField>(go, "InputAmountRight");

			// The popup and its fields are reused, so listeners from the previous popup are
			// removed before new ones are added.
			tfL.onEndEdit.RemoveAllListeners();
			tfR.onEndEdit.RemoveAllListeners();

			tf.text = offer.ToString();
			// The left field shows what sits on the left: for a player item, the stack minus the
			// offer; for a trader item, the offer. For example, a player stack of 10 offered whole
			// shows 0 on the left and 10 on the right.
			tfL.text = (player ? maxCount - offer : offer).ToString();
			tfR.text = (player ? offer : maxCount - offer).ToString();

			//Update values
			DBDef.TraderProfile tp = Globals.GetInstanceFromDB<DBDef.TraderProfile>(data.traderProfile);
			int itemValue = 0;
			if (player)
			{
				itemValue = item.GetValue(tp.buingValueModify);
			}
			else
			{
				itemValue = item.GetValue(tp.sellingValueModify);
			}

			Slider s = PrinoVio.GameObjectUtils.FindByNameGetComponent<Slider>(go, "SliderTransferAmount", false);
			s.onValueChanged.RemoveAllListeners();
			s.maxValue = maxCount;

			// The slider measures the right-hand amount; the listener turns a drag into a step
			// from the last applied position, for example 4 to 7 gives +3.
			int sliderIntValue = player ? offer : maxCount - offer;

			s.value = sliderIntValue;

			s.onValueChanged.AddListener(delegate (float v)
			{
				int integerValue = Mathf.RoundToInt(v);
				transferOffest = integerValue - sliderIntValue;

			});

			tfL.onEndEdit.AddListener(delegate (string st) {

				// Raising the left field lowers the right one, so the step is negated. For
				// example, a player stack of 10 with 6 offered shows 4 on the left; typing 7 gives
				// -3, so the offer becomes 3.
				int oldVal = player ? maxCount - offer : offer;

				try
				{
					int newVal = Convert.ToInt32(st);
					if (newVal != oldVal)
					{
						transferOffest = (newVal - oldVal) * -1;
					}
				}
				catch
				{
					// Text that Convert.ToInt32 rejects, such as letters or an empty field,
					// restores the previous number.
					tfL.text = oldVal.ToString();
				}
			});

			tfR.onEndEdit.AddListener(delegate (string st) {

				int oldVal = player ? offer : maxCount - offer;

				try
				{
					int newVal = Convert.ToInt32(st);
					if (newVal != oldVal)
					{
						transferOffest = newVal - oldVal;
					}
				}
				catch
				{
					tfR.text = oldVal.ToString();
				}
			});

			// Sums the other offered entries, leaving out this item's own entry on its side so it
			// is counted once, at the popup amount.
			int POValue = 0;
			int TOValue = 0;

			foreach (ClientEntity e in playerOffer)
			{
				if (player)
				{
					if (e.Id == item.Id)
						continue;
				}
				POValue += e.GetValue(tp.buingValueModify) * e.GetCount();
			}

			foreach (ClientEntity e in traderOffer)
			{
				if (!player)
				{
					if (e.Id == item.Id)
						continue;
				}
				TOValue += e.GetValue(tp.sellingValueModify) * e.GetCount();
			}

			// For example, a player item worth 20 at offer 5, other player entries worth 100 and a
			// trader offer of 150, with a starting balance of 0, give a total of 200 and a balance
			// of 50. A trader item's value is subtracted instead.
			int totalValueInt = (itemValue * offer) + (player ? POValue : TOValue);
			int ballance = (itemValue * offer * (player ? 1 : -1)) + POValue - TOValue + data.startingBalance;
			
			curentValue.text = Localization.Get("UI_CURRENT_TRADE_VALUE") + " " + ballance;
			totalValue.text = Localization.Get("UI_TOTAL_VALUE") + " " + totalValueInt;

			// Runs until StopCoroutine is called from cancel, confirm or a new transfer, or the
			// screen goes away; each frame applies at most one pending step.
			while (true)
			{
				if (this.transferOffest != 0)
				{
					offer += player ? transferOffest : -transferOffest;
					// For example, offer 8 of 10 plus a step of 10 clamps to 10; steps below zero
					// stop at 0.
					offer = Mathf.Clamp(offer, 0, maxCount);
					tf.text = offer.ToString();
					transferPopupData.offerCount = offer;
					tfL.text = (player ? maxCount - offer : offer).ToString();
					tfR.text = (player ? offer : maxCount - offer).ToString();
					// sliderIntValue is updated before s.value, so the slider's change callback
					// computes a step of zero instead of applying the move again.
					sliderIntValue = player ? offer : maxCount - offer;
					s.value = sliderIntValue;

					//Update values
					POValue = 0;
					TOValue = 0;

					foreach (ClientEntity e in playerOffer)
					{
						if (player)
						{
							if (e.Id == item.Id)
								continue;
						}
						POValue += e.GetValue(tp.buingValueModify) * e.GetCount();
					}

					foreach (ClientEntity e in traderOffer)
					{
						if (!player)
						{
							if (e.Id == item.Id)
								continue;
						}
						TOValue += e.GetValue(tp.sellingValueModify) * e.GetCount();
					}

					totalValueInt = (itemValue * offer) + (player ? POValue : TOValue);

					ballance = (itemValue * offer * (player ? 1 : -1)) + POValue - TOValue + data.startingBalance;

					curentValue.text = Localization.Get("UI_CURRENT_TRADE_VALUE") + " " + ballance;
					totalValue.text = Localization.Get("UI_TOTAL_VALUE") + " " + totalValueInt;

					// Cleared after use so each step is applied once.
					this.transferOffest = 0;
				}

				yield return null;
			}				
		}

		//--------------------------------------------------------------------------------------------------------------
		public void SendTransferInfo(ClientEntity item, int offerCount)
		{
			// The count sent is the absolute amount to offer: 1 or 0 for singles, or the popup
			// amount.
			if(data.controllingPlayer != RootNetworkManager.GetMyPlayerID())
				return;

			PhotonManager.SendToServer(new NOCSTradeOfferChanges { item = item.Id, offerCount = offerCount });
		}
		
	}
}
