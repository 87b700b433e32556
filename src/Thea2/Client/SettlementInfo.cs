/*
 * Shows a summary panel for the currently selected group, with its name, member count, food per
 * member, fuel, a winter fuel warning, its tasks sorted into five categories and its buildings.
 * PreStart picks the group and waits for NavBar's task data, and OnStart registers the item
 * populators before calling UpdateGrids to fill the panel. UpdateGrids reads from the shared
 * NavBar task list and from the group's entities. It is rerun by GroupUpdate for changes to the
 * displayed group while the screen is active, and it is also passed to the buildings grid.
 */
namespace Thea2.Client
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using PrinoVio;
    using Thea2.Common;
    using Thea2.General;
    using UnityEngine;
    using UnityEngine.UI;

    public class SettlementInfo : ScreenBase
    {
        public GridItemManager tasksGathering;
        public GridItemManager tasksCrafting;
        public GridItemManager tasksCooking;
        public GridItemManager tasksResearching;
        public GridItemManager tasksRituals;
        public GridItemManager buildings;

        public TMPro.TextMeshProUGUI settlementName;
        public TMPro.TextMeshProUGUI villageMembers;
        public TMPro.TextMeshProUGUI foodSupplies;
        public TMPro.TextMeshProUGUI fuelSupplies;

        public TMPro.TextMeshProUGUI gatheringMoreTasks;
        public TMPro.TextMeshProUGUI craftingMoreTasks;
        public TMPro.TextMeshProUGUI cookingMoreTasks;
        public TMPro.TextMeshProUGUI researchingMoreTasks;
        public TMPro.TextMeshProUGUI ritualsMoreTasks;

        public GameObject iconSettlement;
        public GameObject iconCamp;
        public GameObject fuelWinterIcon;

        public Button closePanel;

        public ClientGroupData displayGroup;

        public override IEnumerator PreStart()
        {
            yield return base.PreStart();

            // The selected group is captured once here, so this screen keeps showing that group
            // even if the selection changes later.
            displayGroup = GroupSelectionManager.Get().GetSelectedGroup();

            // UpdateGrids reads NavBar.GetGroupTasks(), so the group task data is requested and
            // awaited before the screen starts.
            yield return NavBar.Get().EnsureGroupData();
        }

        private void GroupUpdate(object sender, object e)
        {
            // Only events for the displayed group, identified by GroupID, cause a refresh, and
            // only while the screen state is Active.
            ClientGroup newInfo = e as ClientGroup;
            if (this.displayGroup != null && this.displayGroup.GetID() == newInfo.GroupID)
                if (stateStatus == State.StateStatus.Active)
                    UpdateGrids();
        }

        public override void OnStart()
        {
            base.OnStart();

            // The populators must be registered before UpdateGrids is first called, because that
            // call fills these grids.
            tasksGathering.CustomDynamicItem(TaskItem);
            tasksCrafting.CustomDynamicItem(TaskItem);
            tasksCooking.CustomDynamicItem(TaskItem);
            tasksResearching.CustomDynamicItem(TaskItem);
            tasksRituals.CustomDynamicItem(TaskItem);

            // Unlike the task grids, the buildings grid also receives UpdateGrids as a second
            // callback.
            buildings.CustomDynamicItem(BuildingItem, UpdateGrids);

            UpdateGrids();
        }

        private void UpdateGrids()
        {
            int population = displayGroup.GetCharacterCount();

            settlementName.text = displayGroup.Get().Name.ToString();
            villageMembers.text = population.ToString();
            // Shows food per member, for example 24 valid food for 4 members gives 6. A population
            // of zero shows 0 instead of dividing by zero.
            foodSupplies.text = ((population > 0) ? displayGroup.ValidFoodCount() / population : 0).ToString();
            fuelSupplies.text = displayGroup.ValidFuelCount().ToString();

            DBDef.Tag season = GameplayUtils.CalculateSeasonClient();
            // The winter fuel icon appears only when the client season is winter and the
            // UI_SEASONS difficulty setting is nonzero.
            if (season == DBDef.TAG.WINTER && NOGameDifficultySettings.GetInt("UI_SEASONS") != 0)
                fuelWinterIcon.SetActive(true);
            else
                fuelWinterIcon.SetActive(false);

            // When there are no tasks, every grid gets an empty list so earlier entries are
            // cleared, and all "+N more" labels are hidden.
            if (NavBar.GetGroupTasks().Count < 1)
            {
                List<GroupTask> listEmpty = new List<GroupTask>();
                tasksGathering.UpdateGrid<GroupTask>(listEmpty);
                tasksCrafting.UpdateGrid<GroupTask>(listEmpty);
                tasksCooking.UpdateGrid<GroupTask>(listEmpty);
                tasksResearching.UpdateGrid<GroupTask>(listEmpty);
                tasksRituals.UpdateGrid<GroupTask>(listEmpty);

                this.gatheringMoreTasks.gameObject.SetActive(false);
                this.craftingMoreTasks.gameObject.SetActive(false);
                this.cookingMoreTasks.gameObject.SetActive(false);
                this.researchingMoreTasks.gameObject.SetActive(false);
                this.ritualsMoreTasks.gameObject.SetActive(false);
            }
            else
            {
                List<GroupTask> gathering = NavBar.GetGroupTasks().FindAll(o => o is GatheringTask);
                // Crafting combines item and building crafting tasks, and cooking combines cooking
                // and resource crafting. A task of any other type appears in none of the five
                // lists.
                List<GroupTask> crafting = NavBar.GetGroupTasks().FindAll(o => o is ItemCraftingTask || o is BuildingCraftingTask);
                List<GroupTask> cooking = NavBar.GetGroupTasks().FindAll(o => o is CookingCraftingTask || o is ResourceCraftingTask);
                List<GroupTask> researching = NavBar.GetGroupTasks().FindAll(o => o is ResearchTask);
                List<GroupTask> rituals = NavBar.GetGroupTasks().FindAll(o => o is RitualsTask);

                tasksGathering.UpdateGrid<GroupTask>(gathering);
                tasksCrafting.UpdateGrid<GroupTask>(crafting);
                tasksCooking.UpdateGrid<GroupTask>(cooking);
                tasksResearching.UpdateGrid<GroupTask>(researching);
                tasksRituals.UpdateGrid<GroupTask>(rituals);

                // The label counts tasks beyond the first three in a category. For example, 5
                // gathering tasks give "+2" followed by the localized UI_MORE text, while 3 or
                // fewer tasks hide the label. The same rule repeats for each category below.
                int counter = gathering.Count - 3;
                if (counter > 0)
                {
                    this.gatheringMoreTasks.gameObject.SetActive(true);
                    this.gatheringMoreTasks.text = "+" + counter + " " + Localization.Get("UI_MORE");
                }
                else
                    this.gatheringMoreTasks.gameObject.SetActive(false);

                counter = crafting.Count - 3;
                if (counter > 0)
                {
                    this.craftingMoreTasks.gameObject.SetActive(true);
                    this.craftingMoreTasks.text = "+" + counter + " " + Localization.Get("UI_MORE");
                }
                else
                    this.craftingMoreTasks.gameObject.SetActive(false);

                counter = cooking.Count - 3;
                if (counter > 0)
                {
                    this.cookingMoreTasks.gameObject.SetActive(true);
                    this.cookingMoreTasks.text = "+" + counter + " " + Localization.Get("UI_MORE");
                }
                else
                    this.cookingMoreTasks.gameObject.SetActive(false);

                counter = researching.Count - 3;
                if (counter > 0)
                {
                    this.researchingMoreTasks.gameObject.SetActive(true);
                    this.researchingMoreTasks.text = "+" + counter + " " + Localization.Get("UI_MORE");
                }
                else
                    this.researchingMoreTasks.gameObject.SetActive(false);

                counter = rituals.Count - 3;
                if (counter > 0)
                {
                    this.ritualsMoreTasks.gameObject.SetActive(true);
                    this.ritualsMoreTasks.text = "+" + counter + " " + Localization.Get("UI_MORE");
                }
                else
                    this.ritualsMoreTasks.gameObject.SetActive(false);
            }

            // Buildings are the group's entities that are ClientEntityItem with the Building
            // subtype.
            List<ClientEntity> derivedItems = displayGroup.Entities.FindAll(o => o is ClientEntityItem && (o as ClientEntityItem).ESubtype == ClientEntityItem.Subtype.Building);
            buildings.UpdateGrid<ClientEntity>(derivedItems);
        }

        protected override bool ButtonClick(Selectable s)
        {
            // The base class gets the first chance to handle the click. False is returned for
            // selectables this screen does not handle.
            if (base.ButtonClick(s))
                return true;

            if (s == closePanel)
            {
                NavBar.Close();
                return true;
            }
            return false;
        }

        // Dynamic items population
        private void TaskItem(GameObject item, object source, object data, int index)
        {
            // Turns left are computed for displayGroup, the group this panel shows.
            GroupTask task = source as GroupTask;
            SettlementTaskListItem settlementTaskScipt = item.GetComponent<SettlementTaskListItem>();

            settlementTaskScipt.taskIcon.texture = task.GetIcon();
            settlementTaskScipt.turnsLeft.text = task.ExpectedTimeToEnd(displayGroup).ToString();
        }

        private void BonusItem(GameObject item, object source, object data, int index)
        {

        }

        private void BuildingItem(GameObject item, object source, object data, int index)
        {
            ClientEntityItem building = source as ClientEntityItem;

            // Sources that are not a ClientEntityItem leave the item unchanged.
            if (building == null)
                return;

            RawImage icon = item.FindByNameGetComponent<RawImage>("BuildingIcon");

            icon.texture = building.GetIcon();

            // GetOrAddComponent reuses a tooltip that is already on the item, and instanceData is
            // pointed at the current building.
            RolloverEntityTooltip roll = item.GetOrAddComponent<RolloverEntityTooltip>();
            roll.instanceData = building;
        }
    }
}
