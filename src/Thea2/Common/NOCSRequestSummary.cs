/*
 * Answers a summary request by sending the requesting player an end-game message initialized with
 * true, as a server answer.
 */
using PrinoVio;
using Thea2.Server;
using ProtoBuf;

namespace Thea2.Common
{
    [ProtoContract]
    public class NOCSRequestSummary : NOrder
    {
        public NOCSRequestSummary() { }

        public override void Activate(NONetworkOrder source)
        {
            base.Activate(source);

            NOEndGame endGame = new NOEndGame();
            endGame.Initialize(true);
            PhotonManager.SendToPlayer(endGame, source.sender, PhotonManager.EPhotonMessageID.ServerAnswer);
        }
    }
}
