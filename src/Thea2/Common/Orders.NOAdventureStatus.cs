/*
 * Carries the state of one adventure event to the client: the event and module it belongs to, the
 * current node and the options offered there, the nodes visited, the rewards and the node changes.
 * On activation it is stored in the core game's list of waiting adventures, replacing any earlier
 * status with the same identifierID. The core game is then asked to open an adventure.
 */
namespace Thea2.Common
{
    using ProtoBuf;
    using System.Collections.Generic;
    using PrinoVio;
    using Thea2.Client;
    using Thea2.Server;

    [ProtoContract]
    public class NOAdventureStatus : NOrder
    {
        /// <summary>
        /// Key that matches later updates of the same event to this one in the waiting list; it
        /// defaults to -1.
        /// </summary>
        [ProtoMember(1)]
        public int identifierID = -1; // EventId
        [ProtoMember(2)]
        public string moduleName;
        [ProtoMember(3)]
        public int advIndex;    // this advID

        [ProtoMember(4)]
        public int nodeIndex;    // Current node

        [ProtoMember(5)]
        public int mainGroupID = -1;
        [ProtoMember(6)]
        public int mainPlayerID = -1;
        [ProtoMember(7)]
        public int eventOwnerID;

        [ProtoMember(10)]
        public List<int> availableOptions;  // actions available to player

        [ProtoMember(11)]
        public List<int> visitedNodes;

        [ProtoMember(12)]
        public List<int> visitedAdventuresPerNode;

        [ProtoMember(13)]
        public List<int> selectedOutputsNodes;  // Outputs selected for current node

        [ProtoMember(14)]
        public FInt grantedXP = FInt.ZERO;

        [ProtoMember(15)]
        public FInt grantedRP = FInt.ZERO;

        [ProtoMember(16)]
        public List<int> involvedPlayerGroups;

        [ProtoMember(20)]
        public List<AdventureNodeChanges> changes;

        [ProtoMember(21)]
        public List<ResearchArtifactsBase> artifactsFound;

        [ProtoMember(22)]
        public List<Multitype<DBReference<DBDef.Tag>, FInt, FInt>> loyalityChange;

        public NOAdventureStatus()
        {
        }

        public override void Activate(NONetworkOrder source)
        {
            // Updates the entry keyed on identifierID: a newer status for an event already waiting
            // replaces the older one in the same position, and an id not seen yet is appended.
            int i = FSMCoreGame.GetAdventuresWaiting().FindIndex(o => o.identifierID == this.identifierID);
            if (i == -1)
            {
                FSMCoreGame.GetAdventuresWaiting().Add(this);
            }
            else
            {
                FSMCoreGame.GetAdventuresWaiting()[i] = this;
            }
            // Runs for every status, whether it was new or replaced an older one.
            FSMCoreGame.TryToOpenAdventure();
        }
    }
}
