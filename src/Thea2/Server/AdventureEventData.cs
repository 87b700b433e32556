/*
 * Holds the server-side state of one running adventure event: the player who started it, the group
 * at its position, the event source and that source group's power. The constructor collects every
 * valid player group standing on the same tile, and SetinvolvedGroups can later narrow that set
 * and pick one primary group per player. Node-level lists live in temporalNodeLists until
 * AdvanceDataToNode moves a node's lists into savedLists, and GetList searches both. Changes
 * produced along the way pile up in uncollectedChanges.
 */
using System.Collections.Generic;
using System.Linq;
using Thea2.Common;
using UnityEngine;
using PrinoVio;
using Thea2;
using Thea2.Server;

namespace Thea2.Server
{
    public class AdventureEventData
    {
        private enum State
        {
            PreStart,//until the adventure is made resolvable (pushed to nodes)
            ResolvingSingle,//resolving with subset of players
            ResolvingMultiple,//resolving with all players
        }

        

        public AdvEvent eventSource;

        

        /// <summary>
        /// A null g gives an empty group set and a zero position; the main player is added as the
        /// only observer either way.
        /// </summary>
        public AdventureEventData(int mainPlayer, Group g, Group eventSourceGroup, AdvEvent e)
        {
            mainPlayerID = mainPlayer;
            group = g;
            position = g!=null ? g.position : Vector3i.zero;
            eventSource = e;
            this.eventSourceGroup = eventSourceGroup;
            if (eventSourceGroup != null) eventSourcePower = eventSourceGroup.GetGroupPower();
            if (g == null)
            {
                groupsInvolved = new List<Group>();
                observingPlayers.Add(mainPlayer);
            }
            else
            {
                // Only groups on exactly the same position as the main group count as involved,
                // whoever owns them.
                groupsInvolved = GameInstance.Get().GetValidPlayerGroups().FindAll(o => o.position == g.position);
                observingPlayers.Add(mainPlayer);
            }
            if (groupsInvolved != null)
            {
                HashSet<int> players = new HashSet<int>();
                // primaryGroups starts empty, so GetRandomPrimaryGroup uses its fallbacks until
                // SetinvolvedGroups fills it.
                primaryGroups = new List<Group>();
                var x = GetMainPlayerGroup(false);
                if (x != null)
                {
                    players.Add(x.ownerID);
                }
                foreach (var group in groupsInvolved)
                {
                    if (!players.Contains(group.ownerID))
                    {
                        players.Add(group.ownerID);
                    }
                }
            }
            
        }

        /// <summary>
        /// Setting this to null makes GetLockedPlayers hand back the observing list itself.
        /// </summary>
        public List<int> TemporarilyLockedPlayers { get => temporarilyLockedPlayers; set => temporarilyLockedPlayers = value; }

        //used to reset group selection
        public void SetinvolvedGroups(List<Group> groups)
        {
            // A null argument keeps the current involved groups and only rebuilds the primary
            // selection from them.
            if (groups != null)
                groupsInvolved = groups.FindAll(o=>GetObservingPlayers().Contains(o.ownerID));
            primaryGroups = new List<Group>();
            HashSet<int> players = new HashSet<int>();
            // Keeps the first group of each owner in list order. For example, [A(p1), B(p1),
            // C(p2)] gives primaries [A, C].
            foreach (var group in groupsInvolved)
            {
                if (!players.Contains(group.ownerID))
                {
                    primaryGroups.Add(group);
                    players.Add(group.ownerID);
                }
            }
        }



        public AdvListManager GetListManager()
        {
            // Created lazily on first request; the same manager is returned afterwards.
            if (listManager == null) listManager = new AdvListManager();

            return listManager;
        }

        public bool IsAdventureMatured()
        {
            return curentState != State.PreStart;
        }        

        public bool IsJoinObligatory()
        {
            return eventSource.joinIsForced;
        }

        public int GetMainPlayerID()
        {
            // Falls back to the constructor's player only when no observer is recorded.
            if (observingPlayers == null || observingPlayers.Count < 1)
                return mainPlayerID;

            return observingPlayers[0];
        }

        public List<int> GetObservingPlayers()
        {
            return observingPlayers;
        }
        /// <summary>
        /// Returns primary groups of all observing players. Fallbacks to groups of group of main player. and subsequently all
        /// </summary>
        /// <returns></returns>
        public List<Group> GetPrimaryGroups()
        {
            if (primaryGroups != null)
                return primaryGroups;
            else
            {
                if (GetMainPlayerGroup(false) != null)
                {
                    List<Group> l = new List<Group>();
                    l.Add(GetMainPlayerGroup(false));
                    return l;
                }
                else if(GetInvolvedCurentPlayerGroups()!=null && GetInvolvedCurentPlayerGroups().Count>0)
                {
                    List<Group> l = new List<Group>();
                    l.Add(GetInvolvedCurentPlayerGroups()[0]);
                    return l;
                }
                else
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// Returns a random primary group. Fallbacks to group of main player, and subsequently first group of current player
        /// </summary>
        /// <returns></returns>
        public Group GetRandomPrimaryGroup()
        {
            // Used as-is when it holds at least one group; otherwise the main group, then the main
            // player's first involved group, then null.
            if (primaryGroups != null && primaryGroups.Count > 0)
                return primaryGroups.GetRandom();
            else
            {
                // Passing true logs an error for generic events, but the group is still returned.
                if (GetMainPlayerGroup(true) != null)
                {
                    return GetMainPlayerGroup(true);
                }
                else if (GetInvolvedCurentPlayerGroups() != null && GetInvolvedCurentPlayerGroups().Count > 0)
                {
                    return GetInvolvedCurentPlayerGroups()[0];
                }
                else
                {
                    return null;
                }
            }
        }

        public List<int> GetLockedPlayers()
        {
            // Without temporary locks the caller gets the live observing list, not a copy. With
            // them, the result is a new list with observers first, and a player in both appears
            // twice.
            if (TemporarilyLockedPlayers == null)
                return observingPlayers;
            else
            {
                var a = new List<int>(observingPlayers.Count + TemporarilyLockedPlayers.Count);
                a.AddRange(observingPlayers);
                a.AddRange(TemporarilyLockedPlayers);
                return a;
            }
        }

        public List<Group> GetAllAvaliableGroups()
        {
            return groupsInvolved;
        }

        public List<Group> GetInvolvedCurentPlayerGroups()
        {
            // Filters by the constructor's mainPlayerID, not by GetMainPlayerID, so a changed
            // first observer does not affect it.
            return groupsInvolved.FindAll(o => o.ownerID == mainPlayerID);
        }

        public Group GetMainPlayerGroup(bool warn=true)
        {
            // Only logs; the stored group (possibly null) is returned regardless.
            if (warn && eventSource.typeGeneric)
                Debug.LogError("Trying to access main group in Generic event! this is incorrect, there is not main group in such events!");
            return group;
        }
        public Group GetPlayerGroup(AdvList list)
        {
            // Any missing or empty list falls back to a random primary group.
            if (list == null || list.GetList() == null || list.GetList().Count == 0) return GetRandomPrimaryGroup();
            var member = list.GetList()[0];
            // Only the first entry of the list decides the group; if its group reference resolves
            // to null, the random primary fallback is used.
            var player = list.GetItem(member).item.group.Get();
            if (player != null) return player;
            else
                return GetRandomPrimaryGroup();
        }

        public List<Group> GetAllGroupsOfCurentPlayer()
        {
            return groupsInvolved.FindAll(o => o.ownerID == mainPlayerID);
        }

        public AdvList GetList(string name, AdvNode node)
        {
            // Lookup order is the node's own lists, then lists flagged global in any other node,
            // then lists saved by earlier nodes.
            if (node==null || string.IsNullOrEmpty(name)) return null;



            //check if node;
            if(temporalNodeLists.ContainsKey(node))
            {
                var x = temporalNodeLists[node];
                if(x!=null)
                {
                    if(x.ContainsKey(name))
                    {
                        return x[name];
                    }
                }
            }
            //if not, try looking for saved or global variables in other nodes
            foreach (var item in temporalNodeLists)
            {
                if(item.Key!=node)
                {
                    var x = item.Value;
                    if (x != null)
                    {
                        if (x.ContainsKey(name))
                        {
                            var l = x[name];
                            // Lists of other nodes are visible only when global; a non-global list
                            // with that name is skipped and the search goes on.
                            if (l.globalList) return l;//return item is it is a golal list
                        }
                    }
                }
            }
            //if not, try looking for global or saved variable
            if(savedLists.ContainsKey(name))
            {
                return savedLists[name];
            }

            return null;
        }

        public FInt GetEventSourcePower()
        {
            return eventSourcePower;
        }

        public Group GetEventSourceGroup()
        {
            return eventSourceGroup;
        }

        /// <summary>
        /// The node is recorded as visited before the early return, so nodes without lists are
        /// still marked.
        /// </summary>
        public void AdvanceDataToNode(AdvNode n)
        {
            //store node as visited
            GameInstance.Get().adventreHistory.MarkAsVisited(eventSource, n.ID);

            //get current data for source node
            if (!temporalNodeLists.ContainsKey(n)) return;

            //set datas lists as saved
            foreach (var item in temporalNodeLists[n])
            {
                // A saved list with the same name is overwritten by this node's list.
                savedLists[item.Key] = item.Value;
            }

            //remove node data from temporary node
            temporalNodeLists.Clear();


        }

        public void AddUncollectedAdventureChange(AdventureEventDataChange ac)
        {
            if (ac != null)
            {
                // The change container is created on the first non-null change; null changes are
                // ignored.
                if (uncollectedChanges == null) uncollectedChanges = new AdventureNodeChanges();
                uncollectedChanges.AddChange(ac);
            }
        }

        /// <summary>
        /// A null collection adds nothing; each element goes through the same null check one by
        /// one.
        /// </summary>
        public void Add(List<AdventureEventDataChange> acs)
        {
            if (acs != null)
            {
                foreach (var item in acs)
                {
                    AddUncollectedAdventureChange(item);
                }
            }
        }

        public Vector3i GetPosition()
        {
            return position;
        }

        public AdvEvent GetEvent()
        {
            return eventSource;
        }

        public void SetEvent(AdvEvent e)
        {
            eventSource = e;
        }

        /// <summary>
        /// Per-node lists keyed by list name; AdvanceDataToNode empties the whole dictionary, not
        /// only the advanced node's entry.
        /// </summary>
        public Dictionary<AdvNode, Dictionary<string, AdvList>> temporalNodeLists=new Dictionary<AdvNode, Dictionary<string, AdvList>>();

        /// <summary>
        /// Lists kept across node transitions, keyed by name; the last node to save a name wins.
        /// </summary>
        public Dictionary<string, AdvList> savedLists=new Dictionary<string, AdvList>();

        int mainPlayerID;

        Group group;

        Group eventSourceGroup;

        Vector3i position;

        /// <summary>
        /// Set in the constructor (empty when there is no main group) and narrowed by
        /// SetinvolvedGroups.
        /// </summary>
        List<Group> groupsInvolved;
        List<Group> curentPlayerAllGroups;
        /// <summary>
        /// One group per owner, built by SetinvolvedGroups.
        /// </summary>
        List<Group> primaryGroups;

        /// <summary>
        /// The first entry is treated as the main player by GetMainPlayerID.
        /// </summary>
        List<int> observingPlayers = new List<int>();//change for multiple players, now only one
        List<int> temporarilyLockedPlayers = new List<int>();

        /// <summary>
        /// Left at its default when the constructor gets no source group.
        /// </summary>
        FInt eventSourcePower;

        /// <summary>
        /// Public so the collected changes can be read and replaced from outside.
        /// </summary>
        public AdventureNodeChanges uncollectedChanges;

        AdvListManager listManager;

        bool linkNearGroups;



        /// <summary>
        /// IsAdventureMatured reports true as soon as this leaves PreStart.
        /// </summary>
        State curentState = State.PreStart;
        

    }


}
