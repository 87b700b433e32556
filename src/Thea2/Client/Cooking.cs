/*
 * Cooking variant of the crafting task list: it shows cooking and resource crafting tasks and, for
 * resource tasks that burn coal, fills a third material slot with stock, need and a rollover.
 * OnStart sets the task tag before the base start runs, and TaskSlot lets the base fill the row
 * first and then adds the coal slot.
 */
using UnityEngine;
using UnityEngine.UI;
using PrinoVio;
using Thea2.Common;
using Thea2.Server;

namespace Thea2.Client
{
    public class Cooking : CraftingTaskScreenBase
    {
        public DropDownFilters cookingMode;

        public override void OnStart()
        {
            // Assigned before the base start so that the tag is already in place when the base
            // start runs.
            taskTag = DBDef.TAG.CRAFTING;

            base.OnStart();
        }

        protected override bool SelectRelevantTasks(GroupTask t)
        {
            return (t is CookingCraftingTask) || (t is ResourceCraftingTask);
        }

        protected override void TaskSlot(GameObject item, object source, object data = null, int itemIndex = 0)
        {
            base.TaskSlot(item, source, data, itemIndex);

            CraftingTask tData = source as CraftingTask;
            CraftingTaskListItem cItem = item.GetComponent<CraftingTaskListItem>();

            if (tData is ResourceCraftingTask)
            {
                ResourceCraftingTask rcData = tData as ResourceCraftingTask;

                //M3 - coal used by the resource crafing (if any)
                cItem.material3.SetActive(rcData.requirements.coalUse > 0);
                if (rcData.requirements.coalUse > 0)
                {
                    DBDef.Resource coal = DBDef.RES.COAL;
                    //Material type icon
                    cItem.material3Image.texture = AssetManager.GetTexture(TextureAtlasses.Items, coal.descriptionInfo.iconName);

                    int reqCount = rcData.requirements.coalUse;

                    //Calculate required count
                    int hasCount = displayGroup.GetCountByDescritptionInfo(coal.descriptionInfo);

                    // Total coal still to spend: the current unit counts only if it has not
                    // started, plus every further unit. For example, with 2 coal each and 3
                    // remaining, progress 0 gives 2 + 4 = 6, and progress above 0 gives 4. A
                    // remaining count below 1 is treated as 1.
                    int sumReq = (tData.progress <= 0 ? 1 : 0) * reqCount +
                        (Mathf.Max(1, tData.remainingCount) - 1) * reqCount;

                    // A single unstarted unit shows only have/need; otherwise the total is added
                    // in brackets, e.g. 5/2(6).
                    if (tData.remainingCount <= 1 && tData.progress <= 0)
                    {
                        cItem.material3Amounts.text = hasCount + "/" + reqCount;
                    }
                    else
                    {
                        cItem.material3Amounts.text = hasCount + "/" + reqCount + "(" + sumReq + ")";
                    }

                    // Missing is flagged against the total rather than one unit, and the tick
                    // appears once the current unit has begun.
                    cItem.material3Missing.SetActive(sumReq > hasCount);
                    cItem.material3Tick.SetActive(tData.progress > 0);

                    //Rollover
                    if (cItem.m3RollOverOut != null)
                    {
                        // Assigning with = replaces any handlers set on an earlier refresh. The
                        // handler shows coal info for one unit's requirement.
                        cItem.m3RollOverOut.onEnter = o =>
                        {
                            ItemResource resourceItem = ItemBase.GetItemForResource(coal);
                            TopLayer.ShowClientEntityInfo(new ClientEntityItem(resourceItem,
                                reqCount), cItem.gameObject);
                        };

                        cItem.m3RollOverOut.onExit = o =>
                        {
                            TopLayer.CloseTooltip();
                        };
                    }
                }
            }
            else
            {
                // Tasks that are not resource tasks have no coal slot.
                cItem.material3.SetActive(false);
            }
        }
    }
}
