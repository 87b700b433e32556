/*
 * Lists the events of the module selected in the module editor screen, with a name search, a
 * filter and a sort. It lets the user create, clone, rename, delete and edit events, or clone one
 * into another module. The grid shows filteredAdventures, a filtered and sorted copy rebuilt by
 * UseFilter, so grid slots map to it through the page offset. Grid toggles for allowToUse reach
 * the events only through UpdateToggles, which runs before the list is rebuilt, saved or left.
 * Changes mark the touched module dirty through the parent EventEditorModules screen.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using PrinoVio;
using Thea2.Common;
using System.Collections.Generic;
using System.Linq;
using System;
using Map = System.Collections.Generic.Dictionary<string, object>;
using List = System.Collections.Generic.List<object>;

namespace Thea2.EventEditor
{

    public class EventEditorEvents : global::Thea2.Client.ScreenBase
    {

        public global::Thea2.Client.GridItemManager gridItemManager;
        AdvModule selectedModule;
        TMP_InputField inputField;
        global::Thea2.Client.DropDownFilters filterBy;
        global::Thea2.Client.DropDownFilters sortBy;
        /// <summary>
        /// Filtered, sorted copy of the module's events that the grid shows. Slot i on a page maps
        /// to index page offset plus i.
        /// </summary>
        List<AdvEvent> filteredAdventures = new List<AdvEvent>();


        protected override void Awake()
        {
            base.Awake();

            var man = global::Thea2.Client.UIManager.GetScreenByClass<global::Thea2.EventEditor.EventEditorModules>();
            selectedModule = man.GetSelectedModule();

            // Ensure all events have IDs
            if (selectedModule != null && selectedModule.events != null)
            {
                // Events with uniqueID 0 get a new index from the module, and the module is marked
                // dirty so the IDs get saved.
                foreach (var e in selectedModule.events)
                {
                    if (e.uniqueID == 0)
                    {
                        e.uniqueID = selectedModule.GetNextEventIndex();
                        man.MakeModuleDirty(selectedModule);
                    }
                }
            }

        }

        public override void OnStart()
        {
            base.OnStart();

            Debug.Log("EventEditorEvents start " + ToString());

            // Buttons that need a selection start disabled until the grid reports one.
            CallbackButtonInteractivity(null);
            gridItemManager.onSelectionChange = CallbackButtonInteractivity;
            gridItemManager.SetMode(global::Thea2.Client.DynamicItem.MODE.EventToggle, UpdateScreen);


            inputField = gameObject.FindByNameGetComponent<TMP_InputField>("InputSearchName");
            // Typing, changing the filter and changing the sort all rebuild the list through
            // UpadteFromFilter.
            inputField.onValueChanged.AddListener(UpadteFromFilter);
            filterBy = gameObject.FindByNameGetComponent<global::Thea2.Client.DropDownFilters>("DropdownFilter");
            sortBy = gameObject.FindByNameGetComponent<global::Thea2.Client.DropDownFilters>("DropdownSort");
            filterBy.ScriptListDropDown("FilterEvent");
            filterBy.onChange = UpadteFromFilter;
            sortBy.ScriptListDropDown("SortEvent");
            sortBy.onChange = UpadteFromFilter;
            // The list is built before the first grid update, so the grid starts from the filtered
            // and sorted events.
            UseFilter();

            UpdateScreen();
        }

        protected override bool ButtonClick(Selectable s)
        {
            var ret = base.ButtonClick(s);
            Debug.Log(s.name);
            switch (s.name)
            {
                case "ButtonSave":
                    var EEM = global::Thea2.Client.UIManager.GetScreenByClass<global::Thea2.EventEditor.EventEditorModules>();
                    // Toggle states on the visible page are written into the events before saving
                    // so they are included.
                    UpdateToggles();
                    MakeModuleDirty();
                    EEM.SaveNow();
                    break;
                case "ButtonNewEvent":
                    // The random ID only seeds the rename popup. The event gets whatever name the
                    // user confirms, made unique by SanitizeName.
                    string randomIDName = "ID" + UnityEngine.Random.Range(0, int.MaxValue);
                    global::Thea2.Client.PopupRename.OpenPopup(randomIDName, CreateEventOfName, null, this);
                    ret = true;
                    break;
                case "ButtonCloneEvent":
                    AdvEvent toBeCloned = gridItemManager.GetSelectedObject<AdvEvent>();
                    if (toBeCloned != null)
                    {
                        UpdateToggles();
                        // A same-module clone keeps its end-node links and gets a "__" prefix,
                        // with further "_" added if that name is taken.
                        AdvEvent newEvent = toBeCloned.Clone();

                        newEvent.name = SanitizeName("__" + newEvent.name);
                        AddEvent(newEvent);
                        UseFilter();
                        UpdateScreen();
                        MakeModuleDirty(selectedModule);
                    }
                    else
                    {
                        Debug.LogWarning("Nothing to clone!");
                    }
                    ret = true;
                    break;
                case "ButtonCloneToModule":
                    // The popup lists modules by default, and the chosen module goes to
                    // CloneToModule.
                    global::Thea2.Client.EventEditorCloneToModule.OpenPopup(CloneToModule,null,this);
                    ret = true;
                    break;
                case "ButtonRename":
                    AdvEvent adve = gridItemManager.GetSelectedObject<AdvEvent>();
                    if (adve != null)
                    {
                        global::Thea2.Client.PopupRename.OpenPopup(adve.name, RenameEventToName, null, this);
                    }
                    ret = true;
                    break;
                case "ButtonSearch":
                    ret = true;
                    break;
                case "ButtonDelete":
                    AdvEvent selected = gridItemManager.GetSelectedObject<AdvEvent>();
                    if (selected != null)
                    {
                        // RemoveEvent reads the current selection, so it must run before Unselect.
                        RemoveEvent();
                        gridItemManager.Unselect();
                    }
                    UpdateToggles();
                    UseFilter();
                    UpdateScreen();
                    ret = true;
                    break;
                case "ButtonLeave":
                    ret = true;
                    // Toggle edits on the visible page are written back before closing so they are
                    // kept.
                    UpdateToggles();
                    global::Thea2.Client.UIManager.Close(this);
                    break;

                case "ButtonEdit":// Open graphic editor
                    global::Thea2.Client.UIManager.Open<EventEditorGraph>(global::Thea2.Client.UIManager.Layer.Standard, this);
                    ret = true;
                    break;
                case "ButtonClearFilter":
                    UpdateToggles();
                    // Clearing the text raises the input's onValueChanged, so the list is rebuilt
                    // through UpadteFromFilter.
                    inputField.text = string.Empty;
                    ret = true;
                    break;
                // Unknown names keep the base handler's result.
                default:
                    break;
            }
            return ret;
        }

        /// <summary>
        /// End nodes of a cross-module clone lose their event link both by name and by unique ID,
        /// since those refer to events of the source module. Other node types are left unchanged.
        /// </summary>
        void SanitizeAfterClone(AdvEvent clone)
        {
            // Remove links to events
            if (clone.nodes != null)
            {
                foreach (var no in clone.nodes)
                {

                    if (no is NodeAdventureEnd)
                    {
                        var endNode = no as NodeAdventureEnd;
                        if (!string.IsNullOrEmpty(endNode.linkedEvent))
                        {
                            Debug.LogWarning("End node " + endNode.ID + " were linked to " + endNode.linkedEvent);
                            endNode.linkedEvent = null;
                        }
                        if (endNode.linkedEventUniqueID > 0)
                        {
                            Debug.LogWarning("End node " + endNode.ID + " were linked to event ID: " + endNode.linkedEventUniqueID);
                            endNode.linkedEventUniqueID = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Callback of the clone-to-module popup. The selected event is cloned, renamed to be
        /// unique within the target module, stripped of end-node links and appended there. A
        /// non-module argument is ignored.
        /// </summary>
        void CloneToModule(System.Object o) 
        {
            AdvModule targetModule = o as AdvModule;

            if (targetModule != null)
            {
                AdvEvent toBeCloned = gridItemManager.GetSelectedObject<AdvEvent>();
                if (toBeCloned != null)
                {
                    UpdateToggles();
                    AdvEvent newEvent = toBeCloned.Clone();

                    newEvent.name = SanitizeName(newEvent.name,null,targetModule);
                    SanitizeAfterClone(newEvent);
                    AddEvent(newEvent, targetModule);
                    UpdateScreen();
                    MakeModuleDirty(targetModule);
                }
                else
                {
                    Debug.LogWarning("Nothing to clone!");
                }
            }

        }






        /// <summary>
        /// All five selection-dependent buttons follow whether the grid's selection is a Toggle.
        /// </summary>
        void CallbackButtonInteractivity(System.Object obj)
        {
            Toggle tg = obj as Toggle;
            if (tg != null)
            {

                this.GetSelectable<Button>("ButtonCloneEvent").interactable = true;
                this.GetSelectable<Button>("ButtonCloneToModule").interactable = true;
                this.GetSelectable<Button>("ButtonRename").interactable = true;
                this.GetSelectable<Button>("ButtonDelete").interactable = true;
                this.GetSelectable<Button>("ButtonEdit").interactable = true;

            }
            else
            {

                this.GetSelectable<Button>("ButtonCloneEvent").interactable = false;
                this.GetSelectable<Button>("ButtonCloneToModule").interactable = false;
                this.GetSelectable<Button>("ButtonRename").interactable = false;
                this.GetSelectable<Button>("ButtonDelete").interactable = false;
                this.GetSelectable<Button>("ButtonEdit").interactable = false;

            }
        }


        public void UpdateScreen()
        {
            gridItemManager.UpdateGrid(filteredAdventures);
        }


        /// <summary>
        /// Order matters: UpdateToggles maps slots through the old list and page offset, so it runs
        /// before UseFilter replaces the list and ResetPage returns to the first page. The
        /// parameter only matches the callback signatures.
        /// </summary>
        void UpadteFromFilter(System.Object selection = null)
        {
            UpdateToggles();

            UseFilter();
            gridItemManager.ResetPage();
            UpdateScreen();


        }

        void UseFilter()
        {
            // Works on a copy, so filtering and sorting never reorder the module's own array.
            if (selectedModule.events == null)
                filteredAdventures = new List<AdvEvent>();
            else
                filteredAdventures = new List<AdvEvent>(selectedModule.events);

            if (!string.IsNullOrEmpty(inputField.text))
            {
                // The name search is a case-sensitive substring match.
                filteredAdventures = filteredAdventures.FindAll(o => o.name.Contains(inputField.text));
            }
            filteredAdventures = filteredAdventures.FilterByMethod(filterBy.GetSelection());
            filteredAdventures.SortByMethod(sortBy.GetSelection());

            // Indexes change with the new list, so the selection is dropped.
            gridItemManager.Unselect();
        }

        /// <summary>
        /// Callback of the new-event popup. An empty or null name becomes NameUndefined, and the
        /// name is then made unique within the selected module.
        /// </summary>
        void CreateEventOfName(System.Object o)
        {
            string enteredName = o as string;
            UpdateToggles();

            if (string.IsNullOrEmpty(enteredName))
                enteredName = "NameUndefined";

            enteredName = SanitizeName(enteredName);

            AdvEvent newEvent = new AdvEvent();
            newEvent.InitializeNew();
            newEvent.name = enteredName;
            AddEvent(newEvent);
            UseFilter();
            UpdateScreen();
            MakeModuleDirty(selectedModule);
        }


        /// <summary>
        /// Callback of the rename popup. It renames whichever event is selected when the popup
        /// confirms, and it passes that event to SanitizeName so keeping the same name adds no
        /// underscore.
        /// </summary>
        void RenameEventToName(System.Object o)
        {
            string enteredName = o as string;

            if (string.IsNullOrEmpty(enteredName))
                enteredName = "NameUndefined";

            AdvEvent modifiedEvent = gridItemManager.GetSelectedObject<AdvEvent>();

            enteredName = SanitizeName(enteredName, modifiedEvent);

            modifiedEvent.name = enteredName;
            MakeModuleDirty(selectedModule);

            UpdateScreen();

        }


        /// <summary>
        /// Copies each visible slot's ToggleAllowToUse state into the matching filtered event, and
        /// marks the module dirty only when a value changes. Example: page size 10 on page 2 gives
        /// offset 20, so slot 3 maps to filteredAdventures[23]. Inactive slots and slots past the
        /// list end are skipped.
        /// </summary>
        void UpdateToggles()
        {
            if (filteredAdventures == null || filteredAdventures.Count == 0)
                return;

            for (int i = 0; i < gridItemManager.itemInstances.Length; i++)
            {
                var o = gridItemManager.itemInstances[i];
                int curentIndex = gridItemManager.GetPageIndexOffset() + i;

                if (curentIndex < filteredAdventures.Count)
                {
                    if (o.activeSelf)
                    {
                        bool use = o.FindByNameGetComponent<Toggle>("ToggleAllowToUse").isOn;
                        if (filteredAdventures[curentIndex].allowToUse != use)
                        {
                            filteredAdventures[curentIndex].allowToUse = use;
                            MakeModuleDirty(selectedModule);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends underscores until no event in the module other than ae has the name, rescanning
        /// from the start after each one. Example: with Foo and Foo_ taken, Foo becomes Foo_ and
        /// then Foo__. With a null events array the name is returned as is. The module defaults to
        /// the selected one.
        /// </summary>
        string SanitizeName(string name,AdvEvent ae = null, AdvModule module = null) 
        {
            if (module == null)
                module = selectedModule;


            // Concatenating with an empty string turns a null name into an empty one.
            string result = string.Empty + name;

            while (module.events != null)
            {
                bool doItAgain = false;

                foreach (var e in module.events)
                {
                    if (e.name == result && e != ae)
                    {
                        result += "_";
                        doItAgain = true;
                        break;
                    }

                }

                if (!doItAgain) 
                    break;

            }
            return result;
        }

        public void AddEvent(AdvEvent ae, AdvModule targetModule = null)
        {
            if (targetModule == null) targetModule = selectedModule;

            // A null array becomes a one-element array. Otherwise the array grows by one and the
            // event goes last.
            if (targetModule.events == null)
            {
                targetModule.events = new[] { ae };
            }
            else
            {
                Array.Resize(ref targetModule.events, targetModule.events.Length + 1);
                targetModule.events[targetModule.events.Length - 1] = ae;
            }

            // If we somehow have a 0 unique ID - update it now
            if (ae.uniqueID == 0)
                ae.uniqueID = targetModule.GetNextEventIndex();

            MakeModuleDirty(targetModule);

        }

        /// <summary>
        /// Deletes the selected event by rebuilding the selected module's array without its first
        /// matching entry. Nothing changes when nothing is selected or the event is not in the
        /// array.
        /// </summary>
        public void RemoveEvent()
        {
            AdvEvent toBeRemoved = gridItemManager.GetSelectedObject<AdvEvent>();

            if (toBeRemoved != null)
            {
                List<AdvEvent> ls = new List<AdvEvent>(selectedModule.events);

                if (ls.Contains(toBeRemoved))
                {
                    ls.Remove(toBeRemoved);
                    selectedModule.events = ls.ToArray();
                    MakeModuleDirty(selectedModule);
                }


            }
        }


        /// <summary>
        /// Forwards to the parent screen, taken as EventEditorModules. The module defaults to the
        /// selected one.
        /// </summary>
        public void MakeModuleDirty(AdvModule module = null) 
        {
            if (module == null)
                module = selectedModule;

            GetParentAs<EventEditorModules>().MakeModuleDirty(module);
        }

        /// <summary>
        /// Exposes the grid's current selection as an event.
        /// </summary>
        public AdvEvent GetSelectedEvent() 
        {
            return gridItemManager.GetSelectedObject<AdvEvent>();
        }
    }
}
