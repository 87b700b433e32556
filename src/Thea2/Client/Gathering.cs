/*
 * Gathering-task screen built on TaskScreen. It lists the display group's characters as workers
 * and the group's gathering tasks as cards. OnStart loads a script pack whose entries act both as
 * the sort dropdown's labels and as the sort functions that UpdateWorkersArea later picks by the
 * selected index. InitializeGrids binds WorkerSlot and TaskSlot as renderers and the two Update
 * methods as refreshers. Each task card shows the resource, the stock held by the group, seasonal
 * yield, progress, assigned workers and a single add-worker button. That button assigns the best
 * idle character, ranked by the task's attribute, through the base's AssignWorkerToTask, and then
 * calls UpdateScreen.
 */
using Thea2.Client;
using DBDef;
using System.Collections.Generic;
using PrinoVio;
using Thea2.Common;
using UnityEngine;
using UnityEngine.UI;
using Thea2.General;
using UnityEngine.EventSystems;

namespace Thea2.Client
{
    public class Gathering : TaskScreen
    {
        public GridItemManager workersGrid;
        public GridItemManager tasksGrid;
        public Button btClose;
        public DropDownFilters workersSort;
        public Toggle tgShowBusy;

        public override void OnStart()
        {
            base.OnStart();

            // The dropdown options are built in the pack's script order, and UpdateWorkersArea
            // indexes the same list with the selected option number, so label N always runs script
            // N.
            workerSortingPack = DBHelpers.GetDBInstance<ScriptPack>(SCRIPT_PACK.GATHER_SORT);

            List<string> options = new List<string>();
            foreach (ScriptInfo si in workerSortingPack.script)
            {
                options.Add(si.nameString);
            }

            workersSort.SetOptions(options);
            // Selecting option 0 gives GetSelectionNR a valid index before the first worker sort.
            workersSort.SelectOption(0);

            workersSort.onChange += OnWorkerSortChanged;
        }

        public override void Activated()
        {
            base.Activated();
 
            // The tutorial opens on the top layer, with this screen as its parent, only while its
            // tutorial state is not yet set.
            if(!PlayerProfile.TutorialState(PlayerProfile.TutorialScreens.tutorialGathering))
                UIManager.Open<TutorialGathering>(UIManager.Layer.TopLayer, this);
        }

        protected override void InitializeGrids()
        {
            workersGrid.CustomDynamicItem(WorkerSlot, UpdateWorkersArea);
            tasksGrid.CustomDynamicItem(TaskSlot, UpdateTasksArea);
        }

        protected override void TaskSlot(GameObject item, object source, object data=null, int itemIndex=0)
        {
            GatheringTask task = source as GatheringTask;
            ResourceTaskListItem render = item.GetComponent<ResourceTaskListItem>();

            render.resourceIcon.texture = task.GetIcon();

            // The remaining count is appended only when it is positive, e.g. "Name - 12"; at zero
            // or below, only the name is shown.
            if (task.remainingCount > 0)
            {
                render.resourceName.text = task.GetName() + " - " + task.remainingCount;
            }
            else
            {
               render.resourceName.text = task.GetName();
            }
            
            Resource res = task.GetResource();
            // A missing resource is treated like a normal one, so both the improved badge and the
            // wild badge are hidden.
            if (res == null || res.resourceType == EResourceType.Normal)
            {
                render.improvedIcon.SetActive(false);
                render.wildIcon.SetActive(false);
            }
            else
            {
                if(res.resourceType == EResourceType.Improved)
                {
                    render.improvedIcon.SetActive(true);
                    render.wildIcon.SetActive(false);
                }
                else if(res.resourceType == EResourceType.Wild)
                {
                    render.improvedIcon.SetActive(false);
                    render.wildIcon.SetActive(true);
                }
            }

            // Shows the pack size next to how much of this resource the group already holds. For
            // example, with a pack size of 5 and a similar resource entity of count 12, the text
            // is "5 (12)". Only the first similar resource entity counts, and the count is 0 if
            // none match.
            if (displayGroup.Entities != null)
            {
                int count = 0;
                ClientEntityItem cei = task.GetItem();
                foreach (ClientEntity ce in displayGroup.Entities)
                {
                    if (ce.IsResource() == false)
                        continue;

                    if (ce.Similar(cei))
                    {
                        count = ce.GetCount();
                        break;
                    }
                }

                render.packSize.text = task.packSize.ToString() + " (" + count + ")";
            }
            else
            {
                render.packSize.text = task.packSize.ToString();
            }

            Color scaleColor = Globals.GetInstanceFromDB<XmlColor>(XML_COLOR.RESOURCE_AVALIABLE).GetColor();

            // The fill is the seasonal gather value for the current turn, and the color moves from
            // red at 0 to the configured available color at 1, so 0.5 sits halfway between them.
            render.resourceBar.fillAmount = GameplayUtils.GetSeasonalGather(task.GetResource(), FSMCoreGame.GetTurnData().turnNumber);
            render.resourceBar.color = Color.Lerp(Color.red, scaleColor, render.resourceBar.fillAmount);

            // With progress 3, requiredWork 10 and group productivity 2, the text reads "3/10(+2)"
            // and the bar sits at 0.3. Clamp01 holds the bar at 1 if progress exceeds the required
            // work.
            render.productionProgress.text = task.progress.ToString()+"/"+task.requiredWork.ToString()+"(+"+ task.GetWorkersProductivity(displayGroup)+")";
            render.taskProgress.minValue = 0;
            render.taskProgress.maxValue = 1f;
            render.taskProgress.value = Mathf.Clamp01((float)task.progress / (float)task.requiredWork);

            render.turnsLeft.text = task.ExpectedTimeToEnd(displayGroup).ToString();

            render.noFuelIcon.SetActive(!displayGroup.ValidFuelCountForSeason());

            render.characterSlotsGrid.CustomDynamicItem(TaskCharacterSlot, null);

            List<ClientEntity> workers = new List<ClientEntity>();
            // Worker ids are resolved against the display group's entities. At the first id with
            // no matching entity, an error is logged and the loop stops, so later ids are not
            // shown. The task is passed as grid data for TaskCharacterSlot.
            if (task.workers != null)
            { 
                List<ClientEntity> charList = displayGroup.Entities;
                foreach (int id in task.workers)
                {
                    ClientEntity ce = charList.Find(o => o.Id == id);
                    if (ce == null)
                    {
                        Debug.LogError("[ERROR]missing worker index :" + id + " for task " + task.GetName());
                        break;
                    }
                    workers.Add(ce);
                }
                render.characterSlotsGrid.UpdateGrid(workers, task);
            }
            else
                render.characterSlotsGrid.UpdateGrid(new List<ClientEntity>());


            //empty slots
            List<bool> magic = new List<bool>(task.maxWorkers);
            // There is one flag per worker slot, and only the slot whose index equals the current
            // worker count is true, so at most one add button appears. For example, maxWorkers 3
            // with 1 worker gives [false, true, false], and a full task gives all false.
            for (int i = 0; i < task.maxWorkers; i++)
            {
                magic.Add(i == workers.Count);
            }
            render.emptySlotsGrid.CustomDynamicItem((v1, v2, v3, idx) => {
                GameObject emptySlot = v1.FindByName("ButtonAddCharacter");
                if ((bool)v2)
                {
                    emptySlot.SetActive(true);
                    Button button = emptySlot.GetComponent<Button>();
                    // Clearing the listeners first stops repeated renders of the same button from
                    // stacking extra click handlers.
                    button.onClick.RemoveAllListeners();
                    button.onClick.AddListener(() =>
                    {
                        //Only continue if we the task still has empty slots!
                        if(task.workers!=null && task.maxWorkers - task.workers.Count < 1)
                            return;

                        List<ClientEntity> characters = displayGroup.GetCharacters();
                        // Only idle characters are kept. The comparator returns 1 when a is lower,
                        // which sorts by the task's related attribute from highest to lowest, so
                        // characters[0] is the strongest idle candidate.
                        characters = characters.FindAll(o => GetTaskForCharacter(o.Id) == null);
                        characters.Sort((a, b) =>
                        {
                            FInt attrA = a.GetAttribute(task.relatedAttribute);
                            FInt attrB = b.GetAttribute(task.relatedAttribute);
                            if (attrA < attrB)
                                return 1;
                            if (attrA == attrB)
                                return 0;
                            return -1;
                        });

                        int freeSlots = task.workers == null ? task.maxWorkers : task.maxWorkers - task.workers.Count;

                        if (characters.Count > 0 && freeSlots > 0)
                        {
                            AssignWorkerToTask(characters[0], task);
                        }
                        // The screen refreshes even when nobody could be assigned.
                        UpdateScreen();
                    });
                }
                else
                {
                    emptySlot.SetActive(false);
                }
            }, null);
            render.emptySlotsGrid.UpdateGrid(magic);

            DragDropItem drp = item.GetComponent<DragDropItem>();
            // The card's drag-drop component is pointed at this task.
            drp.manager = task;

            render.resourceTypeGrid.CustomDynamicItem((g, s, d, idx) => {
                RawImage ri = g.GetComponent<RawImage>();
                ri.texture = AssetManager.GetTexture(s as Tag);
            }, null);

            if (render.rollOverOut != null)
            {
                // Hovering the card shows the info tooltip for the task's item, anchored to the
                // card.
                render.rollOverOut.onEnter = (o) => {
                    ClientEntityItem cei = task.GetItem();
                    TopLayer.ShowClientEntityInfo(cei, item, null, null);
                };
                render.rollOverOut.onExit = (o) => {
                    TopLayer.CloseTooltip();
                };
            }

            Tag TAG_FOOD=(Tag)TAG.FOOD;
            Tag TAG_FUEL = (Tag)TAG.FUEL;
            List<Tag> tags = new List<Tag>();
            // Type icons are added in the order food, then fuel, giving zero, one or two icons
            // depending on the resource's tags.
            if (System.Array.IndexOf(task.GetResource().tags, TAG_FOOD) >= 0)
                tags.Add(TAG_FOOD);
            if (System.Array.IndexOf(task.GetResource().tags, TAG_FUEL) >= 0)
                tags.Add(TAG_FUEL);

            render.resourceTypeGrid.UpdateGrid(tags);
        }
        protected override void WorkerSlot(GameObject item, object source, object data=null, int itemIndex=0)
        {
            ClientEntityCharacter ce = source as ClientEntityCharacter;

            WorkerListItem render = item.GetComponent<WorkerListItem>();
            render.characterImage.texture = ce.GetIcon();
            render.characterName.text = ce.GetName();

            render.physicalHP.fillAmount = ce.GetPHYSICAL_01();
            render.mentalHP.fillAmount = ce.GetMENTAL_01();
            render.spiritualHP.fillAmount = ce.GetSPIRIT_01();

            render.craftingSkill.text = "+"+ce.GetAttribute(DBDef.TAG.CRAFTING).ToIntX10();
            render.gatheringSkill.text = "+" + ce.GetAttribute(DBDef.TAG.GATHERING).ToIntX10();
            render.ritualsSkill.text = "+" + ce.GetAttribute(DBDef.TAG.RITUALS).ToIntX10();
            render.researchSkill.text = "+" + ce.GetAttribute(DBDef.TAG.RESEARCH).ToIntX10();

            GroupTask currentTask = GetTaskForCharacter(ce.Id);
            // For an idle character the task badge is hidden and its rollover is disabled, so no
            // tooltip opens. Otherwise the hover lambdas capture this character's task.
            if (currentTask == null)
            {
                render.currentTask.SetActive(false);
                render.taskRollOver.triggerEvents=false;

            }
            else
            {
                render.currentTask.SetActive(true);
                render.currentTaskImage.texture = currentTask.GetIcon();
                render.taskRollOver.triggerEvents= true;
                render.taskRollOver.onEnter = (o) => { ActiveTaskRollOver(currentTask, item); };
                render.taskRollOver.onExit = (o) => { TopLayer.CloseTooltip(); };
            }

            render.characterRollOver.onEnter = (o) => { TopLayer.ShowClientEntityInfo(ce, item, null, null); };
            render.characterRollOver.onExit = (o) => { TopLayer.CloseTooltip(); };
        }

        protected override void UpdateWorkersArea()
        {
            List<ClientEntity> items = displayGroup.GetCharacters();

            // When the toggle is off, characters that already have a task are removed before
            // sorting.
            if (!tgShowBusy.isOn)
            {//Idle ones only
                items = items.FindAll(o => GetTaskForCharacter(o.Id) == null);
            }

            int sortFuncIdx = workersSort.GetSelectionNR();
            ScriptInfo sortFunc = workerSortingPack.script[sortFuncIdx];
            // The selected script is called with the list and does the actual sorting; its result
            // is cast back to a character list for the grid.
            items = Globals.CallFunction(sortFunc.script, items) as List<ClientEntity>;

            workersGrid.UpdateGrid(items);
        }

        protected override void UpdateTasksArea()
        {
            // The group's task list can hold other task types, and only gathering tasks are shown
            // here.
            tasksGrid.UpdateGrid(NavBar.GetGroupTasks().FindAll(o => o is GatheringTask));
        }
    }
}
