/*
 * Holds the shared state and checks for every node in an event graph that is read from and written
 * to XML. Each node stores its position, size, image, an optional logic block with filter and
 * modifier parts, and a list of outputs. The links back from targets (inputs) and the owning event
 * are runtime-only; they are rebuilt by ClearTemporaryData and PrepareTemporaryData and read
 * through GetInputs and GetParentEvent. Test validates one node against its event, logs editor
 * warnings, repairs a few links in place and returns an error count. StringParameterProcessor
 * parses the "percent;min;max" text that some scripts use.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Reflection;
using UnityEngine;
namespace Thea2.Common
{
    /// <summary>
    /// XmlSerializer can only read and write a derived type through this abstract base if that type
    /// is listed here, so each concrete node kind needs one XmlInclude.
    /// </summary>
    [XmlInclude(typeof(NodeStarting))]
    [XmlInclude(typeof(NodeAdventure))]
    [XmlInclude(typeof(NodeAdventureEnd))]
    [XmlInclude(typeof(NodeChallenge))]
    [XmlInclude(typeof(NodeDealDamage))]
    [XmlInclude(typeof(NodeProduceDrop))]
    [XmlInclude(typeof(NodeSpawnOnMap))]
    [XmlInclude(typeof(NodeTrade))]
    public abstract class AdvNode
    {
        /// <summary>
        /// With DefaultValue(false), XmlSerializer leaves this attribute out of the XML when it is
        /// false. The open-path check in Test reads it on targets that are NodeAdventure.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool allowOnce;

        /// <summary>
        /// New outputs copy this value into ownerID, so changing ID after outputs exist leaves them
        /// pointing at the old owner value.
        /// </summary>
        [XmlAttribute]
        public int ID;

        /// <summary>
        /// Raw stored coordinate; PositionX and PositionY truncate values before they are stored
        /// here.
        /// </summary>
        [XmlAttribute]
        public float positionX;

        [XmlAttribute]
        public float positionY;

        /// <summary>
        /// A value of 0 equals the DefaultValue, so XmlSerializer omits it; the same holds for
        /// height.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(0f)]
        public float width;

        [XmlAttribute]
        [DefaultValue(0f)]
        public float height;

        /// <summary>
        /// A null image is the default, so no attribute is written for it.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(null)]
        public string image;

        /// <summary>
        /// Optional logic with a filterBlock and a modifierBlock. CleanupLogic sets this to null
        /// when both blocks are empty, which matches DefaultValue(null) so the element is not
        /// serialized.
        /// </summary>
        [XmlElement]
        [DefaultValue( null )]
        public AdvLogic logic;


        /// <summary>
        /// Stays null until the first AddOutput call, so every reader checks for null before
        /// iterating.
        /// </summary>
        [XmlElement]
        [DefaultValue(null)]
        public List<AdvOutput> outputs;

        /// <summary>
        /// The nodes whose outputs lead to this one. It is excluded from XML and filled only by
        /// other nodes' PrepareTemporaryData calls.
        /// </summary>
        [XmlIgnore]
        protected List<AdvNode> inputs;
        /// <summary>
        /// Set by PrepareTemporaryData and cleared by ClearTemporaryData; GetInputs and
        /// GetParentEvent use null here to detect that data was never prepared.
        /// </summary>
        [XmlIgnore]
        protected AdvEvent   parentEvent;

        /// <summary>
        /// Protected, so only derived node types (and XmlSerializer through them) create instances.
        /// </summary>
        protected AdvNode()
        {
        }

        /// <summary>
        /// Each setter casts to int, which truncates toward zero before storing: 12.7 becomes 12
        /// and -3.9 becomes -3. Values round-tripped through these properties therefore lose any
        /// fraction.
        /// </summary>
        [XmlIgnore]
        public float PositionX {
            get { return positionX; }
            set { positionX = (int)value; }
        }
        [XmlIgnore]
        public float PositionY {
            get { return positionY; }
            set { positionY = (int)value; }
        }
        [XmlIgnore]
        public float Width {
            get { return width; }
            set { width = (int)value; }
        }
        [XmlIgnore]
        public float Height {
            get { return height; }
            set { height = (int)value; }
        }

        /// <summary>
        /// Creates the list on first use, appends a new output stamped with this node's ID as
        /// owner, and returns it so the caller can fill in the rest.
        /// </summary>
        public AdvOutput AddOutput( ) {
            if( outputs==null )
            {
                outputs = new List<AdvOutput>( );
            }
            AdvOutput output = new AdvOutput( );
            // The duplicate check in Test compares ownerID, so outputs made here share it with
            // their siblings.
            output.ownerID = ID;

            outputs.Add( output );

            return output;
             }
        /// <summary>
        /// A null list is ignored. An index outside the list throws from List.RemoveAt.
        /// </summary>
        public void RemoveOutput( int index ) {
            if( outputs==null ) return;
            outputs.RemoveAt( index );
             }

        /// <summary>
        /// Removes the first entry equal to the given output; if it is absent or the list is null,
        /// nothing changes.
        /// </summary>
        public void RemoveOutput( AdvOutput output ) {
            if( outputs==null ) return;
            outputs.Remove( output );
             }

        /// <summary>
        /// Collects the names declared by the filters and processing entries of both logic blocks;
        /// resultAction and resultModifiers are not read. Unnamed entries are skipped, and the
        /// HashSet keeps each name once. The flags choose which entries count: neither flag gives
        /// all named entries, onlyPublic gives those with makePublic set, onlyPrivate gives those
        /// without it, and both flags together again give all. Missing logic or blocks just give an
        /// empty set.
        /// </summary>
        public HashSet<string> GetLocalAvaliableListNames( bool onlyPublic, bool onlyPrivate = false ) {
            HashSet<string> list = new HashSet<string>( );

            if( logic!=null )
            {
                if( logic.filterBlock!=null )
                {
                    if( logic.filterBlock.filters!=null )
                    {
                        foreach( LogicFilter lf in logic.filterBlock.filters )
                        {
                            // An empty or null name cannot be referenced by list1, list2 or list
                            // elsewhere, so it is never offered.
                            if( !string.IsNullOrEmpty( lf.name )&&!list.Contains( lf.name ) )
                            {
                                // Same visibility test as in the other three loops. For example,
                                // onlyPublic=true with makePublic=false fails all three clauses,
                                // so the name is skipped.
                                if( ( !onlyPublic&&!onlyPrivate )||( onlyPublic&&lf.makePublic )||( onlyPrivate&&!lf.makePublic ) )
                                {
                                    list.Add( lf.name );
                                }
                            }
                        }
                    }
                    // The filter block's processing entries are checked second, so a name is kept
                    // with whichever entry first declares it.
                    if( logic.filterBlock.processing!=null )
                    {
                        foreach( LogicProcessing lf in logic.filterBlock.processing )
                        {
                            if( !string.IsNullOrEmpty( lf.name )&&!list.Contains( lf.name ) )
                            {
                                if( ( !onlyPublic&&!onlyPrivate )||( onlyPublic&&lf.makePublic )||( onlyPrivate&&!lf.makePublic ) )
                                {
                                    list.Add( lf.name );
                                }
                            }
                        }
                    }
                }
                // The modifier block is read after the filter block, following the order
                // GetAllLogic uses.
                if( logic.modifierBlock!=null )
                {
                    if( logic.modifierBlock.filters!=null )
                    {
                        foreach( LogicFilter lf in logic.modifierBlock.filters )
                        {
                            if( !string.IsNullOrEmpty( lf.name )&&!list.Contains( lf.name ) )
                            {
                                if( ( !onlyPublic&&!onlyPrivate )||( onlyPublic&&lf.makePublic )||( onlyPrivate&&!lf.makePublic ) )
                                {
                                    list.Add( lf.name );
                                }
                            }
                        }
                    }
                    if( logic.modifierBlock.processing!=null )
                    {
                        foreach( LogicProcessing lf in logic.modifierBlock.processing )
                        {
                            if( !string.IsNullOrEmpty( lf.name )&&!list.Contains( lf.name ) )
                            {
                                if( ( !onlyPublic&&!onlyPrivate )||( onlyPublic&&lf.makePublic )||( onlyPrivate&&!lf.makePublic ) )
                                {
                                    list.Add( lf.name );
                                }
                            }
                        }
                    }
                }
            }

            return list;
             }

        /// <summary>
        /// Records the owning event and adds this node to the inputs of every target its outputs
        /// resolve to. Because it writes into other nodes, a caller rebuilding the graph has to
        /// call ClearTemporaryData on every node before any node is prepared. Otherwise, inputs
        /// already added stay in place, and preparing a node twice lists it twice in each target.
        /// </summary>
        public void PrepareTemporaryData(AdvEvent eventOwner)
        {
            parentEvent = eventOwner;

            if (outputs != null)
                foreach (AdvOutput output in outputs)
                {
                    // Outputs whose target cannot be resolved in this event are skipped without
                    // any message.
                    AdvNode target = output.GetTarget(parentEvent);
                    if (target != null)
                    {
                        // preparing is additive: only add this node to the target's inputs
                        // instead of re-creating the whole list of inputs
                        if (target.inputs == null)
                            target.inputs = new List<AdvNode>();
                        // Adds one entry per output, so two outputs from this node to the same
                        // target add this node twice.
                        target.inputs.Add(this);
                    }
                }
        }
        /// <summary>
        /// Drops the event reference so GetInputs and GetParentEvent report an error until
        /// PrepareTemporaryData runs again.
        /// </summary>
        public void ClearTemporaryData()
        {
            parentEvent = null;
            // by default we create new list in case this is being used after 
            // temporary data have been already cleared somehow, we want it 
            // to at least be valid state
            inputs = new List<AdvNode>();
        }
        /// <summary>
        /// Returns null, and logs an error, when the node has not been prepared. Callers must
        /// handle a null list and an empty one.
        /// </summary>
        public List<AdvNode> GetInputs() {
            if (parentEvent == null) { Debug.LogError("[ERROR]Using Inputs before they were prepared!"); return null; }
            return inputs;
        }
        /// <summary>
        /// Shares the same guard as GetInputs, so the error text mentions Inputs even when only the
        /// event was asked for.
        /// </summary>
        public AdvEvent GetParentEvent() {
            if (parentEvent == null) { Debug.LogError("[ERROR]Using Inputs before they were prepared!"); return null; }
            return parentEvent;
        }
        /// <summary>
        /// Sets each empty logic array to null, drops a block whose three arrays are all null or
        /// empty, and then drops the whole logic when both blocks are gone. This puts the node into
        /// the null forms declared as defaults. Empty arrays also stop counting for HaveFilter and
        /// HaveModifiers after this runs.
        /// </summary>
        public void CleanupLogic() {
            if (this.logic != null) {
                if (this.logic.filterBlock != null) {
                    // Tracks whether every part of the block is null or empty. A single non-empty
                    // array sets it to false and keeps the block.
                    bool a = true;
                    if (this.logic.filterBlock.filters != null) {
                        if (this.logic.filterBlock.filters.Length == 0)
                            this.logic.filterBlock.filters = null;
                        else
                            a = false;
                    }
                    if (this.logic.filterBlock.processing != null) {
                        if (this.logic.filterBlock.processing.Length == 0)
                            this.logic.filterBlock.processing = null;
                        else
                            a = false;
                    }
                    if (this.logic.filterBlock.resultAction != null) {
                        if (this.logic.filterBlock.resultAction.Length == 0)
                            this.logic.filterBlock.resultAction = null;
                        else
                            a = false;
                    }

                    // A block with all three parts removed would serialize as an empty element, so
                    // it is dropped here.
                    if (a)
                        logic.filterBlock = null;
                }

                if (this.logic.modifierBlock != null) {
                    bool a = true;
                    if (this.logic.modifierBlock.filters != null) {
                        if (this.logic.modifierBlock.filters.Length == 0)
                            this.logic.modifierBlock.filters = null;
                        else
                            a = false;
                    }
                    if (this.logic.modifierBlock.processing != null) {
                        if (this.logic.modifierBlock.processing.Length == 0)
                            this.logic.modifierBlock.processing = null;
                        else
                            a = false;
                    }
                    if (this.logic.modifierBlock.resultModifiers != null) {
                        if (this.logic.modifierBlock.resultModifiers.Length == 0)
                            this.logic.modifierBlock.resultModifiers = null;
                        else
                            a = false;
                    }

                    if (a)
                        logic.modifierBlock = null;
                }
                // Runs after both blocks have been checked, so logic that held two empty blocks
                // becomes null in one call.
                if (this.logic.modifierBlock == null && this.logic.filterBlock == null)
                    this.logic = null;
            }
        }

        /// <summary>
        /// True only when a filter block has a non-null resultAction array. Before CleanupLogic
        /// runs, an empty array still counts. Test treats targets with a filter as possibly closed
        /// paths.
        /// </summary>
        public bool HaveFilter() {
            return logic != null && logic.filterBlock != null && logic.filterBlock.resultAction != null;
        }

        /// <summary>
        /// Like HaveFilter, but checks resultModifiers in the modifier block.
        /// </summary>
        public bool HaveModifiers() {
            return logic != null && logic.modifierBlock != null && logic.modifierBlock.resultModifiers != null;
        }

        /// <summary>
        /// GetAllLogic returns null when nothing is set, and an empty list when the arrays are
        /// present but empty; both mean no logic here.
        /// </summary>
        public bool HaveAnyLogic() {
            List<LogicBase> all = GetAllLogic();
            return all != null && all.Count > 0;
        }

        /// <summary>
        /// Checks this node inside eventOwner and logs editor warnings. Only missing outputs and
        /// the counts returned by each output's Test are added to the result; every other finding
        /// is just logged. It uses parentEvent in its messages, so the node must have been prepared
        /// first. It also edits data: it can set versusConcept on challenges and relink event IDs
        /// on end and spawn nodes.
        /// </summary>
        public virtual int Test(AdvEvent eventOwner) {
            int countErrors = 0;
            List<LogicBase> allLogic = GetAllLogic();

            // Elements are walked in GetAllLogic order: filter-block filters, processing and
            // results, then modifier-block filters, processing and modifiers. The "created later"
            // warnings below depend on this order.
            if (allLogic != null) {
                foreach (LogicBase element in allLogic) {
                    // A null element only gets an error log and is skipped, so the node's
                    // remaining logic is still checked.
                    if (element == null) {
                        Debug.LogError("[ERROR][EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                       " in module " + parentEvent.module.name +
                                       " have ERRERNEUS logic element, report to Support: bugs@gamestudio.example ");
                        continue;
                    }

                    if (element is LogicProcessing) {
                        LogicProcessing processing = element as LogicProcessing;
                        // Available names come from the owning event for this node, and they are
                        // fetched only when a list is actually referenced.
                        if (!string.IsNullOrEmpty(processing.list1) || !string.IsNullOrEmpty(processing.list2)) {
                            // The set is rebuilt for each element that needs it rather than cached
                            // across the loop.
                            HashSet<string> available = eventOwner.GetAvaliableListNames(this);
                            if (!string.IsNullOrEmpty(processing.list1)) {
                                if (!available.Contains(processing.list1))
                                    Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                                     " in module " + parentEvent.module.name +
                                                     " have logic using list: " + processing.list1 + " which cannot be found ");
                                // Scans from this element's own position to the end of the
                                // flattened logic. Any entry there with the referenced name sets
                                // off the warning, because that list would not exist yet when this
                                // element runs.
                                int start = allLogic.IndexOf(element);
                                for (int i = start; i < allLogic.Count; i++) {
                                    if (allLogic[i].name == processing.list1)
                                        Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                                         " in module " + parentEvent.module.name +
                                                         " have logic using list: " + processing.list1 + " which seems to be created later in this node! ");
                                }
                            }
                            if (!string.IsNullOrEmpty(processing.list2)) {
                                if (!available.Contains(processing.list2))
                                    Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                                     " in module " + parentEvent.module.name +
                                                     " have logic using list: " + processing.list2 + " which cannot be found ");
                                int start = allLogic.IndexOf(element);
                                for (int i = start; i < allLogic.Count; i++) {
                                    if (allLogic[i].name == processing.list2)
                                        Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                                         " in module " + parentEvent.module.name +
                                                         " have logic using list: " + processing.list2 + " which seems to be created later in this node! ");
                                }
                            }
                        }
                    }

                    // Result actions read one list; the same two checks are made: whether the list
                    // exists, and whether it is declared later.
                    if (element is LogicResultAction) {
                        LogicResultAction action = element as LogicResultAction;
                        if (!string.IsNullOrEmpty(action.list)) {
                            HashSet<string> available = eventOwner.GetAvaliableListNames(this);
                            if (!available.Contains(action.list))
                                Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                                 " in module " + parentEvent.module.name +
                                                 " have logic using list: " + action.list + " which cannot be found ");
                            int start = allLogic.IndexOf(element);
                            for (int i = start; i < allLogic.Count; i++) {
                                if (allLogic[i].name == action.list)
                                    Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                                     " in module " + parentEvent.module.name +
                                                     " have logic using list: " + action.list + " which seems to be created later in this node! ");
                            }
                        }
                    }

                    // Modifiers go through the same two checks as result actions, using their own
                    // list field.
                    if (element is LogicModifier) {
                        LogicModifier modifier = element as LogicModifier;
                        if (!string.IsNullOrEmpty(modifier.list)) {
                            HashSet<string> available = eventOwner.GetAvaliableListNames(this);
                            if (!available.Contains(modifier.list))
                                Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                                 " in module " + parentEvent.module.name +
                                                 " have logic using list: " + modifier.list + " which cannot be found ");
                            int start = allLogic.IndexOf(element);
                            for (int i = start; i < allLogic.Count; i++) {
                                if (allLogic[i].name == modifier.list)
                                    Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                                     " in module " + parentEvent.module.name +
                                                     " have logic using list: " + modifier.list + " which seems to be created later in this node! ");
                            }
                        }
                    }

                    // Script calls are checked by resolving the script name to a method and
                    // matching its script attributes against the tag's database type.
                    if (element.scriptCallWithTag != null) {
                        // An unknown script skips the rest of this element's parameter checks;
                        // later elements are still tested.
                        MethodInfo method = Globals.GetFunction(element.scriptCallWithTag.scriptName);
                        if (method == null) {
                            Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                             " in module " + parentEvent.module.name +
                                             " contains Logic node which uses unknown script: " + element.scriptCallWithTag.scriptName);
                            continue;
                        }

                        // A tag that does not resolve gives null here, and null is what an
                        // attribute with no expected type matches against.
                        DBDef.DBClass tagInstance = Globals.GetInstanceFromDB(element.scriptCallWithTag.tag);
                        string parameter = element.scriptCallWithTag.parameter;
                        object[] attributes = method.GetCustomAttributes(false);
                        // A method with no custom attributes accepts any tag. Otherwise the first
                        // matching attribute decides, and it also gives the expected
                        // text-parameter type.
                        bool parameterValid = attributes.Length == 0;
                        Type textParameterType = null;

                        // Types must match exactly: a tag object of a subclass of
                        // parameterExpected does not match.
                        foreach (GameScript.ScriptAttribute attribute in attributes) {
                            if (tagInstance == null) {
                                if (attribute.parameterExpected == null) {
                                    parameterValid = true;
                                    textParameterType = attribute.requiredTextParameter;
                                    break;
                                }
                            }
                            else if (tagInstance.GetType() == attribute.parameterExpected) {
                                parameterValid = true;
                                textParameterType = attribute.requiredTextParameter;
                                break;
                            }
                        }

                        // The text is checked when one was given, or when the matched attribute
                        // expects one. A given text with no expected type is reported as needing
                        // an empty field.
                        if (!string.IsNullOrEmpty(parameter) || textParameterType != null) {
                            if (textParameterType == null) {
                                Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                                 " in module " + parentEvent.module.name +
                                                 " contains Logic node witch script: " + element.scriptCallWithTag.scriptName +
                                                 " which have invalid text parameter " + parameter + ", expected: EMPTY FIELD");
                            }
                            else if (textParameterType == typeof(int)) {
                                // Convert.ToInt32 returns 0 for a null string, so only non-numeric
                                // text such as "abc" or "1.5" fails here.
                                bool valid = false;
                                try {
                                    Convert.ToInt32(parameter);
                                    valid = true;
                                }
                                catch {
                                }
                                if (!valid)
                                    Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                                     " in module " + parentEvent.module.name +
                                                     " contains Logic node witch script: " + element.scriptCallWithTag.scriptName +
                                                     " which have invalid text parameter " + parameter + ", expected: INTEGER, eg: 5");
                            }
                            else if (textParameterType == typeof(FInt)) {
                                // Parsed as float using Globals.FPCultureInfo, so the decimal
                                // separator depends on that culture.
                                bool valid = false;
                                try {
                                    Convert.ToSingle(parameter, Globals.FPCultureInfo);
                                    valid = true;
                                }
                                catch {
                                }
                                if (!valid)
                                    Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                                     " in module " + parentEvent.module.name +
                                                     " contains Logic node witch script: " + element.scriptCallWithTag.scriptName +
                                                     " which have invalid text parameter " + parameter + ", expected: FLOAT, eg: 12 or 1.6 or .7");
                            }
                            else if (textParameterType == typeof(PrinoVio.Multitype<float, float, float>)) {
                                // A null result means the text could not be split into a valid
                                // percent/min/max form; see StringParameterProcessor.
                                PrinoVio.Multitype<float, float, float> parsed = StringParameterProcessor(parameter);
                                if (parsed == null)
                                    Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                                     " in module " + parentEvent.module.name +
                                                     " contains Logic node witch script: " + element.scriptCallWithTag.scriptName +
                                                     " which have invalid text parameter " + parameter +
                                                     ", expected special type which should contain one or more parts like: 15% or 50%;3.4 or 10%;12;40 There is one part which provides percentage (which is used by some scripts only) and two numbers of which earlier number is seen as minimum and another as maximum.");
                            }
                        }

                        // Reported separately from the text check, so one element can give both
                        // warnings.
                        if (!parameterValid)
                            Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                             " in module " + parentEvent.module.name +
                                             " contains Logic node witch script: " + element.scriptCallWithTag.scriptName +
                                             " which have invalid parameter " + element.scriptCallWithTag.tag);
                    }
                }
            }

            // Challenge checks: a non-zero rating, a valid choice between the event owner and a
            // group, and the concept flag agreeing with the group prefix.
            if (this is NodeChallenge) {
                NodeChallenge challenge = this as NodeChallenge;
                // A scale of exactly 0 gives a warning only; it is not counted as an error.
                if (challenge.challengeScale == 0)
                    Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                     " in module " + parentEvent.module.name +
                                     " is challenge node which have challenge rating 0");

                // When the owner is not the opponent, the group ID has to resolve to a DBDef.Group
                // in the database.
                if (!challenge.versusEventOwner) {
                    DBDef.Group group = Globals.GetInstanceFromDB<DBDef.Group>(challenge.versusGroup);
                    if (group == null)
                        Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                         " in module " + parentEvent.module.name +
                                         " is challenge node which does not challenge event owner nor it have any other group provided OR group provided is missing in database");
                }
                else if (!string.IsNullOrEmpty(challenge.versusGroup)) {
                    Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                     " in module " + parentEvent.module.name +
                                     " is challenge node which does challenges event owner AND it have other group provided");
                }

                // Concept challenges must not target the event owner and are expected to use a
                // group ID containing "GROUP-CON_".
                if (challenge.versusConcept) {
                    if (challenge.versusEventOwner)
                        Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                         " in module " + parentEvent.module.name +
                                         " is challenge node which does concept challenge and still tries to do challenge vs event owner!");
                    else if (challenge.versusGroup == null || !challenge.versusGroup.Contains("GROUP-CON_"))
                        Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                         " in module " + parentEvent.module.name +
                                         " is challenge node which does concept challenge but groups selected is not 'GROUP-CON_...'  is this expected?");
                }
                else if (challenge.versusGroup != null && challenge.versusGroup.Contains("GROUP-CON_")) {
                    // The reverse case is fixed in place rather than only reported: a "GROUP-CON_"
                    // group without the concept flag gets the flag.
                    Debug.LogError("[ERROR][EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                   " in module " + parentEvent.module.name +
                                   " is challenge node which was not marked as concept challenge: 'GROUP-CON_...'; Auto-correcting!!! ");
                    // Changing the node here means the saved module no longer matches the data in
                    // memory, hence the dirty mark below.
                    challenge.versusConcept = true;
                    Thea2.EventEditor.EventEditorModules modules = Thea2.Client.UIManager.GetScreenByClass<Thea2.EventEditor.EventEditorModules>();
                    if (modules != null)
                        modules.MakeModuleDirty(modules.GetSelectedModule());
                }
            }

            // Every node except an adventure end must have outputs; end nodes are checked for
            // their linked event instead.
            if (!(this is NodeAdventureEnd)) {
                // This is the only check in the method that adds directly to the returned count.
                if (outputs == null || outputs.Count < 1) {
                    Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                     " in module " + parentEvent.module.name + " lacks Outputs!");
                    countErrors++;
                }
                else {
                    // Each output's own Test result is added, and each pair is compared once
                    // because j starts after i.
                    for (int i = 0; i < outputs.Count; i++) {
                        countErrors += outputs[i].Test(this);
                        // Outputs count as duplicates when owner, target, group and name all
                        // match; this is only logged and not counted.
                        for (int j = i + 1; j < outputs.Count; j++) {
                            if (outputs[i].ownerID == outputs[j].ownerID &&
                                outputs[i].targetID == outputs[j].targetID &&
                                outputs[i].group == outputs[j].group &&
                                outputs[i].name == outputs[j].name)
                                Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                                 " in module " + parentEvent.module.name +
                                                 " have duplicate erroneous outputs! (name, from and to is identical)");
                        }
                    }

                    // Looks for at least one output that always leads somewhere. Targets that are
                    // null, carry a filter, or are allowOnce adventure nodes are treated as
                    // possibly closed. For example, two outputs whose targets both have filters
                    // give no open path and a warning.
                    bool hasOpenPath = false;
                    for (int i = 0; i < outputs.Count; i++) {
                        AdvNode target = outputs[i].GetTarget(eventOwner);
                        // Only NodeAdventure targets have allowOnce checked here; on other kinds
                        // the flag does not affect this test.
                        if (target is NodeAdventure && (target as NodeAdventure).allowOnce)
                            continue;
                        if (target == null || target.HaveFilter())
                            continue;
                        hasOpenPath = true;
                    }
                    if (!hasOpenPath)
                        Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                         " in module " + parentEvent.module.name +
                                         " does not offer any path without filters and it is possible that no path would be avaliable!");
                }
            }
            else {
                // An end node's linked unique ID must name an event in the same module. If it does
                // not, an event with the same name is looked up, and the ID is relinked to it.
                NodeAdventureEnd endNode = this as NodeAdventureEnd;
                // When linkedEvent is empty, a missing ID is not reported for end nodes, unlike
                // spawn nodes below.
                if (Array.Find(eventOwner.module.events, o => o.uniqueID == endNode.linkedEventUniqueID) == null &&
                    !string.IsNullOrEmpty(endNode.linkedEvent)) {
                    AdvEvent sameName = Array.Find(eventOwner.module.events, o => o.name == endNode.linkedEvent);
                    if (sameName != null) {
                        var missingID = endNode.linkedEventUniqueID;
                        endNode.linkedEventUniqueID = sameName.uniqueID;
                        Debug.LogWarning("[!!AUTO FIXING!! EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                         " in module " + parentEvent.module.name +
                                         " refers to the event ID: " + missingID + " which is missing in this module, but found another by the same name! ");
                    }
                    else {
                        Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                         " in module " + parentEvent.module.name +
                                         " refers to the event ID: " + endNode.linkedEventUniqueID + " which is missing in this module! ");
                    }
                }
            }

            // Spawn nodes that do not destroy their owner need a group or settlement, and a linked
            // event that exists in this module.
            if (this is NodeSpawnOnMap) {
                NodeSpawnOnMap spawnNode = this as NodeSpawnOnMap;
                // Destruction nodes skip all these checks, since they spawn nothing.
                if (!spawnNode.destroyOwner) {
                    if (string.IsNullOrEmpty(spawnNode.groupID) && string.IsNullOrEmpty(spawnNode.settlementID))
                        Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                         " in module " + parentEvent.module.name +
                                         " Is not a destruction node, but does not specify any group/settlement");

                    if (string.IsNullOrEmpty(spawnNode.linkedEvent) && spawnNode.linkedEventUniqueID == 0)
                        Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                         " in module " + parentEvent.module.name +
                                         " Is not a destruction node, but does not specify what event should be applied");

                    // The same repair-by-name as for end nodes. Here a missing ID with no name
                    // still gets a warning.
                    if (Array.Find(eventOwner.module.events, o => o.uniqueID == spawnNode.linkedEventUniqueID) == null) {
                        if (!string.IsNullOrEmpty(spawnNode.linkedEvent)) {
                            AdvEvent sameName = Array.Find(eventOwner.module.events, o => o.name == spawnNode.linkedEvent);
                            if (sameName != null) {
                                var missingID = spawnNode.linkedEventUniqueID;
                                spawnNode.linkedEventUniqueID = sameName.uniqueID;
                                Debug.LogWarning("[!!AUTO FIXING!! EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                                 " in module " + parentEvent.module.name +
                                                 " refers to the event ID: " + missingID + " which is missing in this module, but found another by the same name! ");
                            }
                            else {
                                Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                                 " in module " + parentEvent.module.name +
                                                 " refers to the event ID: " + spawnNode.linkedEventUniqueID + " which is missing in this module! ");
                            }
                        }
                        else {
                            Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                             " in module " + parentEvent.module.name +
                                             " refers to the event ID: " + spawnNode.linkedEventUniqueID + " which is missing in this module! ");
                        }
                    }
                }
            }

            // Trade nodes need a trader profile name; an empty one gives a warning only.
            if (this is NodeTrade) {
                NodeTrade trade = this as NodeTrade;
                if (string.IsNullOrEmpty(trade.traderProfile))
                    Debug.LogWarning("[EDITOR] Node " + ID + " in event (" + parentEvent.uniqueID + ")" + parentEvent.name +
                                     " in module " + parentEvent.module.name + " Is a trader node without trader");
            }

            // Warnings do not change this count, so a node can log many problems and still return
            // 0.
            return countErrors;
        }

        /// <summary>
        /// Flattens every logic array into one list: filter-block filters, processing and
        /// resultAction, then modifier-block filters, processing and resultModifiers. It returns
        /// null when logic is null or every array is null, and an empty list when arrays exist but
        /// are empty. The list is newly built, but it holds the same element objects.
        /// </summary>
        public List<LogicBase> GetAllLogic() {
            if (logic == null) return null;

            // Created only when the first non-null array is found, so callers can tell "nothing
            // set" apart from "empty arrays".
            List<LogicBase> list = null;
            if (logic.filterBlock != null) {
                if (logic.filterBlock.filters != null) {
                    if (list == null) list = new List<LogicBase>();
                    list.AddRange(logic.filterBlock.filters);
                }
                if (logic.filterBlock.processing != null) {
                    if (list == null) list = new List<LogicBase>();
                    list.AddRange(logic.filterBlock.processing);
                }
                if (logic.filterBlock.resultAction != null) {
                    if (list == null) list = new List<LogicBase>();
                    list.AddRange(logic.filterBlock.resultAction);
                }
            }
            if (logic.modifierBlock != null) {
                if (logic.modifierBlock.filters != null) {
                    if (list == null) list = new List<LogicBase>();
                    list.AddRange(logic.modifierBlock.filters);
                }
                if (logic.modifierBlock.processing != null) {
                    if (list == null) list = new List<LogicBase>();
                    list.AddRange(logic.modifierBlock.processing);
                }
                if (logic.modifierBlock.resultModifiers != null) {
                    if (list == null) list = new List<LogicBase>();
                    list.AddRange(logic.modifierBlock.resultModifiers);
                }
            }
            return list;
        }

        /// <summary>
        /// Parses text parts separated by ';' into (percentage, min, max). A part containing '%'
        /// sets the percentage, the first other part is min, and any later part overwrites max.
        /// Examples: "10%;12;40" gives (0.1, 12, 40); "50%;3.4" gives (0.5, 3.4, 3.4); "15%" gives
        /// (1×0.15, 0, 0); "1;2;3" gives (1, 1, 3). Any parse failure returns null.
        /// </summary>
        public static PrinoVio.Multitype<float, float, float> StringParameterProcessor(string param) {
            try {
                // A null param throws here, and the catch turns that into a null result.
                string[] parts = param.Split(';');
                float percentage = 1f;
                string minText = null;
                string maxText = null;
                for (int i = 0; i < parts.Length; i++) {
                    // Only the text before the first '%' is parsed, after spaces are removed; "25
                    // %" gives 0.25.
                    int percentIndex = parts[i].IndexOf("%");
                    if (percentIndex > -1) {
                        string value = parts[i].Substring(0, percentIndex);
                        value = value.Replace(" ", string.Empty);
                        percentage = Convert.ToSingle(value, Globals.FPCultureInfo) * 0.01f;
                    }
                    else if (minText == null) {
                        // Spaces are stripped so " 12 " parses. An empty part such as the one from
                        // "" fails later in Convert.ToSingle and gives null.
                        minText = parts[i].Replace(" ", string.Empty);
                    }
                    else {
                        // A fourth or later part replaces the earlier max, so only the last
                        // non-percent part after min is kept.
                        maxText = parts[i].Replace(" ", string.Empty);
                    }
                }
                // With no numeric part, min defaults to 0. Without a percent part, percentage
                // stays at 1.
                float min = minText != null ? Convert.ToSingle(minText, Globals.FPCultureInfo) : 0f;
                // A single number is used for both bounds, for example "7" gives min 7 and max 7.
                float max = maxText != null ? Convert.ToSingle(maxText, Globals.FPCultureInfo) : min;
                return new PrinoVio.Multitype<float, float, float>(percentage, min, max);
            }
            catch {
                // Any format or null error ends up here. Test relies on this null to report an
                // invalid parameter.
                return null;
            }
        }
         }
}
