/*
 * Updates the trade screen on the client after the base activation: a null status closes the
 * TradeCoop screen if it is open, otherwise the screen is fetched or opened and loaded from this
 * order. In both cases the HUD's trade invitation is closed.
 */
using ProtoBuf;
using PrinoVio;
using Thea2.Server;
using Thea2.General;

namespace Thea2.Common
{
    [ProtoContract]
    public class NOTradeUpdate : NOrder
    {
        [ProtoMember(1)]
        public TradeCoopMaster tradeStatus;

        public override void Activate(NONetworkOrder source)
        {
            base.Activate(source);
            if( tradeStatus == null ) {
                var screen = Client.UIManager.GetScreenByEnum<Client.TradeCoop>(Client.UIManager.Screen.TradeCoop);
                if( screen != null )
                {
                    Client.UIManager.Close(screen);
                }
            }
            else
            {
                var tc = Client.UIManager.GetOrOpen<Client.TradeCoop>(Client.UIManager.Layer.Standard);
                tc.LoadData(this);
            }            
            Client.HUD.Get().CloseTradeInvitation();
        }
    }
}
