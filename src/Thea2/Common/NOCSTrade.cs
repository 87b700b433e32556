/*
 * Trade orders between two groups. A request or cancel is checked here on the server, an answer
 * starts a trade through TradeCoopMaster.InitializeNew, and in-trade updates go to
 * TradeCoopMaster.Update. Request and Cancel both build an NOTradeRequest with the same position
 * and group IDs. They check that both groups exist and share a position, then notify both owners.
 * A failed check answers only the sender, with Cancelled.
 */
using System.Collections.Generic;
using ProtoBuf;
using Thea2.Server;
using UnityEngine;
using PrinoVio;

namespace Thea2.Common
{
    [ProtoContract]
    public class NOCSTradeRequest : NOrder
    {
        public enum Status
        {
            Request,
            Cancel
        }

        [ProtoMember(1)]
        public Vector3i tradePosition;
        [ProtoMember(2)]
        public int tradeGroup;
        [ProtoMember(3)]
        public int tradeTargetGroup;
        [ProtoMember(4)]
        public Status status;

        public NOCSTradeRequest()
        {
        }

        public override void Activate(NONetworkOrder source)
        {
            base.Activate(source);
            NOTradeRequest req = new NOTradeRequest();
            req.tradePosition = tradePosition;
            req.tradeGroup = tradeGroup;
            req.tradeTargetGroup = tradeTargetGroup;
            if (status == Status.Request)
            {
                Group g = EntityManager.Get<Group>(tradeGroup, true);
                Group g2 = EntityManager.Get<Group>(tradeTargetGroup, true);
                // Both groups must stand on the same map position; a target group one tile away
                // fails the check.
                if (g == null || g2 == null || g.position != g2.position)
                {
                    req.status = NOTradeRequest.Status.Cancelled;//Cancel because request was corrupted
                    PhotonManager.SendToPlayer(req, source.sender, PhotonManager.EPhotonMessageID.ServerAnswer);
                }
                else
                {
                    req.status = NOTradeRequest.Status.Request_Waiting;
                    // Goes to both owners, so the initiator also receives Request_Waiting.
                    PhotonManager.SendToPlayers(req, new List<int> { g.ownerID, g2.ownerID }, PhotonManager.EPhotonMessageID.ServerAnswer);
                }
            }
            else if (status == Status.Cancel)
            {
                Group g = EntityManager.Get<Group>(tradeGroup, true);
                Group g2 = EntityManager.Get<Group>(tradeTargetGroup, true);
                if (g == null || g2 == null || g.position != g2.position)
                {
                    req.status = NOTradeRequest.Status.Cancelled;//Cancel because request was corrupted
                    PhotonManager.SendToPlayer(req, source.sender, PhotonManager.EPhotonMessageID.ServerAnswer);
                }
                else
                {
                    // A valid cancel sends the same Cancelled status as a failed check, but to
                    // both owners instead of only the sender.
                    req.status = NOTradeRequest.Status.Cancelled;
                    PhotonManager.SendToPlayers(req, new List<int> { g.ownerID, g2.ownerID }, PhotonManager.EPhotonMessageID.ServerAnswer);
                }
            }

        }
    }

    [ProtoContract]
    public class NOCSTradeAnswer : NOrder
    {
        public enum Answer
        {
            Join,
            Refuse
        }

        [ProtoMember(1)]
        public Vector3i tradePosition;
        [ProtoMember(2)]
        public int tradeGroup;
        [ProtoMember(3)]
        public int tradeTargetGroup;
        [ProtoMember(4)]
        public Answer answer;

        public NOCSTradeAnswer()
        {
        }

        public override void Activate(NONetworkOrder source)
        {
            base.Activate(source);
            // Everything after the base call happens inside TradeCoopMaster.
            TradeCoopMaster.InitializeNew(this);
        }
    }

    [ProtoContract]
    public class NOCSTradeUpdate : NOrder
    {
        public enum Finish
        {
            None,
            Confirm,
            Cancel
        }

        [ProtoMember(1)]
        public int player1;
        [ProtoMember(2)]
        public int player2;
        [ProtoMember(3)]
        public int sourceGroup;
        [ProtoMember(4)]
        public int tradeItem;
        [ProtoMember(5)]
        public int tradeCount; //item's group && item ID are used to refer to item
        [ProtoMember(6)]
        public Finish finish;

        public NOCSTradeUpdate()
        {
        }

        public override void Activate(NONetworkOrder source)
        {
            base.Activate(source);
            // source is passed along with the order, so Update also receives the sender.
            TradeCoopMaster.Update(this, source);
        }
    }

}
