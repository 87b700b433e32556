/*
 * Answers a loyalty request with the current base value of every loyalty tag. It selects every
 * database tag that lists LoyaltyType among its tag types. Each selected tag is paired with its
 * base value from the game's shared attributes, and the pairs go back to the sender as a server
 * answer.
 */
using PrinoVio;
using System;
using System.Collections.Generic;
using Thea2.Server;
using Thea2.Client;
using ProtoBuf;


namespace Thea2.Common
{
    [ProtoContract]
    public class NOCSRequestLoyalty : NOrder
    {
        public NOCSRequestLoyalty() { }

        public override void Activate(NONetworkOrder source)
        {
            base.Activate(source);

            NOLoyaltyStatus message = new NOLoyaltyStatus();

            List<DBDef.Tag> loyaltyList = Globals.GetTypeFromDB<DBDef.Tag>().FindAll(
                delegate (DBDef.Tag o)
                {
                    // FindIndex returns -1 when no entry matches, so a tag passes if LoyaltyType
                    // appears anywhere in its tagTypes.
                    return Array.FindIndex(o.tagTypes, delegate (DBDef.ETagType t) { return t == DBDef.ETagType.LoyaltyType; }) != -1;
                }
            );

            // The list is sized up front to the number of matching tags, one pair per tag.
            message.loyalty = new List<Multitype<DBReference<DBDef.Tag>, FInt>>(loyaltyList.Count);
            foreach (DBDef.Tag loyaltyTag in loyaltyList)
            {
                FInt loyalty = GameInstance.Get().sharedAttributes.GetBase(loyaltyTag);
                message.loyalty.Add(new Multitype<DBReference<DBDef.Tag>, FInt >((DBReference<DBDef.Tag>)loyaltyTag, loyalty));
            }

            PhotonManager.SendToPlayer(message, source.sender, PhotonManager.EPhotonMessageID.ServerAnswer);
        }
    }
}
