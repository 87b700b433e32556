/*
 * Drives the research screen for the displayed group. It shows the research point totals, a row
 * for each research task with its assigned workers, and a list of the group's characters with
 * their skills. OnStart loads the sorting scripts into the dropdown and fills the header.
 * InitializeGrids binds TaskSlot and WorkerSlot as the row builders for the two grids. The
 * add-character button in a task row assigns the free character with the highest related attribute
 * and then calls UpdateScreen. UpdateWorkersArea indexes the script pack loaded in OnStart, so
 * OnStart must run before any worker refresh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using PrinoVio;
using TMPro;

using Thea2.Common;
using Thea2.General;

namespace Thea2.Client
{
    /// <summary>
    /// Task screen for research, where characters are assigned to research tasks and the group's
    /// workers are listed with their skills.
    /// </summary>
    public class Research : TaskScreen
    {
        public TextMeshProUGUI rpCurrent;
        public TextMeshProUGUI advPoints;

        public Slider advancementProgress;

        public GridItemManager workersGrid;
        public GridItemManager tasksGrid;

        public Button btClose;

        public DropDownFilters workersSort;

        public Toggle tgShowBusy;

        public override void OnStart()
        {
            base.OnStart();

            // Each script in this pack becomes one dropdown option in the same order, so the
            // dropdown's selection index is also the index into workerSortingPack.script used when
            // sorting workers.
            workerSortingPack = DBDef.DBHelpers.GetDBInstance<DBDef.ScriptPack>(DBDef.SCRIPT_PACK.RESEARCH_SORT);

            List<string> names = new List<string>();
            foreach (var script in workerSortingPack.script)
            {
                names.Add(script.nameString);
            }
            workersSort.SetOptions(names);
            workersSort.SelectOption(0);
            // The handler is attached after the initial option is selected, so that first
            // selection is made before OnWorkerSortChanged is subscribed.
            workersSort.onChange += OnWorkerSortChanged;

            // The header texts and slider are filled only when lastUnlocks is set; otherwise they
            // keep whatever they already showed.
            if (ClientManager.Get().lastUnlocks != null)
            {
                FInt value = ClientManager.Get().lastUnlocks.rpProgress;
                FInt value2 = ClientManager.Get().lastUnlocks.rpRequired;
                rpCurrent.text = value + "/" + value2;

                advPoints.text = ClientManager.Get().lastUnlocks.unlockPoints.ToString();

                // The slider runs from 0 to 1, so unlockProgress is shown as a fraction of the
                // bar.
                advancementProgress.minValue = 0f;
                advancementProgress.maxValue = 1f;
                advancementProgress.value = ClientManager.Get().lastUnlocks.unlockProgress;
            }
        }

        protected override void InitializeGrids()
        {
            workersGrid.CustomDynamicItem(WorkerSlot, UpdateWorkersArea);
            tasksGrid.CustomDynamicItem(TaskSlot, UpdateTasksArea);
        }

        protected override void TaskSlot(GameObject item, System.Object source, object data = null, int itemIndex = 0)
        {
            ResearchTask groupTask = source as ResearchTask;
            ResearchTaskListItem tli = item.GetComponent<ResearchTaskListItem>();
            tli.researchIcon.texture = groupTask.GetIcon();

            // The task count is appended only when it is positive, giving a label such as "Name
            // (3)"; a zero count shows the name alone.
            if (groupTask.researchTaskCount > 0)
            {
                tli.researchName.text = Localization.Get(groupTask.GetName()) + " (" + groupTask.researchTaskCount + ")";
            }
            else
            {
                tli.researchName.text = Localization.Get(groupTask.GetName());
            }
            
        
            // The fuel check is made on the group rather than on the task, so every task row shows
            // the same no-fuel state.
            tli.noFuelIcon.SetActive(!displayGroup.ValidFuelCountForSeason());
            

            // The label reads progress/required followed by the workers' productivity, for example
            // "40/100(+6)".
            tli.taskProgressText.text = groupTask.progress + "/" + groupTask.requiredWork + "(+" + groupTask.GetWorkersProductivity(displayGroup) + ")";
            tli.taskProgress.minValue = 0;
            tli.taskProgress.maxValue = 1;
            // The bar is the fraction of work done, clamped to 0..1; 40 of 100 gives 0.4, and 150
            // of 100 is held at 1.
            tli.taskProgress.value = Mathf.Clamp01((float)groupTask.progress / (float)groupTask.requiredWork);
            // The label shows ExpectedTimeToEnd with its default argument, then the same call with
            // -1 in parentheses.
            tli.turnsLeft.text = groupTask.ExpectedTimeToEnd(displayGroup).ToString() + "(" + groupTask.ExpectedTimeToEnd(displayGroup, -1).ToString() + ")";

            DBDef.Research researchDef = groupTask.GetResearch();
            if (researchDef != null)
            {
                tli.rpAmount.text = researchDef.rpOnCompletion.ToString();
            }

            tli.characterSlotsGrid.CustomDynamicItem(TaskCharacterSlot, null);

            // The task stores worker ids, which are resolved here to entities of the displayed
            // group for the character slots.
            var workerList = new List<ClientEntity>();
                //if we have people assigned to this task
            if (groupTask.workers != null)
            {
                var charList = displayGroup.Entities;
                foreach (var workerId in groupTask.workers)
                {
                    var worker = charList.Find(o => o.Id == workerId);
                    if(worker==null)
                    {
                        Debug.LogError("[ERROR]missing worker index :" + workerId+ " for task "+groupTask.GetName());
                        // The loop stops at the first id not found in the group, so workerList
                        // holds only the workers resolved before it.
                        break;
                    }
                    workerList.Add(worker);
                }

                tli.characterSlotsGrid.UpdateGrid(workerList, groupTask);
            }
            else
            {
                tli.characterSlotsGrid.UpdateGrid(new List<ClientEntity>() { }, null);
            }

            // There is one flag for each possible worker slot, and only the slot whose index
            // equals the assigned count is true. With maxWorkers 3 and one worker the flags are
            // [false, true, false], so only the first empty slot shows the add button. A full task
            // has no true flag.
            var boolList = new List<bool>(groupTask.maxWorkers);
            for (int i = 0; i < groupTask.maxWorkers; i++)
                boolList.Add(i == ((workerList == null) ? 0 : workerList.Count));

            tli.emptySlotsGrid.CustomDynamicItem((v1, v2, v3, idx) =>
            {
                var addcharbutton = GameObjectUtils.FindByName(v1, "ButtonAddCharacter");
                if ((bool)v2 == true)
                {
                    addcharbutton.SetActive(true);
                    Button bt = addcharbutton.GetComponent<Button>();
                    // Listeners are cleared first so that repeated rebuilds of the same slot do
                    // not stack click handlers.
                    bt.onClick.RemoveAllListeners();
                    bt.onClick.AddListener(delegate ()
                    {
                        if (groupTask.workers != null)
                        {
                            int currentTaskWorkers = groupTask.workers.Count;
                            if (groupTask.maxWorkers - currentTaskWorkers < 1) return;//si no quedan huecos, no hace nada
                        }

                        List<ClientEntity> workers = displayGroup.GetCharacters();
                        // Only characters with no current task are candidates.
                        workers = workers.FindAll(o => GetTaskForCharacter(o.Id) == null);//- not busy in another task
                        // Sorts in descending order of the task's related attribute, so workers[0]
                        // is the strongest free candidate.
                        workers.Sort((a, b) =>
                        {
                            FInt _a = a.GetAttribute(groupTask.relatedAttribute);
                            FInt _b = b.GetAttribute(groupTask.relatedAttribute);
                            if (_a < _b)
                                return 1;
                            else if (_a == _b)
                                return 0;
                            else
                                return -1;
                        });
                        // Remaining free slots; with no worker list every slot counts as free.
                        int resta = (groupTask.workers == null) ? groupTask.maxWorkers : (groupTask.maxWorkers - groupTask.workers.Count);
                        if (workers.Count > 0 && resta > 0)//si hay empleados libres, y quedan slots
                            AssignWorkerToTask(workers[0], groupTask);//le asigna el primer worker devuelto
                        // The screen is refreshed after every click, whether or not a worker was
                        // assigned.
                        UpdateScreen();
                    });
                }
                else
                {
                    addcharbutton.SetActive(false);
                }
            }, null);

            tli.emptySlotsGrid.UpdateGrid(boolList);

            DragDropItem ddi = item.GetComponent<DragDropItem>();
            // Links the row's drag-drop component to this task so that dropped characters target
            // it.
            ddi.manager = groupTask;
        }

        protected override void UpdateWorkersArea()
        {
            List<ClientEntity> workers = displayGroup.GetCharacters();
            // With the toggle off, characters already busy on a task are left out of the list.
            if (tgShowBusy.isOn == false)
                workers = workers.FindAll(o => GetTaskForCharacter(o.Id) == null);
            int index = workersSort.GetSelectionNR();
            DBDef.ScriptInfo si = workerSortingPack.script[index];
            // The selected sort script receives the list and returns the ordered list, which is
            // cast back to a list of entities.
            workers = Globals.CallFunction(si.script, new object[] { workers }) as List<ClientEntity>;
            workersGrid.UpdateGrid(workers);
        }

        protected override void UpdateTasksArea()
        {
            // Only research tasks are taken from the group's tasks.
            tasksGrid.UpdateGrid(NavBar.GetGroupTasks().FindAll(o => o is ResearchTask));
        }

        protected override void WorkerSlot(GameObject item, System.Object source, object data = null, int itemIndex = 0)
        {
            ClientEntityCharacter cec = source as ClientEntityCharacter;
            WorkerListItem wli = item.GetComponent<WorkerListItem>();
            wli.characterImage.texture = cec.GetIcon();
            wli.characterName.text = cec.GetName();
            wli.physicalHP.fillAmount = cec.GetPHYSICAL_01();
            wli.mentalHP.fillAmount = cec.GetMENTAL_01();
            wli.spiritualHP.fillAmount = cec.GetSPIRIT_01();
            // Each skill is shown with a plus sign, scaled to an integer through ToIntX10.
            wli.craftingSkill.text = "+" + cec.GetAttribute(DBDef.TAG.CRAFTING).ToIntX10().ToString();
            wli.gatheringSkill.text = "+" + cec.GetAttribute(DBDef.TAG.GATHERING).ToIntX10().ToString();
            wli.ritualsSkill.text = "+" + cec.GetAttribute(DBDef.TAG.RITUALS).ToIntX10().ToString();
            wli.researchSkill.text = "+" + cec.GetAttribute(DBDef.TAG.RESEARCH).ToIntX10().ToString();

            GroupTask task = GetTaskForCharacter(cec.Id);
            // The current-task icon and its tooltip rollover are enabled only when the character
            // is busy.
            if (task == null)
            {
                wli.currentTask.SetActive(false);
                wli.taskRollOver.triggerEvents = false;
            }
            else
            {
                wli.currentTask.SetActive(true);
                wli.currentTaskImage.texture = task.GetIcon();
                wli.taskRollOver.triggerEvents = true;
                wli.taskRollOver.onEnter = delegate (object o)
                {
                    ActiveTaskRollOver(task, item);
                };
                wli.taskRollOver.onExit = delegate (object o)
                {
                    TopLayer.CloseTooltip();
                };
            }

            wli.characterRollOver.onEnter = delegate (object o)
            {
                TopLayer.ShowClientEntityInfo(cec, item);
            };
            wli.characterRollOver.onExit = delegate (object o)
            {
                TopLayer.CloseTooltip();
            };
        }
    }
}
