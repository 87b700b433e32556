/*
 * Handles a client request for traits. It answers the sender with a message whose trait list is
 * the sender's selected perks from their god settings. Before sending, it logs whether that list
 * is null and, if it is not, how many entries it has.
 */
using PrinoVio;
using Thea2.Server;
using Thea2.Client;
using ProtoBuf;
using System;


namespace Thea2.Common
{
    [ProtoContract]
    public class NOCSGetTraits : NOrder
    {
        public NOCSGetTraits() { }

        public override void Activate(NONetworkOrder source)
        {
            base.Activate(source);

            NOTraits traitsList = new NOTraits();
            SPlayer player = GameInstance.Get().GetPlayer(source.sender);
            traitsList.traits = player.playerGodSettings.selectedPerks;
            UnityEngine.Debug.Log("NOCSGetTraits traits null " + (traitsList.traits == null));
            if (traitsList.traits != null)
            {
                UnityEngine.Debug.Log("NOCSGetTraits traits count " + traitsList.traits.Count);
            }
            PhotonManager.SendToPlayer(traitsList, source.sender, PhotonManager.EPhotonMessageID.ServerAnswer);
        }
    }
}
