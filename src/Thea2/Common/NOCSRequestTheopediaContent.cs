/*
 * Answers a Theopedia request by sending the requesting player the game's current research
 * artifacts inside a Theopedia content message, as a server answer.
 */
using PrinoVio;
using Thea2.Server;
using ProtoBuf;

namespace Thea2.Common
{
    [ProtoContract]
    public class NOCSRequestTheopediaContent : NOrder
    {
        public NOCSRequestTheopediaContent() { }

        public override void Activate(NONetworkOrder source)
        {
            base.Activate(source);

            NOTheopediaContent theopediaContent = new NOTheopediaContent();
            theopediaContent.artifacts = GameInstance.Get().GetResearchArtifacts().artifacts;

            PhotonManager.SendToPlayer(theopediaContent, source.sender, PhotonManager.EPhotonMessageID.ServerAnswer);
        }
    }
}
