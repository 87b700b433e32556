/*
 * A base screen for assigning a group's characters to group tasks. PreStart caches the selected
 * group, waits for the nav bar's group data and builds the grids. PostStart draws the worker and
 * task areas and then subscribes to group-detail and drag-drop events. Subclasses supply those
 * areas and their slot fillers. Drops go through AssignWorkerToTask, which changes task worker
 * lists, marks tasks dirty on the nav bar, and is followed by a redraw.
 */
using Thea2.Common;
namespace Thea2.Client
{
	using System.Linq;
    using System.Collections;
    using System.Collections.Generic;
    using PrinoVio;
    using UnityEngine;
    using UnityEngine.UI;
    using TMPro;

    public abstract class TaskScreen : ScreenBase
    {
        // Display group contains changed item, for comparison with screen
        protected Thea2.Common.ClientGroupData displayGroup;

        protected DBDef.ScriptPack workerSortingPack, favsFiltersPack, favsSortingPack;
        /// <summary>
        /// Static, so the busy-workers choice carries over between task screens; OnStart copies it
        /// back onto the toggle.
        /// </summary>
        private static bool showBusyWorkers = false;
		private bool dirtyOrder = false;

		public override IEnumerator PreStart()
		{
			yield return base.PreStart();
            displayGroup = GroupSelectionManager.Get().GetSelectedGroup();

            yield return NavBar.Get().EnsureGroupData();

			// Grids are built only after the group data coroutine has finished.
			InitializeGrids();
		}

		protected abstract void UpdateWorkersArea();
		protected abstract void UpdateTasksArea();
		protected abstract void InitializeGrids();
		protected abstract void WorkerSlot(GameObject item, object source, object data = null, int itemIndex = 0);
		protected abstract void TaskSlot(GameObject item, object source, object data = null, int itemIndex = 0);

		public override void OnStart()
		{
			base.OnStart();

            GetSelectable<Toggle>("ToggleShowBusy").isOn = showBusyWorkers;
		}

		/// <summary>
		/// The tooltip depends on the task kind: gathering and crafting tasks show their item's
		/// entity info, and ritual tasks show a plain description. Any other task kind shows
		/// nothing.
		/// </summary>
		protected void ActiveTaskRollOver(GroupTask t, GameObject parentItem)
		{
			if (t is GatheringTask)
			{
				TopLayer.ShowClientEntityInfo((t as GatheringTask).GetItem(), parentItem);
			}
			else if (t is RitualsTask)
			{
				TopLayer.ShowSimpleTooltip(t.GetDescriptionInfo(), parentItem);
			}
			else if (t is CraftingTask)
			{
				TopLayer.ShowClientEntityInfo((t as CraftingTask).GetItem(), parentItem);
			}
		}

		public override IEnumerator PostStart()
		{
			yield return base.PostStart();

            UpdateScreen();

            // Listeners are registered after the first full draw.
            MHEventSystem.RegisterListener<NOGroupDetails>(GroupUpdate, this);
			MHEventSystem.RegisterListener(EventNames.DragDropEvent, DropEvent, this);
		}

		protected override bool ButtonClick(Selectable s)
		{
			// The base handler gets the first chance, and a true result stops the checks below.
			if (base.ButtonClick(s))
			{
				return true;
			}

			switch (s.name)
			{
				case "ButtonClose":
					NavBar.Close();
					return true;
				case "ToggleShowBusy":
					showBusyWorkers = (s as Toggle).isOn;
					UpdateScreen();
					return true;
				default:
					return false;
			}
		}

        protected Thea2.Common.GroupTask GetTaskForCharacter(int charID)
		{
			// Returns the first task whose worker list holds this ID, or null if the character is
			// on no task.
			return NavBar.GetGroupTasks().Find(o => o.workers != null && o.workers.Contains(charID));
		}

        protected List<ClientEntity> GetWorkersFromTask(GroupTask task)
        {
            // Yields null rather than an empty list when there is no display group or the task has
            // no worker list.
            if (displayGroup != null && task.workers != null)
            {
                return displayGroup.Entities.FindAll(o => task.workers.Contains(o.Id)); 
            }

            return null;
        }

		protected virtual void GroupUpdate(object dataA, object clientGroup)
		{
			ClientGroupData compGroup = clientGroup as ClientGroupData;

			// We need to check against the display group!
			if (displayGroup != null && displayGroup.GetID() == compGroup.GetID())
			{
				// Update both for now
				UpdateWorkersArea();
				UpdateTasksArea();
			}
		}

		protected virtual void UpdateScreen()
		{
			UpdateWorkersArea();
			UpdateTasksArea();
		}

		#region Assigment screen functions

		protected void TaskCharacterSlot(GameObject item, object source, object data = null, int itemIndex = 0)
		{
			Thea2.Common.ClientEntityCharacter c = source as Thea2.Common.ClientEntityCharacter;
			Thea2.Common.GroupTask task = data as Thea2.Common.GroupTask;
			RawImage im = item.GetComponentInChildren<RawImage>();
			im.texture = c.GetIcon();
			TextMeshProUGUI text = item.GetComponentInChildren<TextMeshProUGUI>();


			// Gathering output is scaled by the resource's seasonal factor for the current turn.
			// For example, efficiency 3 with factor 0.8 gives 2.4, which shows as "+2".
			float mult = 1.0f;
			if (task is Thea2.Common.GatheringTask)
			{
				Thea2.Common.GatheringTask gt = task as Thea2.Common.GatheringTask;
				mult = GameplayUtils.GetSeasonalGather(gt.GetResource(), FSMCoreGame.GetTurnData().turnNumber);
			}

			text.text = "+" + Mathf.RoundToInt(mult * task.GetWorkerEfficiency(c));

			// Add remove button event handler
			GameObject removeButton = GameObjectUtils.FindByName(item, "ButtonRemoveCharacter");
			Button b = removeButton.GetComponent<Button>();

			// Old handlers are cleared first so that a refilled slot does not also run handlers
			// from earlier fills.
			b.onClick.RemoveAllListeners();
			b.onClick.AddListener(() =>
			{
				// Removal uses the slot index, so itemIndex must match the character's position in
				// the task's worker list.
				task.RemoveWorkerAt(itemIndex); NavBar.DirtyTasks();
                UpdateScreen();
			});

		}

		private void DropEvent(object dataA, object dataB)
		{
			// Drops are ignored while any child screen sits on the popup layer.
			if(children != null && children.Count > 0)
			{
				State pScreen = children.Find(o => UIManager.GetLayerFor(o as ScreenBase)== UIManager.Layer.Popup);
				if(pScreen != null)
				{
					return;
				}
			}

			// t0 is the dragged entity and t1 its source. The target container is dataB's t1.
			var dragSlotData = dataA as Multitype<ClientEntity, object>;
			var dragParent = dataB as Multitype<object, object>;
			Debug.Log("Dragged " + dragSlotData.t0.GetName() + " from " + dragSlotData.t1 + " to " + (dragParent != null? dragParent.t1 : "NULL"));

			// Dropping anywhere other than a task container unassigns the character.
			if (dragParent == null || !(dragParent.t1 is GroupTask))
			{
				// Not dragged into a task container, remove from task
				AssignWorkerToTask(dragSlotData.t0, null);
			}
			else
			{
				// Dragged into assignable bit
				AssignWorkerToTask(dragSlotData.t0, dragParent.t1 as GroupTask);
			}



			UpdateScreen();
		}

		/// <summary>
		/// A null task means unassign only. If the target is already the character's task, nothing
		/// changes. A full target is rejected before the old task is touched, so the character
		/// keeps it. For example, maxWorkers 3 with 3 workers gives 3 - 3 = 0, which is below 1, so
		/// the call returns.
		/// </summary>
		public void AssignWorkerToTask(ClientEntity ce, GroupTask task)
		{
			var prevTask = GetTaskForCharacter(ce.Id);
			if (prevTask == task)
			{
				// No need to move
				return;
			}

			// A full task takes no one, so the character keeps its current task
			if (task != null && task.workers != null && (task.maxWorkers - task.workers.Count < 1))
			{
				return;
			}

			if (prevTask != null)
			{
				prevTask.RemoveWorker(ce.Id);
				NavBar.DirtyTasks();
			}

			// Capacity is checked again after the removal above, before the character is added.
			if (task != null)
			{
				// We can only fit X characters per task, unless null task
				if (task.workers != null && (task.maxWorkers - task.workers.Count < 1))
				{
					return;
				}

				task.AddWorker(ce.Id);
				NavBar.DirtyTasks();
			}
		}
		#endregion

		public void OrderChanges()
		{
			// Only raises the flag; no redraw happens here.
			dirtyOrder = true;
		}

		#region Filtering and sorting

		/// <summary>
		/// A sort change redraws only the worker area.
		/// </summary>
		protected void OnWorkerSortChanged(object obj)
		{
			UpdateWorkersArea();
		}

        #endregion
    }
}
