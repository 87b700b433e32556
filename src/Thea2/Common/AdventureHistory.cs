/*
 * Records two kinds of adventure progress: which optional nodes have been clicked, and a per-tag
 * log of finished adventures. A visited node is stored as a hash built from the module's unique
 * ID, the event's uniqueID and the node index. MarkAsVisited and IsVisited build that hash the
 * same way, so changing one means changing the other. RecordEvent finds or creates the AHStory for
 * a tag through GetStoryOrNew, appends an AHAdventure to it and then sends a new logbook message
 * to all players. Both collections are created on first use, so either may still be null.
 */
using DBDef;
using System;
using System.Collections.Generic;
using Thea2.General;
using Thea2.Server;
using UnityEngine;
using Group = Thea2.Server.Group;

namespace Thea2.Common
{
    [ProtoBuf.ProtoContract]
    public class AdventureHistory
    {
        [ProtoBuf.ProtoMember(1)]
        public HashSet<MHHash> visitedNodes;
        [ProtoBuf.ProtoMember(2)]
        public List<AHStory> stories = null;

        /// <summary>
        /// Markes a node as visited, and saves the hash. A quick method to check if a node has been visited at some point
        /// </summary>
        /// <param name="ev">AdvEvent as base</param>
        /// <param name="nodeIndex">Node index of the optional interaction that has been clicked on</param>
        public void MarkAsVisited(AdvEvent ev, int nodeIndex)
        {
            // The module ID, event uniqueID and node index are folded in that order, and IsVisited
            // must build the hash the same way or its lookups miss.
            MHHash ev_nodeIndex_hash = new MHHash(ev.module.GetUniqueID());
            ev_nodeIndex_hash += ev.uniqueID;
            ev_nodeIndex_hash += nodeIndex;

            if (this.visitedNodes == null)
            {
                this.visitedNodes = new HashSet<MHHash>();
            }

            // Marking the same node twice leaves the set unchanged, because duplicates are ignored
            // by the HashSet.
            this.visitedNodes.Add(ev_nodeIndex_hash);
        }

        public void RecordEvent(Tag t, NOAdventureStatus status, NodeAdventureEnd endNode)
        {
            if (t == null)
                return;

            // An end node without a logbook name is not recorded at all, and no logbook update is
            // sent for it.
            if (string.IsNullOrEmpty(endNode.logBookName))
                return;

            List<int> players = null;
            // Owners are gathered in a set, so two groups belonging to one player give a single
            // follower ID. When involvedPlayerGroups is null, players stays null.
            if (status.involvedPlayerGroups != null)
            {
                HashSet<int> playerIDs = new HashSet<int>();
                foreach (var i in status.involvedPlayerGroups)
                {
                    Group g = EntityManager.Get<Group>(i, true);
                    playerIDs.Add(g.ownerID);
                }
                players = new List<int>(playerIDs);
            }

            // The player list is used only when a new story is created; an existing story keeps
            // its current followers.
            AHStory currentStory = this.GetStoryOrNew(t, players);

            AHAdventure currentAdventure = new AHAdventure();
            currentStory.adventures.Add(currentAdventure);
            // This reflects only the latest end node, so a later non-final adventure under the
            // same tag sets the flag back to false.
            currentStory.storyFinished = endNode.endOfQuest;

            if (endNode.endOfQuest)
            {
                // Ending the quest clears the followers, so IsCurentPlayerFollower returns false
                // for every player afterwards.
                currentStory.playersFollowing = null;
            }

            currentAdventure.module = status.moduleName;
            currentAdventure.topic = endNode.logBookName;
            currentAdventure.info = endNode.logBookDescription;
            // The broadcast is sent only after the new adventure entry has been filled in.
            NOLogbookData logbook = new NOLogbookData();
            logbook.Initialize();
            PhotonManager.SendToAllPlayers(logbook);
        }

        public List<AHStory> GetStories()
        {
            if (this.stories == null)
            {
                this.stories = new List<AHStory>();
            }

            return this.stories;
        }

        public AHStory GetStoryOrNew(Tag t, List<int> playersToFollow)
        {
            // This is a linear search over the stories; the first story whose referenced tag
            // equals t is used.
            AHStory story = this.GetStories().Find(delegate (AHStory o)
            {
                return o.identifier.Get() == t;
            });
            if (story == null)
            {
                story = AHStory.GetNew(t, playersToFollow);
                this.GetStories().Add(story);
            }
            return story;
        }

        public AHStory GetStory(Tag t)
        {
            return this.GetStories().Find(delegate (AHStory o)
            {
                return o.identifier.Get() == t;
            });
        }

        /// <summary>
        /// Verifies whether of not the node has already been interacted with
        /// </summary>
        /// <param name="ev">AdvEvent as base</param>
        /// <param name="nodeIndex">Node index of the node to query</param>
        /// <returns>True if node already has been activated, otherwise returns false</returns>
        public bool IsVisited(AdvEvent ev, int nodeIndex)
        {
            MHHash ev_nodeIndex_hash = new MHHash(ev.module.GetUniqueID());
            ev_nodeIndex_hash += ev.uniqueID;
            ev_nodeIndex_hash += nodeIndex;

            // Unlike GetTotalVisitedNodes, this creates the empty set when it is missing, so a
            // query before any visit returns false.
            if (visitedNodes == null)
            {
                visitedNodes = new HashSet<MHHash>();
            }

            return visitedNodes.Contains(ev_nodeIndex_hash);
        }

        public int GetTotalVisitedNodes()
        {
            if (this.visitedNodes == null)
            {
                return 0;
            }
            return this.visitedNodes.Count;
        }
    }

    [ProtoBuf.ProtoContract]
    public class AHStory
    {
        [ProtoBuf.ProtoMember(1)]
        public bool storyFinished = false;
        [ProtoBuf.ProtoMember(2)]
        public int changeIndex = 0;
        [ProtoBuf.ProtoMember(3)]
        public List<int> playersFollowing = null; // Player IDs {int}

        [ProtoBuf.ProtoMember(11)]
        public DBReference<Tag> identifier;
        [ProtoBuf.ProtoMember(12)]
        public List<AHAdventure> adventures = null;

        public static AHStory GetNew(Tag t, List<int> playersToFollow)
        {
            return new AHStory()
            {
                storyFinished = false,
                changeIndex = 1,
                identifier = t, // The identifier of the quest
                adventures = new List<AHAdventure>(),
                playersFollowing = playersToFollow
            };
        }

        public bool IsCurentPlayerFollower()
        {
            if (this.playersFollowing == null)
            {
                return false;
            }
            // The check uses the local player's ID, so the result depends on which client
            // evaluates it.
            return this.playersFollowing.Contains(RootNetworkManager.GetMyPlayerID());
        }
    }

    [ProtoBuf.ProtoContract]
    public class AHAdventure
    {
        [ProtoBuf.ProtoMember(1)]
        public string module;
        [ProtoBuf.ProtoMember(11)]
        public string topic;//identifier
        [ProtoBuf.ProtoMember(12)]
        public string info;
    }
}
