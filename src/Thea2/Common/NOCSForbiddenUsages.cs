/*
 * Replaces a group's forbidden-usage settings with the object the client sent; an ID that does not
 * resolve to a Group is ignored without error.
 */
using ProtoBuf;
using Thea2.Server;
using UnityEngine;

namespace Thea2.Common
{
    [ProtoContract]
    public class NOCSForbiddenUsages : NOrder
    {
        [ProtoMember(1)]
        public int groupID;

        [ProtoMember(2)]
        public NetForbiddenUsages forbidden;

        public NOCSForbiddenUsages()
            : base()
        {
        }

        public override void Activate(NONetworkOrder source)
        {
            Group g = EntityManager.Get(groupID, true) as Group;
            if (g != null)
            {
                g.forbidden = forbidden;
            }
        }
    }
}
