/*
 * Handles a client request by building a domination-victory message, initialized with false, and
 * sending it back only to the requesting player as a server answer.
 */
using PrinoVio;
using Thea2.Server;
using Thea2.Client;
using ProtoBuf;

namespace Thea2.Common
{
    [ProtoContract]
    public class NOCSGetDominationResult : NOrder
    {
        public NOCSGetDominationResult() { }

        public override void Activate(NONetworkOrder source)
        {
            base.Activate(source);

            NODominationVictory victory = new NODominationVictory();
            victory.Initialize(false);
            PhotonManager.SendToPlayer(victory, source.sender, PhotonManager.EPhotonMessageID.ServerAnswer);
        }
    }
}
