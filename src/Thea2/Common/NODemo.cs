/*
 * Defines an order that, on activation, opens the EndDemo screen on the popup layer; the stage
 * field is not read there.
 */
using ProtoBuf;
using PrinoVio;
using Thea2.Server;
using Thea2.General;
using Thea2.Client;

namespace Thea2.Common
{ 
    [ProtoContract]
    public class NODemo : NOrder
    {
        [ProtoMember(1)]
        public ServerDemoManager.Stage stage;

        public override void Activate(NONetworkOrder source)
        {
            UIManager.Open<EndDemo>(UIManager.Layer.Popup);
        }
    }
}
