/*
 * Builds the rituals crafting screen on top of CraftingTaskScreenBase. Only RitualsTask entries
 * are kept, and each one is drawn as a row showing its icon, repeat count, progress, assigned
 * workers, material needs and queue controls. Row buttons change the shared task list from
 * NavBar.GetGroupTasks(), call NavBar.DirtyTasks() and then redraw, either just that row through
 * TaskSlot again or the whole screen through UpdateScreen or UpdateTasksArea. Material counts come
 * from displayGroup's storage, and favourites are kept as detached copies in
 * NavBar.GetFavouriteList().
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using PrinoVio;
using Thea2.Server;
using Thea2.Common;
using Thea2.General;
using TMPro;
using DBDef;

namespace Thea2.Client
{
    public class Rituals : CraftingTaskScreenBase
    {
        // Utility methods                      ==================================================
        protected override bool SelectRelevantTasks(GroupTask t)
        {
            // Only RitualsTask instances pass this test.
            return (t is RitualsTask);
        }
        // MonoBehaviour methods                ==================================================
        override public void OnStart() // Called when the script is spawned
        {
            // The tag is set first so that it is already in place while base.OnStart runs.
            taskTag = TAG.RITUALS;

            base.OnStart();

            //SORT WORKERS DROPDOWN
            workerSortingPack = DBHelpers.GetDBInstance<ScriptPack>(SCRIPT_PACK.RITUALS_SORT);
			List<string> sortOptions = new List<string>();
			// Option i in the dropdown is the display name of script i in the RITUALS_SORT pack,
			// so the selected index lines up with the script list.
			foreach ( ScriptInfo loop_info in workerSortingPack.script)
			{
				sortOptions.Add(loop_info.nameString);
            }           
			workersSortBy.SetOptions(sortOptions);
			// The first script is the default sort, and the change handler is attached only after
			// that first selection is made.
			workersSortBy.SelectOption(0);
			workersSortBy.onChange += OnWorkerSortChanged;
        }
        protected override void TaskSlot(GameObject item, object source, object data = null, int itemIndex = 0)
        {
            // The row's data object arrives as source and is treated as a CraftingTask for the
            // rest of the method.
            CraftingTask task = source as CraftingTask;
            CraftingTaskListItem ct = item.GetComponent<CraftingTaskListItem>();

            ct.itemImage.texture = task.GetIcon();
            // A remainingCount of -1 marks an endless task and is shown as the infinity sign; 0 or
            // more is shown as the number.
            ct.taskRepetition.text = (task.remainingCount > -1) ? task.remainingCount.ToString() : "∞";
            ct.itemName.text = task.GetName();
            ct.progressBar.minValue = 0.0f;
            ct.progressBar.maxValue = 1.0f;
            // Multiplying by 1.0f forces float division. For example, progress 30 of requiredWork
            // 120 gives 0.25, and the clamp keeps the bar within 0..1.
            ct.progressBar.value = Mathf.Clamp01((task.progress * 1.0f) / task.requiredWork);
            //Setup characters workers and available
            List<ClientEntity> foundWorkers = new List<ClientEntity>();
            ct.characterSlotsGrid.CustomDynamicItem(TaskCharacterSlot);
            if (task.workers != null)
            {
                List<ClientEntity> allEntities = displayGroup.Entities;
                // Worker ids are matched against displayGroup.Entities by Id. The first id that
                // has no match is logged and ends the loop, so only the workers found before it
                // reach the grid.
                foreach (int workerid in task.workers)
                {
                    ClientEntity ce = allEntities.Find(item2 => item2.Id == workerid);
                    if (ce == null)
                    {
                        Debug.LogError("[ERROR]missing worker index :" + workerid + " for task " + task.GetName());
                        break;
                    }
                    else
                    {
                        foundWorkers.Add(ce);
                    }

                }
                ct.characterSlotsGrid.UpdateGrid(foundWorkers, task);
            }
            else
            {
                // With no worker list, the grid is filled with an empty list and no task.
                ct.characterSlotsGrid.UpdateGrid(new List<ClientEntity>(), null);
            }
            //empty slots
            List<bool> emptySlotsData = new List<bool>(task.maxWorkers);
            // Only the slot at index foundWorkers.Count is true, so at most one add button
            // appears, in the first free place. For maxWorkers 3 with one worker the list is
            // false, true, false, and a full task gets no true entry.
            for (int i = 0; i < task.maxWorkers; i++)
            {
                emptySlotsData.Add(i == foundWorkers.Count);
            }
            ct.emptySlotsGrid.CustomDynamicItem((v1, v2, v3, idx) =>
            {
                GameObject b = v1.FindByName("ButtonAddCharacter");
                if ((bool)v2)
                {
                    b.SetActive(true);
                    Button bt = b.GetComponent<Button>();
                    bt.onClick.RemoveAllListeners();
                    bt.onClick.AddListener(() =>
                    {
                        // Ignores the click if the task has filled up since the row was drawn.
                        if ((task.workers != null) && ((task.maxWorkers - task.workers.Count) < 1))
                        {
                            return;
                        }
                        List<ClientEntity> sortedCharacters = displayGroup.GetCharacters();
                        // The candidates are the group's characters that have no task at all at
                        // the moment.
                        sortedCharacters = sortedCharacters.FindAll((ch) => { return GetTaskForCharacter(ch.Id) == null; });
                        // Sorts by the task's related attribute, highest first: when a is lower,
                        // the comparer returns 1 and a moves later.
                        sortedCharacters.Sort(delegate (ClientEntity a, ClientEntity bb)
                        {
                            FInt avalue = (FInt)a.GetAttribute(task.relatedAttribute);
                            FInt bvalue = (FInt)bb.GetAttribute(task.relatedAttribute);
                            if (avalue < bvalue)
                            {
                                return 1;
                            }
                            if (avalue == bvalue)
                            {
                                return 0;
                            }
                            return -1;
                        });
                        int availableSpace = (task.workers == null) ? task.maxWorkers : task.maxWorkers - task.workers.Count;
                        if ((sortedCharacters.Count > 0) && (availableSpace > 0))
                        {
                            // Each click assigns only the best candidate, and the full screen is
                            // redrawn whether or not anyone was assigned.
                            AssignWorkerToTask(sortedCharacters[0], task);
                        }
                        UpdateScreen();
                    });
                }
                else
                {
                    b.SetActive(false);
                }
            });
            ct.emptySlotsGrid.UpdateGrid(emptySlotsData);

            //dragable stuff
            DragDropItem ddi = item.GetComponent<DragDropItem>();
            ddi.manager = task;
            Resource material1 = task.GetMaterial1();
            Resource material2 = task.GetMaterial2();
            ct.material1.SetActive(true);
            int maxCraft = 0;
            bool material_yes = true;
            ItemResource ir = ItemBase.GetItemForResource(material1);
            if (ir != null)
            {
                ct.material1Image.texture = AssetManager.GetTexture(TextureAtlasses.Items, ir.GetDescriptionInfo().iconName);
                int reqCount1 =  task.GetMaterial1Count();
                int storageCount1 = displayGroup.GetCountByDescritptionInfo(ir.GetDescriptionInfo());
                if (material2 == material1)
                {//if the same we add material 2
                    // When both materials are the same resource, their counts are merged here and
                    // the second material widget is hidden further down.
                    reqCount1 += task.GetMaterial2Count();
                }
                // This is the material still needed for all remaining runs; a run already in
                // progress has had its material taken and is not counted. With reqCount1 2 and
                // remainingCount 3 it is 2+4=6 before work starts and 4 once progress is above
                // zero; an endless task (-1) counts as one run.
                int totalReqById = ((task.progress>0)?0:1)*reqCount1 + (Mathf.Max(1,task.remainingCount)-1)*reqCount1; 
                if ((task.remainingCount > 1) || (task.progress>0))
                {
                    // For several runs, or a run in progress, the text reads
                    // per-run(total)/stored; otherwise it reads per-run/stored.
                    ct.material1Amounts.text = reqCount1 + "(" + totalReqById + ")/" + storageCount1;
                }
                else
                {
                    ct.material1Amounts.text = reqCount1 + "/" + storageCount1;
                }
                ct.material1Missing.SetActive(totalReqById > storageCount1);
                // material_yes is true only if storage covers every remaining run.
                material_yes = totalReqById <= storageCount1;
                // The tick shows that the material for the current run is already paid for.
                ct.material1Tick.SetActive(task.progress > 0);
                ct.noFuelIcon.SetActive(!displayGroup.ValidFuelCountForSeason());
                // This is the most runs possible: the full sets in storage plus the run in
                // progress. Storage 7 and reqCount1 2 with progress give 3+1=4. It stays 0 if the
                // first material has no item.
                maxCraft = (storageCount1 / reqCount1)+ ((task.progress > 0) ? 1 : 0);
                if (ct.m1RollOverOut != null)
                {
                    ct.m1RollOverOut.onEnter = (o) =>
                    {
                        TopLayer.ShowClientEntityInfo(new ClientEntityItem(ir, reqCount1), item);
                    };
                    ct.m1RollOverOut.onExit = (o) =>
                    {
                        TopLayer.CloseTooltip();
                    };
                }
            }
            if (material2 == material1)
            {
                ct.material2.SetActive(false);
            }
            else
            {
                ct.material2.SetActive(true);
                ItemResource ir2 = ItemBase.GetItemForResource(material2);
                if (ir2 != null)
                {
                    ct.material2Image.texture = AssetManager.GetTexture(TextureAtlasses.Items, ir2.GetDescriptionInfo().iconName);
                    int reqCount2 = task.GetMaterial2Count();
                    int storageCount2 = displayGroup.GetCountByDescritptionInfo(ir2.GetDescriptionInfo());
                    int totalReqById = ((task.progress > 0) ? 0 : 1) * reqCount2 + (Mathf.Max(1, task.remainingCount) - 1) * reqCount2;
                    if ((task.remainingCount > 1)||(task.progress>0))
                    {                       
                        ct.material2Amounts.text = reqCount2 + "(" + totalReqById + ")/" + storageCount2;
                    }
                    else
                    {
                        ct.material2Amounts.text = reqCount2 + "/" + storageCount2;
                    }
                    ct.material2Missing.SetActive(totalReqById > storageCount2);
                    material_yes = material_yes && !(totalReqById > storageCount2);
                    ct.material2Tick.SetActive(task.progress > 0);
                    // The scarcer of the two materials limits the maximum number of runs.
                    maxCraft = Mathf.Min(maxCraft, (storageCount2/reqCount2) + ((task.progress > 0) ? 1 : 0));
                    if (ct.m2RollOverOut != null)
                    {
                        ct.m2RollOverOut.onEnter = (o) =>
                        {
                            TopLayer.ShowClientEntityInfo(new ClientEntityItem(ir2, reqCount2), item);
                        };
                        ct.m2RollOverOut.onExit = (o) =>
                        {
                            TopLayer.CloseTooltip();
                        };
                    }
                }
            }

            // A task already in progress always shows its productivity and time, even when storage
            // cannot cover later runs.
            material_yes = material_yes || (task.progress > 0);
            if (material_yes)
            {
                ct.productionProgress.text = task.progress + "/" + task.requiredWork + "(+" + task.GetWorkersProductivity(displayGroup) + ")";
                // Shows the result of ExpectedTimeToEnd called with 1, followed in brackets by the
                // result of the call with the default argument.
                ct.turnsToComplete.text = task.ExpectedTimeToEnd(displayGroup, 1).ToString() +
                "(" + task.ExpectedTimeToEnd(displayGroup).ToString() + ")";
            }
            else
            {
                ct.productionProgress.text = task.progress + "/" + task.requiredWork + "(+0)";
                ct.turnsToComplete.text = "-";
            }
            // Redraws started by this row's own buttons pass data true and keep the option and
            // repetition toggles open; any other call closes them.
            if (!(data is bool) || !((bool)data))
            {
                ct.tgTaskOptions.isOn = false;
                ct.tgRepetitions.isOn = false;
            }
            ct.btCancelTask.onClick.RemoveAllListeners();
            ct.btCancelTask.onClick.AddListener(() =>
            {
                // The change takes effect through the shared NavBar list and its dirty flag, and
                // then the whole screen is rebuilt.
                NavBar.GetGroupTasks().Remove(task);
                NavBar.DirtyTasks();
                UpdateScreen();
            });
            ct.btIncreaseByOne.onClick.RemoveAllListeners();
            ct.btIncreaseByOne.onClick.AddListener(() =>
                {
                    // Max with 1 turns an endless task into a single run: -1 + 1 = 0, which is
                    // raised to 1.
                    task.remainingCount = Mathf.Max(1, task.remainingCount + 1);
                    NavBar.DirtyTasks();
                    TaskSlot(item, source, true);
                });
            ct.btReduceByOne.onClick.RemoveAllListeners();
            ct.btReduceByOne.onClick.AddListener(() =>
            {
                // The count never goes below one run, and an endless task (-1) is left unchanged.
                if (task.remainingCount > 1)
                {
                    task.remainingCount = Mathf.Max(1, task.remainingCount - 1);
                    NavBar.DirtyTasks();
                    TaskSlot(item, source, true);
                }
            });
            ct.btMaxPossible.onClick.RemoveAllListeners();
            ct.btMaxPossible.onClick.AddListener(() =>
            {
                // maxCraft is the value captured when the row was drawn, and a result of 0 still
                // sets one run.
                task.remainingCount = Mathf.Max(1, maxCraft);
                NavBar.DirtyTasks();
                TaskSlot(item, source, true);
            });
            ct.btInfinite.onClick.RemoveAllListeners();
            ct.btInfinite.onClick.AddListener(() =>
            {
                task.remainingCount = -1;
                NavBar.DirtyTasks();
                TaskSlot(item, source, true);
            });
            ct.btQueueTop.onClick.RemoveAllListeners();
            ct.btQueueTop.onClick.AddListener(() =>
                {
                    // The task moves only if it is not already first on this screen, and then it
                    // goes to the very start of the NavBar list.
                    if (groupTasks.IndexOf(task) > 0)
                    {
                        NavBar.GetGroupTasks().Remove(task);
                        NavBar.GetGroupTasks().Insert(0, task);
                        NavBar.DirtyTasks();
                        UpdateTasksArea();
                    }
                });
            ct.btQueueBottom.onClick.RemoveAllListeners();
            ct.btQueueBottom.onClick.AddListener(() =>
                {
                    // This mirrors the top button: unless the task is already last here, it moves
                    // to the very end of the NavBar list.
                    if (groupTasks.IndexOf(task) < (groupTasks.Count - 1))
                    {
                        NavBar.GetGroupTasks().Remove(task);
                        NavBar.GetGroupTasks().Add(task);
                        NavBar.DirtyTasks();
                        UpdateTasksArea();
                    }
                });
            ct.btQueueOneUp.onClick.RemoveAllListeners();
            ct.btQueueOneUp.onClick.AddListener(() =>
                {
                    int position = groupTasks.IndexOf(task);
                    if (position > 0)
                    {//lees than top
                        // The neighbour is taken from this screen's groupTasks, but its index is
                        // looked up again in the NavBar list after the removal, so the task lands
                        // directly before that neighbour there.
                        GroupTask whichItemInWay = groupTasks[position - 1];
                        int indexItem = NavBar.GetGroupTasks().IndexOf(task);
                        NavBar.GetGroupTasks().RemoveAt(indexItem);
                        int newSpot = NavBar.GetGroupTasks().IndexOf(whichItemInWay);
                        NavBar.GetGroupTasks().Insert(newSpot, task);
                        NavBar.DirtyTasks();
                        UpdateTasksArea();
                    }
                });
            ct.btQueueOneDown.onClick.RemoveAllListeners();
            ct.btQueueOneDown.onClick.AddListener(() =>
                {
                    int position = groupTasks.IndexOf(task);
                    if (position < (groupTasks.Count - 1))
                    {
                        GroupTask whichItemInWay = groupTasks[position + 1];
                        int indexItem = NavBar.GetGroupTasks().IndexOf(task);
                        NavBar.GetGroupTasks().RemoveAt(indexItem);
                        int newSpot = NavBar.GetGroupTasks().IndexOf(whichItemInWay);
                        // Inserts the task right after the neighbour, or appends it when the
                        // neighbour is now last.
                        if (newSpot < (NavBar.GetGroupTasks().Count - 1))
                        {
                            NavBar.GetGroupTasks().Insert(newSpot + 1, task);
                        }
                        else
                        {
                            NavBar.GetGroupTasks().Add(task);
                        }
                        NavBar.DirtyTasks();
                        UpdateTasksArea();
                    }
                });

            // Listeners are removed before isOn is set, so restoring the stored state does not
            // fire the old toggle handler.
            ct.tgFavourite.onValueChanged.RemoveAllListeners();
            // The task counts as a favourite when any entry in the list is Similar to it.
            bool isOn = NavBar.GetFavouriteList().FindIndex((o) => { return o.Similar(task); }) >= 0;
            ct.tgFavourite.isOn = isOn;
            ct.tgFavourite.onValueChanged.AddListener((bool on) =>
                {
                    CraftingTask similar = NavBar.GetFavouriteList().Find((o) => { return o.Similar(task); });
                    if (similar != null)
                    {
                        NavBar.GetFavouriteList().Remove(similar);
                    }
                    else
                    {
                        // The favourite is a deep protobuf copy with workers emptied and progress
                        // reset, so it is detached from the live task and starts fresh.
                        CraftingTask favourite = ProtoBuf.Serializer.DeepClone<CraftingTask>(task);
                        favourite.workers = new List<int>();
                        favourite.progress = 0;
                        NavBar.GetFavouriteList().Add(favourite);
                    }
                    UpdateScreen();
                });
        }
    }
}
