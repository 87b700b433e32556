/*
 * Shows the selected group's food and fuel with per-item allow toggles, its characters split into
 * quality-of-life bands, and summary figures. PreStart takes the group, creates its
 * forbidden-usage settings if needed and keeps a snapshot of them. Toggles and bulk buttons change
 * displayGroup.forbidden directly. Closing sends the settings to the server when they are not the
 * same object as the snapshot. NOGroupDetails messages for this group refresh the grids while the
 * screen is active.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using System.Collections.Generic;
using DBDef;
using Thea2.Common;
using PrinoVio;

namespace Thea2.Client
{
	public class GroupInfo : ScreenBase
	{
		public GridItemManager foodGrid, fuelGrid;
		/// <summary>
		/// One grid per quality-of-life band of 10 points; grid i holds characters with QoL from
		/// 10*i up to, but not including, 10*i+10.
		/// </summary>
		public GridItemManager[] bonusGridArray;

		public Toggle tgAllowNewFood, tgAllowNewFuel;

        public TMPro.TextMeshProUGUI foodSupplies, fuelSupplies, groupMembersCount, movementPoints, encumbrance, morale, groupName;

        public GameObject fuelWinterIcon;

        public ClientGroupData displayGroup;

		public Button btAllowRawFood, btForbidRawFood, btAllowCookedFood, btForbidCookedFood, btClose;

		/// <summary>
		/// Copy of the forbidden settings taken in PreStart; Closing compares it by reference
		/// against the live settings.
		/// </summary>
		NetForbiddenUsages prevSettings;

		override public IEnumerator PreStart()
		{
            yield return base.PreStart();
			displayGroup = GroupSelectionManager.Get().GetSelectedGroup();
			if(displayGroup != null)
			{
				// Created when absent, so the toggles and SetFood/SetFuel calls always have an
				// object to change.
				if(displayGroup.forbidden == null)
				{
					displayGroup.forbidden = NetForbiddenUsages.Create();
				}
				prevSettings = displayGroup.forbidden.Clone2<NetForbiddenUsages>();
				tgAllowNewFood.isOn = displayGroup.forbidden.AllowNewFood;
				tgAllowNewFuel.isOn = displayGroup.forbidden.AllowNewFuel;
			}
			for(int i = 0; i < bonusGridArray.Length; i++)
			{
				bonusGridArray[i].CustomDynamicItem(QOLCharacterItems, UpdateQOLGrids);
			}
			UpdateQOLGrids();
		}

		public override void Activated()
		{
			base.Activated();
			if (!PlayerProfile.TutorialState(PlayerProfile.TutorialScreens.tutorialGroupInfo))
			{
				UIManager.Open<TutorialGroupInfo>(UIManager.Layer.TopLayer, this);
			}
		}

		void UpdateQOLGrids()
		{
			for(int i = 0; i < bonusGridArray.Length; i++)
			{
				// For i = 2 the band is QoL 20 to 29; a character with QoL below 0, or at least 10
				// times the number of grids, appears in no band.
				int thisRank = i * 10;
				int nextRank = (i+1) * 10;
				// Every character is cast to ClientEntityCharacter to read its QoL.
				List<ClientEntity> tempEntities = displayGroup.GetCharacters().FindAll(o => (o as ClientEntityCharacter).GetQoL() >= (thisRank) && (o as ClientEntityCharacter).GetQoL() < (nextRank));
				bonusGridArray[i].UpdateGrid(tempEntities);
			}
		}

		void QOLCharacterItems(GameObject item, object source, object data, int index)
		{
			ClientEntityCharacter e = source as ClientEntityCharacter;
			ImageListItem img = item.GetComponent<ImageListItem>();
			img.icon.texture = e.GetIcon();

		}

		public override void OnStart()
		{
			base.OnStart ();
			foodGrid.CustomDynamicItem(FoodSlot, UpdateGrids);
			fuelGrid.CustomDynamicItem(FuelSlot, UpdateGrids);
			// Receives every group-details message; GroupUpdate keeps only those for the displayed
			// group.
			PrinoVio.MHEventSystem.RegisterListener<NOGroupDetails>(GroupUpdate, this);
			UpdateGrids();
		}

		public override IEnumerator Closing()
		{
			yield return base.Closing();
			// Sends the current settings with the group ID, then waits for a ping before closing
			// completes.
			if(displayGroup != null && displayGroup.forbidden != null && !ReferenceEquals(displayGroup.forbidden, prevSettings))
			{
				PhotonManager.SendToServer(new NOCSForbiddenUsages()
				{
					groupID = displayGroup.GetID(),
					forbidden = displayGroup.forbidden
				});
				yield return ClientManager.WaitForPing();
			}
		}

            protected override bool ButtonClick(Selectable s)
            {
                if (base.ButtonClick(s))
                    return true;
                if (s == btAllowRawFood ||  s == btForbidRawFood)
                {
                    List<ClientEntity> food = displayGroup.GetFood();
                    // Raw food has a COOKED_FOOD attribute of zero and cooked food has one above
                    // zero; after the bulk change the grids are rebuilt so each item toggle shows
                    // its new state.
                    List<ClientEntity> raw = food.FindAll(o => o.GetAttribute(TAG.COOKED_FOOD) == FInt.ZERO);
                    bool allow = (s == btAllowRawFood);
                    foreach (ClientEntity e in raw)
                    {
                        displayGroup.forbidden.SetFood(e, allow);
                    }
                    UpdateGrids();
                    return true;
                }
                if (s == btAllowCookedFood || s == btForbidCookedFood)
                {
                    List<ClientEntity> food = displayGroup.GetFood();
                    List<ClientEntity> cooked = food.FindAll(o => o.GetAttribute(TAG.COOKED_FOOD) > FInt.ZERO);
                    bool allow = (s == btAllowCookedFood);
                    foreach (ClientEntity e in cooked)
                    {
                        displayGroup.forbidden.SetFood(e, allow);
                    }
                    UpdateGrids();
                    return true;
                }
                if (s == tgAllowNewFood)
                {
                    // The toggle's current value is passed on as the new allow-new-food setting.
                    displayGroup.forbidden.FlipAllowNewFood(displayGroup, tgAllowNewFood.isOn);
                    return true;
                }
                if (s == tgAllowNewFuel)
                {
                    displayGroup.forbidden.FlipAllowNewFuel(displayGroup, tgAllowNewFuel.isOn);
                    return true;
                }

                if (s == btClose)
                {
                    NavBar.Close();
                    return true;
                }

                // Unhandled selectables return false.
                return(false);
            }


            void FuelSlot (GameObject item, object source, object data, int index)
		{
			ClientEntity e = source as ClientEntity;
			RawImage raw = item.FindByNameGetComponent<RawImage> ("FuelIcon");
			raw.texture = e.GetIcon ();
			TMPro.TextMeshProUGUI txt = item.FindByNameGetComponent<TMPro.TextMeshProUGUI>("Quantity");
			txt.text = e.GetCount ().ToString ();
			Toggle tgl = item.GetComponent<Toggle> ();
			// Old listeners are removed before isOn is set, so the initial value does not call
			// SetFuel and a reused cell drops the closure over its previous entity.
			tgl.onValueChanged.RemoveAllListeners ();
			tgl.isOn = displayGroup.forbidden.IsAllowedFuel (e);
			// A toggle change updates the settings and the summary figures, not the grids.
			tgl.onValueChanged.AddListener (a => {
				displayGroup.forbidden.SetFuel (e, a);
				UpdateInfo ();
			});
			RolloverEntityTooltip rollover = item.GetOrAddComponent<RolloverEntityTooltip> ();
			rollover.instanceData = e;
		}
		void FoodSlot(GameObject item, object source, object data, int index)
		{
			ClientEntity e = source as ClientEntity;
			RawImage raw = item.FindByNameGetComponent<RawImage> ("FoodIcon");
			raw.texture = e.GetIcon ();
			TMPro.TextMeshProUGUI txt = item.FindByNameGetComponent<TMPro.TextMeshProUGUI> ("Quantity");
			txt.text = e.GetCount ().ToString ();
			Toggle tgl = item.GetComponent<Toggle> ();
			tgl.onValueChanged.RemoveAllListeners ();
			tgl.isOn = displayGroup.forbidden.IsAllowedFood (e);
			tgl.onValueChanged.AddListener (a => {
				displayGroup.forbidden.SetFood (e, a);
				UpdateInfo ();
			});
			RolloverEntityTooltip rollover = item.GetOrAddComponent<RolloverEntityTooltip> ();
			rollover.instanceData = e;
		}
		void GroupUpdate(object sender, object e)
		{
			ClientGroup cg = e as ClientGroup;
			// Only refreshes for the displayed group's ID and only while the screen is active.
			if (displayGroup != null && cg != null && displayGroup.GetID () == cg.GroupID) 
			{
				if (stateStatus == State.StateStatus.Active) 
				{
					UpdateGrids ();
				}
			}
		}
			

		void UpdateGrids()
		{
			if (displayGroup != null) 
			{
				List<ClientEntity> food = displayGroup.GetFood ();
				foodGrid.UpdateGrid (food);
				List<ClientEntity> fuel = displayGroup.GetFuel ();
				fuelGrid.UpdateGrid (fuel);
			}

			UpdateInfo ();
		}
		void UpdateInfo()
		{
			if (displayGroup != null) 
			{
				int chars = displayGroup.GetCharacterCount ();

				// Food is shown per member; with zero members the raw total is shown instead,
				// which avoids dividing by zero.
				if (chars > 0)
					foodSupplies.text = (displayGroup.ValidFoodCount() / chars).ToString();
				else
					foodSupplies.text = displayGroup.ValidFoodCount().ToString();
                groupMembersCount.text = chars.ToString();
                movementPoints.text = displayGroup.Get().Mp + "/" + displayGroup.Get().MaxMP;
                encumbrance.text = displayGroup.TotalWeight() + "/" + displayGroup.TotalCarryLimit();
                morale.text = "+" + displayGroup.MoralePerTurn() + "/<sprite=100>";
                fuelSupplies.text = displayGroup.ValidFuelCount().ToString ();
				DBDef.Tag season = GameplayUtils.CalculateSeasonClient ();
				// The winter fuel icon shows only in winter and only when the UI_SEASONS
				// difficulty setting is nonzero.
				if (season == (DBDef.Tag)DBDef.TAG.WINTER && NOGameDifficultySettings.GetInt ("UI_SEASONS") != 0)
					fuelWinterIcon.SetActive (true);
				else
					fuelWinterIcon.SetActive (false);
                groupName.text = displayGroup.Get().Name;
			}
		}
	}	
}
