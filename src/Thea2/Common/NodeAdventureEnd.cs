/*
 * End node of an adventure. It edits rewards, logbook text, the use-once and end-of-quest flags,
 * and an optional link to another event in the selected module. Each field is bound to a control
 * on the display object after the base setup, with old listeners cleared first. The link is kept
 * as linkedEventUniqueID, or as the linkedEvent name for events without a positive unique ID;
 * lookups by name switch to the ID once one exists. The node has no outputs and needs no output
 * text.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Thea2.EventEditor;
using Thea2.Client;
using System.ComponentModel;

namespace Thea2.Common
{
    [System.Serializable]
    public class NodeAdventureEnd : EditorNode
    {
        /// <summary>
        /// Dropdown option meaning no linked event; choosing it clears both link fields.
        /// </summary>
        const string NONE = "---";

        /// <summary>
        /// DefaultValue lets XmlSerializer omit these attributes when they hold the default; for
        /// example, XP 0 is not written.
        /// </summary>
        [XmlAttribute, DefaultValue(0)] public int XP = 0;
        [XmlAttribute, DefaultValue(0)] public int RP = 0;
        [XmlAttribute, DefaultValue(0)] public int allPlayersXP = 0;
        [XmlAttribute, DefaultValue(0)] public int allPlayersRP = 0;
        [XmlAttribute, DefaultValue(null)] public string linkedEvent;
        [XmlAttribute, DefaultValue(null)] public string logBookName;
        [XmlAttribute, DefaultValue(null)] public string logBookDescription;
        /// <summary>
        /// Has no DefaultValue, so it is always written, including 0 when the link is by name or
        /// absent.
        /// </summary>
        [XmlAttribute] public int linkedEventUniqueID;
        [XmlAttribute, DefaultValue(false)] public bool endOfQuest;

        public NodeAdventureEnd() { }

        public override void UpdateEditorObject(GameObject source, EventEditorGraph screenParent)
        {
            base.UpdateEditorObject(source, screenParent);

            TMP_InputField input = PrinoVio.GameObjectUtils.FindByNameGetComponent<TMP_InputField>(source, "InputXP", false);
            input.onValueChanged.RemoveAllListeners();
            input.text = XP.ToString();
            // Parsed on every edit. Text that isn't an int, such as an empty box or "abc", or a
            // value too large like 9999999999, throws inside Convert and stores -1.
            input.onValueChanged.AddListener((s) =>
            {
                try {
                    XP = System.Convert.ToInt32(s);
                }catch {
                    XP = -1;
                }
            });
            // RP and the two all-player fields below repeat the same parse-or-minus-one pattern.
            input = PrinoVio.GameObjectUtils.FindByNameGetComponent<TMP_InputField>(source, "InputRP", false);
            input.onValueChanged.RemoveAllListeners();
            input.text = RP.ToString();
            input.onValueChanged.AddListener((s) =>
            {
                try
                {
                    RP = System.Convert.ToInt32(s);
                }
                catch
                {
                    RP = -1;
                }
            });

            input = PrinoVio.GameObjectUtils.FindByNameGetComponent<TMP_InputField>(source, "InputXPAll", false);
            input.onValueChanged.RemoveAllListeners();
            input.text = allPlayersXP.ToString();
            input.onValueChanged.AddListener((s) =>
            {
                try
                {
                    allPlayersXP = System.Convert.ToInt32(s);
                }
                catch
                {
                    allPlayersXP = -1;
                }
            });
            input = PrinoVio.GameObjectUtils.FindByNameGetComponent<TMP_InputField>(source, "InputRPAll", false);
            input.onValueChanged.RemoveAllListeners();
            input.text = allPlayersRP.ToString();
            input.onValueChanged.AddListener((s) =>
            {
                try
                {
                    allPlayersRP = System.Convert.ToInt32(s);
                }
                catch
                {
                    allPlayersRP = -1;
                }
            });

            TMP_InputField inputName = PrinoVio.GameObjectUtils.FindByNameGetComponent<TMP_InputField>(source, "InputQuestName", false);
            inputName.onValueChanged.RemoveAllListeners();
            if (string.IsNullOrEmpty(logBookName))
            {
                inputName.text = string.Empty;
            }
            else
            {
                inputName.text = logBookName;
            }
            inputName.onValueChanged.AddListener((s) =>
            {
                // Empty text is stored as null so the value matches its null default and the
                // attribute is omitted.
                logBookName = string.IsNullOrEmpty(s) ? null : s;
            });

            TMP_InputField inputDescription = PrinoVio.GameObjectUtils.FindByNameGetComponent<TMP_InputField>(source, "InputQuestDescription", false);
            inputDescription.onValueChanged.RemoveAllListeners();
            if (string.IsNullOrEmpty(logBookDescription))
            {
                inputDescription.text = string.Empty;
            }
            else
            {
                inputDescription.text = logBookDescription;
            }
            inputDescription.onValueChanged.AddListener((s) =>
            {
                // Same empty-to-null rule as the quest name.
                logBookDescription = string.IsNullOrEmpty(s) ? null : s;
            });

            Toggle toggle = PrinoVio.GameObjectUtils.FindByNameGetComponent<Toggle>(source, "ToggleNodeUsableOnlyOnce", false);
            toggle.onValueChanged.RemoveAllListeners();
            toggle.isOn = allowOnce;
            toggle.onValueChanged.AddListener((c) =>
            {
                allowOnce = c;
            });

            toggle = PrinoVio.GameObjectUtils.FindByNameGetComponent<Toggle>(source, "ToggleEndOfQuest", false);
            toggle.onValueChanged.RemoveAllListeners();
            toggle.isOn = endOfQuest;
            toggle.onValueChanged.AddListener((c) =>
            {
                endOfQuest = c;
            });

            // The options are NONE followed by every event name of the module selected in
            // EventEditorModules, in array order.
            DropDownFilters eventDropDown = PrinoVio.GameObjectUtils.FindByNameGetComponent<DropDownFilters>(source, "DropdownNavigateToAdventure", false);
            List<string> list = new List<string>();
            list.Add(NONE);
            EventEditorModules screen = UIManager.GetScreenByClass<EventEditorModules>();
            AdvModule m = screen.GetSelectedModule();

            foreach (var ae in m.events)
            {
                list.Add(ae.name);
            }
            
            eventDropDown.SetOptions(list);
            // The handler is set after the options; the current link is then shown by its resolved
            // name.
            eventDropDown.onChange = new Callback(UpdateSelectedEvent);
            eventDropDown.SelectOption(GetTargetEventName(m));
        }

        /// <summary>
        /// Maps a dropdown choice to the link fields. NONE clears them; any other name is resolved
        /// against the currently selected module.
        /// </summary>
        private void UpdateSelectedEvent(object obj)
        {
            string name = obj as string;
            if (name == NONE) {
                SetTargetEventName(null, null);
                return;
            }
            EventEditorModules screen = UIManager.GetScreenByClass<EventEditorModules>();
            AdvModule m = screen.GetSelectedModule();
            SetTargetEventName(m, name);
        }

        public override string ToString()
        {
            return this.ID + ": UI_ADVENTURE_END_NODE";
        }

        public override bool RequiresOutputText()
        {
            return false;
        }
        
        public override bool ValidateOutputText(string s)
        {
            return false;
        }

        public bool NavigateToEvent()
        {
            // True when either link form is set; it does not check that the event exists.
            return linkedEventUniqueID > 0 || !string.IsNullOrEmpty(linkedEvent);
        }

        /// <summary>
        /// Prefers the unique ID: when one is set, the stored name is dropped and the matching
        /// event, or null, is returned. With only a name, a found event with a positive unique ID
        /// migrates the link to that ID. For example, linkedEvent "A" matching an event with
        /// uniqueID 42 leaves linkedEvent null and linkedEventUniqueID 42. With neither set, the
        /// result is null.
        /// </summary>
        public AdvEvent GetTargetEvent(AdvModule m)
        {
            if (linkedEventUniqueID > 0)
            {
                var ae = System.Array.Find(m.events, (o) => { return o.uniqueID == linkedEventUniqueID; });
                linkedEvent = null;
                return ae;
            }

            if (!string.IsNullOrEmpty(linkedEvent))
            {
                var ae = System.Array.Find(m.events, (o) => { return o.name == linkedEvent; });
                if (ae != null && ae.uniqueID > 0)
                {
                    linkedEvent = null;
                    linkedEventUniqueID = ae.uniqueID;
                }
                return ae;
            }

            return null;
        }

        /// <summary>
        /// Same resolution and migration as GetTargetEvent, but it returns a name. A missing
        /// ID-linked event logs an error and gives string.Empty, a missing name-linked event gives
        /// string.Empty, and no link gives null.
        /// </summary>
        public string GetTargetEventName(AdvModule m)
        {
            if (linkedEventUniqueID > 0)
            {
                var ae = System.Array.Find(m.events, (o) => { return o.uniqueID == linkedEventUniqueID; });
                linkedEvent = null;
                if (ae == null)
                {
                    Debug.LogError("[ERROR]Event linked missing: " + linkedEventUniqueID + " at node " + ID);
                    return string.Empty;
                }
                return ae.name;
            }

            if (!string.IsNullOrEmpty(linkedEvent))
            {
                var ae = System.Array.Find(m.events, (o) => { return o.name == linkedEvent; });
                if (ae == null)
                {
                    return string.Empty;
                }
                if (ae.uniqueID > 0)
                {
                    linkedEvent = null;
                    linkedEventUniqueID = ae.uniqueID;
                }
                return ae.name;
            }

            return null;
        }

        /// <summary>
        /// A null module or name clears the link. Otherwise the named event's positive unique ID is
        /// stored alone; if its ID is not positive, the name is kept with ID 0.
        /// </summary>
        public void SetTargetEventName(AdvModule m, string name)
        {
            if(m == null || name == null)
            {
                linkedEvent = null;
                linkedEventUniqueID = 0;
                return;
            }

            var ae = System.Array.Find(m.events, (o) => { return o.name == name; });
            if (ae.uniqueID > 0)
            {
				linkedEvent = null;
                linkedEventUniqueID = ae.uniqueID;
            }
            else {
                linkedEvent = name;
                linkedEventUniqueID = 0;
            }
        }

        /// <summary>
        /// End nodes have no outputs, and UpdateOutputs shows an empty grid for the null list.
        /// </summary>
        public override void InitializeOutputs()
        {
            outputs = null;
        }
    }
}
