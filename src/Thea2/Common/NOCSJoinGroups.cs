using ProtoBuf;
using System.Collections.Generic;
using PrinoVio;
using Thea2.Client;
using Thea2.Server;
using Thea2.Common;

namespace Thea2.Common
{
    /// <summary>
    /// Merges group1 into group2 for the sending player. Any failed check ignores the order
    /// silently, with no reply.
    /// </summary>
    [ProtoContract]
    public class NOCSJoinGroups : NOrder
    {

        [ProtoMember(1)]
        public int group1;

        [ProtoMember(2)]
        public int group2;

        public NOCSJoinGroups() { }

        public override void Activate(NONetworkOrder source)
        {
            
            base.Activate(source);

            Group g1 = EntityManager.Get<Group>(group1, true);
            Group g2 = EntityManager.Get<Group>(group2, true);

            if (g1 == null || g2 == null)
                return;

            //both groups must have the same owner
            if (g1.ownerID != g2.ownerID)
                return;

            //check command person
            // A command men    that issues a SCS request must be the owner of the Group
            if (source.sender != g1.ownerID)
                return;

			 //groups must be at the same position already.
           if (g1.position != g2.position)
                return;
			
            // A settlement or camping group must be the receiver that survives. If g1 is one, the
            // roles swap.
            if (g1.settlement || g1.camping)
            {
                //the second group 2 must be the one which is a camping or a settlement site.
                Group temp = g1;
                g1 = g2;
                g2 = temp;
            }

            //move characters
            if (g1.characters != null)
            {
                // The loop runs over a copy, so it does not depend on g1.characters staying
                // unchanged while characters are added to g2.
                List<EntityReference<Character>> tempC = new List<EntityReference<Character>>(g1.characters);

                foreach(EntityReference<Character> c in tempC)
                {
                    g2.AddCharacter(c,true);
                }
                
             }


            //move items
            if (g1.items != null)
            {
                List<CountEntityBase> tempItems = new List<CountEntityBase>(g1.items);

                foreach (CountEntityBase i in tempItems)
                {
                    g2.AddItem(i);
                }
            }

            NOGroupDetails groupdetails = new NOGroupDetails();

            // Clients are told to drop g1 before it is destroyed on the server. The updated g2
            // then goes only to the sender.
            groupdetails.RemoveGroup(g1);

            //we do it as quietly as possible
            PhotonManager.SendToAllPlayers(groupdetails);


            g1.Destroy();

            groupdetails = new NOGroupDetails();

            groupdetails.From(g2);

            //send back the changed Group to the player making the order, ground details includes all moved units
            PhotonManager.SendToPlayer(groupdetails,source.sender);
            
        }
    }
}
