/*
 * Handles a network order to move a group one hex across a land/water boundary. Activate checks
 * that the sender owns the group and that the target cell is adjacent, then moves the group,
 * zeroes its movement points and sends the move and a rebuilt visible-group list to all players.
 */
using ProtoBuf;
using System.Collections.Generic;
using PrinoVio;
using Thea2.Client;
using Thea2.Server;
using Thea2.Common;

namespace Thea2.Common
{
    [ProtoContract]
    public class NOCSEmbarkRequest : NOrder
    {
        /// <summary>
        /// ProtoMember numbers are wire tags, so renumbering breaks messages exchanged with peers.
        /// </summary>
        [ProtoMember(1)]
        public int group;

        [ProtoMember(2)]
        public Vector3i position;        

        public NOCSEmbarkRequest() { }

        public override void Activate(NONetworkOrder source)
        {
            base.Activate(source);
            
            Group g = EntityManager.Get<Group>(group, true);

            // Only the owner embarks his group, and only onto a cell beside it, where the client
            // marks embarking.
            if (g == null || g.ownerID != source.sender || HexCoordinates.HexDistance(g.position, position) != 1)
                return;

            // Only a land/water change moves the group; land-to-land or water-to-water requests do
            // nothing.
            if (World.IsLand(g.position) != World.IsLand(position))
            {
                //we need to move it here.
                List<Vector3i> visited = new List<Vector3i>();

                visited.Add(g.position);
                visited.Add(position);

                g.position = position;
                // Both counters are zeroed, so the NOMove below always sends 0.
                g.mp = FInt.ZERO;
                g.currentMp = FInt.ZERO;

                //communicate the changes with everyone.
                PhotonManager.SendToAllPlayers(new NOMove { group = g.ID, path = visited, newMPCount = (sbyte)g.currentMp.ToInt() });

                List<ClientGroup> grupepaki = GameInstance.Get().GetVisibleGroups();
                NOVisibleMapGroups nogroups = new NOVisibleMapGroups();
                nogroups.AddGroups(grupepaki);                
                PhotonManager.SendToAllPlayers(nogroups);


             }
        }

    }
}
