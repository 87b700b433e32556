/*
 * Drives the shared task screen behind the Crafting, Cooking and Rituals subclasses. It fills
 * three grids: the displayed group's workers, the queued tasks that the subclass's
 * SelectRelevantTasks accepts, and the favourite recipes. OnStart loads script packs and fills the
 * sort and filter dropdowns from them; the selected index later picks which script
 * Globals.CallFunction runs over a list. The queue and the favourites live in NavBar's lists, and
 * each edit here calls NavBar.DirtyTasks and then refreshes the screen. groupTasks holds the
 * filtered queue as last shown, and the queue-move buttons use it to find a task's neighbours.
 */
using System.Collections.Generic;
using Thea2.Common;
using PrinoVio;
using UnityEngine;
using System;
using UnityEngine.UI;
using System.Linq;
using DBDef;
using Thea2.Server;

namespace Thea2.Client
{
	/// <summary>
	/// Abstract base; each subclass decides through SelectRelevantTasks which queued tasks and
	/// favourites belong to its screen.
	/// </summary>
	public abstract class CraftingTaskScreenBase : TaskScreen
	{
		public GridItemManager workers;
		public GridItemManager tasks;
		public GridItemManager favourites;

		public Button btNewTask;
		public Button btClose;

		public Toggle tgShowBusyWorkers;
		public Toggle tgShowPossibleRecipes;

		public DropDownFilters workersSortBy;

		public DropDownFilters favsSortBy;
		public DropDownFilters favsFilterBy;

		/// <summary>
		/// Filtered copy of NavBar's task list, kept in NavBar's order and rebuilt by
		/// UpdateTasksArea; the reorder buttons in TaskSlot read positions from it.
		/// </summary>
		public List<GroupTask> groupTasks;
		protected DBDef.Tag taskTag;

		/// <summary>
		/// Predicate that UpdateTasksArea applies to the group's task queue and UpdateFavorites
		/// applies to the favourites list.
		/// </summary>
		protected abstract bool SelectRelevantTasks(GroupTask t);

		//-------------------------------------------
		public override void OnStart()
		{
			// Base setup runs first so displayGroup and the grids are ready before the dropdowns
			// are filled.
			base.OnStart();
			Vector3i pos = displayGroup.GetPos();
			// Listens for any screen closing; ScreenClose reacts only when a Recipe popup closes.
			MHEventSystem.RegisterListener(EventNames.UIScreenClose, ScreenClose, this);

			// Each dropdown option is the name of one script in the pack, in pack order, so the
			// selected option index is also the index into workerSortingPack.script that
			// UpdateWorkersArea calls.
			workerSortingPack = DBHelpers.GetDBInstance<ScriptPack>(SCRIPT_PACK.CRAFTING_SORT);
			List<string> options = new List<string>();
			foreach (ScriptInfo info in workerSortingPack.script)
				options.Add(info.nameString);

			workersSortBy.SetOptions(options);
			workersSortBy.SelectOption(0);
			workersSortBy.onChange += OnWorkerSortChanged;

			//do filters, sorting only if crafting
			if (this is Crafting)
			{
				// Only the Crafting screen loads a favourites filter pack; for other screens
				// favsFiltersPack is not set here, and UpdateFavorites skips filtering when it is
				// null.
				favsFiltersPack = DBHelpers.GetDBInstance<ScriptPack>(SCRIPT_PACK.CRAFTING_FAVS_FILTERS);
				options = new List<string>();
				foreach (ScriptInfo info in favsFiltersPack.script)
					options.Add(info.nameString);

				favsFilterBy.SetOptions(options);
				favsFilterBy.SelectOption(0);
				favsFilterBy.onChange += OnFavsFiltersChanged;

				// Crafting's favourites sort pack is set here; Cooking and Rituals get their own
				// packs just below.
				favsSortingPack = DBHelpers.GetDBInstance<ScriptPack>(SCRIPT_PACK.CRAFTING_FAVS_SORT);
			}

			if (this is Cooking)
				favsSortingPack = DBHelpers.GetDBInstance<ScriptPack>(SCRIPT_PACK.COOKING_FAVS_SORT);
			else if (this is Rituals)
				favsSortingPack = DBHelpers.GetDBInstance<ScriptPack>(SCRIPT_PACK.RITUALS_FAVS_SORT);

			// Options are rebuilt from whichever favourites sort pack was chosen above.
			options = new List<string>();
			foreach (ScriptInfo info in favsSortingPack.script)
				options.Add(info.nameString);

			favsSortBy.SetOptions(options);
			favsSortBy.SelectOption(0);
			// The sort dropdown shares the filter handler, because both only need the favourites
			// grid rebuilt.
			favsSortBy.onChange += OnFavsFiltersChanged;
		}

		/// <summary>
		/// A closing Recipe popup may have queued a new task, so the whole screen is refreshed;
		/// other screens closing are ignored.
		/// </summary>
		void ScreenClose(object sender, object e)
		{
			ScreenBase s = sender as ScreenBase;
			if (s is Recipe)
				UpdateScreen();
		}

		//-------------------------------------------
		protected override void InitializeGrids()
		{
			// Each grid gets a per-item fill callback and the method that rebuilds its contents.
			workers.CustomDynamicItem(WorkerSlot, UpdateWorkersArea);
			tasks.CustomDynamicItem(TaskSlot, UpdateTasksArea);
			favourites.CustomDynamicItem(FavoriteSlot, UpdateFavorites);

		}

		//-------------------------------------------
		protected override bool ButtonClick(Selectable s)
		{
			// The base class handles the shared buttons first; if it consumes the click, nothing
			// here runs.
			if (base.ButtonClick(s))
				return true;

			switch (s.name)
			{
				case "ButtonNewTask":
					// Opens the recipe picker as a popup owned by this screen and sets its
					// category from the subclass type; any screen that is neither Crafting nor
					// Cooking gets the Rituals category.
					Recipe r = UIManager.Open<Recipe>(UIManager.Layer.Popup, this);
					if (this is Crafting)
						r.screenCategory = Recipe.Category.Crafting;
					else if (this is Cooking)
						r.screenCategory = Recipe.Category.Cooking;
					else
						r.screenCategory = Recipe.Category.Rituals;
					return true;
				// Toggles are routed by object name too; changing "show possible" only needs a
				// refresh, because UpdateFavorites reads the toggle state.
				case "ToggleShowPossible":
					UpdateScreen();
					return true;

			}
			return false;
		}

		void OnFavsFiltersChanged(object obj)
		{
			UpdateFavorites();
		}

		//-------------------------------------------
		protected override void WorkerSlot(GameObject item, object source, object data = null, int index = 0)
		{
			// Fills one worker row: icon, name, the three health bars as 0..1 fill amounts, and
			// four skill values shown as "+" followed by ToIntX10.
			ClientEntityCharacter character = source as ClientEntityCharacter;
			WorkerListItem script = item.GetComponent<WorkerListItem>();

			script.characterImage.texture = character.GetIcon();
			script.characterName.text = character.GetName();

			//set physical, mental and spiritual healths
			script.physicalHP.fillAmount = character.GetPHYSICAL_01();
			script.mentalHP.fillAmount = character.GetMENTAL_01();
			script.spiritualHP.fillAmount = character.GetSPIRIT_01();

			//build skills list, for now actual values
			script.craftingSkill.text = "+" + character.GetAttribute(TAG.CRAFTING).ToIntX10();
			script.gatheringSkill.text = "+" + character.GetAttribute(TAG.GATHERING).ToIntX10();

			script.ritualsSkill.text = "+" + character.GetAttribute(TAG.RITUALS).ToIntX10();
			script.researchSkill.text = "+" + character.GetAttribute(TAG.RESEARCH).ToIntX10();


			//do current task
			GroupTask assignment = GetTaskForCharacter(character.Id);
			// An idle character hides the current-task badge; a busy one shows the task icon and a
			// task tooltip on hover.
			if (assignment == null)
			{
				script.currentTask.SetActive(false);
			}
			else
			{
				script.currentTask.SetActive(true);
				script.currentTaskImage.texture = assignment.GetIcon();

				Callback rolloverIn = (o) =>
				{
					ActiveTaskRollOver(assignment, item);
				};

				Callback rollOverOut = (o) =>
				{
					TopLayer.CloseTooltip(true);
				};
				script.taskRollOver.triggerEvents = true;
				script.taskRollOver.onEnter = rolloverIn;
				script.taskRollOver.onExit = rollOverOut;
			}


			// Hovering the character shows its entity info, anchored to this row.
			Callback characterRolloverIn = (o) =>
			{					
				TopLayer.ShowClientEntityInfo(character,item);
			};

			Callback characterIconRollOverOut = (o) =>
			{
				TopLayer.CloseTooltip(true);
			};

			script.characterRollOver.onEnter = characterRolloverIn;
			script.characterRollOver.onExit = characterIconRollOverOut;


		}

		//-------------------------------------------
		protected override void TaskSlot(GameObject item, object source, object data = null, int itemIndex = 0)
		{
			// Fills one queued-task row. Because the button handlers below call TaskSlot again on
			// the same row, all listeners are cleared before they are added again.
			CraftingTask task = source as CraftingTask;
			CraftingTaskListItem script = item.GetComponent<CraftingTaskListItem>();

			script.itemImage.texture = task.GetIcon();
			// A remainingCount of -1 or lower means the task repeats forever and is shown as "∞".
			script.taskRepetition.text = task.remainingCount > -1 ? task.remainingCount + "" : "∞";
			script.itemName.text = task.GetName();

			// Shows the pack size and how many of the product the group already holds, taken from
			// the first similar item only; for example a pack size of 5 with 12 in stock shows "5
			// (12)".
			if (displayGroup.Entities != null)
			{
				int si = 0;
				ClientEntityItem ei = task.GetItem();
				foreach (ClientEntity r in displayGroup.Entities)
				{
					if (r.IsItem() && r.Similar(ei))
					{
						si = r.GetCount();
						break;
					}
				}
				script.packSize.text = task.packSize + " (" + si + ")";
			}
			else
				script.packSize.text = task.packSize + "";



			script.progressBar.minValue = 0;
			script.progressBar.maxValue = 1;
			// Progress as a clamped fraction; for example progress 30 of requiredWork 40 fills the
			// bar to 0.75.
			script.progressBar.value = Mathf.Clamp01((float)task.progress / (float)task.requiredWork);


			// Despite its name, minSkill ends up as the highest related attribute among the task's
			// workers, or zero when it has none; it feeds the success-chance display further down.
			FInt minSkill = FInt.ZERO;
			//set characters that are working here
			List<ClientEntity> workerList = new List<ClientEntity>();
			script.characterSlotsGrid.CustomDynamicItem(TaskCharacterSlot);
			if (task.workers != null)
			{
				List<ClientEntity> characters = displayGroup.Entities;
				foreach (int workerIndex in task.workers)
				{
					ClientEntity worker = characters.Find((o) => o.Id == workerIndex);
					if (worker == null)
					{
						// A worker id that is not among the group's entities is logged and ends
						// the loop, so any later workers are left out of the list and out of
						// minSkill.
						Debug.LogError("[ERROR]missing worker index :" + workerIndex + " for task " + task.GetName());
						break;
					}

					minSkill = FInt.Max(minSkill, worker.GetAttribute(task.relatedAttribute));
					workerList.Add(worker);
				}

				script.characterSlotsGrid.UpdateGrid(workerList, task);
			}
			else
				script.characterSlotsGrid.UpdateGrid(new List<ClientEntity>());

			//character slots
			List<bool> slots = new List<bool>(task.maxWorkers);
			for (int i = 0; i < task.maxWorkers; i++)
				slots.Add(i == workerList.Count);

			// The add button assigns the idle character whose related attribute is highest.
			script.emptySlotsGrid.CustomDynamicItem((v1, v2, v3, idx) =>
			{
				GameObject addButton = v1.FindByName("ButtonAddCharacter");
				if ((bool)v2)
				{
					addButton.SetActive(true);
					Button bt = addButton.GetComponent<Button>();
					bt.onClick.RemoveAllListeners();
					bt.onClick.AddListener(() => {
						// The task may have filled up since the row was drawn, so the click does
						// nothing when no slot is free.
						if (task.workers != null && task.maxWorkers - task.workers.Count < 1)
							return;

						List<ClientEntity> l = displayGroup.GetCharacters();
						l = l.FindAll((o) => { return GetTaskForCharacter(o.Id) == null; });
						// Sorts in descending order of the task's related attribute, so l[0] is
						// the best idle candidate.
						l.Sort((ClientEntity a, ClientEntity b) =>
						{
							FInt aq = a.GetAttribute(task.relatedAttribute);
							FInt bq = b.GetAttribute(task.relatedAttribute);

							if (aq < bq)
								return 1;
							if (aq == bq)
								return 0;
							return -1;
						});

						// A null workers list counts as every slot being free.
						int num = task.workers == null ? task.maxWorkers : task.maxWorkers - task.workers.Count;
						if (l.Count > 0 && num > 0)
							AssignWorkerToTask(l[0], task);

						UpdateScreen();
					});

				}
				else
				{
					addButton.SetActive(false);
				}

			});
			script.emptySlotsGrid.UpdateGrid(slots);



			//set rollovers
			if (script.rollOverOut != null)
			{
				// Entering this area shows the crafted item's info and leaving it closes the
				// tooltip.
				Callback characterIconRollOverOut = (o) =>
				{
					ClientEntityItem r = task.GetItem();
					TopLayer.ShowClientEntityInfo(r, item);
				};

				Callback characterIconRollOver = (o) =>
				{
					TopLayer.CloseTooltip(true);
				};

				script.rollOverOut.onEnter = characterIconRollOverOut;
				script.rollOverOut.onExit = characterIconRollOver;
			}

			// The drag-drop component gets the task as its manager, so dragging this row refers to
			// this task.
			DragDropItem dd = item.GetComponent<DragDropItem>();
			dd.manager = task;


			//set materials
			Resource material1 = task.GetMaterial1();
			Resource material2 = task.GetMaterial2();
			script.material1.SetActive(true);

			int maxCraft = 0;

			bool canCraftCount = true;
			ItemResource ir = ItemBase.GetItemForResource(material1);
			if (ir != null)
			{
				script.material1Image.texture = AssetManager.GetTexture(TextureAtlasses.Items, ir.GetDescriptionInfo().iconName);
				int reqCount = task.GetMaterial1Count();
				int materialCount = displayGroup.GetCountByDescritptionInfo(ir.GetDescriptionInfo());

				// When both materials are the same resource, their amounts are merged into this
				// first line and the second material row is hidden below.
				if (material2 == material1)
					reqCount += task.GetMaterial2Count();

				// sumReq is the material still needed for the whole run. With reqCount 4 and
				// remainingCount 3 it is 4 + 2×4 = 12 before work starts, and 0 + 2×4 = 8 once
				// progress > 0, because the item in progress is not counted again. An infinite
				// count (-1) counts as a single item.
				int sumReq = (task.progress > 0 ? 0 : 1) * reqCount + (Mathf.Max(1, task.remainingCount) - 1) * reqCount;
				if (task.remainingCount > 1 || task.progress > 0)
					script.material1Amounts.text = materialCount + "/" + reqCount + "(" + sumReq + ")";
				else
					script.material1Amounts.text = materialCount + "/" + reqCount;

				// The missing marker and canCraftCount both compare the whole run's need against
				// stock, not a single item's need.
				script.material1Missing.SetActive(sumReq > materialCount);
				canCraftCount = sumReq <= materialCount;

				script.material1Tick.SetActive(task.progress > 0);
				// Number of items the current stock allows, plus one for the item already in
				// progress; for example 10 in stock with reqCount 4 gives 2, or 3 if work has
				// started.
				maxCraft = materialCount / reqCount + (task.progress > 0 ? 1 : 0);


				if (script.m1RollOverOut != null)
				{
					Callback m1IconRollOverOut = (o) =>
					{
						ClientEntityItem r = new ClientEntityItem(ir, reqCount);
						TopLayer.ShowClientEntityInfo(r, item);
					};

					Callback m1IconRollOver = (o) =>
					{
						TopLayer.CloseTooltip(true);
					};

					script.m1RollOverOut.onEnter = m1IconRollOverOut;
					script.m1RollOverOut.onExit = m1IconRollOver;
				}
			}

			//second material 
			if (material2 == material1 || material2 == null)
				script.material2.SetActive(false);
			else
			{
				// A distinct second material repeats the same sums, and maxCraft takes the lower
				// of the two limits.
				script.material2.SetActive(true);
				ItemResource ir2 = ItemBase.GetItemForResource(material2);
				if (ir2 != null)
				{
					script.material2Image.texture = AssetManager.GetTexture(TextureAtlasses.Items, ir2.GetDescriptionInfo().iconName);

					int reqCount = task.GetMaterial2Count();
					int materialCount = displayGroup.GetCountByDescritptionInfo(ir2.GetDescriptionInfo());

					int sumReq = (task.progress > 0 ? 0 : 1) * reqCount + (Mathf.Max(1, task.remainingCount) - 1) * reqCount;
					if (task.remainingCount > 1 || task.progress > 0)
						script.material2Amounts.text = materialCount + "/" + reqCount + "(" + sumReq + ")";
					else
						script.material2Amounts.text = materialCount + "/" + reqCount;

					script.material2Missing.SetActive(sumReq > materialCount);
					// Either material falling short makes the task uncraftable.
					canCraftCount = canCraftCount && !(sumReq > materialCount);
					script.material2Tick.SetActive(task.progress > 0);

					maxCraft = Mathf.Min(maxCraft, materialCount / reqCount + (task.progress > 0 ? 1 : 0));

					if (script.m2RollOverOut != null)
					{
						Callback m1IconRollOverOut = (o) =>
						{
							ClientEntityItem r = new ClientEntityItem(ir2, reqCount);
							TopLayer.ShowClientEntityInfo(r, item);
						};

						Callback m1IconRollOver = (o) =>
						{
							TopLayer.CloseTooltip(true);
						};

						script.m2RollOverOut.onEnter = m1IconRollOverOut;
						script.m2RollOverOut.onExit = m1IconRollOver;
					}
				}
			}

			//force can make if we dragging already
			canCraftCount = canCraftCount || task.progress > 0;

			//turn count string...make it pretty
			if (canCraftCount)
			{
				// When materials suffice (or work has already started), shows progress, the
				// workers' productivity per step and the expected turns; otherwise productivity
				// shows +0 and the turns show "-".
				script.productionProgress.text = task.progress + "/" + task.requiredWork + "(+" + task.GetWorkersProductivity(displayGroup) + ")";
				script.turnsToComplete.text = task.ExpectedTimeToEnd(displayGroup) + "(" + task.ExpectedTimeToEnd(displayGroup, -1) + ")";
			}
			else
			{
				script.productionProgress.text = task.progress + "/" + task.requiredWork + "(+" + 0 + ")";
				script.turnsToComplete.text = "-";
			}

			// The button handlers below pass data as true so a redraw keeps the options and
			// repetitions panels open; any other refresh collapses them.
			if (data is bool == false || (bool)data == false)
			{
				script.tgTaskOptions.isOn = false;
				script.tgRepetitions.isOn = false;
			}
			script.btCancelTask.onClick.RemoveAllListeners();
			// Cancelling removes the task from the group's full queue, not only from the filtered
			// view.
			script.btCancelTask.onClick.AddListener(delegate
			{
				NavBar.GetGroupTasks().Remove(task);
				NavBar.DirtyTasks();
				UpdateScreen();
			});

			//wire increase by one
			script.btIncreaseByOne.onClick.RemoveAllListeners();
			script.btIncreaseByOne.onClick.AddListener(delegate
			{
				// Going up from infinite (-1) gives max(1, 0) = 1, so the first press turns an
				// endless task into a single run.
				task.remainingCount = Mathf.Max(1, task.remainingCount + 1);
				NavBar.DirtyTasks();
				TaskSlot(item, source, true);
			});

			//wire reduce by one
			script.btReduceByOne.onClick.RemoveAllListeners();
			script.btReduceByOne.onClick.AddListener(delegate
			{
				// The count never drops below 1 by this button, and nothing happens while the task
				// is infinite.
				if (task.remainingCount > 1)
				{
					task.remainingCount = Mathf.Max(1, task.remainingCount - 1);
					NavBar.DirtyTasks();
					TaskSlot(item, source, true);
				}
			});

			//max possible
			script.btMaxPossible.onClick.RemoveAllListeners();
			script.btMaxPossible.onClick.AddListener(delegate
			{
				// Uses the maxCraft worked out when this row was last filled, never less than 1.
				task.remainingCount = Mathf.Max(1, maxCraft);
				NavBar.DirtyTasks();
				TaskSlot(item, source, true);
			});

			//infinite steam
			script.btInfinite.onClick.RemoveAllListeners();
			script.btInfinite.onClick.AddListener(delegate
			{
				// -1 marks an endless task, shown as "∞".
				task.remainingCount = -1;
				NavBar.DirtyTasks();
				TaskSlot(item, source, true);
			});


			//wire queue top
			script.btQueueTop.onClick.RemoveAllListeners();
			script.btQueueTop.onClick.AddListener(delegate
			{
				// Position checks use the filtered groupTasks, but the move edits NavBar's full
				// list; moving to the top puts the task at index 0 of the full queue.
				if (groupTasks.IndexOf(task) > 0)
				{
					NavBar.GetGroupTasks().Remove(task);
					NavBar.GetGroupTasks().Insert(0, task);
					NavBar.DirtyTasks();
					UpdateTasksArea();
					OrderChanges();
				}			
			});

			//wire queue to end
			script.btQueueBottom.onClick.RemoveAllListeners();
			script.btQueueBottom.onClick.AddListener(delegate
			{
				// Moving to the bottom appends the task to the end of the full queue, after tasks
				// of any kind.
				if (groupTasks.IndexOf(task) < groupTasks.Count - 1)
				{
					NavBar.GetGroupTasks().Remove(task);
					NavBar.GetGroupTasks().Add(task);
					NavBar.DirtyTasks();
					UpdateTasksArea();
					OrderChanges();
				}
			});

			//wire queue up one
			script.btQueueOneUp.onClick.RemoveAllListeners();
			// Inserts the task just before the previous relevant task in the full list, stepping
			// over tasks this screen does not show; for example full [A, x, B] with x not shown,
			// moving B up gives [B, A, x].
			script.btQueueOneUp.onClick.AddListener(delegate
			{
				int i = groupTasks.IndexOf(task);
				if (i > 0)
				{
					GroupTask prev = groupTasks[i - 1];
					int openIndex = NavBar.GetGroupTasks().IndexOf(task);
					NavBar.GetGroupTasks().RemoveAt(openIndex);

					int newIndex = NavBar.GetGroupTasks().IndexOf(prev);
					NavBar.GetGroupTasks().Insert(newIndex, task);
					NavBar.DirtyTasks();
					UpdateTasksArea();
					OrderChanges();
				}
			});

			//wire queue down one
			script.btQueueOneDown.onClick.RemoveAllListeners();
			// Places the task just after the next relevant task in the full list, or at the end
			// when that task is last; for example full [A, x, B] with x not shown, moving A down
			// removes it to get [x, B] and then appends it, giving [x, B, A].
			script.btQueueOneDown.onClick.AddListener(delegate
			{
				int i = groupTasks.IndexOf(task);
				if (i < groupTasks.Count - 1)
				{
					GroupTask next = groupTasks[i + 1];
					int openIndex = NavBar.GetGroupTasks().IndexOf(task);
					NavBar.GetGroupTasks().RemoveAt(openIndex);

					int newIndex = NavBar.GetGroupTasks().IndexOf(next);
					if (newIndex < NavBar.GetGroupTasks().Count - 1)
						NavBar.GetGroupTasks().Insert(newIndex + 1, task);
					else
						NavBar.GetGroupTasks().Add(task);
					NavBar.DirtyTasks();
					UpdateTasksArea();
					OrderChanges();
				}
			});

			//wire favourite task
			script.tgFavourite.onValueChanged.RemoveAllListeners();
			// isOn is set while no listener is attached, so showing the current state does not add
			// or remove a favourite.
			bool value = NavBar.GetFavouriteList().FindIndex((o) => { return o.Similar(task); }) >= 0;
			script.tgFavourite.isOn = value;
			// The toggle's value is ignored: a similar favourite is removed if one exists, and
			// otherwise a deep clone is stored with no workers and zero progress, so the stored
			// favourite does not carry this task's current state.
			script.tgFavourite.onValueChanged.AddListener((on)=>
			{
				CraftingTask t = NavBar.GetFavouriteList().Find((o) => { return o.Similar(task); });
				if (t != null)
					NavBar.GetFavouriteList().Remove(t);
				else
				{
					CraftingTask nt = ProtoBuf.Serializer.DeepClone(task);
					nt.workers = new List<int>();
					nt.progress = 0;
					NavBar.GetFavouriteList().Add(nt);
				}

				UpdateScreen();
			});

			//success / chance indicator
			if (task is ItemCraftingTask || task is BuildingCraftingTask)
			{
				// Failure and master-craft percentages come from minSkill and both counted
				// materials, shown for item and building tasks only.
				Multitype<int, int> percents = ItemBase.GetCraftChancesForSkill(minSkill, DBUtils.FactoryCountedResource(task.GetMaterial1(), task.GetMaterial1Count()),DBUtils.FactoryCountedResource(task.GetMaterial2(),task.GetMaterial2Count()));
				if (script.chanceFailure != null)
				{
					script.chanceFailure.text = percents.t0 + "%";
					script.chanceMaster.text = percents.t1 + "%";
				}
				script.replaceBuildingIcon.SetActive(false);
			}

			// The no-fuel icon shows whenever the group's fuel is not valid for the season,
			// whatever the task.
			script.noFuelIcon.SetActive(!displayGroup.ValidFuelCountForSeason());
			if (task is BuildingCraftingTask) {
				ClientGroupData cgData = ClientGroupData.GetFor(task.groupOwner);
				BuildingRecipe rec = task.GetRecipe<BuildingRecipe>();
				ClientEntityItem item2 = task.GetItem();
				// For building tasks whose product is not a ship, the replace icon shows when the
				// owner group already has an item built from the same building recipe.
				if(item2 == null || item2.GetAttribute(TAG.SHIP) == 0)
				{
					if (cgData.Entities != null) {
						ClientEntity fnd = cgData.Entities.Find((o) => { return o.IsItem() && (o as ClientEntityItem).RecipeDBID == rec.dbName; });
						if (fnd != null) {
							script.replaceBuildingIcon.SetActive(true);
						}
					}
				}
			}
		}

		//-------------------------------------------
		void FavoriteSlot(GameObject item, object source, object data = null, int index = 0)
		{
			// Fills one favourite row. Read-only stock checks decide the missing markers, and the
			// add button queues a fresh copy.
			FavListItem script = item.GetComponent<FavListItem>();
			CraftingTask ct = source as CraftingTask;

			script.itemImage.texture = ct.GetIcon();

			int craftType = 0;
			// HandSlots from the library source picks the one-hand or two-hand marker; without a
			// source both are hidden.
			if (ct.GetLibrarySource() != null)
				craftType = ct.GetLibrarySource().HandSlots();

			script.item1H.SetActive(craftType == 1);
			script.item2H.SetActive(craftType == 2);

			script.material1Tick.SetActive(false);
			script.material2Tick.SetActive(false);

			Callback itemIconRollOverOut = (o) =>
			{
				// Ritual favourites show a simple description tooltip anchored to the screen; the
				// others show the product's entity info.
				if (ct is RitualsTask)
					TopLayer.ShowSimpleTooltip(ct.GetDescriptionInfo(),gameObject);
				else
					TopLayer.ShowClientEntityInfo(ct.GetItem(), item);
			};

			Callback itemIconRollOver = (o) =>
			{
				TopLayer.CloseTooltip(true);
			};

			script.itemRollOverOut.onEnter = itemIconRollOverOut;
			script.itemRollOverOut.onExit = itemIconRollOver;


			//set costs
			if (ct.GetMaterial1() != ct.GetMaterial2() && ct.GetMaterial2() != null)
			{

				// Distinct materials get separate icons, each with its required and held counts
				// shown as "required/held", the reverse order of the task rows.
				script.material1Image.texture = AssetManager.GetTexture(ct.GetMaterial1());
				if (ct.GetMaterial2() != null)
				{
					script.material2Image.transform.parent.gameObject.SetActive(true);
					script.material2Image.texture = AssetManager.GetTexture(ct.GetMaterial2());
				}
				else
				{
					script.material2Image.transform.parent.gameObject.SetActive(false);
				}
				// Stock is found by matching the resource among the group's resources; a resource
				// the group lacks counts as 0.
				ClientEntity rs1 = displayGroup.GetResources().Find((o) => { return (o as ClientEntityItem).GetResource() == ct.GetMaterial1(); });
				ClientEntity rs2 = displayGroup.GetResources().Find((o) => { return (o as ClientEntityItem).GetResource() == ct.GetMaterial2(); });

				int is1 = rs1 == null ? 0 : (rs1 as ClientEntityItem).Count;
				int is2 = rs2 == null ? 0 : (rs2 as ClientEntityItem).Count;
				script.item1Count.text = ct.GetMaterial1Count() + "/" + is1;
				script.item2Count.text = ct.GetMaterial2Count() + "/" + is2;

				script.material1Missing.SetActive(is1 < ct.GetMaterial1Count());
				script.material2Missing.SetActive(is2 < ct.GetMaterial2Count());

				Callback m1IconRollOverOut = (o) =>
				{
					ClientEntityItem r = new ClientEntityItem(ItemBase.GetItemForResource(ct.GetMaterial1()), ct.GetMaterial1Count());
					TopLayer.ShowClientEntityInfo(r, item);
				};

				Callback m1IconRollOver = (o) =>
				{
					TopLayer.CloseTooltip(true);
				};

				Callback m2IconRollOverOut = (o) =>
				{
					ClientEntityItem r = new ClientEntityItem(ItemBase.GetItemForResource(ct.GetMaterial2()), ct.GetMaterial2Count());
					TopLayer.ShowClientEntityInfo(r, item);
				};

				Callback m2IconRollOver = (o) =>
				{
					TopLayer.CloseTooltip(true);
				};

				script.m1RollOverOut.onEnter = m1IconRollOverOut;
				script.m1RollOverOut.onExit = m1IconRollOver;

				script.m2RollOverOut.onEnter = m2IconRollOverOut;
				script.m2RollOverOut.onExit = m2IconRollOver;

			}
			else
			{
				// The same material used twice (or no second material) shows one icon with the
				// combined need; for example 2 + 3 required against 4 held shows "5/4" and the
				// missing marker.
				script.material1Image.texture = AssetManager.GetTexture(ct.GetMaterial1());
				script.material2Image.transform.parent.gameObject.SetActive(false);

				ClientEntity rs = displayGroup.GetResources().Find((o) => { return (o as ClientEntityItem).GetResource() == ct.GetMaterial1(); });
				int tc = ct.GetMaterial1Count() + ct.GetMaterial2Count();
				int i = rs == null ? 0 : (rs as ClientEntityItem).Count;
				script.item1Count.text = tc + "/" + i;

				script.material1Missing.SetActive(i < ct.GetMaterial1Count() + ct.GetMaterial2Count());

				Callback m1IconRollOverOut = (o) =>
				{
					ClientEntityItem r = new ClientEntityItem(ItemBase.GetItemForResource(ct.GetMaterial1()), tc);
					TopLayer.ShowClientEntityInfo(r, item);
				};

				Callback m1IconRollOver = (o) =>
				{
					TopLayer.CloseTooltip(true);
				};

				script.m1RollOverOut.onEnter = m1IconRollOverOut;
				script.m1RollOverOut.onExit = m1IconRollOver;
			}


			script.productionNeeded.text = ct.requiredWork + "";
			Button bt = script.addTask;
			bt.onClick.RemoveAllListeners();
			// Queues a deep clone so the queued task and the favourite do not share state;
			// CollectInfo then fills in data from the displayed group.
			bt.onClick.AddListener(delegate
			{
				if (ct == null)
				{
					Debug.LogError("[ERROR]Missing task!");
					return;
				}

				CraftingTask nt = ProtoBuf.Serializer.DeepClone(ct);
				nt.CollectInfo(displayGroup.Get());

				NavBar.GetGroupTasks().Add(nt);
				NavBar.DirtyTasks();
				UpdateScreen();
			});

		}

		#region update
		//-------------------------------------------
		protected override void UpdateWorkersArea()
		{
			// Busy characters are dropped unless the toggle is on; the sort script chosen in the
			// dropdown then returns the list in display order.
			List<ClientEntity> charachters = displayGroup.GetCharacters();

			if (!tgShowBusyWorkers.isOn)
				charachters = charachters.FindAll((o) => { return GetTaskForCharacter(o.Id) == null; });

			int i = workersSortBy.GetSelectionNR();
			ScriptInfo si = workerSortingPack.script[i];
			charachters = Globals.CallFunction(si.script, charachters) as List<ClientEntity>;

			workers.UpdateGrid(charachters);
		}

		//-------------------------------------------
		protected override void UpdateTasksArea()
		{
			// Rebuilds the cached filtered queue, which the reorder buttons rely on.
			groupTasks = NavBar.GetGroupTasks().FindAll(SelectRelevantTasks);

			tasks.UpdateGrid(groupTasks);
		}

		//-------------------------------------------
		protected virtual void UpdateFavorites()
		{

			//get favourites, based on tag
			List<CraftingTask> recipes = NavBar.GetFavouriteList().FindAll(SelectRelevantTasks);
			// On a Crafting screen for a group that is not a settlement, building tasks are
			// dropped except idol and ship recipes; those are put back after the non-building
			// tasks, with idols before ships.
			if (recipes.Count > 0)
			{
				if (this is Crafting && displayGroup.Get().Settlement == false)
				{
					Tag ship = TAG.SHIP;
					List<CraftingTask> shipTasks = recipes.FindAll((o) => { return o.GetLibrarySource() != null && o.GetLibrarySource().attributes.Contains(ship, FInt.ONE); });
					List<CraftingTask> idolTasks = recipes.FindAll((o) => { return o.GetLibrarySource() != null && o.GetLibrarySource().GetSource() == BUILD_REC.IDOL; });
					recipes = recipes.FindAll((o) => { return (o is BuildingCraftingTask) == false; }).Concat(idolTasks.Concat(shipTasks)).ToList();
				}
				// With "show possible" on, only favourites that FindFavs accepts for current
				// materials and coal are kept.
				if (tgShowPossibleRecipes.isOn)
				{
					recipes = recipes.FindAll(FindFavs);
					//used for resources and ships crafted
					recipes = recipes.ToList<CraftingTask>();
				}

			}

			//filters (only crafting for now, but it can also be cooking later)
			int i = favsFilterBy.GetSelectionNR();
			// The filter script runs before the sort script, and each one takes a task list and
			// returns the list to use next.
			if (favsFiltersPack != null)
			{
				ScriptInfo si = favsFiltersPack.script[i];
				recipes = Globals.CallFunction(si.script, recipes) as List<CraftingTask>;
			}

			//sorting 
			i = favsSortBy.GetSelectionNR();
			if (favsSortingPack != null)
			{
				ScriptInfo si = favsSortingPack.script[i];
				recipes = Globals.CallFunction(si.script, recipes) as List<CraftingTask>;
			}

			favourites.UpdateGrid(recipes);


		}

		//-------------------------------------------
		protected override void UpdateScreen()
		{
			// Refreshes the areas the base class updates, then the favourites, which the base
			// refresh does not cover.
			base.UpdateScreen();
			UpdateFavorites();

		}
		#endregion

		/// <summary>
		/// Returns false when the group lacks either material; if both materials are the same
		/// resource, their two counts are summed against one stock. Resource tasks also need at
		/// least their coalUse in coal.
		/// </summary>
		bool FindFavs(CraftingTask ct)
		{
			//check if we have enaugh mats
			Resource m1 = ct.GetMaterial1();
			Resource m2 = ct.GetMaterial2();
			ItemResource m1i = ItemBase.GetItemForResource(m1);
			ItemResource m2i = ItemBase.GetItemForResource(m2);
			int m1c = displayGroup.GetCountByDescritptionInfo(m1i.GetDescriptionInfo());
			int m2c = 0;
			if (m2i != null)
				m2c = displayGroup.GetCountByDescritptionInfo(m2i.GetDescriptionInfo());
			if (m1 == m2)
			{
				if (m1c < ct.GetMaterial1Count() + ct.GetMaterial2Count())
				{
					return false;
				}
			}
			else if (m1c < ct.GetMaterial1Count() || m2c < ct.GetMaterial2Count())
			{
				return false;
			}

			if (ct is ResourceCraftingTask)
			{
				ResourceCraftingTask rt = ct as ResourceCraftingTask;
                ItemResource fuelii = ItemBase.GetItemForResource(RES.COAL);
                    int fuelc = displayGroup.GetCountByDescritptionInfo(fuelii.GetDescriptionInfo());
                if (fuelc < rt.requirements.coalUse)
					return false;
			}

			return true;
		}


	}
}
