/*
 * A small value type, visible only inside this assembly, that pairs an integer message ID with its
 * NetworkBase payload.
 */
using PrinoVio;
using Thea2.Client;
using Thea2.Common;
using Thea2.Server;
using UnityEngine;

namespace Thea2.General
{
    internal struct RootDataMessage
    {
        public int messageID;
        public NetworkBase message;

        public RootDataMessage(int messageID, NetworkBase m)
        {
            this.messageID = messageID;
            this.message = m;
        }
    }
}
