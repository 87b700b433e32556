/*
 * Routes one incoming network message. Orders activate their own data payload. Turn-state events
 * either start a card game or are passed on to the card-game connector.
 */
namespace Thea2.Client {
using Common;
using UnityEngine;


/// <summary>
/// Handles messages from socket
/// </summary>
public class ClientMessageProcessor {

    public ClientMessageProcessor() {

    }

    /// <summary>
    /// Returns whether this object processed the message.
    /// </summary>
    /// <returns></returns>
    public bool HandleMessages(NetworkBase ns) {

        // Orders are processed here but still fall through to return false; only events return
        // true.
        if(ns is NONetworkOrder) {
            ProcessOrder(ns as NONetworkOrder);
        }
        else if(ns is TSEvent) {
            var tse = ns as TSEvent;

            if(tse.name == TSEvent.Events.IniStart) {
                FSMClientCardGameConnector.StartCardGame(tse.cardGameID);
            }
            else {
                FSMClientCardGameConnector.HandleEvent(ns);
            }

            return true;
        }

        return false;
    }


    public void ProcessOrder(NONetworkOrder no) {

        if(no.data != null) {
            no.data.Activate(no);
        }
    }

}
}
