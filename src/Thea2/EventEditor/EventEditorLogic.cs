using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using Thea2.Common;
using PrinoVio;
using Thea2.Client;

namespace Thea2.EventEditor
{
	/// <summary>
	/// Popup screen that edits one AdvNode's logic blocks: it rebuilds its rows from the node on
	/// every change and reports the edited node through the confirm callback when closed.
	/// </summary>
	public class EventEditorLogic : ScreenBase
	{
		public GameObject logicEditorContainer;
		public GameObject filters1;
		public GameObject processing1;
		public GameObject results1;
		public GameObject filters2;
		public GameObject processing2;
		public GameObject results2;
		public GameObject buttonAdd;
		public GameObject dropdownAndInput;
		public GameObject dropdownAndInputInt;
		public GameObject dropdown;
		public GameObject filter;
		public GameObject heading;
		public GameObject headingInput;
		public GameObject labelAndDropdown;
		public GameObject labelAndInput;
		public GameObject labelAndInputInt;
		public GameObject input;
		public GameObject inputInt;
		public GameObject toggle;

		/// <summary>
		/// Row containers spawned by the last UpdateScreen; kept so the next redraw can destroy
		/// them before building new ones.
		/// </summary>
		private List<GameObject> items = new List<GameObject>();
		/// <summary>
		/// Node being edited; set only by OpenPopup, and UpdateScreen, RemoveLogic and PreClose all
		/// dereference it.
		/// </summary>
		AdvNode node;
		private Callback confirm;
		/// <summary>
		/// Snapshot of the node's non-public local list names taken when the popup opens; PreClose
		/// compares against it to detect changes.
		/// </summary>
		private HashSet<string> listGroupsOpeningState = null;
		/// <summary>
		/// Same snapshot as above but for the public list names (the true argument).
		/// </summary>
		private HashSet<string> listGroupsOpeningStatePublic = null;
		private static Dictionary<string, int> avp = null;



		/// <summary>
		/// Opens the screen and wires it to the node; screens opened any other way have no node or
		/// snapshots, so UpdateScreen and PreClose would fail on them.
		/// </summary>
		public static void OpenPopup(AdvNode item, Callback confirm, ScreenBase parent = null)
		{
			EventEditorLogic newScreen = UIManager.Open<EventEditorLogic>(UIManager.Screen.EventEditorLogic, UIManager.Layer.Standard, parent);
			newScreen.confirm = confirm;
			newScreen.node = item;
			// The snapshots are taken after this first draw, which only reads the logic arrays, so
			// drawing does not affect what they capture.
			newScreen.UpdateScreen();
			newScreen.listGroupsOpeningState = item.GetLocalAvaliableListNames(false);
			newScreen.listGroupsOpeningStatePublic = item.GetLocalAvaliableListNames(true);
		}

		protected override void Start()
		{
			base.Start();
			// Row remove buttons raise LogicRemoveButton with the logic entry as data, which
			// RemoveLogic then deletes from the node.
			MHEventSystem.RegisterListener(EventNames.LogicRemoveButton, RemoveLogic, this);
		}

		/// <summary>
		/// Returns true when the button name is handled here, false for any other name.
		/// </summary>
		protected override bool ButtonClick(Selectable s)
		{
			base.ButtonClick(s);
			bool ret = true;
			switch (s.name)
			{
				case "ButtonAddFilter":
				{
					// The ButtonFiltering toggle picks which block the Add buttons extend: when
					// on, the filter block, otherwise the modifier block.
					if (GetSelectable<Toggle>("ButtonFiltering").isOn)
					{
						EnsureFilterBlock();
						// Appends an empty slot; the new row appears only because UpdateScreen
						// below rebuilds everything from the arrays.
						ArrayUtils.AddAtTheEnd<LogicFilter>(ref node.logic.filterBlock.filters, null);
					}
					else
					{
						EnsureModificationBlock();
						ArrayUtils.AddAtTheEnd<LogicFilter>(ref node.logic.modifierBlock.filters, null);
					}
					UpdateScreen();
					break;
				}
				case "ButtonAddProcessing":
				{
					if (GetSelectable<Toggle>("ButtonFiltering").isOn)
					{
						EnsureFilterBlock();
						ArrayUtils.AddAtTheEnd<LogicProcessing>(ref node.logic.filterBlock.processing, null);
					}
					else
					{
						EnsureModificationBlock();
						ArrayUtils.AddAtTheEnd<LogicProcessing>(ref node.logic.modifierBlock.processing, null);
					}
					UpdateScreen();
					break;
				}
				case "ButtonAddResults":
				{
					if (GetSelectable<Toggle>("ButtonFiltering").isOn)
					{
						EnsureFilterBlock();
						ArrayUtils.AddAtTheEnd<LogicResultAction>(ref node.logic.filterBlock.resultAction, null);
					}
					else
					{
						EnsureModificationBlock();
						// The modifier block stores LogicModifier results rather than
						// LogicResultAction, so the two views add different result types.
						ArrayUtils.AddAtTheEnd<LogicModifier>(ref node.logic.modifierBlock.resultModifiers, null);
					}
					UpdateScreen();
					break;
				}
				// These toggles only change which block is shown, so a redraw is enough.
				case "ButtonFiltering":
					UpdateScreen();
					break;
				case "ButtonModification":
					UpdateScreen();
					break;
				case "ButtonClosePanel":
				case "ButtonExit":
				{
					// The caller receives the edited node before the screen closes; PreClose then
					// runs its cleanup and graph check.
					if (confirm != null)
						confirm(node);
					UIManager.Close(this);
					break;
				}
				default:
					ret = false;
					break;
			}
			return ret;
		}

		/// <summary>
		/// Creates the logic object and filter block on demand so an Add on a node with no logic
		/// still works; existing blocks are kept.
		/// </summary>
		private void EnsureFilterBlock()
		{
			if (node.logic == null)
				node.logic = new AdvLogic();
			if (node.logic.filterBlock == null)
				node.logic.filterBlock = new LogicBlock();
		}
		private void EnsureModificationBlock()
		{
			if (node.logic == null)
				node.logic = new AdvLogic();
			if (node.logic.modifierBlock == null)
				node.logic.modifierBlock = new LogicBlock();
		}

		/// <summary>
		/// Discards every previously built row and rebuilds rows for one block from the node's
		/// arrays, so it is safe to call after any edit.
		/// </summary>
		public void UpdateScreen()
		{
			foreach (GameObject go in items)
			{
				Destroy(go);
			}
			items.Clear();
			if (node.logic != null)
			{
				// If the toggle cannot be found, the filter block is shown by default.
				if (GetSelectable<Toggle>("ButtonFiltering") == null || GetSelectable<Toggle>("ButtonFiltering").isOn)
				{
					if (node.logic.filterBlock != null)
					{
						if (node.logic.filterBlock.filters != null)
						{
							foreach (LogicFilter lf in node.logic.filterBlock.filters)
							{
								// Both views place rows under the same filters1, processing1 and
								// results1 parents, so switching views swaps content in the same
								// places.
								GameObject newGo = logicEditorContainer.InstantiateWithLocalization(filters1.transform);
								AddFilterContent(newGo, lf);
								items.Add(newGo);
							}
						}
						if (node.logic.filterBlock.processing != null)
						{
							foreach (LogicProcessing lp in node.logic.filterBlock.processing)
							{
								GameObject newGo = logicEditorContainer.InstantiateWithLocalization(processing1.transform);
								AddProcessingContent(newGo, lp);
								items.Add(newGo);
							}
						}
						if (node.logic.filterBlock.resultAction != null)
						{
							foreach (LogicResultAction lra in node.logic.filterBlock.resultAction)
							{
								GameObject newGo = logicEditorContainer.InstantiateWithLocalization(results1.transform);
								AddResultActionContent(newGo, lra);
								items.Add(newGo);
							}
						}
					}
				}
				else
				{
					if (node.logic.modifierBlock != null)
					{
						if (node.logic.modifierBlock.filters != null)
						{
							foreach (LogicFilter lf in node.logic.modifierBlock.filters)
							{
								GameObject newGo = logicEditorContainer.InstantiateWithLocalization(filters1.transform);
								AddFilterContent(newGo, lf);
								items.Add(newGo);
							}
						}
						if (node.logic.modifierBlock.processing != null)
						{
							foreach (LogicProcessing lp in node.logic.modifierBlock.processing)
							{
								GameObject newGo = logicEditorContainer.InstantiateWithLocalization(processing1.transform);
								AddProcessingContent(newGo, lp);
								items.Add(newGo);
							}
						}
						if (node.logic.modifierBlock.resultModifiers != null)
						{
							foreach (LogicModifier lm in node.logic.modifierBlock.resultModifiers)
							{
								GameObject newGo = logicEditorContainer.InstantiateWithLocalization(results1.transform);
								AddResultModifierContent(newGo, lm);
								items.Add(newGo);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// A filter row is an editable heading, a make-public toggle and a script field; each row
		/// kind passes its own tag prefix to the script field.
		/// </summary>
		private void AddFilterContent(GameObject go, LogicFilter lf)
		{
			GameObject hgo = headingInput.InstantiateWithLocalization(go.transform);
			DynamicItem.Fill(hgo, lf, DynamicItem.MODE.LogicHeadingFilter);
			GameObject gopub = toggle.InstantiateWithLocalization(go.transform);
			DynamicItem.Fill(gopub, lf, DynamicItem.MODE.LogicMakePublic);
			GameObject sgo = filter.InstantiateWithLocalization(go.transform);
			DynamicItem.Fill(sgo, lf, DynamicItem.MODE.LogicScriptWithTag, "FwT_");
		}

		private void AddProcessingContent(GameObject go, LogicProcessing lp)
		{
			GameObject hgo = headingInput.InstantiateWithLocalization(go.transform);
			DynamicItem.Fill(hgo, lp, DynamicItem.MODE.LogicHeadingFilter);
			GameObject gopub = toggle.InstantiateWithLocalization(go.transform);
			DynamicItem.Fill(gopub, lp, DynamicItem.MODE.LogicMakePublic);

			GameObject sgo1 = labelAndDropdown.InstantiateWithLocalization(go.transform);
			// A processing entry edits two list references, keyed list1 and list2, both resolved
			// against the current node.
			DynamicItem.Fill(sgo1, lp, DynamicItem.MODE.LogicListSelect, new Multitype<AdvNode, string>(node, "list1"));
			GameObject sgo2 = labelAndDropdown.InstantiateWithLocalization(go.transform);
			DynamicItem.Fill(sgo2, lp, DynamicItem.MODE.LogicListSelect, new Multitype<AdvNode, string>(node, "list2"));

			GameObject fgo = filter.InstantiateWithLocalization(go.transform);
			DynamicItem.Fill(fgo, lp, DynamicItem.MODE.LogicScriptWithTag, "FLP_");
		}

		/// <summary>
		/// Result actions get a fixed heading plus a group dropdown that is built here directly
		/// instead of through DynamicItem.
		/// </summary>
		private void AddResultActionContent(GameObject go, LogicResultAction lp)
		{
			GameObject hgo = heading.InstantiateWithLocalization(go.transform);
			DynamicItem.Fill(hgo, lp, DynamicItem.MODE.LogicHeadingNoInputFilter);

			GameObject dgo = dropdown.InstantiateWithLocalization(go.transform);
			var diffGroup = dgo.FindByNameGetComponent<DropDownFilters>("DropdownSearch");
			// The options are the enum member names, so the selected text can be parsed straight
			// back into the enum in onChange.
			diffGroup.SetOptions(Enum.GetNames(typeof(LogicResultAction.LogicGroupHint)), true);
			diffGroup.SelectOption(lp.resultGroup.ToString(), true);
			// Writes the choice into the entry immediately; nothing is saved separately at close.
			diffGroup.onChange = delegate (object obj) { lp.resultGroup = (LogicResultAction.LogicGroupHint)Enum.Parse(typeof(LogicResultAction.LogicGroupHint), diffGroup.GetSelection()); };

			GameObject sgo = labelAndDropdown.InstantiateWithLocalization(go.transform);
			DynamicItem.Fill(sgo, lp, DynamicItem.MODE.LogicListSelect, new Multitype<AdvNode, string>(node, "list"));
			GameObject fgo = filter.InstantiateWithLocalization(go.transform);
			DynamicItem.Fill(fgo, lp, DynamicItem.MODE.LogicScriptWithTag, "FRA_");
		}

		private void AddResultModifierContent(GameObject go, LogicModifier lm)
		{
			GameObject hgo = heading.InstantiateWithLocalization(go.transform);
			DynamicItem.Fill(hgo, lm, DynamicItem.MODE.LogicHeadingNoInputFilter);
			GameObject sgo = labelAndDropdown.InstantiateWithLocalization(go.transform);
			DynamicItem.Fill(sgo, lm, DynamicItem.MODE.LogicListSelect, new Multitype<AdvNode, string>(node, "list"));
			GameObject fgo = filter.InstantiateWithLocalization(go.transform);
			DynamicItem.Fill(fgo, lm, DynamicItem.MODE.LogicScriptWithTag, "FMO_");
		}

		/// <summary>
		/// Finds the sent entry by its type and removes it from the block that can hold that type;
		/// the screen is redrawn only if something was removed.
		/// </summary>
		void RemoveLogic(object source, object data)
		{
			if (node.logic != null)
			{
				bool done = false;
				if (data is LogicFilter)
				{
					if (node.logic.filterBlock != null)
						done = ArrayUtils.Remove(ref node.logic.filterBlock.filters, data as LogicFilter);
					if (!done && node.logic.modifierBlock != null)
						done = ArrayUtils.Remove(ref node.logic.modifierBlock.filters, data as LogicFilter);
				}
				else if (data is LogicProcessing)
				{
					if (node.logic.filterBlock != null)
						done = ArrayUtils.Remove(ref node.logic.filterBlock.processing, data as LogicProcessing);
					if (!done && node.logic.modifierBlock != null)
						done = ArrayUtils.Remove(ref node.logic.modifierBlock.processing, data as LogicProcessing);
				}
				else if (data is LogicResultAction)
				{
					if (node.logic.filterBlock != null)
						done = ArrayUtils.Remove(ref node.logic.filterBlock.resultAction, data as LogicResultAction);
				}
				else if (data is LogicModifier)
				{
					if (node.logic.modifierBlock != null)
						done = ArrayUtils.Remove(ref node.logic.modifierBlock.resultModifiers, data as LogicModifier);
				}
				if (done)
					UpdateScreen();
			}
		}

		/// <summary>
		/// Cleans up the node's logic, then asks the parent graph to redraw if the set of local
		/// list names, non-public or public, differs from the opening snapshot.
		/// </summary>
		public override IEnumerator PreClose()
		{
			node.CleanupLogic();
			var grm1 = node.GetLocalAvaliableListNames(false);
			bool rm = false;
			// Checks both directions because a name may have been added or removed; e.g. snapshot
			// {a,b} against current {a} passes this loop, and the next loop then finds b missing.
			foreach (string s in grm1)
			{
				if (!listGroupsOpeningState.Contains(s))
				{
					rm = true;
					break;
				}
			}
			// Each later check runs only while no difference has been found, so the first mismatch
			// skips the rest.
			if (!rm)
			{
				foreach (string s in listGroupsOpeningState)
				{
					if (!grm1.Contains(s))
					{
						rm = true;
						break;
					}
				}
			}
			if (!rm)
			{
				// grm1 is reused for the public names, so the fourth loop compares against the
				// public set, not the non-public one.
				grm1 = node.GetLocalAvaliableListNames(true);
				foreach (string s in grm1)
				{
					if (!listGroupsOpeningStatePublic.Contains(s))
					{
						rm = true;
						break;
					}
				}
			}
			if (!rm)
			{
				foreach (string s in listGroupsOpeningStatePublic)
				{
					if (!grm1.Contains(s))
					{
						rm = true;
						break;
					}
				}
			}
			if (rm)
			{
				// Only an EventEditorGraph parent is redrawn; any other parent, or none, skips the
				// redraw.
				EventEditorGraph eeg = parent as EventEditorGraph;
				if (eeg != null)
					eeg.RedrawGraph();
			}
			return base.PreClose();
		}
	}
}
