/*
 * Carries a fight outcome: whether it was resolved manually, a list of integer pairs for the
 * changes, and a flag for the winning side.
 */
namespace Thea2.Common
{
    using System.Collections.Generic;
    using ProtoBuf;
    using PrinoVio;
    using Thea2.Server;

    //from client to server notify
    [ProtoContract]
    public class NOCSFightInfoResponse : NOrder
    {
        [ProtoMember(1)]
        public bool manualResolve = false;
        [ProtoMember(2)]
        public List<Multitype<int, int>> changes;
        [ProtoMember(3)]
        public bool winSide;
        public NOCSFightInfoResponse() { }
    }
}
