/*
 * Debug screen for running a script from the debug script pack or an adventure event chosen by
 * module. OnStart fills the script and module lists and hooks the module dropdown. A module change
 * finds the module and rebuilds the event list through UpdateEventList, which also sets the events
 * array that the event dropdown indexes into. ButtonClick runs the chosen script with the text
 * field as its argument, or triggers the chosen event on the selected group (or, if none, for the
 * local player) and marks the started adventure as dev mode.
 */
using System.Collections.Generic;
using TMPro;
using Thea2.Common;
using Thea2.Server;
using UnityEngine;
using UnityEngine.UI;
using Thea2.General;

namespace Thea2.Client
{
    public class DevMenu : ScreenBase
    {
        public DropDownFilters moduleDropdown, eventDropdown, scriptDropdown, parameter2Dropdown;
        public TMP_InputField parameter1;
        public Button triggerEvent, triggerScript;
        public Button closeDevMenu;

        private DBDef.ScriptPack scripts;
        private AdvModule selectedModule;
        private AdvEvent[] events;

        public override void OnStart()
        {
            base.OnStart();

            //Load up any scripts
            scripts = Globals.GetInstanceFromDB<DBDef.ScriptPack>("SCRIPT_PACK-DEBUG_SCRIPTS");
            // The dropdown follows the order of scripts.script, so its selection number later
            // indexes that array directly.
            List<string> scriptNames = new List<string>();
            foreach (var s in scripts.script)
            {
                scriptNames.Add(s.nameString);
            }

            scriptDropdown.SetOptions(scriptNames);
            scriptDropdown.SelectOption(0);

            //Load up the events
            List<string> options = new List<string>();
            // Only modules flagged allowToUse are listed.
            foreach (var module in AdventureLibrary.modules)
            {
                if (!module.allowToUse) continue;
                options.Add(module.name);
            }

            moduleDropdown.onChange = obj =>
            {
                var modName = moduleDropdown.GetSelection();
                // The dropdown holds only names, so the module is looked up by name among all
                // modules.
                selectedModule = System.Array.Find(AdventureLibrary.modules,
                    o => o.name == modName);
                if (selectedModule == null)
                {
                    Debug.LogError("[ERROR]Missing selected module! " + modName);
                }

                UpdateEventList();
            };

            moduleDropdown.SetOptions(options);
        }

        private void UpdateEventList()
        {
            // Without a module, the event dropdown is left unchanged.
            if (selectedModule != null)
            {
                List<string> events = new List<string>();
                if (selectedModule.events != null)
                {
                    // Keeps only usable events. The dropdown is built from this array in order, so
                    // its selection number indexes this.events.
                    this.events = System.Array.FindAll(selectedModule.events, o => o.allowToUse);

                    if (this.events != null)
                    {
                        foreach (var e in this.events)
                        {
                            string eopt = e.name;
                            // The flags are encoded as [G/E/I/V] with a dash for each missing
                            // type; for example, a generic village event named X reads X
                            // [G/-/-/V].
                            eopt += e.typeGeneric ? " [G/" : "[-/";
                            eopt += e.typeExpedition ? "E/" : "-/";
                            eopt += e.typeInterrupt ? "I/" : "-/";
                            eopt += e.typeVillage ? "V]" : "-]";

                            events.Add(eopt);
                        }
                    }
                }

                eventDropdown.SetOptions(events);

                if (events.Count > 0)
                {
                    // Defaults to the first event when there is one.
                    eventDropdown.SelectOption(0, false);
                }
            }
        }

        protected override bool ButtonClick(Selectable s)
        {
            if (base.ButtonClick(s)) return true;

            if (s == closeDevMenu)
            {
                UIManager.Close(this);
            }
            else if (s == triggerEvent)
            {
                // Rejects a missing module, or one without events, before any indexing.
                if (selectedModule == null ||
                    selectedModule.events == null ||
                    selectedModule.events.Length == 0)
                {
                    Debug.LogError("[ERROR]Error in starting event from module");
                    return true;
                }

                if (events == null || events.Length < 1)
                {
                    Debug.LogWarning("No events in the collection");
                    return true;
                }

                AdvEvent evt = events[eventDropdown.GetSelectionNR()];

                ClientGroupData cData =
                    GroupSelectionManager.Get().GetSelectedGroup();
                    
                Group sGroup = null;
                if (cData != null)
                {
                    sGroup = EntityManager.Get<Group>(cData.GetID());
                }

                // Expedition, interrupt and village events cannot start without a group, while a
                // purely generic event falls through to the player-level trigger below.
                if (sGroup == null)
                {
                    if (evt.typeExpedition || evt.typeInterrupt || evt.typeVillage)
                    {
                        Debug.LogError("[ERROR]Event requires group selection!");
                        return true;
                    }
                }
                else if(!sGroup.settlement && evt.typeVillage)
                {
                    // This is only logged; the event is still triggered on the group that is not a
                    // settlement.
                    Debug.LogError("[ERROR]Event Should be triggered on the village!");
                }

                if (sGroup != null)
                {
                    // The group's owner is passed as the player. A null result means the event's
                    // criteria rejected the current conditions.
                    var am = AdventureManager.TriggerEvent(sGroup.ownerID, evt, sGroup, null, -1, true);

                    if (am == null)
                    {
                        Debug.LogError("[ERROR]Adventure trigger was invalid. " +
                                        "Event criteria test failed! Event would not be " +
                                        "starting in those conditions during normal gameplay");
                    }
                    else
                    {
                        // Marks the adventure as started from this menu.
                        am.devMode = true;
                    }
                }
                else
                {
                    var am = AdventureManager.TriggerEvent(RootNetworkManager.GetMyPlayerID(),
                                                            evt, null, null, -1, true);

                    if (am == null)
                    {
                        Debug.LogError("[ERROR]Adventure trigger was invalid. " +
                                        "Event criteria test failed! Event would not be " +
                                        "starting in those conditions during normal gameplay");
                    }
                    else
                    {
                        am.devMode = true;
                    }
                }

                UIManager.Close(this);
                return true;
            }
            else if (s == triggerScript)
            {
                // Does nothing when the pack has no scripts, but the menu still closes.
                if (scripts != null && scripts.script != null && scripts.script.Length > 0)
                {
                    int sel = scriptDropdown.GetSelectionNR();

                    // The raw text of the parameter field is passed unchanged.
                    Globals.CallFunction(scripts.script[sel].script, parameter1.text);
                }

                UIManager.Close(this);
                return true;
            }

            return false;
        }
    }
}
