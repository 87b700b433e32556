/*
 * Runs adventure events on the server, one AdventureManager component for each running event,
 * added to the ServerManager game object. The static members queue group encounters, decide
 * whether a player or enemy group is already taken by an event, and start events once their entry
 * filters pass. Each instance works through its event's node graph in the EventLoop coroutine. It
 * first runs an invitation phase, then takes NOCSAdventureAction orders from its message queue,
 * and each node handler enqueues the next step itself. NodeAdventure nodes wait for the main
 * player to choose. End nodes grant XP and research, then either redirect into another event or
 * destroy the component, and OnDestroy unregisters listeners and refreshes the clients. The static
 * eventOwners map, the invitationBusy flag and the order counter are shared by every instance.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using DBDef;
using Thea2.Common;
using PrinoVio;

namespace Thea2.Server
{
    /// <summary>
    /// Created only through the static TriggerEvent overloads, which add the component, fill data
    /// and playedEvent, and then call StartEvent. The instance lives until ActivateNodeEnd destroys
    /// it.
    /// </summary>
    public class AdventureManager : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Shared counter that EventLoop pre-increments, so each started event gets a distinct
        /// identifier for matching invitation replies; the first event gets 1.
        /// </summary>
        public static int adventureOrderIndex = 0;
        /// <summary>
        /// Set by OnApplicationQuit so that OnDestroy skips network broadcasts while the
        /// application is shutting down.
        /// </summary>
        private bool applicationQuitting;
        public bool devMode = false;

        /// <summary>
        /// Copy of the counter value for this run; InvitationLoop compares it against identifierID
        /// in incoming invitation messages.
        /// </summary>
        private int thisAdventureOrderIndex;
        /// <summary>
        /// Per-run event state built by EvaluateEvent: main player, groups, the current event,
        /// filter lists, observers and gathered changes.
        /// </summary>
        public AdventureEventData data;
        /// <summary>
        /// A single status object reused for the whole run. Each step overwrites its fields and
        /// sends it again to the observers, so later sends reflect later state.
        /// </summary>
        private NOAdventureStatus status;
        /// <summary>
        /// The event currently being walked; AdvancetoNewEvent replaces it when an end node
        /// redirects, and EventLoop then looks nodes up in the new event.
        /// </summary>
        private AdvEvent playedEvent;
        /// <summary>
        /// Set by AdventureMessage when the main player answers pre-fight info.
        /// ActivateNodeChallenge polls it until it is non-null and clears it after use.
        /// </summary>
        NOCSFightInfoResponse fightInfoResponse;
        /// <summary>
        /// Set by any challenge node in this run; ActivateNodeEnd uses it to decide whether the
        /// ALL_ENEMIES_ARE_MINE XP bonus applies.
        /// </summary>
        bool challenegeNodeVisited;
        /// <summary>
        /// Groups created only for this run (challenge opponents, drop sources, trader stock);
        /// OnDestroy destroys each of them.
        /// </summary>
        private List<Group> abstractGroups = new List<Group>();
        /// <summary>
        /// Orders from the main player and steps enqueued by node handlers, consumed in order by
        /// EventLoop and the node coroutines through Dequeue&lt;T&gt;.
        /// </summary>
        private Queue<NOrder> messages = new Queue<NOrder>();
        /// <summary>
        /// Per-character probability for the artifact roll after a won challenge, compared against
        /// a 0..1 roll, so about one roll in twenty hits.
        /// </summary>
        private const float chanceToDropArtifact = 0.05f;

        /// <summary>
        /// Maps every running manager to its main player id. The busy checks scan it, StartEvent
        /// adds an entry and OnDestroy removes it.
        /// </summary>
        public static Dictionary<AdventureManager, int> eventOwners = new Dictionary<AdventureManager, int>();
        /// <summary>
        /// Pending encounters as (owner player id, player group id, AI group id) in t0, t1, t2,
        /// waiting until neither side is busy.
        /// </summary>
        public static List<Multitype<int, int, int>> groupInteractionQueued = new List<Multitype<int, int, int>>();

        /// <summary>
        /// Entry point for a player group meeting an AI group that carries an event. The AI group's
        /// eventModuleName and eventID select the event, and nothing runs here beyond queueing and
        /// one dequeue attempt.
        /// </summary>
        public static void QueueTriggerEvent(Group playerSide, Group aiSIde)
        {
            if (playerSide == null || aiSIde == null)
            {
                UnityEngine.Debug.LogError("[ERROR]invalid groups to queue!" + playerSide + ", " + aiSIde);
                return;
            }
            // Looked up only to log the difficulty; the event actually started is found again when
            // the entry is dequeued.
            AdvEvent evt = AdventureLibrary.GetEvent(aiSIde.eventModuleName, aiSIde.eventID);
            UnityEngine.Debug.LogWarning("Trying to trigger event " + playerSide.groupName + ", " + aiSIde.groupName + " with module " + aiSIde.eventModuleName + " event " + aiSIde.eventID +" at difficulty " + (evt == null ? "null" : evt.difficulty.ToString()));
            // Holds ids, not references, so a group destroyed while waiting is detected and
            // dropped by DequeueWaitingEvents.
            groupInteractionQueued.Add(new Multitype<int, int, int>(playerSide.ownerID, playerSide.ID, aiSIde.ID));            
            // Tries to start the new entry, or an older one, right away; if the player or enemy is
            // busy, the entry stays queued for a later call.
            DequeueWaitingEvents();
        }

        /// <summary>
        /// True from StartEvent until the invitation phase in EventLoop ends. While set,
        /// IsPlayerBusyByEvent reports every player as busy, so no other event can start during any
        /// invitation phase.
        /// </summary>
        public static bool invitationBusy = false;
        
        //returns whether the queue is blocked
        public static bool DequeueWaitingEvents()
        {
            // Starts at most one queued entry per call. It returns false only when the queue is
            // empty after pruning, and true both when every entry is blocked and when one entry
            // was taken out.
            Multitype<int, int, int> toTrigger = null;
            // Drops entries whose player or AI group no longer exists; an id of 0 counts as no
            // group and does not remove the entry.
            groupInteractionQueued = groupInteractionQueued.FindAll(delegate(Multitype<int, int, int> o)
            {
                return (o.t1 == 0 || EntityManager.Get(o.t1, false) != null) && (o.t2 == 0 || EntityManager.Get(o.t2, false) != null);//t1 and t2 are groups
            });

            // Takes the first entry in queue order whose player has no event and whose AI group is
            // not already the source of a running event, so older encounters win.
            foreach (Multitype<int,int,int> passed in groupInteractionQueued)
            {
                if (!IsPlayerBusyByEvent(passed.t0) && !IsEnemyGroupBusyByEvent(passed.t2))
                {
                    toTrigger = passed;
                    break;
                }
            }
            // Everything left is blocked; the caller is told the queue is still occupied.
            if (toTrigger == null && groupInteractionQueued.Count > 0)
            {
                return true;
            }
            if (toTrigger != null)
            {                
                // The entry is removed before the lookup, so an entry whose event cannot be found
                // or started is discarded rather than retried.
                groupInteractionQueued.Remove(toTrigger);

                // Group x is the player's group and y the AI group. The event is resolved from y's
                // module name and event uniqueID by scanning the library modules.
                Group x = EntityManager.Get(toTrigger.t1, true) as Group;
                Group y = EntityManager.Get(toTrigger.t2, true) as Group;

                if (x != null && y != null)
                {
                    foreach (AdvModule m in AdventureLibrary.modules)
                    {
                        if (m.name == y.eventModuleName)
                        {
                            foreach (AdvEvent e in m.events)
                            {
                                if (e.uniqueID == y.eventID)
                                {
                                    // Passes -1 as the previous event and keeps the busy check; it
                                    // is already satisfied by the selection above.
                                    TriggerEvent(toTrigger.t0, e, x, y, -1, true);
                                    return true;
                                }
                            }
                            break;
                        }
                    }
                }
                // Reached when a group vanished or no event matched; the taken entry is gone and
                // true is still returned.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts one specific event for a player. Returns null if the player is busy, if the entry
        /// filters fail or throw, or if the event has no module; otherwise returns the new running
        /// manager. Without g the event runs at Vector3i.zero with no player group.
        /// </summary>
        public static AdventureManager TriggerEvent(int playerEventOwner, AdvEvent triggeredEvent, Group g = null, Group opponent = null, int previousEvent = -1, bool warnIfFailed = true, bool ignorePlayerBusyCheck = false)
        {
            // Like the list overload, a player already busy with an event gets no new one unless
            // the caller asks to skip that check.
            if (!ignorePlayerBusyCheck && IsPlayerBusyByEvent(playerEventOwner))
                return null;
            AdventureEventData data = null;
            // A throwing entry script is logged and treated the same as failed entry requirements.
            try
            {
                data = EvaluateEvent(playerEventOwner, g, opponent, triggeredEvent);
            }catch(Exception ex)
            {
                UnityEngine.Debug.LogError("EvaluateEvent failed for " + triggeredEvent + Environment.NewLine + ex);
            }
            if (data != null)
            {
                // The component is added before the null checks below, so an early return leaves a
                // manager whose StartEvent was never called.
                AdventureManager manager = ServerManager.Get().gameObject.AddComponent<AdventureManager>();
                manager.data = data;
                manager.playedEvent = triggeredEvent;
                if (triggeredEvent == null)
                {
                    UnityEngine.Debug.LogError("[ERROR]Triggered event is null");
                    return null;
                }
                if (triggeredEvent.module == null)
                {
                    UnityEngine.Debug.LogError("[ERROR]Triggered event is missing module reference! " + triggeredEvent.name);
                    return null;
                }
                UnityEngine.Debug.Log("Event starting: " + triggeredEvent.module.name + " event " + triggeredEvent.uniqueID);

                // g.position is used as the event location when a group exists; otherwise the zero
                // vector stands in for the location.
                if (g == null)
                    manager.StartEvent(playerEventOwner, Vector3i.zero, null, opponent, previousEvent);
                else
                    manager.StartEvent(playerEventOwner, g.position, g, opponent, previousEvent);

                return manager;
            }
            // Callers that probe several events can pass warnIfFailed false to silence this log.
            if (warnIfFailed)
                UnityEngine.Debug.LogError("[ERROR]Event failed to fulfill entry requirements! EventName: " + triggeredEvent.module + "/" + triggeredEvent.name);
            return null;
        }

        /// <summary>
        /// Picks a random event from a candidate list for group g, with g's owner as the main
        /// player. The list is shuffled in place, so the caller's order changes, and only the first
        /// ten entries after shuffling are evaluated.
        /// </summary>
        public static AdventureManager TriggerEvent(List<AdvEvent> consideredEvents, Group g, Group opponent, int previousEvent = -1)
        {
            if (consideredEvents == null || consideredEvents.Count == 0)
            {
                UnityEngine.Debug.LogError("[ERROR]Lack of the event to trigger");
                return null;
            }
            // Unlike the single-event overload, there is no way to skip this check.
            if (IsPlayerBusyByEvent(g.ownerID))
                return null;

            ListUtils.Shuffle(consideredEvents);
            // The cap of ten bounds the filter-script calls; with 25 candidates, at most 10 random
            // ones are tried before null is returned.
            for (int i = 0; i < consideredEvents.Count && i < 10; i++)
            {                
                AdventureEventData ead = EvaluateEvent(g.ownerID, g, opponent, consideredEvents[i]);
                if (ead != null)
                {
                    AdventureManager manager = ServerManager.Get().gameObject.AddComponent<AdventureManager>();
                    manager.data = ead;
                    manager.playedEvent = consideredEvents[i];
                    manager.StartEvent(g.ownerID, g.position, g, opponent, previousEvent);
                    return manager;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the event data and checks whether event e may start. It returns null when the map
        /// position or once-only history rules it out, or when the starting node's entry filters
        /// fail.
        /// </summary>
        private static AdventureEventData EvaluateEvent(int mainPlayer, Group g, Group eventSourceGroup, AdvEvent e)
        {
            //event invalid for position on the map. Tutorial override.
            if (Globals.GetDynamicData<int>("Tutorial") == 0)
            {
                // seaEvent must differ from IsLand: a sea event is rejected on a land hex and a
                // land event is rejected on water. While the dynamic value "Tutorial" is non-zero,
                // this check is skipped.
                if (g != null && e.seaEvent == World.IsLand(g.position))
                    return null;
            }

            // Once-only events are rejected after their first recorded visit, checked with
            // IsVisited(e, 1).
            if (e.allowOnce && GameInstance.Get().adventreHistory.IsVisited(e, 1))
                return null;

            NodeStarting start = null;

            foreach (AdvNode node in e.nodes)
            {
                if (node is NodeStarting)
                {
                    start = node as NodeStarting;
                    break;
                }
            }

            // The data is built before filtering because the filter scripts read and store lists
            // in it; a rejected event discards it.
            AdventureEventData data = new AdventureEventData(mainPlayer, g, eventSourceGroup, e);
            
            // The lists the filters produce are kept in data.temporalNodeLists for the start node,
            // where ProcessModificationLogic picks them up when the event begins.
            if (ProcessEntryFilters(data, start, e))
                return data;

            return null;
        }

        /// <summary>
        /// Marks the invitation phase as busy before anything else, routes the four order types to
        /// AdventureMessage, and opens buckets that InvitationLoop polls. It then registers this
        /// manager as the player's event and starts the loop coroutine. position is passed on but
        /// not read by EventLoop.
        /// </summary>
        public void StartEvent(int player, Vector3i position, Group g, Group opponent, int previousEvent)
        {
            invitationBusy = true;
            // Listeners are tied to this component, so OnDestroy can remove all of them with one
            // call.
            MHEventSystem.RegisterListener<NOCardGameEnd>(AdventureMessage, this);
            MHEventSystem.RegisterListener<NOCSAdventureAction>(AdventureMessage, this);
            MHEventSystem.RegisterListener<NOCSTradeOfferChanges>(AdventureMessage, this);
            MHEventSystem.RegisterListener<NOCSFightInfoResponse>(AdventureMessage, this);

            // The invitation messages go to buckets rather than listeners, so they are only
            // handled when InvitationLoop calls HandleBucket once per frame.
            MHEventSystem.RegisterEventBucket<NOCSEventInvitationMaster>(this);
            MHEventSystem.RegisterEventBucket<NOCSEventInvitationSlave>(this);

            UnityEngine.Debug.Log("Player " + player + " registers with event ");
            // From here IsEnemyGroupBusyByEvent and IsPlayerBusyByEvent see this run, through
            // data's source group and locked players.
            eventOwners[this] = player;            

            StartCoroutine(EventLoop(player, position, g, opponent, previousEvent));
        }

        /// <summary>
        /// Adds a player to the observers once and sends the current status, so the player can
        /// catch up with a run already in progress; a repeated call sends nothing.
        /// </summary>
        public void JoinEventObserver(int player)
        {
            if (!data.GetObservingPlayers().Contains(player))
            {
                data.GetObservingPlayers().Add(player);
                PhotonManager.SendToPlayer(status, player);
            }
        }

        /// <summary>
        /// Drives one run. It prepares status, runs the invitation phase, then loops forever, each
        /// frame applying at most one valid queued action. The loop ends only when ActivateNodeEnd
        /// destroys the component, which stops its coroutines.
        /// </summary>
        IEnumerator EventLoop(int player, Vector3i position, Group g, Group opponent, int previousEvent)
        {
            NodeStarting start = null;

            foreach (AdvNode node in playedEvent.nodes)
            {
                if (node is NodeStarting)
                {
                    start = node as NodeStarting;
                    break;
                }
            }

            status = new NOAdventureStatus();
            status.moduleName = playedEvent.module.name;
            status.advIndex = playedEvent.uniqueID;

            AdvEvent ev = AdventureLibrary.GetEvent(status.moduleName, status.advIndex);
            UnityEngine.Debug.Log("[EVENT] Starts Module: " + status.moduleName + " advID: " + status.advIndex + " at difficulty " + (ev == null ? "null" : ev.difficulty.ToString()));

            List<int> visitedNodes = new List<int>();
            List<int> visitedAdventuresPerNode = new List<int>();
            List<int> selectedOutputNodes = new List<int>();
            List<int> availableOptions = new List<int>();
            List<AdventureNodeChanges> changes = new List<AdventureNodeChanges>();



            // visitedNodes and visitedAdventuresPerNode grow in step, so the event uniqueID tells
            // apart equal node IDs from different events after a redirect.
            visitedNodes.Add(start.ID);
            visitedAdventuresPerNode.Add(playedEvent.uniqueID);
            // A start node with no outputs ends the coroutine here, after clearing the global
            // invitation flag, which no later step would clear.
            if (start.outputs == null || start.outputs.Count < 1)
            {
                UnityEngine.Debug.LogError("[ERROR]Lack of the outputs");
                invitationBusy = false;
                yield break;
            }

            // In this start step the data is advanced before the modifiers run; in the main loop
            // below, the modifiers run first.
            data.AdvanceDataToNode(start);
            ProcessModificationLogic(status, data, start, playedEvent);            

            // Example: if two events already ran, the counter becomes 3 and this run's invitations
            // are matched on identifierID 3.
            thisAdventureOrderIndex = ++adventureOrderIndex;
            status.identifierID = thisAdventureOrderIndex;
            status.mainPlayerID = player;
            status.eventOwnerID = opponent != null ? opponent.ID : 0;
            // The status gets copies, so later appends to the local lists only reach clients when
            // copied again.
            status.availableOptions = new List<int>(availableOptions);
            status.visitedNodes = new List<int>(visitedNodes);
            status.visitedAdventuresPerNode = new List<int>(visitedAdventuresPerNode);
            status.selectedOutputsNodes = new List<int>(selectedOutputNodes);
            // The same list object is assigned now and refilled after invitations; the first
            // status therefore goes out with no involved groups.
            List<int> groups = new List<int>();

            status.involvedPlayerGroups = groups;            

            // First send, with no options yet, so observers can show the event while invitations
            // are handled.
            PhotonManager.SendToPlayers(status, data.GetObservingPlayers());

            // Yields until the main player finishes the invitation phase, or continues at once
            // when there is nobody to invite.
            yield return InvitationLoop();
            // The global block ends here, after the invitation phase.
            invitationBusy = false;

            // Involved groups are known only after InvitationLoop has called SetinvolvedGroups, so
            // the list is refilled now.
            groups.Clear();
            if (data.GetAllAvaliableGroups() != null)
                data.GetAllAvaliableGroups().ForEach((o) => { groups.Add(o.ID); });
            status.involvedPlayerGroups = groups;

            NOGameplayPlayersStatus playerStatus = NOGameplayPlayersStatus.Create();
            PhotonManager.SendToAllPlayers(playerStatus);

            // Options are computed after the groups are set, because the entry filters of the
            // start's targets may depend on the involved groups.
            status.availableOptions = FindValidOutputs(playedEvent, start, data);

            // The start node is not a choice for players. The first valid output is queued as if
            // the main player had chosen it, and the main loop applies it like any other action.
            NOCSAdventureAction nextStepAction = new NOCSAdventureAction();
            nextStepAction.fromNode = start.ID;
            if (status.availableOptions != null && status.availableOptions.Count > 0)
            {
                int selectedOptionIndex = status.availableOptions[0];
                
                nextStepAction.selectedOption = selectedOptionIndex;
                nextStepAction.toNode = start.outputs[selectedOptionIndex].targetID;
                messages.Enqueue(nextStepAction);
            }

            // Each pass handles at most one order and then yields a frame. Handlers that enqueue
            // their own next action are followed on the next frame.
            while (true)
            {
                //handle server actions
                if (messages.Count > 0)
                {
                    // Dequeue only takes the head when it is an action; if the head is another
                    // order type, it stays and nothing advances.
                    NOCSAdventureAction action = Dequeue<NOCSAdventureAction>();
                    if (action != null && status.availableOptions.Contains(action.selectedOption))
                    {
                        // The client's fromNode and toNode are ignored. The step starts from the
                        // last visited node and follows the chosen output index, so option 2 from
                        // node 5 goes to node 5's outputs[2].targetID.
                        int lastNodeID = visitedNodes[visitedNodes.Count - 1];
                        AdvNode fromNode = Array.Find(playedEvent.nodes, delegate (AdvNode o)
                        {
                            return o.ID == lastNodeID;
                        });
                        // Written back so the action object describes the step actually taken.
                        action.fromNode = lastNodeID;
                        action.toNode = fromNode.outputs[action.selectedOption].targetID;

                        AdvNode curentNode = Array.Find(playedEvent.nodes, delegate (AdvNode o)
                        {
                            return o.ID == action.toNode;
                        });
                        
                        // Modifiers may read the lists stored for this node by FindValidOutputs
                        // when it checked the node as an output target.
                        ProcessModificationLogic(status, data, curentNode, playedEvent);

                        // selectedOutputNodes lags visitedNodes by one entry:
                        // selectedOutputNodes[k] is the option that led to visitedNodes[k + 1].
                        visitedNodes.Add(curentNode.ID);
                        visitedAdventuresPerNode.Add(playedEvent.uniqueID);
                        selectedOutputNodes.Add(action.selectedOption);
                        data.AdvanceDataToNode(curentNode);

                        UnityEngine.Debug.Log(playedEvent + " adventure, selected option " + action.selectedOption + " which navigates to " + curentNode.GetType() + " ID " + curentNode.ID);

                        // Only NodeAdventure pauses for a player choice; it sends the new options
                        // and the changes gathered since the last send.
                        if (curentNode is NodeAdventure)
                        {
                            status.availableOptions = FindValidOutputs(playedEvent, curentNode, data);
                            status.visitedNodes = new List<int>(visitedNodes);
                            status.visitedAdventuresPerNode = new List<int>(visitedAdventuresPerNode);
                            status.selectedOutputsNodes = new List<int>(selectedOutputNodes);

                            // Changes are tagged with the index of the node where they become
                            // visible. After the start node and two steps, visitedNodes has 3
                            // entries, so nodeIndex is 2.
                            if (data.uncollectedChanges != null)
                            {
                                data.uncollectedChanges.nodeIndex = visitedNodes.Count-1;
                                changes.Add(data.uncollectedChanges);
                            }
                            status.changes = changes;
                            status.advIndex = playedEvent.uniqueID;
                            data.uncollectedChanges = null;
                            PhotonManager.SendToPlayers(status, data.GetObservingPlayers());
                        }
                        else if (curentNode is NodeAdventureEnd)
                        {
                            // The end handler sends the final status and either redirects into
                            // another event, so this loop continues with the new playedEvent, or
                            // destroys this component.
                            ActivateNodeEnd(curentNode, visitedNodes, visitedAdventuresPerNode, selectedOutputNodes, changes);
                        }
                        else
                        {
                            // Other node types act on their own and enqueue their next step; when
                            // a handler queues nothing, the loop waits for a client action among
                            // these options.
                            status.availableOptions = FindValidOutputs(playedEvent, curentNode, data);
                            yield return ActivateAdventureNode(curentNode, status.availableOptions);
                        }
                    }
                }
                // Yields every pass so that order handling and the node coroutines advance across
                // frames instead of blocking the server.
                yield return null;
            }
        }

        /// <summary>
        /// Collects the groups that may take part and the other players who own them, then lets the
        /// main player invite or forbid each player until the main player reports Finished. The
        /// chosen groups are stored in data, and the temporary lock list is cleared at the end.
        /// </summary>
        IEnumerator InvitationLoop()
        {
            UnityEngine.Debug.Log("InvitationLoop");
            List<Group> groupsInArea = new List<Group>();
            List<SPlayer> players = new List<SPlayer>();

            
            // Generic events ignore the map. AllAlly takes every valid player group and every
            // other player; otherwise only the main player's own groups join, and with no other
            // players no invitation is sent.
            if(playedEvent.typeGeneric)
            {
                if (playedEvent.joinType == AdvEvent.JoinType.AllAlly)
                {
                    foreach (var p in GameInstance.Get().players)
                    {
                        if (p.ID != data.GetMainPlayerID())
                            players.Add(p);
                    }
                    groupsInArea = GameInstance.Get().GetValidPlayerGroups();
                }
                else
                {
                    // The players list stays empty on this path, so the invitation block below is
                    // skipped.
                    groupsInArea = GameInstance.Get().GetValidPlayerGroups().FindAll((o) => { return o.ownerID == data.GetMainPlayerID(); });
                }
            }
            else
            {
                // Location events measure from the main player group's position; the whole hex is
                // needed only for the island comparison.
                Vector3i pos = data.GetMainPlayerGroup(true).position;
                DataCell hex = World.GetHex(pos);
                foreach (Group k in GameInstance.Get().GetValidPlayerGroups())
                {
                    
                    // OnlyOwn still applies the range rule below, but only to the main player's
                    // groups.
                    if (playedEvent.joinType == AdvEvent.JoinType.OnlyOwn && k.ownerID != data.GetMainPlayerID())
                        continue;

                    switch (playedEvent.joinRange)
                    {
                        case AdvEvent.JoinRange.SinglePosition:
                            if (k.position == pos)
                                groupsInArea.Add(k);
                            break;
                        // Range uses hex distance, so a group 6 hexes away joins and one 7 hexes
                        // away does not.
                        case AdvEvent.JoinRange.MovementArea:
                            if (HexCoordinates.HexDistance(k.position, pos) <= 6)
                                groupsInArea.Add(k);
                            break;
                        // The island test compares the biome of the two hexes.
                        case AdvEvent.JoinRange.SameIsland:
                            DataCell k_hex = World.GetHex(k.position);
                            if (hex.biome == k_hex.biome)
                                groupsInArea.Add(k);
                            break;
                        case AdvEvent.JoinRange.WholeWorld:
                            groupsInArea.Add(k);
                            break;
                    }
                }

                // Only other players who own at least one group in the area are invited; the main
                // player never invites itself.
                players = GameInstance.Get().players.FindAll((o) => { return o.ID != data.GetMainPlayerID() && groupsInArea.Find((k) => { return k.ownerID == o.ID; }) != null; });
            }

            // Each invited player is listed here for the whole invitation phase, and the list is
            // set back to null at the end.
            data.TemporarilyLockedPlayers = new List<int>();
            List<Multitype<int, int, NOAdventureInvitationMaster.InvStatus>> invitations = new List<Multitype<int, int, NOAdventureInvitationMaster.InvStatus>>();
            foreach(SPlayer p in players)
            {
                // The count sent with each invitation is the number of characters in that player's
                // groups within the area; for example, two groups with 3 and 4 characters give 7.
                int count = 0;
                groupsInArea.ForEach((o) => { count += (o.ownerID == p.ID) ? o.characters.Count : 0; });

                data.TemporarilyLockedPlayers.Add(p.ID);
                invitations.Add(new Multitype<int, int, NOAdventureInvitationMaster.InvStatus>(p.ID, count, NOAdventureInvitationMaster.InvStatus.NotInvited));
            }
            
            // With nobody to invite, no message is sent and the method returns without waiting.
            if(invitations.Count > 0)
            {
                NOAdventureInvitationMaster invitation = new NOAdventureInvitationMaster();
                invitation.moduleName = data.GetEvent().module.name;
                invitation.advIndex = data.GetEvent().uniqueID;
                invitation.identifierID = thisAdventureOrderIndex;
                // A forced join cannot be ignored, and every listed player gets the invitation at
                // once, without the main player choosing.
                invitation.canIgnore = !data.GetEvent().joinIsForced;
                invitation.players = invitations;

                // For a forced join each player is marked Invited before the master list is sent,
                // so the main player sees the statuses already set.
                if (data.GetEvent().joinIsForced)
                {
                    foreach (var i in invitations)
                    {
                        PhotonManager.SendToPlayer(new NOAdventureInvitation { moduleName = invitation.moduleName, advIndex = invitation.advIndex, identifierID = invitation.identifierID, canIgnore = invitation.canIgnore, invite = true, invitationSource = data.GetMainPlayerID() }, i.t0);
                        i.t2 = NOAdventureInvitationMaster.InvStatus.Invited;
                    }
                }
                // The master list with its statuses goes to the main player, who drives the phase;
                // it is sent again after every change below.
                PhotonManager.SendToPlayer(invitation, data.GetMainPlayerID());
                
                // waiting is captured by the bucket callback, and only a Finished message from the
                // main player clears it.
                bool waiting = true;
                while(waiting)
                {
                    // Yields first, so each pass handles whatever reached the buckets during the
                    // previous frame.
                    yield return null;

                    // Master messages come from the main player's side of the invitation. Invite
                    // and Forbid change one target's status; Finished ends the wait.
                    MHEventSystem.HandleBucket<NOCSEventInvitationMaster>((sender, e) =>
                    {
                        NOCSEventInvitationMaster action = sender as NOCSEventInvitationMaster;
                        if(action == null)
                        {
                            UnityEngine.Debug.LogError("[ERROR] message of type: NOCSEventInvitationMaster handling error!");
                        }
                        // Messages for another run's identifier are ignored here, since every run
                        // reads the same bucket types.
                        if(action.identifierID == thisAdventureOrderIndex)
                        {
                            if(action.message == NOCSEventInvitationMaster.MessageType.Finished)
                            {
                                waiting = false;
                            }
                            else if (action.message == NOCSEventInvitationMaster.MessageType.Invite)
                            {
                                // Inviting sends the target its own invitation; a target missing
                                // from the invitations list is not handled here.
                                PhotonManager.SendToPlayer(new NOAdventureInvitation { moduleName = invitation.moduleName, advIndex = invitation.advIndex, identifierID = invitation.identifierID, canIgnore = invitation.canIgnore, invite = true, invitationSource = data.GetMainPlayerID() }, action.targetPlayerID);
                                Multitype<int, int, NOAdventureInvitationMaster.InvStatus> i = invitations.Find((o) => { return o.t0 == action.targetPlayerID; });
                                i.t2 = NOAdventureInvitationMaster.InvStatus.Invited;
                                PhotonManager.SendToPlayer(invitation, data.GetMainPlayerID());
                            }
                            else if(action.message == NOCSEventInvitationMaster.MessageType.Forbid)
                            {
                                Multitype<int, int, NOAdventureInvitationMaster.InvStatus> i = invitations.Find((o) => { return o.t0 == action.targetPlayerID; });
                                PhotonManager.SendToPlayer(new NOAdventureInvitation { moduleName = invitation.moduleName, advIndex = invitation.advIndex, identifierID = invitation.identifierID, canIgnore = invitation.canIgnore, invite = false, invitationSource = data.GetMainPlayerID() }, action.targetPlayerID);
                                i.t2 = NOAdventureInvitationMaster.InvStatus.NotInvited;
                                PhotonManager.SendToPlayer(invitation, data.GetMainPlayerID());
                            }
                        }
                    }, this);

                    // Slave messages are the invited players' answers; an accept counts only after
                    // an invite, so an unsolicited accept changes nothing.
                    MHEventSystem.HandleBucket<NOCSEventInvitationSlave>((sender, e) =>
                    {
                        NOCSEventInvitationSlave action = sender as NOCSEventInvitationSlave;
                        if(action == null)
                        {
                            UnityEngine.Debug.LogError("[ERROR] message of type: NOCSEventInvitationSlave handling error!");
                        }
                        if(action.identifierID == thisAdventureOrderIndex)
                        {
                            if(action.accept)
                            {
                                Multitype<int, int, NOAdventureInvitationMaster.InvStatus> i = invitations.Find((o) => { return o.t0 == action.targetPlayerID; });

                                //not ready to join
                                if (i.t2 != NOAdventureInvitationMaster.InvStatus.Invited)
                                    return;

                                // A confirmed player becomes an observer at once and receives the
                                // current status through JoinEventObserver.
                                i.t2 = NOAdventureInvitationMaster.InvStatus.Confirmed;
                                JoinEventObserver(action.targetPlayerID);
                            }
                            else
                            {
                                // A refusal is recorded whatever the earlier status was, including
                                // a player who was never invited.
                                Multitype<int, int, NOAdventureInvitationMaster.InvStatus> i = invitations.Find((o) => { return o.t0 == action.targetPlayerID; });
                                i.t2 = NOAdventureInvitationMaster.InvStatus.Refused;
                            } 
                            // The main player's list is refreshed after every answer for this run.
                            PhotonManager.SendToPlayer(invitation, data.GetMainPlayerID());
                        }
                    }, this);
                }
            }

            // Receives the whole area list; the invitation statuses are not consulted at this
            // step.
            data.SetinvolvedGroups(groupsInArea);
            data.TemporarilyLockedPlayers = null;
        }

        /// <summary>
        /// Switches the run into the event an end node redirects to. The start node is appended to
        /// the existing path lists and the new event's first step is queued, so EventLoop goes on
        /// without a new component.
        /// </summary>
        private void AdvancetoNewEvent(NOAdventureStatus s, AdvEvent ev, List<int> visitedNodes, List<int> visitedAdventuresPerNode, List<int> selectedOutputNodes)
        {            
            NodeStarting start = null;
            playedEvent = ev;
            s.advIndex = playedEvent.uniqueID;

            foreach (AdvNode node in playedEvent.nodes)
            {
                if (node is NodeStarting)
                {
                    start = node as NodeStarting;
                    break;
                }
            }

            // The start node is recorded before the outputs check, so a start without outputs
            // still appears in the path sent later.
            visitedNodes.Add(start.ID);
            visitedAdventuresPerNode.Add(playedEvent.uniqueID);

            if (start.outputs == null || start.outputs.Count < 1)
            {
                UnityEngine.Debug.LogError("[ERROR]Lack of the outputs");
                return;
            }

            data.SetEvent(playedEvent);            
            data.AdvanceDataToNode(start);
            ProcessModificationLogic(s, data, start, playedEvent);

            List<int> avaliableOptions = FindValidOutputs(playedEvent, start, data);

            // -1 stands for the start node being reached by redirect rather than by an option,
            // which keeps selectedOutputNodes one entry behind visitedNodes.
            selectedOutputNodes.Add(-1);
            s.availableOptions = new List<int>(avaliableOptions);
            s.visitedNodes = new List<int>(visitedNodes);
            s.visitedAdventuresPerNode = new List<int>(visitedAdventuresPerNode);
            s.selectedOutputsNodes = new List<int>(selectedOutputNodes);            

            NOCSAdventureAction nextStepAction = new NOCSAdventureAction();
            nextStepAction.fromNode = start.ID;

            // As at the start of EventLoop, the first valid output is taken automatically; with no
            // valid output nothing is queued and the loop waits for a client action.
            if (s.availableOptions != null && s.availableOptions.Count > 0)
            {
                int selectedOptionIndex = s.availableOptions[0];

                nextStepAction.selectedOption = selectedOptionIndex;
                nextStepAction.toNode = start.outputs[selectedOptionIndex].targetID;
                messages.Enqueue(nextStepAction);
            }
        }
        
        /// <summary>
        /// Returns the indices of curentNode's outputs that may be taken now, in order. An output
        /// is dropped when another output with the same group hint already passed, when its target
        /// is once-only and already visited, or when the target's entry filters fail.
        /// </summary>
        private List<int> FindValidOutputs(AdvEvent e, AdvNode curentNode, AdventureEventData d)
        {
            List<int> outputs = new List<int>();
            // Outputs sharing a non-None hint form a set where only the first passing one is
            // offered. Example: outputs 0, 1, 2 share a hint, 0 fails and 1 and 2 pass, output 3
            // has None and passes; the result is [1, 3].
            HashSet<AdvOutput.GroupHint> takenGroups = new HashSet<AdvOutput.GroupHint>();
            for (int i = 0; i < curentNode.outputs.Count; i++)
            {
                // Skipped before the filters run, so later outputs of a taken hint never run their
                // scripts.
                if (curentNode.outputs[i].group != AdvOutput.GroupHint.None && takenGroups.Contains(curentNode.outputs[i].group))
                    continue;
                
                AdvNode target = curentNode.outputs[i].GetTarget(e);

                // Once-only targets are checked against history by event and target node ID.
                if (target.allowOnce && GameInstance.Get().adventreHistory.IsVisited(e, target.ID))
                    continue;

                // The filter run stores its lists for the target node in d.temporalNodeLists,
                // replacing lists from any earlier run for that node; ProcessModificationLogic
                // reuses them when the node is entered.
                if (ProcessEntryFilters(d, target, e))
                {
                    outputs.Add(i);
                    if (curentNode.outputs[i].group != AdvOutput.GroupHint.None)
                        takenGroups.Add(curentNode.outputs[i].group);
                }
            }
            return outputs;
        }

        /// <summary>
        /// Dispatches a non-adventure, non-end node to its handler. Challenge and trade are awaited
        /// coroutines; the other handlers finish in the same frame. Other node types do nothing
        /// here and queue no step.
        /// </summary>
        private IEnumerator ActivateAdventureNode(AdvNode node, List<int> avaliableOutputs)
        {
            if(node is NodeChallenge)
            {
                yield return ActivateNodeChallenge(node, avaliableOutputs);
            }
            else if (node is NodeDealDamage)
            {
                ActivateNodeDealDamage(node, avaliableOutputs);
            }
            else if (node is NodeProduceDrop)
            {
                ActivateNodeProduceDrop(node, avaliableOutputs);
            }
            else if (node is NodeSpawnOnMap)
            {
                ActivateNodeSpawnOnMap(node, avaliableOutputs);
            }
            else if (node is NodeTrade)
            {
                yield return ActivateNodeTrade(node, avaliableOutputs);
            }
        }

        /// <summary>
        /// Resolves a challenge: it builds the player and enemy teams, lets the main player pick
        /// auto or manual resolution, applies damage, rolls artifact drops, and grants
        /// achievements. It then queues the output named after the result ("Surrender", "Lose" or
        /// "Win") if that output is available.
        /// </summary>
        private IEnumerator ActivateNodeChallenge(AdvNode node, List<int> avaliableOutputs)
        {
            NodeChallenge n = node as NodeChallenge;
            // A set, so a character reachable through several list entries or groups joins only
            // once.
            HashSet<Character> playerTeam = new HashSet<Character>();
            List<Character> enemyTeam = new List<Character>();

            // Set even if the challenge later fails to produce a team; any challenge node counts
            // for the end-of-event XP bonus.
            challenegeNodeVisited = true;

            //finding player group
            if (n.challengedList != null)
            {
                // A named challenged list restricts the team to the Character items it holds;
                // without one, every character in every available group is considered.
                AdvList playerlist = data.GetList(n.challengedList, n);
                if (playerlist != null && playerlist.GetList() != null)
                {
                    foreach (int itemKey in playerlist.GetList())
                    {
                        AdvListItem item = playerlist.GetItem(itemKey);
                        if (item.item is Character)
                        {
                            Character c = item.item as Character;
                            if (c.IsAbleToChallenge(n.challengeType, n.versusConcept))
                                playerTeam.Add(c);
                        }
                    }
                }
            }else
            {
                // Only characters passing IsAbleToChallenge for this challenge type and concept
                // flag enter the team.
                foreach (Group g in data.GetAllAvaliableGroups())
                {
                    if (g.characters != null)
                    {
                        foreach (EntityReference<Character> c in g.characters)
                        {
                            Character c_full = c.Get();
                            if (c_full.IsAbleToChallenge(n.challengeType, n.versusConcept))
                                playerTeam.Add(c_full);
                        }
                    }
                }
            }            

            // The opponent comes from exactly one source, in this order: the event's source group,
            // a named database group, or a generated concept group.
            if (n.versusEventOwner)
            {
                if (data.GetEventSourceGroup() != null && data.GetEventSourceGroup().characters != null)
                {
                    foreach (EntityReference<Character> ec in data.GetEventSourceGroup().characters)
                    {
                        Character c = ec.Get();
                        if (c.IsAbleToChallenge(n.challengeType, n.versusConcept))
                            enemyTeam.Add(c);
                    }
                }
                else
                {
                    UnityEngine.Debug.LogError("[ERROR]Missing enemy group for the challenge where VS event owner is expected!");
                }
            }
            else if (!string.IsNullOrEmpty(n.versusGroup))
            {
                // The created group is tracked in abstractGroups so OnDestroy removes it after the
                // run.
                Group g = Group.FactoryFromDBGroup(n.versusGroup, -1, Vector3i.zero, true, false);
                abstractGroups.Add(g);
                if (g.characters != null)
                    foreach (EntityReference<Character> ec in g.characters)
                    {
                        Character c = ec.Get();
                        if (c.IsAbleToChallenge(n.challengeType, n.versusConcept))
                            enemyTeam.Add(c);
                    }
            }
            else if (n.versusConcept)
            {
                // PowerLVL comes from the enemy's power converted to stars, or from the event
                // difficulty. With autoscale and no source group it stays 0, and the clamp then
                // raises it to 1.
                int PowerLVL = 0;
                if (n.autoscaleByEnemy)
                {
                    if (data.GetEventSourceGroup() != null)
                    {
                        PowerLVL = GameplayUtils.ConvertPowerToStar(data.GetEventSourcePower());
                    }else
                    {
                        UnityEngine.Debug.LogError("[ERROR] Autoscale by enemy used when event not attached to an enemy");
                    }
                }else
                {
                    PowerLVL = data.GetEvent().difficulty;
                }

                // Example: difficulty 12 clamps to 10 and difficulty 0 to 1, so the generated name
                // always holds a level from 1 to 10.
                PowerLVL = UnityEngine.Mathf.Clamp(PowerLVL, 1, 10);
                // The name carries the level in the slot of the challenge type. For example,
                // PowerLVL 3 with a physical challenge gives "GROUP-CON_P_3P_0M_0S", and 10 with
                // spirit gives "GROUP-CON_S_0P_0M_10S".
                string groupName = "GROUP-CON_";
                switch (n.challengeType)
                {
                    case(DBDef.EChallengeType.TypePhysical):
                        groupName = groupName + "P_" + PowerLVL + "P_0M_0S";
                        break;
                    case (DBDef.EChallengeType.TypeMental):
                        groupName = groupName + "M_0P_" + PowerLVL + "M_0S";
                        break;
                    case (DBDef.EChallengeType.TypeSpirit):
                        groupName = groupName + "S_0P_0M_" + PowerLVL + "S";
                        break;
                }
                // The cast resolves the name against the database; null means no group with that
                // name exists, and the enemy team then stays empty.
                DBDef.Group group = (DBDef.Group)groupName;
                if(group == null)
                {
                    UnityEngine.Debug.LogError("group " + groupName + " have not been found in database. No group will be created for the challegne!");
                }else
                {
                    Group g = Group.FactoryFromDBGroup(group, -1, Vector3i.zero, true, false, true);
                    abstractGroups.Add(g);
                    if (g.characters != null)
                        foreach (EntityReference<Character> ec in g.characters)
                        {
                            Character c = ec.Get();
                            if (c.IsAbleToChallenge(n.challengeType, n.versusConcept))
                                enemyTeam.Add(c);
                        }
                }
            }
            else
            {
                UnityEngine.Debug.LogError("[ERROR]Undefined challenge mode!");
            }

            // The main player comes first, followed by the owner of each team member's group
            // without repeats; this list is used for the card game and for achievements.
            List<SPlayer> players = new List<SPlayer>();
            GameInstance gi = GameInstance.Get();
            players.Add(gi.GetPlayer(data.GetMainPlayerID()));
            foreach(Character c in playerTeam)
            {
                int pid = c.GetGroup().ownerID;
                SPlayer sPlayer = gi.GetPlayer(pid);
                if (sPlayer != null && !players.Contains(sPlayer))
                    players.Add(sPlayer);
            }

            // The pre-fight info goes to every observer, and the main player's reply is what
            // AdventureMessage stores in fightInfoResponse.
            NOPreFightGroupsInfo message = new NOPreFightGroupsInfo();
            // The seed mixes a random int with the whole seconds since level load using XOR.
            message.seed = UnityEngine.Random.Range(0, Int32.MaxValue) ^ (int)UnityEngine.Time.timeSinceLevelLoad;
            message.concept = n.versusConcept;
            message.cType = n.challengeType;

            message.PopulateGroups(playerTeam, enemyTeam);


            message.mainPlayer = data.GetMainPlayerID();
            PhotonManager.SendToPlayers(message, data.GetObservingPlayers());

            List<Multitype<int, int>> changes = null;
            // The server's own auto-fight prediction, computed before any result; the BeatTheOdds
            // achievement is granted only when this value is 1 and the fight is won.
            int expectedResult = message.CalculateAutoFight(out changes);

            // Blocks the challenge until the main player answers; other observers' answers are
            // ignored by AdventureMessage.
            while (fightInfoResponse == null)
            {
                yield return null;
            }

            // Stays -1 without enemies. Otherwise it is the enemy team's strength for the
            // challenge type in stars, which later gates the Chicken and Untouchable achievements.
            int enemyStars = -1;
            if (enemyTeam != null && enemyTeam.Count > 0)
            {
                FInt strength = FInt.ZERO;
                List<Character> team2 = new List<Character>(enemyTeam);

                switch (n.challengeType)
                {
                    case DBDef.EChallengeType.TypeMental:
                        strength = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypeMental, team2);
                        break;
                    case DBDef.EChallengeType.TypePhysical:
                        strength = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypePhysical, team2);
                        break;
                    case DBDef.EChallengeType.TypeSpirit:
                        strength = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypeSpirit, team2);
                        break;
                }
                        
                enemyStars = GameplayUtils.ConvertPowerToStar(strength);
            }
            NOCardGameEnd endInfo = null;

            bool receivedDamage = false;

            // An empty player team loses by result 0 without fighting and counts as damaged, so
            // Untouchable cannot be granted.
            if (playerTeam == null || playerTeam.Count < 1)
            {
                endInfo = new NOCardGameEnd();
                endInfo.cardGameResult = 0;
                receivedDamage = true;
            }
            else if (enemyTeam == null || enemyTeam.Count < 1)
            {
                // An empty enemy team is a win without a fight.
                endInfo = new NOCardGameEnd();
                endInfo.cardGameResult = 1;
            }
            else if (!fightInfoResponse.manualResolve)
            {
                // In auto resolution the health deltas come from the client's response. They are
                // applied only to player characters and only outside concept challenges; each
                // delta is added to base health for the challenge type.
                if (!n.versusConcept && fightInfoResponse.changes != null)
                {
                    List<Character> team1 = new List<Character>(playerTeam);
                    List<Character> team2 = new List<Character>(enemyTeam);

                    DBDef.Tag currentTag = null;
                    DBDef.Tag maxTag = null;

                    switch (n.challengeType)
                    {
                        case DBDef.EChallengeType.TypeMental:
                            currentTag = DBDef.TAG.HEALTH_MENTAL;
                            maxTag = DBDef.TAG.MAX_HEALTH_MENTAL;
                            break;
                        case DBDef.EChallengeType.TypePhysical:
                            currentTag = DBDef.TAG.HEALTH_PHYSICAL;
                            maxTag = DBDef.TAG.MAX_HEALTH_PHYSICAL;
                            break;
                        case DBDef.EChallengeType.TypeSpirit:
                            currentTag = DBDef.TAG.HEALTH_SPIRIT;
                            maxTag = DBDef.TAG.MAX_HEALTH_SPIRIT;
                            break;
                    }

                    foreach (Character c in team1)
                    {
                        Multitype<int, int> change = fightInfoResponse.changes.Find(delegate (Multitype<int, int> o)
                        {
                            return o.t0 == c.ID;
                        });

                        if (change == null)
                            continue;

                        // Example: base physical health 20 and a delta of -6 set the base to 14; a
                        // non-null change record means the value changed, and the character counts
                        // as damaged.
                        FInt health = c.attributes.GetBase(currentTag);
                        health += change.t1;
                        AdventureEventDataChange ae = c.attributes.SetBaseTo(currentTag, health, true, true);
                        if(ae != null)
                        {
                            ae.GatherReferenceInfo(c);
                            data.AddUncollectedAdventureChange(ae);
                            receivedDamage = true;//mark as damaged
                        }
                    };

                    

                }

                // The winner reported by the client decides the result, 1 for a win or -1 for a
                // loss.
                endInfo = new NOCardGameEnd();
                endInfo.cardGameResult = fightInfoResponse.winSide ? 1 : -1;
            }
            else
            {
                // Manual resolution starts a card game with both teams and every involved player,
                // then waits for its end message.
                ServerManager.Get().StartCardGame(n.challengeType, new List<Character>(playerTeam), new List<Character>(enemyTeam), data.GetMainPlayerID(), players, fightInfoResponse.manualResolve, n.versusConcept, (Tag)n.challengeSuperTag);

                NOGameplayPlayersStatus playerStatus = NOGameplayPlayersStatus.Create();
                PhotonManager.SendToAllPlayers(playerStatus);

                // The NOCardGameEnd arrives from the main player through AdventureMessage and must
                // be at the head of the queue to be taken.
                while (endInfo == null)
                {
                    endInfo = Dequeue<NOCardGameEnd>();
                    yield return null;
                }

                // Changes reported by the card game are recorded for the next status, and any
                // change marks the player side as damaged.
                if (endInfo.changes != null)
                {
                    foreach (AdventureEventDataChange change in endInfo.changes)
                    {
                        data.AddUncollectedAdventureChange(change);
                        receivedDamage = true;
                    }
                }
                playerStatus = NOGameplayPlayersStatus.Create();
                PhotonManager.SendToAllPlayers(playerStatus);
            }

            // Cleared so the next challenge in this run waits for a new response.
            fightInfoResponse = null;
            NOCSAdventureAction action = new NOCSAdventureAction();
            action.fromNode = node.ID;
            
            // Result 0 is reached by surrender, including the empty player team case above.
            if (endInfo.cardGameResult == 0)
            {                
                // Only an available output named "Surrender" is followed; without one, nothing is
                // queued and the error below is logged.
                for (int i = 0; i < node.outputs.Count; i++)
                {
                    if (node.outputs[i].name == "Surrender" && avaliableOutputs.Contains(i))
                    {
                        action.selectedOption = i;
                        action.toNode = node.outputs[i].targetID;
                        messages.Enqueue(action);
                        break;
                    }
                }

                //apply damage
                if (!n.versusConcept && playerTeam.Count > 0)
                {
                    // Damage for surrender is taken from a fresh server-side auto-fight with an
                    // extra argument of 1, run only for a non-concept challenge with a non-empty
                    // team, so the empty-team surrender above skips it.
                    List<Character> team1 = new List<Character>(playerTeam);
                    List<Character> team2 = new List<Character>(enemyTeam);


                    DBDef.Tag currentTag = null;
                    DBDef.Tag maxTag = null;
                    float combstrength = 0.0f;
                    FInt team2AdventureDamage = FInt.ZERO;
                    switch (n.challengeType)
                    {
                        case DBDef.EChallengeType.TypeMental:
                            FInt teamstrength1 = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypeMental, team1);
                            team2AdventureDamage = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypeMental, team2);
                            combstrength = team2AdventureDamage > 0 ? (teamstrength1 / team2AdventureDamage).ToFloat() : 0.0f;
                            currentTag = DBDef.TAG.HEALTH_MENTAL;
                            maxTag = DBDef.TAG.MAX_HEALTH_MENTAL;
                            break;
                        case DBDef.EChallengeType.TypePhysical:
                            FInt teamstrength4 = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypePhysical, team1);
                            team2AdventureDamage = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypePhysical, team2);
                            combstrength = team2AdventureDamage > 0 ? (teamstrength4 / team2AdventureDamage).ToFloat() : 0.0f;
                            currentTag = DBDef.TAG.HEALTH_PHYSICAL;
                            maxTag = DBDef.TAG.MAX_HEALTH_PHYSICAL;
                            break;
                        case DBDef.EChallengeType.TypeSpirit:
                            FInt teamstrength7 = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypeSpirit, team1);
                            team2AdventureDamage = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypeSpirit, team2);
                            combstrength = team2AdventureDamage > 0 ? (teamstrength7 / team2AdventureDamage).ToFloat() : 0.0f;
                            currentTag = DBDef.TAG.HEALTH_SPIRIT;
                            maxTag = DBDef.TAG.MAX_HEALTH_SPIRIT;
                            break;
                    }

                    NOPreFightGroupsInfo message1 = new NOPreFightGroupsInfo();
                    message1.seed = UnityEngine.Random.Range(0, Int32.MaxValue) ^ (int)UnityEngine.Time.timeSinceLevelLoad;
                    message1.concept = n.versusConcept;
                    message1.cType = n.challengeType;

                    message1.PopulateGroups(playerTeam, enemyTeam);
                    message1.mainPlayer = data.GetMainPlayerID();
                    changes = null;
                    // changes now holds deltas for this second calculation, replacing the ones
                    // from the first prediction.
                    message1.CalculateAutoFight(out changes, 1);

                    // Each player character's delta is applied to the base health for the
                    // challenge type; characters without a delta are left untouched.
                    foreach (Character c in team1)
                    {
                        Multitype<int, int> change = changes.Find(delegate (Multitype<int, int> o)
                        {
                            return o.t0 == c.ID;
                        });

                        if (change == null)
                            continue;

                        FInt health = c.attributes.GetBase(currentTag);
                        health += change.t1;
                        AdventureEventDataChange ae = c.attributes.SetBaseTo(currentTag, health, true, true);
                        if (ae != null)
                        {
                            ae.GatherReferenceInfo(c);
                            data.AddUncollectedAdventureChange(ae);
                        }
                    }
                    // Chicken is granted to every involved player for surrendering against an
                    // enemy of at most 1 star.
                    if (enemyStars <= 1 && players != null)
                    {
                        foreach(SPlayer p in players)
                            AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.Chicken, p.ID);
                    }
                }
            }
            else if (endInfo.cardGameResult == -1)
            {
                // A loss follows an available "Lose" output; it applies no further damage here.
                for (int i = 0; i < node.outputs.Count; i++)
                {
                    if (node.outputs[i].name == "Lose" && avaliableOutputs.Contains(i))
                    {
                        action.selectedOption = i;
                        action.toNode = node.outputs[i].targetID;
                        messages.Enqueue(action);
                        break;
                    }
                }                
            }
            else if (endInfo.cardGameResult == 1)
            {
                // Each enemy character rolls once; a hit adds the artifact found for its subrace
                // to the status, and a miss still calls TryToFindArtifact with false. Concept
                // challenges roll on the event source group's characters, not on the generated
                // group.
                if (n.versusConcept)
                {
                    if (data != null && data.GetEventSourceGroup() != null && data.GetEventSourceGroup().characters != null)
                        foreach (EntityReference<Character> ec in data.GetEventSourceGroup().characters)
                        {
                            // Float Range includes both ends, so a roll of exactly 0.05 still
                            // counts as a hit.
                            float dropRoll = UnityEngine.Random.Range(0f, 1f);
                            if (dropRoll <= chanceToDropArtifact)
                            {
                                var artifact = GameInstance.Get().GetResearchArtifacts().TryToFindArtifact(ec.Get().subrace, true);
                                if (artifact != null)
                                {
                                    if (status.artifactsFound == null)
                                    {
                                        status.artifactsFound = new List<ResearchArtifactsBase>();
                                    }
                                    status.artifactsFound.Add(artifact);
                                }
                            }
                            else
                            {
                                GameInstance.Get().GetResearchArtifacts().TryToFindArtifact(ec.Get().subrace, false);
                            }
                        }
                }
                else if (enemyTeam != null)
                {
                    foreach (Character c in enemyTeam)
                    {
                        float dropRoll = UnityEngine.Random.Range(0f, 1f);
                        if (dropRoll <= chanceToDropArtifact)
                        {
                            var artifact = GameInstance.Get().GetResearchArtifacts().TryToFindArtifact(c.subrace, true);
                            if (artifact != null)
                            {
                                if (status.artifactsFound == null)
                                {
                                    status.artifactsFound = new List<ResearchArtifactsBase>();
                                }
                                status.artifactsFound.Add(artifact);
                            }
                        }
                        else
                        {
                            GameInstance.Get().GetResearchArtifacts().TryToFindArtifact(c.subrace, false);
                        }
                    }
                }

                // Physical, non-concept wins drop all bodies and cargo from the first enemy
                // character that has a group into the primary groups.
                if (!n.versusConcept && n.challengeType == DBDef.EChallengeType.TypePhysical)
                {
                    //dropping bodies and cargo
                    Group enemy = null;
                    foreach (Character c in enemyTeam)
                    {
                        if (c.GetGroup() != null)
                        {
                            enemy = c.GetGroup();
                            break;
                        }
                    }

                    // Without primary groups or an enemy group, nothing is dropped.
                    List<Group> g = data.GetPrimaryGroups();
                    if (g != null && g.Count > 0 && enemy != null)
                    {
                        data.Add(enemy.BodyDropsTo(g, 100f));
                        data.Add(enemy.CargoDropsTo(g, 100f));
                    }
                }

                // Untouchable needs a non-concept win with no damage taken and an enemy of 5 stars
                // or more; with no enemies, enemyStars is -1 and this never holds.
                if (!receivedDamage && !n.versusConcept && enemyStars >= 5)
                {
                    foreach (SPlayer p in players)
                        AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.Untouchable, p.ID);
                }

                // Every involved player gets BeatTheOdds when the pre-fight prediction matched
                // this value.
                if(expectedResult == 1)
                {
                    foreach (SPlayer p in players)
                        AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.BeatTheOdds, p.ID);
                }

                // The win follows an available "Win" output, checked in output order.
                for (int i = 0; i < node.outputs.Count; i++)
                {
                    if (node.outputs[i].name == "Win" && avaliableOutputs.Contains(i))
                    {
                        action.selectedOption = i;
                        action.toNode = node.outputs[i].targetID;
                        messages.Enqueue(action);
                        break;
                    }
                }
            }


            // Any message still queued keeps this check quiet, even one unrelated to the challenge
            // result.
            if(messages.Count == 0)
            {
                UnityEngine.Debug.LogError("[ERROR]Missing valid output of type " + endInfo.cardGameResult + " from the challenge");
            }
        }

        /// <summary>
        /// Damages characters of one challenge type, then queues the node's first valid output.
        /// Targets are the characters of the involved current player groups, or the Character items
        /// of a named list.
        /// </summary>
        private void ActivateNodeDealDamage(AdvNode node, List<int> avaliableOutputs)
        {
            NodeDealDamage dd = node as NodeDealDamage;
            List<Character> characters = new List<Character>();

            //finding affected group
            if (string.IsNullOrEmpty(dd.targetGroup))
            {
                // With no target list named, every character of the involved current player groups
                // is damaged.
                List<Group> primaryGroups = data.GetInvolvedCurentPlayerGroups();
                foreach (Group g in primaryGroups)
                {
                    if (g.characters != null)
                        foreach (EntityReference<Character> c in g.characters)
                        {
                            characters.Add(c.Get());
                        }
                }
            }
            else
            {
                // Only Character items of the named list are damaged; other item kinds are
                // skipped.
                AdvList targetGroup = data.GetList(dd.targetGroup, dd);
                foreach (int itemKey in targetGroup.GetList())
                {
                    AdvListItem item = targetGroup.GetItem(itemKey);
                    if (item.item != null && item.item is Character)
                        characters.Add(item.item as Character);
                }
            }

            // The tags are resolved through the database for the damage type; an unmatched type
            // leaves them null.
            DBDef.Tag currentTag = null;
            DBDef.Tag maxTag = null;
            switch (dd.challengeTypeDamage)
            {
                case DBDef.EChallengeType.TypeMental:
                    currentTag = DBDef.DBHelpers.GetDBInstance<Tag>((Enum)DBDef.TAG.HEALTH_MENTAL);
                    maxTag = DBDef.DBHelpers.GetDBInstance<Tag>((Enum)DBDef.TAG.MAX_HEALTH_MENTAL);
                    break;
                case DBDef.EChallengeType.TypePhysical:
                    currentTag = DBDef.DBHelpers.GetDBInstance<Tag>((Enum)DBDef.TAG.HEALTH_PHYSICAL);
                    maxTag = DBDef.DBHelpers.GetDBInstance<Tag>((Enum)DBDef.TAG.MAX_HEALTH_PHYSICAL);
                    break;
                case DBDef.EChallengeType.TypeSpirit:
                    currentTag = DBDef.DBHelpers.GetDBInstance<Tag>((Enum)DBDef.TAG.HEALTH_SPIRIT);
                    maxTag = DBDef.DBHelpers.GetDBInstance<Tag>((Enum)DBDef.TAG.MAX_HEALTH_SPIRIT);
                    break;
            }

            foreach (Character c in characters)
            {
                // Each character rolls separately. Unity's int Range excludes the maximum, so min
                // 0 and max 3 give 0, 1 or 2, and equal bounds return the minimum.
                int flatDamage = UnityEngine.Random.Range(dd.minDamage, dd.maxDamage);

                if (flatDamage > 0)
                {
                    Attributes attributes = c.attributes;
                    FInt health = attributes.GetBase(currentTag);
                    AdventureEventDataChange ae = null;
                    // In percent mode the roll is a percentage of the final maximum health;
                    // otherwise it is subtracted directly from base health.
                    if (dd.useCountInPercent)
                    {
                        FInt max = attributes.GetFinal(maxTag);
                        // The result is truncated to an int. Example: maximum 45 and a roll of 10
                        // give 4.5, truncated to 4 damage.
                        int percentageDamage = (int)(max.ToInt() * flatDamage * 0.01f);

                        ae = attributes.SetBaseTo(currentTag, health - percentageDamage, true, true);
                    }
                    else
                    {
                        ae = attributes.SetBaseTo(currentTag, health - flatDamage, true, true);
                    }

                    if (ae != null)
                    {
                        ae.GatherReferenceInfo(c);
                        data.AddUncollectedAdventureChange(ae);
                    }
                }
            }

            // The first valid output is followed right away; without one, the loop waits for a
            // client action.
            NOCSAdventureAction action = new NOCSAdventureAction();
            action.fromNode = node.ID;
            if (avaliableOutputs != null && avaliableOutputs.Count > 0)
            {
                int selectedOptionIndex = avaliableOutputs[0];

                action.selectedOption = selectedOptionIndex;
                action.toNode = node.outputs[selectedOptionIndex].targetID;
                messages.Enqueue(action);
            }
            else
            {
                UnityEngine.Debug.LogError("[ERROR]No valid output for Node number: " + dd.ID);
            }
        }
        /// <summary>
        /// Moves cargo and bodies into the primary groups, from the event's source group or from a
        /// database group created for the node. The changes are recorded and the node's first valid
        /// output is queued.
        /// </summary>
        private void ActivateNodeProduceDrop(AdvNode node, List<int> avaliableOutputs)
        {
            NodeProduceDrop n = node as NodeProduceDrop;            

            // With no source group named, the drop falls back to the event's source group, and the
            // node only logs a warning when there is none.
            if (string.IsNullOrEmpty(n.sourceGroup))
            {
                if (data.GetEventSourceGroup() == null)
                {
                    UnityEngine.Debug.LogWarning("Lack of the enemy event group and drop is specified without alternative source!");
                }
                else
                {
                    if (n.cargoPercentage > 0)
                    {
                        List<AdventureEventDataChange> changes = data.GetEventSourceGroup().CargoDropsTo(data.GetPrimaryGroups(), n.cargoPercentage);
                        if (changes != null)
                            changes.ForEach((o) => { data.AddUncollectedAdventureChange(o); });
                    }
                    if (n.dropPercentage > 0)
                    {
                        List<AdventureEventDataChange> changes = data.GetEventSourceGroup().BodyDropsTo(data.GetPrimaryGroups(), n.dropPercentage);
                        if (changes != null)
                            changes.ForEach((o) => { data.AddUncollectedAdventureChange(o); });
                    }
                }
            }
            else
            {
                // The named group is created only as a drop source and is tracked for destruction
                // in OnDestroy.
                Group g = Group.FactoryFromDBGroup(n.sourceGroup, -1, Vector3i.zero, true, false);
                abstractGroups.Add(g);
                if (n.cargoPercentage > 0)
                {
                    List<AdventureEventDataChange> changes = g.CargoDropsTo(data.GetPrimaryGroups(), n.cargoPercentage);
                    if (changes != null)
                        changes.ForEach((o) => { data.AddUncollectedAdventureChange(o); });
                }
                if (n.dropPercentage > 0)
                {
                    List<AdventureEventDataChange> changes = g.BodyDropsTo(data.GetPrimaryGroups(), n.dropPercentage);
                    if (changes != null)
                        changes.ForEach((o) => { data.AddUncollectedAdventureChange(o); });
                }
            }

            // Same automatic continuation as the other instant nodes.
            NOCSAdventureAction action = new NOCSAdventureAction();
            action.fromNode = node.ID;
            if (avaliableOutputs != null && avaliableOutputs.Count > 0)
            {
                int selectedOptionIndex = avaliableOutputs[0];

                action.selectedOption = selectedOptionIndex;
                action.toNode = node.outputs[selectedOptionIndex].targetID;
                messages.Enqueue(action);
            }
            else
            {
                UnityEngine.Debug.LogError("[ERROR]No valid output for Node number: " + n.ID);
            }
        }

        /// <summary>
        /// Places a group or settlement near the main player group, optionally links it to another
        /// event in this module, and can destroy the event's source group before queuing the first
        /// valid output.
        /// </summary>
        private void ActivateNodeSpawnOnMap(AdvNode node, List<int> avaliableOutputs)
        {
            NodeSpawnOnMap n = node as NodeSpawnOnMap;

            // groupID wins when both groupID and settlementID are set.
            string targetGroup = null;
            if (!string.IsNullOrEmpty(n.groupID))
                targetGroup = n.groupID;
            else if (!string.IsNullOrEmpty(n.settlementID))
                targetGroup = n.settlementID;

            if (!string.IsNullOrEmpty(targetGroup))
            {
                Group g = null;

                // Without a module name or a linked event ID, a plain group is created. Otherwise
                // a linked quest group is created, whose eventModuleName and eventID let
                // QueueTriggerEvent start that event when a player meets it.
                if (data.GetEvent().module == null || string.IsNullOrEmpty(data.GetEvent().module.name) || n.linkedEventUniqueID == 0)
                {
                    g = Group.FactoryFromDBGroup(targetGroup, -1, Vector3i.zero, false, true);
                    if (g == null || targetGroup == null)
                    {
                        UnityEngine.Debug.LogError("[ERROR]Cannot instantiate target group: " + targetGroup + "!");
                    }
                }else
                {
                    // The last factory argument differs between the two paths.
                    g = Group.FactoryFromDBGroup(targetGroup, -1, Vector3i.zero, false, false);
                    if (g == null || targetGroup == null)
                    {
                        UnityEngine.Debug.LogError("[ERROR]Cannot instantiate target group: " + targetGroup + "!");
                    }else
                    {
                        // The module name and event ID written here are what QueueTriggerEvent and
                        // DequeueWaitingEvents read to find the event.
                        g.eventModuleName = data.GetEvent().module.name;
                        g.eventID = n.linkedEventUniqueID;

                        //update quest status
                        g.quest = true;
                        
                        // The group is marked main quest when the event's tag lists
                        // QUEST_RANK_MAINQUEST among its parents, compared by reference.
                        DBDef.Tag tag = data.GetEvent().eventTag;
                        if (tag != null && tag.parents != null)
                        {
                            if (Array.Find(tag.parents, (DBDef.Tag o) => { return (object)o == (object)(DBDef.Tag)DBDef.TAG.QUEST_RANK_MAINQUEST; }) != null)
                            {
                                g.mainQuest = true;
                            }
                        }
                    }
                }


                // The position is searched from the main player group's position within the node's
                // radius.
                Vector3i pos = GameInstance.FindValidForSettlementNear(data.GetMainPlayerGroup(true).position, 0, n.radius);

                g.position = pos;


                // All clients get the refreshed visible groups so the new group shows on the map.
                List<ClientGroup> cg = GameInstance.Get().GetVisibleGroups();
                NOVisibleMapGroups message = new NOVisibleMapGroups();
                message.AddGroups(cg);
                PhotonManager.SendToAllPlayers(message);
            }

            // The event source group is destroyed only when the node asks for it; without one, the
            // node just logs a warning.
            if (n.destroyOwner)
            {
                if (data.GetEventSourceGroup() == null)
                {
                    UnityEngine.Debug.LogWarning("Destroy node was triggered, but nothing was there to destroy. You may want to check if this is expected (reuse location event for triggered events or development/test mode)");
                }else
                    data.GetEventSourceGroup().Destroy();
            }
            
            NOCSAdventureAction action = new NOCSAdventureAction();
            action.fromNode = node.ID;
            if (avaliableOutputs != null && avaliableOutputs.Count > 0)
            {
                int selectedOptionIndex = avaliableOutputs[0];

                action.selectedOption = selectedOptionIndex;
                action.toNode = node.outputs[selectedOptionIndex].targetID;
                messages.Enqueue(action);
            }
            else
            {
                UnityEngine.Debug.LogError("[ERROR]No valid output for Node number: " + n.ID);
            }
        }

        /// <summary>
        /// Runs a trade between the main player and a generated trader. Offer changes from the main
        /// player update two id and count lists that are mirrored to observers, until a confirm
        /// moves the offered items and a confirm or cancel queues the "Confirm" or "Cancel" output.
        /// A missing or unknown trader profile ends the node with no step queued.
        /// </summary>
        private IEnumerator ActivateNodeTrade(AdvNode node, List<int> avaliableOutputs)
        {
            NodeTrade n = node as NodeTrade;

            // The node's profile name must be set and must resolve in the database; either failure
            // ends the trade at once.
            if (n.traderProfile == null)
            {
                UnityEngine.Debug.LogError("[ERROR]trader profile is not defined!");
                yield break;
            }
            TraderProfile traderProfile = Globals.GetInstanceFromDB<TraderProfile>(n.traderProfile);

            if(traderProfile == null)
            {
                UnityEngine.Debug.LogError("[ERROR]Trader profile is not known! " + n.traderProfile);
                yield break;
            }

            AdvList playerInventory = data.GetList(n.playerInventory, n);
            // The trader's stock lives in an abstract group that OnDestroy destroys, together with
            // whatever stays in it.
            Group traderInventory = Group.FactoryEmptyAbstract(-1);
            abstractGroups.Add(traderInventory);
            if (traderProfile.tradeableSubraces != null)
            {
                foreach (CountedMembers tss in traderProfile.tradeableSubraces)
                {
                    // Counts and levels come from int Range, which excludes the maximum; min 2 and
                    // max 5 give 2 to 4 characters.
                    int count = UnityEngine.Random.Range(tss.membersCount.minimumCount, tss.membersCount.maximumCount);
                    for (int i = 0; i < count; i++)
                    {
                        int lvl = UnityEngine.Random.Range(tss.membersLevelRange.minimumCount, tss.membersLevelRange.maximumCount);
                        Character c = Character.Instantiate(traderInventory, tss.membersSubrace, lvl);
                    }
                }
            }

            if (traderProfile.tradeableItems != null)
            {
                foreach (DBDef.ItemCargo cargo in traderProfile.tradeableItems)
                {
                    // Each cargo entry is created at full amount, factor 1.0, into the trader
                    // group.
                    List<CountEntityBase> instantiated = ItemBase.InstantaiteFrom(cargo, traderInventory, 1.0f);
                    if (instantiated == null)
                        UnityEngine.Debug.LogError("[ERROR] CountEntityBase is null for " + cargo.dbName);
                }
            }


            // startingBalance and the profile name are sent to clients; the server only tracks
            // which entity ids and counts are offered.
            NOAdventureTrade message = new NOAdventureTrade();
            message.startingBalance = n.startingBalance;
            message.controllingPlayer = data.GetMainPlayerID();
            message.traderProfile = traderProfile.dbName;
            message.CollectData(playerInventory, traderInventory);

            PhotonManager.SendToPlayers(message, data.GetObservingPlayers());

            // These lists are fixed when the message is built, and each later offer update is
            // checked against them to decide which side an item belongs to.
            ClientEntityList playerItems = message.playerList;
            ClientEntityList traderItems = message.traderList;
            List<int> playerOffer = new List<int>();
            List<int> playerOfferCounts = new List<int>();
            List<int> traderOffer = new List<int>();
            List<int> traderOfferCounts = new List<int>();

            // One update is handled per iteration; with none waiting, the coroutine yields a frame
            // and tries again.
            while (true)
            {
                // Dequeue takes an update only when one is at the head of the queue.
                NOCSTradeOfferChanges offerUpdate = Dequeue<NOCSTradeOfferChanges>();
                if (offerUpdate == null)
                {
                    yield return null;
                    continue;
                }
                else if (offerUpdate.confirm)
                {
                    // On confirm, each item the player offered is taken from its group in the
                    // offered count and destroyed, crafted equipment is unequipped first, and
                    // offered characters are removed and destroyed.
                    for (int i = 0; i<playerOffer.Count; i++)
                    {
                        int item = playerOffer[i];
                        EntityInstance entity = EntityManager.Get().GetEntity(item, true) as EntityInstance;
                        if(entity == null)
                        {
                            UnityEngine.Debug.LogError("[ERROR]Item to transfer have not been found!");
                            continue;
                        }
                        Group source = entity.GetGroup();
                        if (entity is ItemBase)
                        {
                            // playerOfferCounts[i] belongs to playerOffer[i]; the two lists are
                            // always changed together, so indices stay aligned.
                            CountEntityBase cBase = source.TakeItem(entity, playerOfferCounts[i]);
                            if (cBase.GetItem() is ItemCraftedEquipment)
                            {
                                ItemCraftedEquipment ice = cBase.GetItem() as ItemCraftedEquipment;
                                if (ice.GetOwner() != null)
                                {
                                    ice.owner.Get().UnEquip(ice, false);
                                }
                                ice.Destroy();
                            }
                        }
                        else
                        {
                            Character c = source.TakeCharacter(entity, true, true);
                            c.Destroy();
                        }
                    }
                    //transfer items to player
                    for (int i = 0; i < traderOffer.Count; i++)
                    {
                        // The trader's offered entities move into the main player group in the
                        // offered counts.
                        int item = traderOffer[i];
                        EntityInstance entity = EntityManager.Get().GetEntity(item, true) as EntityInstance;
                        if (entity == null)
                        {
                            UnityEngine.Debug.LogError("[ERROR]Item to transfer have not been found!");
                            continue;
                        }
                        Group source = entity.GetGroup();
                        if (entity is ItemBase)
                        {
                            CountEntityBase ib = source.TakeItem(entity, traderOfferCounts[i]);
                            data.GetMainPlayerGroup(true).AddItem(ib);
                        }
                        else
                        {
                            Character c = source.TakeCharacter(entity, true, true);
                            data.GetMainPlayerGroup(true).AddCharacter(c, true);
                        }
                    }
                }
                // Confirm and cancel both end the trade here, and observers are told it finished.
                if(offerUpdate.confirm || offerUpdate.cancel)
                {
                    PhotonManager.SendToPlayers(new NOAdventureTradeUpdate { finished = true }, data.GetObservingPlayers());

                    NOCSAdventureAction action = new NOCSAdventureAction();
                    action.fromNode = node.ID;
                    // The output name must match the message: "Confirm" after confirm and "Cancel"
                    // after cancel, and only available outputs are followed.
                    for (int i = 0; i < node.outputs.Count; i++)
                    {
                        //confirm can only happen once, and therefore there has to be at least one avaliable output, otherwise its an mistake
                        if (avaliableOutputs.Contains(i) && ((offerUpdate.confirm && node.outputs[i].name == "Confirm") || (offerUpdate.cancel && node.outputs[i].name == "Cancel")))
                        {
                            action.selectedOption = i;
                            action.toNode = node.outputs[i].targetID;
                            messages.Enqueue(action);
                            break;
                        }
                    }

                    
                    break; //confirm or cancel ends the trade
                }

                // Negative counts are dropped before any list changes.
                if (offerUpdate.offerCount < 0)
                {
                    UnityEngine.Debug.LogWarning("Trade offer with negative count ignored for item " + offerUpdate.item);
                    continue;
                }


                // Items are matched by entity id against the player's list first and then the
                // trader's; ids in neither list are ignored.
                if (!NetType.IsNullOrEmpty(playerItems) && playerItems.entities.FindIndex((o => { return o.Id == offerUpdate.item; })) >= 0)
                {
                    // A count of 0 removes the item from the offer, and a positive count replaces
                    // the earlier count or adds the item. Example: offering 3 of id 42, then 1,
                    // then 0 leaves id 42 out.
                    int findex = playerOffer.IndexOf(offerUpdate.item);
                    if (offerUpdate.offerCount == 0)
                    {
                        if (findex >= 0)
                        {
                            playerOffer.RemoveAt(findex);
                            playerOfferCounts.RemoveAt(findex);
                        }
                    }
                    else
                    {
                        if (findex >= 0)
                        {
                            playerOfferCounts[findex] = offerUpdate.offerCount;
                        }
                        else
                        {
                            playerOffer.Add(offerUpdate.item);
                            playerOfferCounts.Add(offerUpdate.offerCount);
                        }
                    }
                }
                else if (!NetType.IsNullOrEmpty(traderItems) && traderItems.entities.FindIndex(o => { return o.Id == offerUpdate.item; }) >= 0)
                {
                    // The trader side follows the same remove, replace or add rule as the player
                    // side.
                    int findex = traderOffer.IndexOf(offerUpdate.item);
                    if (offerUpdate.offerCount == 0)
                    {
                        if (findex >= 0)
                        {
                            traderOffer.RemoveAt(findex);
                            traderOfferCounts.RemoveAt(findex);
                        }
                    }
                    else
                    {
                        if (findex >= 0)
                        {
                            traderOfferCounts[findex] = offerUpdate.offerCount;
                        }
                        else
                        {
                            traderOffer.Add(offerUpdate.item);
                            traderOfferCounts.Add(offerUpdate.offerCount);
                        }
                    }
                }
                // Both offers in full are re-sent to observers after every valid or ignored update
                // that did not end the trade.
                PhotonManager.SendToPlayers(new NOAdventureTradeUpdate { playerOffer = playerOffer, playerOfferCounts = playerOfferCounts, traderOffer = traderOffer, traderOfferCounts = traderOfferCounts }, data.GetObservingPlayers());
            }
        }

        /// <summary>
        /// Finishes the current event. It sends the final path and changes, grants XP to every
        /// character of the available groups and research to the main player, and fetches unlocks.
        /// It then redirects into a linked event or records the run in history and destroys this
        /// manager.
        /// </summary>
        private void ActivateNodeEnd(AdvNode node, List<int> visitedNodes, List<int> visitedAdventuresPerNode, List<int> selectedOutputNodes, List<AdventureNodeChanges> changes)
        {
            NodeAdventureEnd n = node as NodeAdventureEnd;

            status.visitedNodes = new List<int>(visitedNodes);
            status.visitedAdventuresPerNode = new List<int>(visitedAdventuresPerNode);
            status.selectedOutputsNodes = new List<int>(selectedOutputNodes);

            

            // Changes gathered since the last NodeAdventure are attached to this end node's index
            // in the path.
            if (data.uncollectedChanges != null)
            {
                //current advance status is added to uncollected changes
                data.uncollectedChanges.nodeIndex = visitedNodes.Count - 1;
                changes.Add(data.uncollectedChanges);
            }
            status.changes = changes;
            data.uncollectedChanges = null;

            // The total character count across the available groups is passed into the XP
            // calculation.
            int charCount = 0;
            if (data.GetAllAvaliableGroups() != null)
                foreach (Group g in data.GetAllAvaliableGroups())
                {
                    if (g.characters != null)
                        charCount += g.characters.Count;
                }

            // A value of -1 asks for an automatic reward derived from the event source's power.
            int xp = n.allPlayersXP;
            int rp = n.allPlayersRP;

            // With zero source power the error is logged and the -1 is passed on unchanged to the
            // reward calculation.
            if (xp == -1)
            {
                if(data.GetEventSourcePower() == FInt.ZERO)
                {
                    UnityEngine.Debug.LogError("[ERROR]Automatic XP is not available when event is not started from group or group have no members");
                }else
                {
                    // Example: source power 900 gives 900 / 150 = 6, and power 1000 gives 6.67,
                    // rounded to 7.
                    xp = UnityEngine.Mathf.RoundToInt(data.GetEventSourcePower().ToFloat() / 150);
                }
                
            }

            if (rp == -1)
            {
                if (data.GetEventSourcePower() == FInt.ZERO)
                {
                    UnityEngine.Debug.LogError("[ERROR]Automatic XP is not available when event is not started from group or group have no members");
                }
                else
                {
                    rp = UnityEngine.Mathf.RoundToInt(data.GetEventSourcePower().ToFloat() / 150);
                }
            }

            // One gained value is computed for all characters and added to each character below.
            FInt gained = GameplayUtils.GetEventXP_XP(xp, charCount);
            HashSet<int> rewardedOwners = new HashSet<int>();
            if (data.GetAllAvaliableGroups() != null)
                foreach (Group g in data.GetAllAvaliableGroups())
                {
                    if (g != null && g.characters != null)
                    {
                        SPlayer ownerPlayer = GameInstance.Get().GetPlayer(g.ownerID);
                        // Owners with ALL_ENEMIES_ARE_MINE get 1.15 times the XP for their
                        // characters, but only in runs that visited a challenge node.
                        if (challenegeNodeVisited && ownerPlayer.attributes.Contains(DBDef.TAG.ALL_ENEMIES_ARE_MINE))
                        {
                            foreach (EntityReference<Character> c in g.characters)
                            {
                                c.Get().AddXP(gained * 1.15f);
                            }
                        }else
                        {
                            foreach (EntityReference<Character> c in g.characters)
                            {
                                c.Get().AddXP(gained);
                            }
                        }
                        rewardedOwners.Add(g.ownerID);
                    }
                }

            // Research goes only to the main player, with the number of distinct owners whose
            // groups got XP passed into its calculation.
            SPlayer p = GameInstance.Get().GetPlayer(data.GetMainPlayerID());
            FInt researchProgGuildG = GameplayUtils.GetEventXP_Research(rp, rewardedOwners.Count);
            p.researchProgress += researchProgGuildG;
            status.grantedXP = gained;
            status.grantedRP = researchProgGuildG;
            status.advIndex = playedEvent.uniqueID;

            // The unlock check runs as if the main player had sent the request.
            NOCSGetUnlocks getUnlocks = new NOCSGetUnlocks();
            getUnlocks.Activate(new NONetworkOrder(p));

            //end message
            PhotonManager.SendToPlayers(status, data.GetObservingPlayers());

            // A redirect target in the current module keeps this component alive and continues in
            // the same EventLoop; the status just sent is the end of the previous event.
            AdvEvent redirected = n.GetTargetEvent(data.GetEvent().module);
            if (redirected != null)
            {
                UnityEngine.Debug.Log(playedEvent + "Redirected to new event: " + redirected);
                AdvancetoNewEvent(status, redirected, visitedNodes, visitedAdventuresPerNode, selectedOutputNodes);
            }
            else
            {
                // History is recorded only when the run ends, under the tag of data's eventSource.
                GameInstance.Get().adventreHistory.RecordEvent(data.eventSource.eventTag, status, n);

                UnityEngine.Debug.Log(playedEvent + "Ends");
                // Destroying the component stops EventLoop and triggers OnDestroy's cleanup.
                Destroy(this);//run exit event
            }
        }
       
        
        /// <summary>
        /// Cleans up after a finished or removed run: listeners, the groups it created and its
        /// eventOwners entry. Unless the application is quitting, it also refreshes the map, group
        /// details and player status for clients.
        /// </summary>
        void OnDestroy()
        {
            // Removes every listener registered against this component, so orders for this run
            // stop reaching AdventureMessage.
            MHEventSystem.UnRegisterListenersLinkedToObject(this);

            // Trader stock, challenge opponents and drop sources created for this run are
            // destroyed here.
            if (abstractGroups != null)
            {
                foreach (Group g in abstractGroups)
                    g.Destroy();
            }

            // Removing the entry frees the main player and the source group for the busy checks.
            if (eventOwners.ContainsKey(this))
            {
                UnityEngine.Debug.Log("Player " + data.GetMainPlayerID() + " UNregisters with event ");
                eventOwners.Remove(this);
            }
            // The refresh runs only outside shutdown, when GameInstance and the network are still
            // in use.
            if (!applicationQuitting)
            {
                List<ClientGroup> cg = GameInstance.Get().GetVisibleGroups();
                NOVisibleMapGroups message = new NOVisibleMapGroups();
                message.AddGroups(cg);
                PhotonManager.SendToAllPlayers(message);                

                // Each observer gets its own groups' details again, so results of the run appear
                // on their side.
                foreach (int p in data.GetObservingPlayers())
                    NOCSRequestGroupDetails.ServerSelfRequestOnePlayerOwnGroups(p, true, true, true);

                NOGameplayPlayersStatus playerStatus = NOGameplayPlayersStatus.Create();
                PhotonManager.SendToAllPlayers(playerStatus);
            }
        }

        /// <summary>
        /// Unity calls this before components are destroyed at shutdown, which lets OnDestroy see
        /// the flag.
        /// </summary>
        private void OnApplicationQuit()
        {
            applicationQuitting = true;
        }

        /// <summary>
        /// Listener for the four registered order types. Only orders from the main player are used:
        /// a fight info response replaces fightInfoResponse, and any other order is queued for
        /// EventLoop and the node coroutines.
        /// </summary>
        public void AdventureMessage(object norder, object sender)
        {
            // The sender can be a raw player id or a network order wrapper; any other form leaves
            // the id at 0.
            int senderID = 0;
            if (sender is int)
            {
                senderID = (int)sender;
            }
            else if (sender is NONetworkOrder)
            {
                senderID = ((NONetworkOrder)sender).sender;
            }
            else
            {
                UnityEngine.Debug.LogError("[ERROR]Adventure Message send does not contain sender ID data!");
            }
            
            // Orders from other players, including invited observers, are dropped here.
            if (senderID == data.GetMainPlayerID())
            {
                // The fight response is taken from the wrapper's data, not from norder, and
                // bypasses the queue so it cannot block another message.
                if (sender is NONetworkOrder && ((NONetworkOrder)sender).data is NOCSFightInfoResponse)
                {
                    fightInfoResponse = ((NONetworkOrder)sender).data as NOCSFightInfoResponse;
                }
                else
                {
                    messages.Enqueue(norder as NOrder);
                }
            }
            
        }

        /// <summary>
        /// Decides whether node may be entered. Chance results are rolled first, then filter and
        /// processing scripts build named lists stored for the node in d, and then result actions
        /// are combined by group. A node without logic or a filter block always passes.
        /// </summary>
        public static bool ProcessEntryFilters(AdventureEventData d, AdvNode node, AdvEvent e)
        {
            // No filter block means no lists are stored for the node.
            if (node.logic == null || node.logic.filterBlock == null)
            {
                return true;
            }

            // Ungrouped "FRA_Chance" actions are rolled before any list is built, so a failed roll
            // rejects the node without running the filter scripts.
            if (node.logic.filterBlock.resultAction != null && node.logic.filterBlock.resultAction.Length > 0)
            {
                foreach (LogicResultAction t in node.logic.filterBlock.resultAction)
                {
                    if (t.scriptCallWithTag != null && t.resultGroup == 0 && t.scriptCallWithTag.scriptName == "FRA_Chance")
                    {
                        bool flag = (bool)Globals.CallFunction(t.scriptCallWithTag.scriptName, d, t, node);
                        if (!flag)
                        {
                            return false;
                        }
                    }
                }
            }

            // A new dictionary replaces any lists stored earlier for this node, so only the latest
            // evaluation's lists remain.
            Dictionary<string, AdvList> nodeLists = new Dictionary<string, AdvList>();
            d.temporalNodeLists[node] = nodeLists;
            if (node.logic.filterBlock.filters != null)
            {
                foreach (LogicFilter logicFilter in node.logic.filterBlock.filters)
                {
                    if (logicFilter == null)
                    {
                        UnityEngine.Debug.LogError("[ERROR]Event " + e.name + " have null filter!");
                    }
                    else
                    {
                        // A filter that returns no list is skipped silently.
                        AdvList advList = Globals.CallFunction(logicFilter.scriptCallWithTag.scriptName, d, logicFilter, node) as AdvList;
                        if (advList == null)
                        {
                            continue;
                        }

                        // A repeated list name is logged and the later list replaces the earlier
                        // one.
                        if (nodeLists.ContainsKey(advList.name))
                        {
                            UnityEngine.Debug.LogError("[ERROR]Event " + e.name + " overrides list");
                        }
                        advList.globalList = logicFilter.makePublic;
                        nodeLists[advList.name] = advList;
                    }
                }
            }

            if (node.logic.filterBlock.processing != null)
            {
                foreach (LogicProcessing logicProcessing in node.logic.filterBlock.processing)
                {
                    if (logicProcessing == null)
                    {
                        UnityEngine.Debug.LogError("[ERROR]Event " + e.name + "(" + e.uniqueID + ")  have null filter!. Node: " + node.ID);
                    }
                    else
                    {
                        // Processing scripts run after all filters and can therefore read the
                        // lists just stored; a null result is logged and skipped.
                        AdvList processedList = Globals.CallFunction(logicProcessing.scriptCallWithTag.scriptName, d, logicProcessing, node) as AdvList;
                        if (processedList == null)
                        {
                            UnityEngine.Debug.LogError("[ERROR]Event: " + e.name + "(" + e.uniqueID + ") refers to the list which does not exist. Node: " + node.ID + " Script:  " + logicProcessing.scriptCallWithTag.scriptName);
                            continue;
                        }

                        if (nodeLists.ContainsKey(processedList.name))
                        {
                            UnityEngine.Debug.LogError("[ERROR]Event " + e.name + "(" + e.uniqueID + ")  overrides list. Node: " + node.ID + " Script:  " + logicProcessing.scriptCallWithTag.scriptName);
                        }
                        processedList.globalList = logicProcessing.makePublic;
                        nodeLists[processedList.name] = processedList;
                    }
                }
            }

            // Result actions are combined by group: the None group needs every action to pass, and
            // each other group needs at least one passing action. The node passes only when every
            // group that was evaluated is true.
            if (node.logic.filterBlock.resultAction != null)
            {
                Dictionary<LogicResultAction.LogicGroupHint, bool> groupResults = new Dictionary<LogicResultAction.LogicGroupHint, bool>();
                foreach (LogicResultAction logicResultAction in node.logic.filterBlock.resultAction)
                {
                    if (logicResultAction == null)
                    {
                        UnityEngine.Debug.LogError("[ERROR]Event " + e.name + " have null filter!");
                    }
                    else
                    {
                        // A non-zero group that has already passed skips its remaining actions, so
                        // their scripts do not run.
                        if (logicResultAction.resultGroup != 0 && groupResults.ContainsKey(logicResultAction.resultGroup) && groupResults[logicResultAction.resultGroup])
                        {
                            continue;
                        }
                        bool passed;
                        // Chance actions already passed in the pre-pass above count as passed and
                        // are not rolled twice.
                        if (logicResultAction.scriptCallWithTag != null && logicResultAction.resultGroup == 0 && logicResultAction.scriptCallWithTag.scriptName == "FRA_Chance")
                        {
                            passed = true;
                        }
                        else
                        {
                            passed = (bool)Globals.CallFunction(logicResultAction.scriptCallWithTag.scriptName, d, logicResultAction, node);
                        }

                        
                        // In the None group a failure stops all further evaluation, and the false
                        // value makes the final check fail.
                        if (logicResultAction.resultGroup == LogicResultAction.LogicGroupHint.None)
                        {
                            if (groupResults.ContainsKey(logicResultAction.resultGroup))
                            {
                                groupResults[logicResultAction.resultGroup] = groupResults[logicResultAction.resultGroup] && passed;
                            }
                            else
                            {
                                groupResults[logicResultAction.resultGroup] = passed;
                            }
                            if (!passed)
                            {
                                break;
                            }
                        }
                        else if (groupResults.ContainsKey(logicResultAction.resultGroup))
                        {
                            // Example: a group with results false then true ends true; a second
                            // group with only false ends false, so the node fails.
                            groupResults[logicResultAction.resultGroup] = (groupResults[logicResultAction.resultGroup] || passed);
                        }
                        else
                        {
                            groupResults[logicResultAction.resultGroup] = passed;
                        }
                    }
                }

                // All stored group results must be true; a node with result actions that all
                // skipped evaluation leaves nothing here and passes.
                foreach (KeyValuePair<LogicResultAction.LogicGroupHint, bool> keyValuePair in groupResults)
                {
                    if (!keyValuePair.Value)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Runs a node's modifier block when the node is entered. It reuses the lists stored for
        /// the node by entry filtering, adds the modifier filter and processing lists, then calls
        /// each result modifier with the status s, so modifier scripts can change both data and the
        /// status sent next.
        /// </summary>
        public void ProcessModificationLogic(NOAdventureStatus s, AdventureEventData d, AdvNode node, AdvEvent e)
        {
            if(node.logic != null && node.logic.modifierBlock != null)
            {
                Dictionary<string, AdvList> entity_attr_AList;
                // Lists from ProcessEntryFilters for this node are extended rather than replaced,
                // so modifiers can use filter results from when the node was offered.
                if(!d.temporalNodeLists.ContainsKey(node))
                {
                    entity_attr_AList = new Dictionary<string, AdvList>();
                    d.temporalNodeLists[node] = entity_attr_AList;
                }else
                {
                    entity_attr_AList = d.temporalNodeLists[node];
                }
                // Filter results here have no null check before their name is read.
                if (node.logic.modifierBlock.filters != null)
                {
                    foreach (LogicFilter filter in node.logic.modifierBlock.filters)
                    {
                        if (filter == null)
                        {
                            UnityEngine.Debug.LogError("[ERROR]Event " + e.name + " have null filter!");
                        }
                        else
                        {
                            AdvList result = Globals.CallFunction(filter.scriptCallWithTag.scriptName, d, filter, node) as AdvList;
                            
                            if (entity_attr_AList.ContainsKey(result.name))
                            {
                                UnityEngine.Debug.LogError("[ERROR]Event " + e.name + " overrides list");
                            }
                            result.globalList = filter.makePublic;
                            entity_attr_AList[result.name] = result;
                        }
                    }
                }

                if(node.logic.modifierBlock.processing != null)
                {
                    foreach (LogicProcessing processing in node.logic.modifierBlock.processing)
                    {
                        if (processing == null)
                        {
                            UnityEngine.Debug.LogError("[ERROR]Event " + e.name + " have null filter!");
                        }
                        else
                        {
                            AdvList result = Globals.CallFunction(processing.scriptCallWithTag.scriptName, d, processing, node) as AdvList;
                            
                            if (entity_attr_AList.ContainsKey(result.name))
                            {
                                UnityEngine.Debug.LogError("[ERROR]Event " + e.name + " overrides list");
                            }
                            result.globalList = processing.makePublic;
                            entity_attr_AList[result.name] = result;
                        }
                    }
                }

                // Result modifiers run last, after every list of this block exists.
                if(node.logic.modifierBlock.resultModifiers != null)
                {
                    foreach (LogicModifier m in node.logic.modifierBlock.resultModifiers)
                    {
                        if (m == null)
                        {
                            UnityEngine.Debug.LogError("[ERROR]Event " + e.name + " have null filter!");
                        }
                        else
                        {
                            // Unlike filters, modifiers also receive the status object, and their
                            // return value is not used.
                            Globals.CallFunction(m.scriptCallWithTag.scriptName, s, d, m, node);                            
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Typed peek-and-take: the queue head is removed only when it is a T. A head of any other
        /// type makes every call return null until something of that type consumes it.
        /// </summary>
        private T Dequeue<T>() where T : class
        {
            if (messages.Count == 0) return null;

            NOrder o = messages.Peek();
            if(o is T)
            {
                return messages.Dequeue() as T;
            }
            return null;
        }
        

        /// <summary>
        /// True for any player while an invitation phase is running anywhere. Otherwise it is true
        /// when the player appears in the locked players of any running event.
        /// </summary>
        public static bool IsPlayerBusyByEvent(int i)
        {
            if (invitationBusy)
                return true;
            if (eventOwners == null || eventOwners.Count < 1)
                return false;

            foreach (KeyValuePair<AdventureManager, int> p in eventOwners)
            {
                // Each running manager's data is asked for its locked players; a player locked by
                // any of them counts as busy.
                foreach (int j in p.Key.data.GetLockedPlayers())
                {
                    if (j == i)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when the group with this id is the event source group of any running event, which
        /// keeps one AI group from starting two events at once.
        /// </summary>
        public static bool IsEnemyGroupBusyByEvent(int i)
        {
            if (eventOwners == null)
                return false;

            foreach (KeyValuePair<AdventureManager, int> p in eventOwners)
            {
                // Entries for components already destroyed compare equal to null through Unity's
                // object equality and are skipped.
                if (p.Key == null) continue;
                if (p.Key.data.GetEventSourceGroup() != null && p.Key.data.GetEventSourceGroup().ID == i)
                    return true;
            }
            return false;
        }
    }
}
