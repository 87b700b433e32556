/*
 * Runs the editor screen for adventure modules. It lists them in a sorted, paged grid and lets the
 * user create, clone, rename, delete, enable and test modules, then writes them back as one XML
 * file per module plus a root list of file names. Edits are held in rootDirty, dirtyModules and
 * deleteList, together with oryginalNames, the name each module was last saved under; SaveNow
 * consumes and clears all of these. Import and export move module text in and out through files
 * under the streaming assets "Exported Modules" folder. Single mode writes and reads one module's
 * tagged text in event and node order. Bundle mode writes each distinct string once, keyed by a
 * number, into a text file, with a binary reference file of tag records that import replays to put
 * translated text back.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System;

using UnityEngine;
using UnityEngine.UI;

using TMPro;

using PrinoVio;
using Thea2.Client;
using Thea2.Common;

namespace Thea2.EventEditor
{
    /// <summary>
    /// Screen that keeps a working array of modules and the pending-change state that SaveNow turns
    /// into file writes and deletions.
    /// </summary>
    public class EventEditorModules : ScreenBase
    {
        // const
        private const string EVENT = "-- [EVENT] --";
        /// <summary>
        /// Node header, immediately followed by the node ID; single-mode import matches these
        /// markers with StartsWith, so the text after a marker may carry extra content.
        /// </summary>
        private const string NODE = "+[NODE]";
        private const string STORY = "[STORY]";
        private const string OUT = "[OUT]";

        /// <summary>
        /// Closing markers; NODE_END is written on export but single-mode import only searches for
        /// EVENT_END, STORY_END and the opening markers.
        /// </summary>
        private const string EVENT_END = "[/EVENT]";
        private const string NODE_END = "[/NODE]";
        private const string STORY_END = "[/STORY]";

        /// <summary>
        /// Prefix of the audio file name line in the voice over export.
        /// </summary>
        private const string FILE_NAME = "[FILE NAME:]";

        /// <summary>
        /// ID opens each bundle entry and the bundle header line, and TXT separates the numeric key
        /// from the text, e.g. "[ID]42[TXT]Hello".
        /// </summary>
        private const string ID = "[ID]";
        private const string TXT = "[TXT]";
        /// <summary>
        /// Stored under the "ModuleSaveID" dynamic data key after a bundle export, naming the file
        /// pair that was written.
        /// </summary>
        const string bundleBlockName = "BundleBlock";
        // 
        static string rootXMLName = "eventModules.xml";
        /// <summary>
        /// Directory passed to XMLLoader for the root list and for every module file.
        /// </summary>
        static string instanceDirectory = "Modules";
        // --- variables ---
        public GridItemManager gridItemManager;

        /// <summary>
        /// Working list of modules, first taken from AdventureLibrary.modules; after AddModule's
        /// Array.Resize or RemoveModule's ToArray it refers to a new array rather than the
        /// library's.
        /// </summary>
        AdvModule[] modules;

        GameObject itemBase;
        /// <summary>
        /// Multiplied by the grid page size in PageIndexOffset.
        /// </summary>
        int curentPage;
        int maxPages;
        // status editor flags
        bool rootDirty = false;
        /// <summary>
        /// Modules whose XML must be rewritten on the next SaveNow; being a set, each module
        /// appears once.
        /// </summary>
        HashSet<AdvModule> dirtyModules = new HashSet<AdvModule>();

        /// <summary>
        /// Name each module's file currently has on disk, so SaveNow can delete the old file after
        /// a rename or a deletion.
        /// </summary>
        Dictionary<AdvModule, string> oryginalNames = new Dictionary<AdvModule, string>();


        /// <summary>
        /// Modules removed from the array whose files SaveNow must delete.
        /// </summary>
        List<AdvModule> deleteList = new List<AdvModule>();
        // text ui elements to update
        TextMeshProUGUI pageingInfo;

        // --- thread of warming up all dialogs ---
        MHThreadingSideLineSystem thread = null;
        // ----------------------------------------

        // --- optimization structures ---
        // cahced comparer object
        static Comparison<AdvModule> AdvModuleSortComparer = (a, b) =>
        {
            // A module with a null or empty name sorts before the other one; otherwise names are
            // ordered by the culture-sensitive string.CompareTo.
            if (string.IsNullOrEmpty(a.name))
                return -1;
            if (string.IsNullOrEmpty(b.name))
                return 1;

            return a.name.CompareTo(b.name);
        };
        // ---------------------------------------

        /// <summary>
        /// Happens before OnStart, when the prefab is loaded. Factory for the init of the object, optionaly call base.
        /// </summary>
        /// <returns></returns>
        public override IEnumerator PreStart()
        {
            // Waits for the base screen setup before caching the module list.
            yield return base.PreStart();
            // ModulesReady falls back to an empty array, so it never leaves modules null and the
            // wait loop below ends on its first check.
            this.ModulesReady();
            // wait until modules are ready
            while (this.modules == null)
                yield return null;
        }
        /// <summary>
        /// Called to start the UI object, optional call in child class. Happens just after PreStart.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();
            // Page label is looked up by the child object name "Page".
            this.pageingInfo = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(this.gameObject, "Page");
            // Passing null runs the no-selection branch, so the selection-dependent buttons start
            // disabled until a grid item is picked.
            this.CallbackButtonInteractivity(null);
            // Both grid callbacks are registered before UpdateScreen fills the grid, so every
            // created item passes through ModuleItems and selection changes update the buttons.
            this.gridItemManager.onSelectionChange = new Callback(CallbackButtonInteractivity);
            this.gridItemManager.CustomDynamicItem(this.ModuleItems, null);
            UpdateScreen();
        }
        /// <summary>
        /// Called before the UI gameobject Closes (destroy, unload, reuse, return to pool. That depends on the UIManager on how it works for individual UIObject.
        /// </summary>
        /// <returns></returns>
        public override IEnumerator PreClose()
        {
            // Holds the close while a reference to the event re-initialization started by
            // ConfirmAndExit or UndoAndExit is still stored.
            while (this.thread != null)
                yield return null;
            yield return base.PreClose();
        }
        // custom modification of the item after added / changed for the Grid.
        // index may differ acording to the params
        private void ModuleItems(GameObject item, object source, object data, int index)
        {
            // source is one AdvModule from the sorted list handed to UpdateGrid in UpdateScreen.
            AdvModule am = source as AdvModule;
            TextMeshProUGUI textField = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "Name");
            textField.text = am.name;
            // Listeners are removed before isOn is set, so showing a reused item neither fires the
            // previous module's closure nor marks this module dirty.
            Toggle toggle = GameObjectUtils.FindByNameGetComponent<Toggle>(item, "ToggleAllowToUse");
            // remove old callbacks
            toggle.onValueChanged.RemoveAllListeners();
            // update toggle
            toggle.isOn = am.allowToUse;
            // update the module when the toggle value changes
            toggle.onValueChanged.AddListener((b) =>
            {
                // Changing allowToUse dirties only this module's XML; the root list holds names
                // only, so rootDirty stays unchanged. The flag also decides which modules a bundle
                // export includes.
                am.allowToUse = b;
                MakeModuleDirty(am);
            });

        }

        /// Implementation for any states, top level states, special states should override the OnClick insteant of ButtonClick
        /// Depending on the namefield of the Selectable the button and the functionality to happen will be defined.
        protected override bool ButtonClick(Selectable s)
        {
            // ButtonSave keeps the base result; any name not listed falls to default and returns
            // false, even if the base handled it.
            bool ret = base.ButtonClick(s);
            switch (s.name)
            {
                case "ButtonSave":
                    {
                        // Saves through the screen instance registered with UIManager for this
                        // class rather than through this.
                        EventEditorModules module = UIManager.GetScreenByClass<EventEditorModules>();
                        module.SaveNow();
                    }
                    break;
                case "ButtonNewModule":
                    {
                        Debug.Log("new module");
                        // Random "ID<number>" is only the suggestion shown in the rename popup;
                        // CreateModuleOfName receives whatever name the user confirms.
                        string randomName = "ID" + UnityEngine.Random.Range(0, int.MaxValue);
                        PopupRename.OpenPopup(randomName, CreateModuleOfName, null, this);
                        ret = true;
                    }
                    break;
                case "ButtonCloneModule":
                    {
                        Debug.Log("clone module");
                        Toggle curentActiveToggle = this.gridItemManager.Active();
                        AdvModule sel = this.gridItemManager.GetSelectedObject<AdvModule>();
                        if (sel != null)
                        {
                            // The clone's name gets a "__" prefix and then a unique suffix, e.g.
                            // "Forest" becomes "__Forest", or "__Forest_" if that name is taken.
                            AdvModule clone = sel.Clone();

                            clone.name = SanitizeModuleName("__" + clone.name);


                            // AddModule marks the clone dirty so its file is written; rootDirty is
                            // set below because the list of names changed.
                            this.AddModule(clone);

                            this.gridItemManager.Unselect();

                            UpdateScreen();

                            this.rootDirty = true;

                            ret = true;
                        }
                        else
                        {
                            Debug.LogWarning("Nothing to clone!");
                        }
                    }
                    break;
                case "ButtonRename":
                    {
                        Debug.Log("rename module");
                        Toggle curentActiveToggle = this.gridItemManager.Active();
                        AdvModule sel = this.gridItemManager.GetSelectedObject<AdvModule>();
                        // Relies on a selection existing; the button is only made interactable
                        // while a grid item is selected.
                        PopupRename.OpenPopup(sel.name, RenameModuleToName, null, this);

                        ret = true;
                    }
                    break;
                case "ButtonDelete":
                    {
                        Debug.Log("delete module");
                        Toggle curentActiveToggle = this.gridItemManager.Active();
                        // Only removes when an item is active, but the grid refresh and rootDirty
                        // happen either way.
                        if (curentActiveToggle != null)
                        {
                            AdvModule sel = this.gridItemManager.GetSelectedObject<AdvModule>();
                            this.RemoveModule(sel);
                            this.gridItemManager.Unselect();
                        }
                        UpdateScreen();
                        this.rootDirty = true;
                        ret = true;
                    }
                    break;
                case "ButtonLeave":
                    {
                        // Any unsaved root list change, pending deletion or dirty module triggers
                        // the save, discard or stay choice.
                        if (this.rootDirty || this.deleteList.Count > 0 || this.dirtyModules.Count > 0)
                        {
                            PopupGeneral.OpenPopup(this, "UI_WARNING", "UI_SAVE_OR_DISCARD", "UI_CONFIRM_AND_EXIT", this.ConfirmAndExit, "UI_DISCARD_AND_EXIT", this.UndoAndExit, "UI_DONT_LEAVE", null);
                        }
                        else
                        {
                            this.CancelAndExit(null);
                        }
                        ret = true;
                    }
                    break;
                case "ButtonEdit":
                    {
                        // Opens the event editor with this screen passed as the parent argument.
                        UIManager.Open<EventEditorEvents>(UIManager.Layer.Standard, this);
                        ret = true;
                    }
                    break;
                case "ButtonPrev":
                    {
                        this.gridItemManager.PrevPage();
                        UpdateScreen();
                        ret = true;
                    }
                    break;
                case "ButtonNext":
                    {
                        this.gridItemManager.NextPage();
                        UpdateScreen();
                        ret = true;
                    }
                    break;
                case "ButtonImport":
                    {
                        // The popup offers single mode, which imports into the selected module, or
                        // bundle mode, which imports into all modules named in the reference file.
                        PopupGeneral.OpenPopup(this, "UI_IMPORT", "UI_WHICH_FORM_OF_IMPORT", "UI_SINGLE_MODE", this.SingleModeImport, "UI_CANCEL", null, "UI_BUNDLE_MODE", this.ImportBlockOfModules);
                    }
                    break;
                case "ButtonExport":
                    {
                        PopupGeneral.OpenPopup(this, "UI_EXPORT", "UI_WHICH_FORM_OF_EXPORT", "UI_SINGLE_MODE", this.SingleModeExport, "UI_CANCEL", null, "UI_BUNDLE_MODE", this.ExportSelectedModules);
                    }
                    break;
                case "ButtonTestModules":
                    {
                        // Runs the selected module's own Test and brackets its output with start
                        // and end log lines.
                        AdvModule sel = this.GetSelectedModule();
                        if (sel != null)
                        {
                            Debug.Log("--- Testing Module " + sel.name + " started");
                            sel.Test();
                            Debug.Log("--- Testing Module " + sel.name + " end");

                        }
                        else
                        {
                            Debug.Log("--- Testing Module failed, no module selected!");
                        }
                    }
                    break;
                default:
                    ret = false;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Popup callback; the argument is ignored and nothing happens without a selected module.
        /// </summary>
        private void SingleModeImport(object o)
        {
            AdvModule sel = this.GetSelectedModule();
            if (sel != null)
            {
                ImportDialogForModule(sel);
            }
        }

        /// <summary>
        /// Single export writes both the editable text file and the voice over script of the
        /// selected module.
        /// </summary>
        private void SingleModeExport(object o)
        {
            AdvModule sel = this.GetSelectedModule();
            if (sel != null)
            {
                ExportDialogForModule(sel);
                ExportModuleForVO(sel);
            }
        }

        /// <summary>
        /// Makes name unique among modules by appending "_" and rescanning from the start after
        /// each collision. With "A" and "A_" present, "A" becomes "A__". Passing am excludes that
        /// module, so renaming a module to its own name leaves the name unchanged.
        /// </summary>
        private string SanitizeModuleName(string name, AdvModule am = null)
        {
            // Concatenating with string.Empty turns a null name into an empty string, so the
            // comparisons and appends below never act on null.
            string newName = string.Empty + name;
            while (this.modules != null)
            {
                bool breakWhile = false;
                foreach (AdvModule value in this.modules)
                {
                    if (value.name == newName && value != am)
                    {
                        newName += "_";
                        breakWhile = true;
                        break;
                    }
                }
                if (!breakWhile)
                    break;
            }
            return (newName);
        }

        /// <summary>
        /// Call back after creating a module - reregister the module list and save it.
        /// </summary>
        /// <param name="o"></param>
        private void CreateModuleOfName(object o)
        {
            // An empty or non-string result from the popup falls back to "NameUndefined", which is
            // then made unique.
            string newName = o as string;
            if (string.IsNullOrEmpty(newName))
                newName = "NameUndefined";
            newName = SanitizeModuleName(newName);
            AdvModule newAM = new AdvModule();
            newAM.name = newName;
            // The unique ID generated here is the value bundle import uses to find this module
            // again.
            newAM.GenerateUniqueID();

            // Clears the grid selection before the grid is rebuilt with the new module.
            this.gridItemManager.Unselect();

            this.AddModule(newAM);
            this.UpdateScreen();
            // mark to resave the module list xml file
            this.rootDirty = true;
        }

        /// <summary>
        /// Call back after Renaming a module - rename the module's file name and save it with the new name.
        /// </summary>
        /// <param name="o"></param>
        private void RenameModuleToName(object o)
        {
            // Applies the confirmed name to the selected module; a null or empty name becomes
            // "NameUndefined".
            string newName = o as string;

            if (string.IsNullOrEmpty(newName))
                newName = "NameUndefined";

            Toggle curentActiveToggle = this.gridItemManager.Active();
            AdvModule sel = this.gridItemManager.GetSelectedObject<AdvModule>();

            // The selected module is excluded from the collision check so keeping the same name
            // adds no underscore.
            newName = SanitizeModuleName(newName, sel);

            sel.name = newName;

            this.gridItemManager.Unselect();

            // Since we can not unselect we have to update the list afterwards
            UpdateScreen();

            // Only the in-memory name changes here; SaveNow deletes the file under the old name
            // from oryginalNames and writes the new one.
            this.MakeModuleDirty(sel);
            this.rootDirty = true;
        }

        /// <summary>
        /// Produce a List of file names of the curent instance  And the ".xml" postfix.
        /// </summary>
        /// <returns></returns>
        public List<string> ProduceCurentModuleNamesList()
        {
            // Names follow the order of the modules array, not the sorted grid order, with ".xml"
            // added as in SaveNow's file names.
            List<string> list = new List<string>();

            for (int i = 0; i < modules.Length; i++)
            {
                AdvModule module = modules[i];
                list.Add(module.name + ".xml");
            }

            return list;
        }

        /// <summary>
        /// Caches the library's module array, substitutes an empty array when there is none, and
        /// records every current name as the baseline of files on disk.
        /// </summary>
        public void ModulesReady()
        {
            // cache modules
            this.modules = AdventureLibrary.modules;
            if (this.modules == null)
            {
                Debug.Log("No modules to load");
                this.modules = new AdvModule[0];
            }
            oryginalNames = new Dictionary<AdvModule, string>();
            foreach (var m in this.modules)
                this.oryginalNames[m] = m.name;
        }

        // --- edit the xmlbase ---
        public void SaveNow()
        {
            // The root list is written first, from the current modules array.
            if (this.rootDirty)
            {
                XMLLoader.SaveRootXML(rootXMLName, instanceDirectory, this.ProduceCurentModuleNamesList());
                this.rootDirty = false;
            }

            // Deleted modules are dropped from dirtyModules so they are not saved again; their
            // file is removed under the last saved name, and a module never saved has no entry and
            // no file to remove.
            foreach (AdvModule delModule in deleteList)
            {
                if (this.dirtyModules.Contains(delModule))
                    this.dirtyModules.Remove(delModule);
                if (this.oryginalNames.ContainsKey(delModule))
                {
                    XMLLoader.RemoveXML(this.oryginalNames[delModule] + ".xml", instanceDirectory);
                }
            }

            foreach (AdvModule module in this.dirtyModules)
            {
                // For a renamed module the file under the old name is deleted before the new file
                // is saved. Afterwards oryginalNames holds the new name, so a later rename
                // compares against it.
                Debug.Log("save: " + module.name);

                if (this.oryginalNames.ContainsKey(module) && this.oryginalNames[module] != module.name)
                {
                    XMLLoader.RemoveXML(this.oryginalNames[module] + ".xml", instanceDirectory);
                }
                // save the file
                XMLLoader.SaveXML<AdvModule>(module.name + ".xml", instanceDirectory, module);
                // update the oryginalNames dict
                this.oryginalNames[module] = module.name;
            }
            // make local cache clean
            this.deleteList.Clear();
            // make local cache clean
            this.dirtyModules.Clear();

        }
        /// <summary>
        /// Whan an advModule is dirty it need to be saved if the main changes are to be saved.
        /// </summary>
        /// <param name="am"></param>
        public void MakeModuleDirty(AdvModule am)
        {
            // Adds am to the pending saves; repeated calls keep one entry.
            if (this.dirtyModules.Contains(am) == false)
                this.dirtyModules.Add(am);
        }
        /// <summary>
        /// Add AdvModule to the list of modules. This list wil later be saved.
        /// </summary>
        /// <param name="am"></param>
        public void AddModule(AdvModule am)
        {
            // Grows the array by one and appends am at the end; display order comes from the sort
            // in UpdateScreen, not from this position.
            if (this.modules == null)
            {
                this.modules = new AdvModule[1];
            }
            else
            {
                Array.Resize(ref this.modules, this.modules.Length + 1);
            }
            // 
            this.modules[this.modules.Length - 1] = am;

            this.MakeModuleDirty(am);
        }

        /// <summary>
        /// Remove AdvModule from the list of modules. This list wil later be saved (as a specification of new modules)
        /// The importantans of removing is that afterwards the file object will be deleted also.
        /// The file object will be added to the deleteList.
        /// </summary>
        /// <param name="am"></param>
        public void RemoveModule(AdvModule am)
        {
            // Removes am from the array through a temporary list and queues it in deleteList; a
            // module that is not in the array is ignored and queued for nothing.
            if (this.modules == null)
            {
                this.modules = new AdvModule[1];
            }
            else
            {

                List<AdvModule> newList = new List<AdvModule>(this.modules);
                if (newList.Contains(am) == true)
                {
                    newList.Remove(am);
                    this.modules = newList.ToArray();
                    this.deleteList.Add(am);
                }
            }
        }

        /// <summary>
        /// Index of the first item on the current page, e.g. page 2 with 10 items per page gives
        /// 20.
        /// </summary>
        public int PageIndexOffset()
        {
            return curentPage * this.gridItemManager.GetPageSize();
        }

        /// <summary>
        /// Updates the items on the grid.
        /// </summary>
        void UpdateScreen()
        {
            // make sortable
            List<AdvModule> newList = new List<AdvModule>(this.modules);
            // Sorts a copy, so the array order used for the root XML list is left unchanged.
            newList.Sort(AdvModuleSortComparer);
            this.gridItemManager.UpdateGrid<AdvModule>(newList, null);
        }


        // -- callbacks --
        // 
        private void CallbackButtonInteractivity(object obj)
        {
            // obj is the toggle of the newly selected item, or null when nothing is selected; all
            // seven selection-dependent buttons are switched together.
            Toggle curentToggle = obj as Toggle;
            if (curentToggle != null)
            {
                this.GetSelectable<Button>("ButtonCloneModule").interactable = true;
                this.GetSelectable<Button>("ButtonRename").interactable = true;
                this.GetSelectable<Button>("ButtonDelete").interactable = true;
                this.GetSelectable<Button>("ButtonEdit").interactable = true;
                this.GetSelectable<Button>("ButtonImport").interactable = true;
                this.GetSelectable<Button>("ButtonExport").interactable = true;
                this.GetSelectable<Button>("ButtonTestModules").interactable = true;
                return;
            }
            else
            {
                this.GetSelectable<Button>("ButtonCloneModule").interactable = false;
                this.GetSelectable<Button>("ButtonRename").interactable = false;
                this.GetSelectable<Button>("ButtonDelete").interactable = false;
                this.GetSelectable<Button>("ButtonEdit").interactable = false;
                this.GetSelectable<Button>("ButtonImport").interactable = false;
                this.GetSelectable<Button>("ButtonExport").interactable = false;
                this.GetSelectable<Button>("ButtonTestModules").interactable = false;
            }
        }

        /// <summary>
        /// Returns the grid's selected module.
        /// </summary>
        public AdvModule GetSelectedModule()
        {
            AdvModule sel = this.gridItemManager.GetSelectedObject<AdvModule>();
            return (sel);
        }

        public AdvModule[] GetModules()
        {
            return this.modules;
        }

        /// <summary>
        /// Saves before re-initializing so the events are rebuilt from the files just written; the
        /// stored reference makes PreClose wait for it.
        /// </summary>
        private void ConfirmAndExit(object obj)
        {
            // save changes
            this.SaveNow();

            // restart whole game with new data
            thread = AdventureLibrary.InitializeEvents();

            // navigate
            UIManager.Close(this);
        }
        /// <summary>
        /// Skips SaveNow, so pending file writes and deletions are dropped, and starts the same
        /// re-initialization before closing.
        /// </summary>
        private void UndoAndExit(object obj)
        {
            // discard changes - just run thread, the AdventureLibraryIterator will get readonly old version of the events
            thread = AdventureLibrary.InitializeEvents();
            // navigate
            UIManager.Close(this);
        }
        /// <summary>
        /// Closes without saving or re-initializing; used when nothing is pending.
        /// </summary>
        private void CancelAndExit(object obj)
        {
            // navigate
            UIManager.Close(this);
        }

        // ==== import / export ===

        private long GetAndRecordHash(string s, Dictionary<long, string> dict, ref Vector2i data)
        {
            long hash = s.GetHashCode();
            while (true)
            {
                if (dict.ContainsKey(hash) == false)
                {
                    dict[hash] = s;
                    data.x += s.Length;
                    data.y += s.Length;
                    break;
                }

                if (dict[hash] == s)
                {
                    data.x += s.Length;
                    break;
                }

                // hash already used by a different string, shift it
                if (hash != 0)
                {
                    hash <<= 1;
                }
                else
                {
                    hash = 17;
                }
            }

            return hash;
        }

        /// <summary>
        /// Appends tag records for one module: 0x1f and the module ID, then 0x20 and the uniqueID
        /// for each event. For each NodeAdventure it writes 0x22, node ID and key for a non-empty
        /// story, and 0x23, node ID and key for each non-empty output name. Output positions are
        /// not written; import recovers them by counting 0x23 records per node.
        /// </summary>
        private void PartExportDialogsToIndexedDict(AdvModule module, Dictionary<long, string> dict, BinaryWriter ms, ref Vector2i data)
        {
            if (module.events != null)
            {
                ms.Write((byte)0x1f);
                ms.Write(module.GetUniqueID());

                for (int i = 0; i < module.events.Length; i++)
                {
                    AdvEvent advEvent = module.events[i];

                    ms.Write((byte)0x20);
                    ms.Write(advEvent.uniqueID);

                    if (advEvent.nodes != null)
                    {
                        for (int k = 0; k < advEvent.nodes.Length; k++)
                        {
                            AdvNode node = advEvent.nodes[k];

                            // Only adventure nodes contribute text; other node types write no
                            // records.
                            if (node is NodeAdventure)
                            {
                                string s = (node as NodeAdventure).story;
                                if (string.IsNullOrEmpty(s) == false)
                                {
                                    long hash = this.GetAndRecordHash(s, dict, ref data);
                                    ms.Write((byte)0x22);
                                    ms.Write(node.ID);
                                    ms.Write(hash);
                                }
                                for (int j = 0; j < node.outputs.Count; j++)
                                {
                                    s = node.outputs[j].name;
                                    if (string.IsNullOrEmpty(s) == false)
                                    {
                                        long hash = this.GetAndRecordHash(s, dict, ref data);
                                        ms.Write((byte)0x23);
                                        ms.Write(node.ID);
                                        ms.Write(hash);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Index of the n-th (zero-based) output with a non-empty name, or -1 if there are fewer.
        /// For names ["Go", "", "Stay"], n=1 gives 2. This matches the bundle export, which skipped
        /// empty names.
        /// </summary>
        private static int NonEmptyOutputIndex(AdvNode node, int n)
        {
            for (int j = 0; j < node.outputs.Count; j++)
            {
                if (string.IsNullOrEmpty(node.outputs[j].name) == false)
                {
                    if (n == 0)
                        return j;
                    n--;
                }
            }
            return -1;
        }

        /// <summary>
        /// Reads BundleBlock.txt and BundleBlockRef.bin written by ExportSelectedModules. Their
        /// keys must match. The text entries are parsed into a dictionary by key, and then the
        /// binary records are replayed to write each translated string back into the matching story
        /// or output name.
        /// </summary>
        private void ImportBlockOfModules(object obj)
        {
            // Creates the folder if absent, so only the opening of the two files below fails when
            // they are not there.
            string overridingDirectory = Application.streamingAssetsPath + "/" + @"Exported Modules";

            if (Directory.Exists(overridingDirectory) == false)
            {
                Directory.CreateDirectory(overridingDirectory);
            }

            // --- DECOMPRESS --- 

            // get text
            StreamReader toLocalize = new StreamReader(overridingDirectory + "/" + @"BundleBlock.txt");
            // Opened as a StreamReader only for its BaseStream; all reading goes through the
            // BinaryReader.
            StreamReader reference = new StreamReader(overridingDirectory + "/" + @"BundleBlockRef.bin");

            BinaryReader referenceMS = new BinaryReader(reference.BaseStream);
            // compare id from original file
            string curentID = referenceMS.ReadInt32().ToString();


            string read = toLocalize.ReadLine();
            // Strips the "[ID]" prefix from the first text line, e.g. "[ID]12345" leaves "12345"
            // to compare with the binary key.
            string readID = read.Substring(ID.Length);

            bool error = false;

            if (curentID != readID)
            {
                Debug.LogError("[ERROR]identifiers not matching. Translation id: " + readID + " reference id: " + curentID);
                error = true;
            }

            bool acceptableError = false;

            Dictionary<long, string> idedDictionary = new Dictionary<long, string>();
            // ---- VERY FRAGILE !! ---- 
            if (!error)
                try
                {
                    // Lines before the first [ID] entry, such as the module list, statistics and
                    // note, are skipped because IDFound is still false. Later non-[ID] lines,
                    // blank ones included, are appended to the current entry with
                    // Environment.NewLine, which rebuilds multi-line texts.
                    bool IDFound = false;
                    long id = 0;
                    while (toLocalize.EndOfStream == false)
                    {
                        // read single line
                        string s = toLocalize.ReadLine();

                        // if not recording localization string examine if the localization string begins like in the id pattern
                        if (s.StartsWith(ID))
                        {
                            // parse localization on the [TXT] after the [ID]ABCDE part
                            int txtPos = s.IndexOf(TXT);

                            // capute localization id number
                            string strID = s.Substring(ID.Length, txtPos - (ID.Length));
                            // "[ID]42[TXT]Hi" gives key 42 and text "Hi". A non-numeric key, or a
                            // line with no [TXT] (negative Substring length), throws and is caught
                            // below as an error.
                            id = System.Convert.ToInt64(strID);

                            // Text after [TXT] may be empty; later lines can still extend it.
                            string initAlocStr = s.Substring(txtPos + TXT.Length); // This is first as allways but can be empty!
                            IDFound = true;
                            idedDictionary[id] = initAlocStr;
                        }
                        else if (IDFound == true)
                        {
                            // just add line to localization dictionary, session continues on next lines indefinately or until next [ID] element
                            idedDictionary[id] = idedDictionary[id] + Environment.NewLine + s;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any parse failure aborts the replay stage, but the result popup is still
                    // shown.
                    Debug.LogError("[ERROR]" + e);
                    error = true;
                }

            // --- CHECK & REPLACE ---
            if (!error)
            {
                // Current module, event and node are cached between records, and each is looked up
                // again only when the record's ID differs from the cached one.
                AdvModule currentModule = null;
                AdvEvent currentEvent = null;
                AdvNode currentNode = null;

                long currentModuleHashID = 0;
                int currentEventUniqueID = 0;
                int currentNodeUniqueID = 0;

                // Counts 0x23 records within the current node; -1 means no output record has been
                // seen for it yet.
                int currentOutputIndex = -1;

                // Replays records until the binary stream ends or an unknown tag sets error.
                while ((error == false) && referenceMS.BaseStream.Position < referenceMS.BaseStream.Length)
                {
                    long IDcode = 0;
                    // Module ID
                    byte IDsymb = referenceMS.ReadByte();
                    switch (IDsymb)
                    {
                        // Module and event tags only update the current IDs; continue skips the
                        // text lookup because they carry no key.
                        case (byte)0x1f:
                            currentModuleHashID = referenceMS.ReadInt64();
                            continue;
                        case (byte)0x20:
                            currentEventUniqueID = referenceMS.ReadInt32();
                            continue;
                        // Story record: node ID and key; the output counter is reset only when a
                        // different node is looked up below.
                        case (byte)0x22:
                            currentNodeUniqueID = referenceMS.ReadInt32();
                            IDcode = referenceMS.ReadInt64();
                            break;
                        // Output record: the counter is advanced before the node check, and a
                        // record whose key has no entry in the text file applies nothing.
                        case (byte)0x23:
                            currentOutputIndex++;
                            currentNodeUniqueID = referenceMS.ReadInt32();
                            IDcode = referenceMS.ReadInt64();
                            break;
                        default:
                            {
                                Debug.LogError("[ERROR]Unidentified ID!!");
                                error = true;
                            }
                            break;
                    }
                    // check and replace localization strings

                    // check if the bundle txt has a localization entry for it
                    if (idedDictionary.ContainsKey(IDcode))
                    {
                        // get proper parent elements
                        if (currentModule == null || currentModule.GetUniqueID() != currentModuleHashID)
                        {
                            if (this.modules == null)
                            {
                                currentModule = null;
                            }
                            else
                            {
                                // Modules are matched by unique ID, not by name; a matched module
                                // is added to dirtyModules so SaveNow writes the imported text.
                                // The cached event and node are cleared because they belong to the
                                // previous module.
                                currentModule = Array.Find(modules, o => o.GetUniqueID() == currentModuleHashID);

                                if (currentModule != null)
                                {
                                    this.dirtyModules.Add(currentModule);
                                }

                                currentEvent = null;
                                currentNode = null;

                            }
                        }

                        // Missing module, event or node is logged as an acceptable error and the
                        // loop moves on to the next record.
                        if (currentModule == null)
                        {
                            Debug.LogError("[ERROR]module of the id:" + currentModuleHashID + " not found!");
                            acceptableError = true;
                            continue;
                        }

                        if (currentEvent == null || currentEvent.uniqueID != currentEventUniqueID)
                        {
                            if (currentModule.events == null)
                            {
                                currentEvent = null;
                            }
                            else
                            {
                                // Event lookup by uniqueID within the current module; the cached
                                // node is cleared with it.
                                currentEvent = Array.Find(currentModule.events, o => o.uniqueID == currentEventUniqueID);
                                currentNode = null;

                            }
                        }

                        if (currentEvent == null)
                        {
                            Debug.LogError("[ERROR]module :" + currentModule.name + " is missing event id: " + currentEventUniqueID);
                            acceptableError = true;
                            continue;
                        }

                        if (currentNode == null || currentNode.ID != currentNodeUniqueID)
                        {
                            if (currentEvent.nodes == null)
                            {
                                currentNode = null;
                            }
                            else
                            {
                                // On a node change the counter restarts at -1, and for an output
                                // record it moves to 0, because the increment above counted
                                // against the previous node. Two 0x23 records for node 5 thus give
                                // indices 0 and 1.
                                currentNode = Array.Find(currentEvent.nodes, o => o.ID == currentNodeUniqueID);
                                currentOutputIndex = -1;

                                if (IDsymb == (byte)0x23)
                                {
                                    currentOutputIndex++;
                                }

                            }
                        }

                        if (currentNode == null)
                        {
                            Debug.LogError("[ERROR]module :" + currentModule.name + " ,event id: " + currentEventUniqueID + " is missing node id: " + currentNodeUniqueID);
                            acceptableError = true;
                            continue;
                        }

                        // Counter -1 means the record is the node's story; only a NodeAdventure
                        // has one.
                        if (currentOutputIndex == -1)
                        {
                            if ((currentNode is NodeAdventure) == false)
                            {
                                Debug.LogError("[ERROR]localization for node in module :" + currentModule.name + " ,event id: " + currentEventUniqueID + " is not and Adventure node id: " + currentNodeUniqueID);
                                acceptableError = true;
                                continue;
                            }
                            ((currentNode as NodeAdventure)).story = idedDictionary[IDcode];
                        }
                        else if (currentNode.outputs == null || NonEmptyOutputIndex(currentNode, currentOutputIndex) < 0)
                        {
                            Debug.LogError("[ERROR]localization for node in module :" + currentModule.name + " ,event id: " + currentEventUniqueID + " in node id: " + currentNodeUniqueID + " refers to output " + (currentOutputIndex + 1) + " but it does not have that many");
                            acceptableError = true;
                            continue;
                        }
                        else
                        {
                            currentNode.outputs[NonEmptyOutputIndex(currentNode, currentOutputIndex)].name = idedDictionary[IDcode];
                        }
                    }

                }

            }
            // --- ending and reporting --- 
            if (acceptableError || error)
            {
                // Any error, fatal or acceptable, gives the with-errors popup; texts already
                // applied and modules already marked dirty stay changed.
                PopupGeneral.OpenPopup(this, "UI_WARNING", "UI_IMPORTED_MODULE_BLOCK_WITH_ERRORS", "UI_OK", null, null, null, null, null);
            }
            else
            {
                PopupGeneral.OpenPopup(this, "UI_WARNING", "UI_IMPORTED_MODULE_BLOCK", "UI_OK", null, null, null, null, null);
            }


            // Both files are closed after the popup is opened.
            toLocalize.Close();
            reference.Close();
        }

        /// <summary>
        /// Bundles every module with allowToUse set: records are built in memory, then the text
        /// file and the binary reference file are written with a shared random key.
        /// </summary>
        private void ExportSelectedModules(object obj)
        {
            // check if destination directory is fine
            string overridingDirectory = Application.streamingAssetsPath + "/" + @"Exported Modules";

            if (Directory.Exists(overridingDirectory) == false)
            {
                Directory.CreateDirectory(overridingDirectory);
            }

            if (this.modules != null)
            {
                // Modules with allowToUse off are left out of both files.
                AdvModule[] allowedModules = Array.FindAll(this.modules, o => o.allowToUse);
                Dictionary<long, string> dict = new Dictionary<long, string>();

                // data counter:
                Vector2i data = new Vector2i();
                MemoryStream ms = new MemoryStream();
                BinaryWriter msWriter = new BinaryWriter(ms);

                foreach (AdvModule AM in allowedModules)
                {
                    this.PartExportDialogsToIndexedDict(AM, dict, msWriter, ref data);
                }

                // Percentage of characters needing translation, y/x*100, e.g. x=1000 and y=250
                // give 25; it stays 0 when no text was found.
                float percantage = 0;
                if (data.x > 0)
                {
                    percantage = ((float)data.y / (float)data.x);
                }
                percantage *= 100f;

                // --- txt part
                StreamWriter write = new StreamWriter(overridingDirectory + "/" + @"BundleBlock.txt");
                StringBuilder builder = new StringBuilder();
                // adding auxilary data
                int bundleBlockKey = UnityEngine.Random.Range(0, int.MaxValue);
                builder.AppendLine(ID + bundleBlockKey);
                // adding list of included modules
                foreach (AdvModule AM in allowedModules)
                {
                    builder.AppendLine("InclidedModule: " + AM.name);
                }
                builder.AppendLine("Cumulative text export contains " + data.x + " characters input and requires translation of " + data.y + " which is " + (int)percantage + "% of all text");
                builder.AppendLine("NOTE! Translate only texts after [TXT] elements below");
                // After the blank line, each distinct string is listed once under its key;
                // multi-line values continue on the following lines, which import joins back
                // together.
                builder.AppendLine(string.Empty);

                // adding localization txt
                foreach (var pair in dict)
                {
                    // ONLY FIRST ONE IS ADDED, this makes user not translating it twise which is easy to do error
                    builder.AppendLine(ID + pair.Key + TXT + pair.Value);
                }

                // Writes the whole text file in one call and closes it before the binary file is
                // opened.
                write.Write(builder.ToString().ToCharArray());
                write.Close();
                // --- bin part
                write = new StreamWriter(overridingDirectory + "/" + @"BundleBlockRef.bin");
                // adding auxilary data
                using (MemoryStream ms2 = new MemoryStream())
                {
                    // The Int32 key is written first, then the buffered tag records, matching the
                    // read order of ImportBlockOfModules.
                    BinaryWriter ms2Writer = new BinaryWriter(ms2);
                    // first write key
                    ms2Writer.Write(bundleBlockKey);
                    // dump text from memory
                    ms2.Position = 0;
                    ms2.WriteTo(write.BaseStream);
                }
                // proceed with module info
                ms.Position = 0;
                // Appends the tag records after the key in the same file stream.
                ms.WriteTo(write.BaseStream);
                // --- dispose ---
                write.Close();
                ms.Dispose();

                // set directories information for further use of the OpenedPopup
                Globals.SetDynamicData<string>("ModuleSaveID", bundleBlockName);
                // Stored for later use by the popup, naming the folder the bundle was written to.
                Globals.SetDynamicData<string>("ModuleSaveDir", overridingDirectory);

                PopupGeneral.OpenPopup(this, "UI_WARNING", "UI_EXPORTED_MODULE_BLOCK", "UI_OK", null, null, null, null, null);
                Debug.Log("Cumulative text export contains " + data.x + " characters input and requires translation of " + data.y + " which is " + (int)percantage + "% of all text");
            }
            else
            {
                // Reached only when modules is null.
                PopupGeneral.OpenPopup(this, "UI_ERROR", "UI_EXPORT_ERROR", "UI_OK", null, null, null, null, null);
            }
        }

        /// Exports the story texts of a module for voice over recording,
        /// one entry with its audio file name per adventure node.
        private void ExportModuleForVO(AdvModule module)
        {
            // check if destination directory is fine
            string overridingDirectory = Path.Combine(Application.streamingAssetsPath, @"Exported Modules");

            // Writes into Exported Modules/VO/<module name>, creating each folder level as needed.
            if (Directory.Exists(overridingDirectory) == false)
            {
                Directory.CreateDirectory(overridingDirectory);
            }
            // subdirectory for this component
            overridingDirectory = Path.Combine(overridingDirectory, "VO");
            if (Directory.Exists(overridingDirectory) == false)
            {
                Directory.CreateDirectory(overridingDirectory);
            }
            // subdirectory for this module instance
            overridingDirectory = Path.Combine(overridingDirectory, module.name);
            if (Directory.Exists(overridingDirectory) == false)
            {
                Directory.CreateDirectory(overridingDirectory);
            }
            //
            if (module.events != null)
            {
                // --- txt part
                StreamWriter write = new StreamWriter(overridingDirectory + "/" + @"VO.txt");
                StringBuilder builder = new StringBuilder();

                for (int i = 0; i < module.events.Length; i++)
                {
                    AdvEvent advEvent = module.events[i];
                    // Title line per event, then per adventure node an audio file name made of
                    // event uniqueID and node ID, e.g. event 12 and node 3 give "[FILE
                    // NAME:]12_3.ogg", followed by the story.
                    builder.AppendLine(string.Concat("-- [EVENT] -- TITLE: ", advEvent.name));
                    if (advEvent.nodes != null)
                    {
                        for (int k = 0; k < advEvent.nodes.Length; k++)
                        {
                            AdvNode node = advEvent.nodes[k];
                            if (node is NodeAdventure)
                            {
                                builder.AppendLine(string.Concat(FILE_NAME, advEvent.uniqueID, "_", node.ID, ".ogg"));
                                builder.AppendLine((node as NodeAdventure).story);
                                builder.AppendLine(string.Empty);
                            }
                        }
                    }
                    builder.AppendLine(string.Empty);
                }
                write.Write(builder.ToString().ToCharArray());
                write.Close();
            }
        }

        /// <summary>
        /// Writes &lt;module name&gt;.txt in the layout ImportDialogForModule parses: an EVENT
        /// header per event, and per adventure node a NODE line, a STORY block and one OUT line per
        /// output.
        /// </summary>
        private void ExportDialogForModule(AdvModule module)
        {
            // check if destination directory is fine
            string overridingDirectory = Application.streamingAssetsPath + "/" + @"Exported Modules";

            if (Directory.Exists(overridingDirectory) == false)
            {
                Directory.CreateDirectory(overridingDirectory);
            }

            if (module.events != null)
            {
                // --- txt part
                StreamWriter write = new StreamWriter(overridingDirectory + "/" + module.name + ".txt");
                StringBuilder builder = new StringBuilder();

                for (int i = 0; i < module.events.Length; i++)
                {
                    AdvEvent advEvent = module.events[i];
                    // Event name and index are informational; import only checks the EVENT prefix
                    // and pairs headers with module.events by order.
                    builder.AppendLine(EVENT + advEvent.name + "(" + i + ")");
                    if (advEvent.nodes != null)
                    {
                        for (int k = 0; k < advEvent.nodes.Length; k++)
                        {
                            AdvNode node = advEvent.nodes[k];

                            if (node is NodeAdventure)
                            {
                                // add id of the node
                                builder.AppendLine(NODE + node.ID);
                                builder.AppendLine(STORY);
                                builder.AppendLine((node as NodeAdventure).story);
                                builder.AppendLine(STORY_END);

                                // Every output is written, empty names included, because single
                                // import assigns OUT lines to outputs by position.
                                for (int j = 0; j < node.outputs.Count; j++)
                                {
                                    builder.AppendLine(OUT + node.outputs[j].name);
                                }

                                builder.AppendLine(NODE_END);
                                builder.AppendLine(string.Empty);
                            }
                        }
                    }

                    builder.AppendLine(EVENT_END);
                    builder.AppendLine(string.Empty);

                }
                write.Write(builder.ToString().ToCharArray());
                write.Close();

                // set directories information for further use of the OpenedPopup
                Globals.SetDynamicData<string>("ModuleSaveID", module.name);
                // Stored for later use by the popup, with the module name under "ModuleSaveID".
                Globals.SetDynamicData<string>("ModuleSaveDir", overridingDirectory);

                PopupGeneral.OpenPopup(this, "UI_WARNING", "UI_EXPORTED_MODULE", "UI_OK", null, null, null, null, null);
            }
            else
            {
                // Shown when the module has no events, and no file is written.
                PopupGeneral.OpenPopup(this, "UI_ERROR", "UI_EXPORT_ERROR", "UI_OK", null, null, null, null, null);
            }



        }

        /// <summary>
        /// Parses &lt;module name&gt;.txt sequentially. For each event in module.events order it
        /// skips to the next EVENT header and then reads NODE headers until EVENT_END. Each node's
        /// story is replaced by the lines between STORY and STORY_END, and the next
        /// node.outputs.Count OUT lines replace output names in order. A non-zero errorCode stops
        /// every loop, and the last eventID and nodeID are reported.
        /// </summary>
        private void ImportDialogForModule(AdvModule module)
        {
            string overridingDirectory = Application.streamingAssetsPath + "/" + @"Exported Modules";

            if (Directory.Exists(overridingDirectory) == false)
            {
                Directory.CreateDirectory(overridingDirectory);
            }

            // 1 = file ended before the event header (-- [EVENT] --)
            // 3 = event has not END ([/EVENT])
            // 4 = node header is not properly defined (+[NODE]NODE_ID)
            // 5 = node has no STORY HEADER
            // 6 = node has no STORY END HEADER
            // 7 = node has missing OUT in range of node.outputs.Count
            // 11 = node is not an adventure node

            int errorCode = 0;

            // These stay "" and -1 if the module has no events or the failure comes first.
            string moduleName = string.Empty;
            int eventID = -1;
            int nodeID = -1;

            if (module.events != null)
            {
                moduleName = module.name;

                string filePath = overridingDirectory + "/" + module.name + ".txt";
                // A missing file sets code 1 and an empty in-memory reader is used instead, so the
                // loops do nothing and Close still works.
                if (File.Exists(filePath) == false)
                    errorCode = 1;
                StreamReader read = errorCode == 0 ? new StreamReader(filePath) : new StreamReader(new MemoryStream());
                for (int i = 0; errorCode == 0 && i < module.events.Length; i++)
                {
                    AdvEvent advEvent = module.events[i];
                    // Recorded before parsing so an error reports the event being processed.
                    eventID = advEvent.uniqueID;
                    //
                    // find next eventLine
                    while (errorCode == 0)
                    {
                        // Lines are skipped until an EVENT header; reaching the end first is error
                        // 1.
                        if (read.EndOfStream)
                        {
                            errorCode = 1;
                            break;
                        }
                        string line = read.ReadLine();
                        if (line.StartsWith(EVENT))
                            break;
                    }
                    // read all nodes of the event
                    bool eventEnded = false;
                    while (eventEnded == false)
                    {
                        if (errorCode != 0)
                        {
                            break;
                        }
                        //
                        // check if there are any more eventlines to eat and if this is the end
                        int expectedNodeID = -1;
                        // Reads until EVENT_END or the next NODE header, skipping anything else
                        // such as NODE_END and blank lines; end of file here is error 3.
                        while (true)
                        {
                            // proceed wit some some bit lines in the header
                            if (read.EndOfStream)
                            {
                                // end of file, can not proceed
                                errorCode = 3;
                                break;
                            }
                            else
                            {
                                // read canditade for EVENT END of (if it's not proceed with standard event opening parsing)
                                string line = read.ReadLine();
                                if (line.StartsWith(EVENT_END))
                                {
                                    // mark it's ended and break this iteration.
                                    eventEnded = true;
                                    break;
                                }
                                else if (line.StartsWith(NODE))
                                {
                                    // Spaces are removed before parsing, so "+[NODE] 42" gives 42;
                                    // a non-number is error 4.
                                    string idStr = line.Substring(NODE.Length);
                                    idStr = idStr.Replace(" ", string.Empty);
                                    try
                                    {
                                        expectedNodeID = Convert.ToInt32(idStr);
                                    }
                                    catch
                                    {
                                        errorCode = 4;
                                        break;
                                    }
                                    // node is confirmed existing, procced with story read for this node.
                                    break;
                                }
                            }
                        }
                        // founded EVENT END or error while reading NODE
                        // break now.
                        if (eventEnded)
                        {
                            break;
                        }
                        // proceed with story read for node ID of expectedNodeID;
                        if (errorCode == 0 && advEvent.nodes != null)
                        {
                            // The ID is looked up only within the current event; an unknown ID is
                            // also error 4.
                            var node = Array.Find(advEvent.nodes, o => o.ID == expectedNodeID);
                            if (node == null)
                            {
                                errorCode = 4;
                                break;
                            }
                            nodeID = node.ID;

                            // only adventure nodes carry a story
                            if ((node is NodeAdventure) == false)
                            {
                                // A node of another type has no story field to fill, so import
                                // stops with 11.
                                errorCode = 11;
                                break;
                            }
                            // --- read story
                            while (errorCode == 0)
                            {
                                if (read.EndOfStream)
                                {
                                    // sad - bad file format
                                    // node has no STORY HEADER
                                    errorCode = 5;
                                    break;
                                }

                                string line = read.ReadLine();
                                // Lines before the STORY marker are skipped; end of file first is
                                // error 5.
                                if (line.StartsWith(STORY))
                                {
                                    break;
                                }
                            }
                            //
                            // partialy read story localization
                            string locString = string.Empty;
                            // Collects lines until STORY_END (error 6 if missing), joined by
                            // Environment.NewLine. Because an empty result is replaced, not
                            // extended, blank lines before the first text line are dropped: "",
                            // "Hi", "there" gives "Hi" + newline + "there".
                            while (errorCode == 0)
                            {
                                if (read.EndOfStream)
                                {
                                    // sad - bad file format
                                    // node has no STORY END HEADER
                                    errorCode = 6;
                                    break;
                                }
                                string line = read.ReadLine();
                                if (line.StartsWith(STORY_END))
                                {
                                    // end of the story section
                                    break;
                                }

                                // just add line to localization string, session continues on next lines indefinately or until STORY_END element
                                if (string.IsNullOrEmpty(locString))
                                {
                                    locString = line;
                                }
                                else
                                {
                                    locString = locString + Environment.NewLine + line;
                                }
                            }
                            // The story is replaced only once STORY_END was found.
                            if (errorCode == 0)
                            {
                                (node as NodeAdventure).story = locString;
                            }
                            // --- read outputs
                            // look throue all outputs of the current node !
                            for (int j = 0; errorCode == 0 && j < node.outputs.Count; j++)
                            {
                                // Non-OUT lines are skipped while looking for each output's line,
                                // and the text after the OUT prefix is used unchanged; running out
                                // of lines is error 7.
                                while (errorCode == 0)
                                {
                                    if (read.EndOfStream)
                                    {
                                        // sad - bad file format
                                        // node has no OUT HEADER
                                        errorCode = 7;
                                        break;
                                    }
                                    // read line from the file now
                                    string line = read.ReadLine();
                                    if (line.StartsWith(OUT))
                                    {
                                        // out is of right type paste the localized string and do the processing of the next string.
                                        string outputString = line.Substring(OUT.Length);
                                        node.outputs[j].name = outputString;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                }
                // Closes either the file reader or the empty substitute.
                read.Close();
            }

            // Success stores the module name and folder for the popup, and failure stores the
            // code, module, event and node. Either way the module is then added to dirtyModules,
            // so text applied before an error is saved by the next SaveNow.
            if (errorCode == 0)
            {
                // set directories information for further use of the OpenedPopup
                Globals.SetDynamicData<string>("ModuleSaveID", module.name);
                Globals.SetDynamicData<string>("ModuleSaveDir", overridingDirectory);

                PopupGeneral.OpenPopup(this, "UI_WARNING", "UI_IMPORTED_MODULE", "UI_OK", null, null, null, null, null);
            }
            else
            {
                // set error information for further use of the OpenedPopup
                Globals.SetDynamicData<string>("ErrorID", errorCode.ToString());
                Globals.SetDynamicData<string>("ErrorAtModule", moduleName);
                Globals.SetDynamicData<string>("ErrorAtEvent", eventID.ToString());
                Globals.SetDynamicData<string>("ErrorAtNode", nodeID.ToString());

                PopupGeneral.OpenPopup(this, "UI_ERROR", "UI_IMPORT_ERROR", "UI_OK", null, null, null, null, null);
            }

            // mark module to be saved
            this.dirtyModules.Add(module);
        }

    }

}
