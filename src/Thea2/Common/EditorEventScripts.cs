/*
 * Defines the event-editor nodes for the start, challenge, deal-damage, produce-drop and
 * spawn-on-map steps of an event graph, each extending EditorNode. Each UpdateEditorObject calls
 * the base first, then finds named controls under the node's UI object, loads them from the node's
 * serialized fields or from the event returned by GetEvent, and attaches handlers that write edits
 * straight back. Dropdowns are set up in a fixed order: clear onChange, set options, select the
 * stored value, then attach the handler, so showing the stored value does not run the handler.
 * RequiresOutputText and ValidateOutputText together state whether a node's outputs carry names
 * and which names are accepted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using PrinoVio;
//////////////////////////////////////////////////////////////////
// START NODE
#region StartNode
namespace Thea2.Common
{
    /*
     * Event starting node, presenting the start of the intrigue
     */
    [Serializable]
    public class NodeStarting : EditorNode
    {
        public NodeStarting() : base() { }
        /// <summary>
        /// Switches on the clicked control's name; every path, including names that match no case,
        /// ends in the base handler, and its result is what this returns.
        /// </summary>
        protected override bool ButtonClick(UnityEngine.UI.Selectable s)
        {
            switch (s.name)
            {
                case "ButtonSearchTag":
                    // Opens the tag search popup; the callback ignores any result that is not a
                    // DBDef.Tag, and for a tag it selects that tag's dbName in the node's
                    // DropdownSearch control.
                    EventEditor.EventEditorSearchTag.OpenPopup(new Callback(delegate (object obj)
                    {
                        DBDef.Tag res = obj as DBDef.Tag;
                        if (res != null)
                        {
                            Client.DropDownFilters dd = source.FindByNameGetComponent<Client.DropDownFilters>("DropdownSearch");
                            dd.SelectOption(res.dbName, false);
                        }

                    }), null, screenParent);
                    break;
                // Both toggles only ask the graph screen for a delayed link refresh; they change
                // no event data here.
                case "ToggleParticipation":
                case "ToggleLogbook":
                    Client.UIManager.GetScreenByClass<EventEditor.EventEditorGraph>().DelayedUpdateLinks();
                    break;

            }
            return base.ButtonClick(s);
        }

        /// <summary>
        /// Binds the start node's controls to fields of the event from GetEvent, so every edit
        /// lands on the event itself rather than on this node.
        /// </summary>
        public override void UpdateEditorObject(UnityEngine.GameObject source, EventEditor.EventEditorGraph screenParent)
        {
            base.UpdateEditorObject(source, screenParent);


            // Seven of the toggles share one handler; StartNodeTogglesChanged rereads every toggle
            // whichever one fired, so any single change leaves the event matching all of them.
            UnityEngine.UI.Toggle t = source.FindByNameGetComponent<UnityEngine.UI.Toggle>("ToggleInterrupt");
            t.isOn = GetEvent().typeInterrupt;
            t.onValueChanged.AddListener(delegate (bool change) { StartNodeTogglesChanged(change); });
            t = source.FindByNameGetComponent<UnityEngine.UI.Toggle>("ToggleGeneric");
            t.isOn = GetEvent().typeGeneric;
            t.onValueChanged.AddListener(delegate (bool change) { StartNodeTogglesChanged(change); });
            t = source.FindByNameGetComponent<UnityEngine.UI.Toggle>("ToggleGroupGeneric");
            t.isOn = GetEvent().typePerGroupGeneric;
            t.onValueChanged.AddListener(delegate (bool change) { StartNodeTogglesChanged(change); });
            t = source.FindByNameGetComponent<UnityEngine.UI.Toggle>("ToggleExpedition");
            t.isOn = GetEvent().typeExpedition;
            t.onValueChanged.AddListener(delegate (bool change) { StartNodeTogglesChanged(change); });
            t = source.FindByNameGetComponent<UnityEngine.UI.Toggle>("ToggleVillage");
            t.isOn = GetEvent().typeVillage;
            t.onValueChanged.AddListener(delegate (bool change) { StartNodeTogglesChanged(change); });
            t = source.FindByNameGetComponent<UnityEngine.UI.Toggle>("ToggleUsableOnce");
            t.isOn = GetEvent().allowOnce;
            t.onValueChanged.AddListener(delegate (bool change) { StartNodeTogglesChanged(change); });
            t = source.FindByNameGetComponent<UnityEngine.UI.Toggle>("ToggleSeaEvent");
            t.isOn = GetEvent().seaEvent;
            t.onValueChanged.AddListener(delegate (bool change) { StartNodeTogglesChanged(change); });

            TMPro.TMP_InputField tField = source.FindByNameGetComponent<TMPro.TMP_InputField>("InputDifficulty");
            // The difficulty box commits only at end of edit; text that Convert.ToInt32 rejects,
            // such as an empty box, letters or a number beyond Int32 range, is logged and the box
            // is reset to the stored difficulty, so difficulty keeps its last valid value.
            tField.text = string.Empty + GetEvent().difficulty;
            tField.onEndEdit.AddListener(delegate (string s)
            {
                try
                {
                    Int32 i = Convert.ToInt32(s);
                    GetEvent().difficulty = i;
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.Log(e);
                    tField.text = string.Empty + GetEvent().difficulty;
                }
            });

            // The tag dropdown lists every Tag name from the database; onChange is cleared before
            // options and selection are set, so selecting the stored eventTag does not go through
            // EventTagMarkerChanged.
            List<string> tags = Globals.GetNamesOfTypeFromDB<DBDef.Tag>();
            Client.DropDownFilters dd = source.FindByNameGetComponent<Client.DropDownFilters>("DropdownSearch");
            dd.onChange = null;
            dd.SetOptions(tags, true);
            dd.SelectOption(GetEvent().eventTag, false);
            dd.onChange = EventTagMarkerChanged;

            // ToggleJoinIsForced joins the same shared handler as the type toggles above.
            t = source.FindByNameGetComponent<UnityEngine.UI.Toggle>("ToggleJoinIsForced");
            t.isOn = GetEvent().joinIsForced;
            t.onValueChanged.AddListener(delegate (bool change) { StartNodeTogglesChanged(change); });

            dd = source.FindByNameGetComponent<Client.DropDownFilters>("DropdownJoinRange");
            dd.onChange = null;
            // Options come from the JoinRange enum, and the stored value is selected by its
            // integer value, whereas the challenge dropdowns in the other nodes select by enum
            // name.
            dd.SetOptions(typeof(AdvEvent.JoinRange), false, true, false);
            dd.SelectOption((Int32)GetEvent().joinRange, true);
            // A null selection resets joinRange to SinglePosition; a string that Enum.Parse
            // rejects is logged and leaves joinRange unchanged.
            dd.onChange = delegate (object obj)
            {
                string val = obj as string;
                try
                {
                    if (val != null)
                    {
                        AdvEvent.JoinRange range = (AdvEvent.JoinRange)Enum.Parse(typeof(AdvEvent.JoinRange), val);
                        GetEvent().joinRange = range;
                    }
                    else
                    {
                        GetEvent().joinRange = AdvEvent.JoinRange.SinglePosition;
                    }
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError("[ERROR]" + e);
                }
            };
            dd = source.FindByNameGetComponent<Client.DropDownFilters>("DropdownJoinType");
            dd.onChange = null;
            dd.SetOptions(typeof(AdvEvent.JoinType), false, true, false);
            dd.SelectOption((Int32)GetEvent().joinType, true);
            // Same scheme as the join range: a null selection becomes OnlyOwn, and an unparsable
            // name is logged and leaves joinType as it was.
            dd.onChange = delegate (object obj)
            {
                string val = obj as string;
                try
                {
                    if (val != null)
                    {
                        AdvEvent.JoinType type = (AdvEvent.JoinType)Enum.Parse(typeof(AdvEvent.JoinType), val);
                        GetEvent().joinType = type;
                    }
                    else
                    {
                        GetEvent().joinType = AdvEvent.JoinType.OnlyOwn;
                    }
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError("[ERROR]" + e);
                }
            };
        }

        /// <summary>
        /// Copies all eight start-node toggles into the event; the change argument is not read, so
        /// the result is the same whichever toggle fired.
        /// </summary>
        void StartNodeTogglesChanged(bool change)
        {
            UnityEngine.UI.Toggle t = source.FindByNameGetComponent<UnityEngine.UI.Toggle>("ToggleInterrupt");
            GetEvent().typeInterrupt = t.isOn;
            t = source.FindByNameGetComponent<UnityEngine.UI.Toggle>("ToggleGeneric");
            GetEvent().typeGeneric = t.isOn;
            t = source.FindByNameGetComponent<UnityEngine.UI.Toggle>("ToggleGroupGeneric");
            GetEvent().typePerGroupGeneric = t.isOn;
            t = source.FindByNameGetComponent<UnityEngine.UI.Toggle>("ToggleExpedition");
            GetEvent().typeExpedition = t.isOn;
            t = source.FindByNameGetComponent<UnityEngine.UI.Toggle>("ToggleVillage");
            GetEvent().typeVillage = t.isOn;
            t = source.FindByNameGetComponent<UnityEngine.UI.Toggle>("ToggleJoinIsForced");
            GetEvent().joinIsForced = t.isOn;
            t = source.FindByNameGetComponent<UnityEngine.UI.Toggle>("ToggleUsableOnce");
            GetEvent().allowOnce = t.isOn;
            t = source.FindByNameGetComponent<UnityEngine.UI.Toggle>("ToggleSeaEvent");
            GetEvent().seaEvent = t.isOn;
        }

        /// <summary>
        /// Only a name that resolves to a Tag in the database replaces eventTag; any other
        /// selection leaves the previous tag in place.
        /// </summary>
        void EventTagMarkerChanged(object obj)
        {
            string eventTag = obj as string;
            DBDef.Tag tag = Globals.GetInstanceFromDB<DBDef.Tag>(eventTag);
            if (tag != null)
                GetEvent().eventTag = eventTag;
        }

        /// <summary>
        /// Unlike the other nodes, this text has no ID prefix.
        /// </summary>
        public override string ToString()
        {
            return "UI_ADVENTURE_START_NODE";
        }

        /// <summary>
        /// Start nodes carry no output names.
        /// </summary>
        public override bool RequiresOutputText()
        {
            return false;
        }
        /// <summary>
        /// Accepts only a null or empty name, matching RequiresOutputText returning false.
        /// </summary>
        public override bool ValidateOutputText(string s)
        {
            return string.IsNullOrEmpty(s);
        }
    }
}
#endregion StartNode
//////////////////////////////////////////////////////////////////
// CHALLENGE NODE
#region ChallengeNode
namespace Thea2.Common
{
    /*
     * Event challenge node, presenting battle setup and return communication
     */
    [Serializable]
    public class NodeChallenge : EditorNode
    {
        /// <summary>
        /// Entry shown first in dropdowns to mean no selection; the handlers turn it into null
        /// before storing.
        /// </summary>
        const string NONE = "---";

        [XmlAttribute]
        public DBDef.EChallengeType challengeType;
        [XmlAttribute, DefaultValue(false)]
        public bool autoscaleByEnemy = false;
        [XmlAttribute, DefaultValue(false)]
        public bool versusEventOwner = false;
        [XmlAttribute, DefaultValue(false)]
        public bool versusConcept = false;
        /// <summary>
        /// Null means no group was chosen; with DefaultValue(null) the XML serializer leaves the
        /// attribute out in that case.
        /// </summary>
        [XmlAttribute, DefaultValue(null)]
        public string versusGroup;
        /// <summary>
        /// Has no DefaultValue, so it is always written; the editor stores 100 when the box holds
        /// text that does not parse.
        /// </summary>
        [XmlAttribute]
        public Int32 challengeScale;
        /// <summary>
        /// Edited through DynamicItem.Fill, which is given this node and the string naming this
        /// field.
        /// </summary>
        [XmlAttribute, DefaultValue(null)]
        public string challengedList = null;
        [XmlAttribute, DefaultValue(null)]
        public string challengeSuperTag = null;
        public NodeChallenge() : base() { }

        /// <summary>
        /// Binds the challenge settings to this node's own fields, so edits change the node and not
        /// the event.
        /// </summary>
        public override void UpdateEditorObject(UnityEngine.GameObject source, EventEditor.EventEditorGraph screenParent)
        {
            base.UpdateEditorObject(source, screenParent);

            Client.DropDownFilters dd = source.FindByNameGetComponent<Client.DropDownFilters>("DropdownChallengeType");
            dd.onChange = null;
            dd.SetOptions(typeof(DBDef.EChallengeType), false, true, false);
            dd.SelectOption(this.challengeType.ToString(), true);
            // A null selection resets challengeType to TypeMental; an unparsable name is logged
            // and leaves challengeType as it was.
            dd.onChange = delegate (object obj)
            {
                string val = obj as string;
                try
                {
                    if (val != null)
                    {
                        DBDef.EChallengeType type = (DBDef.EChallengeType)Enum.Parse(typeof(DBDef.EChallengeType), val);
                        this.challengeType = type;
                    }
                    else
                    {
                        this.challengeType = DBDef.EChallengeType.TypeMental;
                    }
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError("[ERROR]" + e);
                }
            };

            // The group list is NONE followed by every Group name from the database; picking NONE
            // stores null, so versusGroup ends up either null or a group name from that list.
            dd = source.FindByNameGetComponent<Client.DropDownFilters>("DropdownVsGroup");
            List<string> data = new List<string>();
            dd.onChange = null;
            data.Add(NONE);
            data.AddRange(Globals.GetNamesOfTypeFromDB<DBDef.Group>());
            dd.SetOptions(data, true);
            dd.SelectOption(versusGroup, true);
            dd.onChange = delegate (object obj)
            {
                string s = obj as string;
                if (s == NONE) versusGroup = null;
                else
                    versusGroup = s;
            };

            // Same scheme for the super tag: NONE first, then every Tag name, with NONE stored as
            // null.
            dd = source.FindByNameGetComponent<Client.DropDownFilters>("DropdownTag");
            data = new List<string>();
            dd.onChange = null;
            data.Add(NONE);
            List<string> tags = Globals.GetNamesOfTypeFromDB<DBDef.Tag>();
            data.AddRange(tags);
            dd.SetOptions(data, true);
            dd.SelectOption(challengeSuperTag, true);
            dd.onChange = delegate (object obj) {
                string res = obj as string;
                if (res == NONE) challengeSuperTag = null;
                else
                    challengeSuperTag = res;
            };

            // The challenged list is handled by DynamicItem in LogicListSelect mode rather than by
            // a handler in this class.
            Client.DynamicItem.Fill(source.FindByName("DropdownChallengedList"), this, Client.DynamicItem.MODE.LogicListSelect, new Multitype<AdvNode, string>(this, "challengedList"));

            UnityEngine.UI.Toggle t = source.FindByNameGetComponent<UnityEngine.UI.Toggle>("ToggleAutoscale");
            // Listeners are removed before isOn is set, so the stored value does not run an old
            // handler and repeated calls do not stack handlers on the toggle.
            t.onValueChanged.RemoveAllListeners();
            t.isOn = this.autoscaleByEnemy;
            t.onValueChanged.AddListener(delegate (bool b)
            {
                this.autoscaleByEnemy = b;
            });

            t = source.FindByNameGetComponent<UnityEngine.UI.Toggle>("ToggleVsEventOwner");
            t.onValueChanged.RemoveAllListeners();
            t.isOn = this.versusEventOwner;
            t.onValueChanged.AddListener(delegate (bool b)
            {
                this.versusEventOwner = b;
            });

            t = source.FindByNameGetComponent<UnityEngine.UI.Toggle>("ToggleVsConcept");
            t.onValueChanged.RemoveAllListeners();
            t.isOn = this.versusConcept;
            t.onValueChanged.AddListener(delegate (bool b)
            {
                this.versusConcept = b;
            });

            // Parses on every keystroke through onValueChanged; text that fails, for example an
            // emptied box or "1e3", stores 100 while the box keeps showing the typed text, and no
            // range is enforced, so "-20" is stored as -20.
            TMPro.TMP_InputField input = source.FindByNameGetComponent<TMPro.TMP_InputField>("InputChallengeScale");
            input.onValueChanged.RemoveAllListeners();
            input.text = challengeScale.ToString();
            input.onValueChanged.AddListener(delegate (string s) {
                try
                {
                    challengeScale = Convert.ToInt32(s);
                }
                catch
                {
                    challengeScale = 100;
                }
            });
        }

        public override string ToString()
        {
            return ID + ": UI_ADVENTURE_CHALLENGE_NODE";
        }

        public override bool RequiresOutputText()
        {
            return true;
        }
        /// <summary>
        /// Accepts exactly the three names that InitializeOutputs creates, compared
        /// case-sensitively; "win" or "Win " with a trailing space fails.
        /// </summary>
        public override bool ValidateOutputText(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            if (s == "Win" || s == "Lose" || s == "Surrender") return true;
            return false;
        }

        /// <summary>
        /// Replaces any existing outputs with three new ones in Win, Lose, Surrender order, so
        /// index 0 is always the win branch and every name passes ValidateOutputText.
        /// </summary>
        public override void InitializeOutputs()
        {
            outputs = new List<AdvOutput>() { new AdvOutput(), new AdvOutput(), new AdvOutput() };
            outputs[0].name = "Win";
            outputs[1].name = "Lose";
            outputs[2].name = "Surrender";
        }

    }
}
#endregion ChallengeNode
//////////////////////////////////////////////////////////////////
// DEAL DAMAGE NODE
#region DealDamageNode
namespace Thea2.Common
{
    /*
     * Event node, dealing damage with specified challenge type,
     * damage range and targeted group
     */
    [Serializable]
    public class NodeDealDamage : EditorNode
    {
        const string NONE = "---";

        [XmlAttribute]
        public DBDef.EChallengeType challengeTypeDamage;
        /// <summary>
        /// Nothing here keeps minDamage at or below maxDamage; each box is parsed on its own and
        /// falls back to 0 when its text does not parse.
        /// </summary>
        [XmlAttribute]
        public Int32 minDamage;
        [XmlAttribute]
        public Int32 maxDamage;
        [XmlAttribute]
        public bool useCountInPercent;
        [XmlAttribute, DefaultValue(null)]
        public string targetGroup;
        public NodeDealDamage() : base() { }

        /// <summary>
        /// Binds the damage type, both damage bounds, the percent toggle and the target list to
        /// this node's fields.
        /// </summary>
        public override void UpdateEditorObject(UnityEngine.GameObject source, EventEditor.EventEditorGraph screenParent)
        {
            base.UpdateEditorObject(source, screenParent);

            Client.DropDownFilters dd = source.FindByNameGetComponent<Client.DropDownFilters>("DropdownChallengeType");
            dd.onChange = null;
            dd.SetOptions(typeof(DBDef.EChallengeType), false, true, false);
            dd.SelectOption(this.challengeTypeDamage.ToString(), true);
            // A null selection resets the damage type to TypeMental; an unparsable name is logged
            // and leaves it unchanged.
            dd.onChange = delegate (object obj)
            {
                string val = obj as string;
                try
                {
                    if (val != null)
                    {
                        DBDef.EChallengeType type = (DBDef.EChallengeType)Enum.Parse(typeof(DBDef.EChallengeType), val);
                        this.challengeTypeDamage = type;
                    }
                    else
                    {
                        this.challengeTypeDamage = DBDef.EChallengeType.TypeMental;
                    }
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError("[ERROR]" + e);
                }
            };

            TMPro.TMP_InputField input = source.FindByNameGetComponent<TMPro.TMP_InputField>("InputMinDmg");
            input.onValueChanged.RemoveAllListeners();
            input.text = minDamage.ToString();
            // Runs on every keystroke: "12" stores 12, while an emptied box or "12a" stores 0 and
            // the box keeps its text.
            input.onValueChanged.AddListener(delegate (string s) {
                try
                {
                    minDamage = Convert.ToInt32(s);
                }
                catch
                {
                    minDamage = 0;
                }
            });
            input = source.FindByNameGetComponent<TMPro.TMP_InputField>("InputMaxDmg");
            input.onValueChanged.RemoveAllListeners();
            input.text = maxDamage.ToString();
            input.onValueChanged.AddListener(delegate (string s) {
                try
                {
                    maxDamage = Convert.ToInt32(s);
                }
                catch
                {
                    maxDamage = 0;
                }
            });

            // The percent flag is bound to the control named ToggleButton, the same name the
            // produce-drop and spawn nodes use for their own flags.
            UnityEngine.UI.Toggle t = source.FindByNameGetComponent<UnityEngine.UI.Toggle>("ToggleButton");
            t.onValueChanged.RemoveAllListeners();
            t.isOn = this.useCountInPercent;
            t.onValueChanged.AddListener(delegate (bool b)
            {
                this.useCountInPercent = b;
            });

            // The target group is edited through DynamicItem.Fill, which is given this node and
            // the string naming targetGroup.
            Client.DynamicItem.Fill(source.FindByName("DropdownTargetsList"), this, Client.DynamicItem.MODE.LogicListSelect, new Multitype<AdvNode, string>(this, "targetGroup"));
        }

        /// <summary>
        /// Maps the NONE entry to null and stores any other string as the target group.
        /// </summary>
        private void OnTargetGroupSelected(object obj)
        {
            string s = obj as string;
            if (s == NONE)
            {
                this.targetGroup = null;
            }
            else
                this.targetGroup = s;
        }

        public override string ToString()
        {
            return ID + ": UI_ADVENTURE_DEAL_DAMAGE_NODE";
        }
        public override bool RequiresOutputText()
        {
            return false;
        }
        public override bool ValidateOutputText(string s)
        {
            return string.IsNullOrEmpty(s);
        }

    }

}
#endregion DealDamageNode
//////////////////////////////////////////////////////////////////
// PRODUCE DROP NODE
#region ProduceDropNode
namespace Thea2.Common
{
    /// <summary>
    /// Editor node whose serialized settings are an optional source group, a from-event-owner flag,
    /// a cargo percentage, a drop percentage and a target group.
    /// </summary>
    [Serializable]
    public class NodeProduceDrop : EditorNode
    {
        const string NONE = "---";

        [XmlAttribute, DefaultValue(false)]
        public bool fromEventOwner;

        [XmlAttribute, DefaultValue(null)]
        public string sourceGroup = null;

        /// <summary>
        /// DefaultValue(0) keeps the attribute out of the XML while it is 0; a box that cannot be
        /// parsed stores -1, which is then written out.
        /// </summary>
        [XmlAttribute, DefaultValue(0)]
        public Int32 cargoPercentage;

        [XmlAttribute, DefaultValue(0)]
        public Int32 dropPercentage;

        [XmlAttribute, DefaultValue(null)]
        public string targetGroup = null;
        public NodeProduceDrop() : base() { }

        /// <summary>
        /// Binds the source group, both percentages and the event-owner flag to this node's fields.
        /// </summary>
        public override void UpdateEditorObject(UnityEngine.GameObject source, EventEditor.EventEditorGraph screenParent)
        {
            base.UpdateEditorObject(source, screenParent);

            Client.DropDownFilters dd = source.FindByNameGetComponent<Client.DropDownFilters>("DropdownFromGroup");
            dd.onChange = null;
            // The group options are given NONE, and OnSourceGroupSelected maps that entry back to
            // null.
            dd.SetOptions<DBDef.Group>(true, NONE);
            dd.SelectOption(sourceGroup, true);
            dd.onChange = new Callback(OnSourceGroupSelected);

            TMPro.TMP_InputField input = source.FindByNameGetComponent<TMPro.TMP_InputField>("InputCargoPercentage");
            input.onValueChanged.RemoveAllListeners();
            input.text = cargoPercentage.ToString();
            // Parsed on every keystroke; an emptied box or text like "50%" stores -1, while "150"
            // is stored as 150 with no upper limit.
            input.onValueChanged.AddListener(delegate (string s)
            {
                try
                {
                    cargoPercentage = Convert.ToInt32(s);
                }
                catch
                {
                    cargoPercentage = -1;
                }
            });

            input = source.FindByNameGetComponent<TMPro.TMP_InputField>("InputDropCargoPercentage");
            input.onValueChanged.RemoveAllListeners();
            input.text = dropPercentage.ToString();
            // Same parsing as the cargo box, also falling back to -1.
            input.onValueChanged.AddListener(delegate (string s)
            {
                try
                {
                    dropPercentage = Convert.ToInt32(s);
                }
                catch
                {
                    dropPercentage = -1;
                }
            });

            UnityEngine.UI.Toggle t = source.FindByNameGetComponent<UnityEngine.UI.Toggle>("ToggleButton");
            t.onValueChanged.RemoveAllListeners();
            t.isOn = this.fromEventOwner;
            t.onValueChanged.AddListener(delegate (bool b)
            {
                this.fromEventOwner = b;
            });
        }

        public override string ToString()
        {
            return ID + ": UI_ADVENTURE_PRODUCE_DROP_NODE";

        }
        /// <summary>
        /// Stores null for NONE and the group name otherwise, so sourceGroup is null whenever no
        /// group is chosen.
        /// </summary>
        void OnSourceGroupSelected(object obj)
        {
            string s = obj as string;
            if (s == NONE)
            {
                this.sourceGroup = null;
            }
            else
                this.sourceGroup = s;
        }
        public override bool RequiresOutputText()
        {
            return false;
        }
        /// <summary>
        /// Only a null or empty name passes, matching RequiresOutputText returning false.
        /// </summary>
        public override bool ValidateOutputText(string s)
        {
            return string.IsNullOrEmpty(s);
        }
    }
}
#endregion ProduceDropNode
//////////////////////////////////////////////////////////////////
// SPAWN ON MAP
#region SpawnOnMap
namespace Thea2.Common
{
    /// <summary>
    /// Editor node holding a group, a settlement, a radius, a destroy-owner flag and a link to
    /// another event of the module selected on the modules screen.
    /// </summary>
    [Serializable]
    public class NodeSpawnOnMap: EditorNode
    {
        const string NONE = "---";

        [XmlAttribute]
        public Int32 radius = 0;
        [XmlAttribute]
        public string groupID;
        [XmlAttribute]
        public string settlementID;

        [XmlAttribute]
        public bool destroyOwner = false;

        /// <summary>
        /// The link is kept either as a positive linkedEventUniqueID or, for events without an ID,
        /// as the event name here; when both are set, the ID is used and the name is cleared on the
        /// next lookup.
        /// </summary>
        [XmlAttribute, DefaultValue(null)]
        public string linkedEvent = null;
        [XmlAttribute]
        public Int32 linkedEventUniqueID = 0;

        public NodeSpawnOnMap() : base() { }
        /// <summary>
        /// Binds group, settlement, linked event, radius and owner flag; the linked event is
        /// resolved against the module currently selected on the modules screen.
        /// </summary>
        public override void UpdateEditorObject(UnityEngine.GameObject source, EventEditor.EventEditorGraph screenParent)
        {
            base.UpdateEditorObject(source, screenParent);

            Client.DropDownFilters dd = source.FindByNameGetComponent<Client.DropDownFilters>("DropdownSpawnSourceGroup");
            dd.onChange = null;
            // NONE heads the group list and its handler turns NONE back into a null groupID.
            dd.SetOptions<DBDef.Group>(true, NONE);
            dd.SelectOption(groupID, true);
            dd.onChange = delegate(object obj)
            {
                string s = obj as string;
                if (s == NONE)
                {
                    groupID = null;
                }
                else
                    groupID = s;
            };
            dd = source.FindByNameGetComponent<Client.DropDownFilters>("DropdownSpawnSourceSettlement");
            dd.onChange = null;
            // Same scheme for settlements: NONE is stored as a null settlementID.
            dd.SetOptions<DBDef.Settlement>(true, NONE);
            dd.SelectOption(settlementID, true);
            dd.onChange = delegate(object obj)
            {
                string s = obj as string;
                if (s == NONE)
                {
                    settlementID = null;
                }
                else
                    settlementID = s;
            };
            {
                // The linked-event list is NONE followed by every event name in the selected
                // module; am is captured by the handler, so later picks are resolved against that
                // same module even if the selection changes.
                dd = source.FindByNameGetComponent<Client.DropDownFilters>("DropdownLinkedEvent");
                List<string> data = new List<string>();
                data.Add(NONE);
                EventEditor.EventEditorModules em = Client.UIManager.GetScreenByClass<EventEditor.EventEditorModules>();
                AdvModule am = em.GetSelectedModule();
                foreach (AdvEvent evnt in am.events)
                {
                    data.Add(evnt.name);
                }
                dd.onChange = null;
                dd.SetOptions(data, true);
                // GetTargetEventName may rewrite the stored link from a name to an ID as a side
                // effect of drawing the node.
                dd.SelectOption(GetTargetEventName(am), true);
                dd.onChange = delegate (object obj)
                {
                    string eventName = obj as string;
                    if (eventName == NONE)
                    {
                        SetTargetEventName(null,null);
                    }
                    else
                        SetTargetEventName(am,eventName);
                };
            }

            // Parsed on every keystroke; text that does not parse stores 100, and no range is
            // enforced, so "-5" is stored as -5.
            TMPro.TMP_InputField input = source.FindByNameGetComponent<TMPro.TMP_InputField>("InputRadius");
            input.onValueChanged.RemoveAllListeners();
            input.text = radius.ToString();
            input.onValueChanged.AddListener(delegate (string s) {
                try
                {
                    radius = Convert.ToInt32(s);
                }
                catch
                {
                    radius = 100;
                }
            });
            // Removing listeners first keeps repeated UpdateEditorObject calls from stacking
            // handlers on the owner toggle.
            UnityEngine.UI.Toggle t = source.FindByNameGetComponent<UnityEngine.UI.Toggle>("ToggleButton");
            t.onValueChanged.RemoveAllListeners();
            t.isOn = this.destroyOwner;
            t.onValueChanged.AddListener(delegate (bool b)
            {
                this.destroyOwner = b;
            });
        }
        public override string ToString()
        {
            return ID + ": UI_ADVENTURE_SPAWN_NODE";
        }
        public override bool RequiresOutputText()
        {
            return false;
        }
        public override bool ValidateOutputText(string s)
        {
            return string.IsNullOrEmpty(s);
        }

        /// <summary>
        /// Resolves the stored link to an event name in module m, preferring the ID; for example,
        /// with linkedEventUniqueID 0, linkedEvent "X" and event X carrying uniqueID 42, it sets
        /// linkedEventUniqueID to 42, clears linkedEvent and returns "X". It returns null, logging
        /// an error, when the link points at no event, and returns null without logging when
        /// nothing is linked.
        /// </summary>
        public string GetTargetEventName(AdvModule m)
        {
            if (linkedEventUniqueID > 0)
            {
                AdvEvent ae = Array.Find(m.events,delegate (AdvEvent o)
                {
                    return o.uniqueID == linkedEventUniqueID;
                });
                // Once an ID is present the stored name is dropped, so a stale name never competes
                // with the ID, even when the ID lookup fails.
                linkedEvent = null;
                if (ae == null)
                {
                    UnityEngine.Debug.LogError("[ERROR]Drawing SpanwOnMap node" + ID + " with erroneous event reference! please fix!");
                    return null;
                }
                else
                    return ae.name;
            }
            else if (!string.IsNullOrEmpty(linkedEvent))
            {
                // Array.Find returns the first event with a matching name, so with duplicate names
                // the earliest one in m.events is used.
                AdvEvent ae = Array.Find(m.events, delegate (AdvEvent o)
                {
                    return o.name == linkedEvent;
                });
                if (ae == null)
                {
                    UnityEngine.Debug.LogError("[ERROR]Event linked in spawn on map " + linkedEvent + " have not been found and does not contained ID (newer system)");
                    return null;
                }
                else
                {
                    // An event that has an ID moves the link to ID storage; an event without one
                    // keeps the name link and still returns the name.
                    if (ae.uniqueID > 0)
                    {
                        linkedEvent = null;
                        linkedEventUniqueID = ae.uniqueID;
                    }
                    return ae.name;
                }
            }
            else return null;
        }
        /// <summary>
        /// A null module or name clears both parts of the link, which is how the NONE entry unlinks
        /// the node.
        /// </summary>
        public void SetTargetEventName(AdvModule m,string name)
        {
            if (m == null || name == null)
            {
                this.linkedEvent = null;
                this.linkedEventUniqueID = 0;
                return;
            }
            // Takes the first event with this name, so duplicate names resolve to the earliest one
            // in m.events.
            AdvEvent ae = Array.Find(m.events, delegate (AdvEvent o)
            {
                return o.name == name;
            });
            // An event with a positive uniqueID is stored by ID only; otherwise the name is kept
            // with an ID of 0 and an error is logged.
            if (ae.uniqueID > 0)
            {
                this.linkedEvent = null;
                this.linkedEventUniqueID = ae.uniqueID;
            }
            else
            { 
                UnityEngine.Debug.LogError("[ERROR]Lack of the event ID, it is no longer supported!");
                this.linkedEvent = name;
                this.linkedEventUniqueID = 0;
            }
        }
    }

}
#endregion SpawnOnMap
