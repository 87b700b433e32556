/*
 * Protobuf messages for event invitations. The master message carries an invite, forbid or
 * finished notice, and the slave message carries an accept flag. Both are tagged by module name,
 * advIndex, identifierID and target player. Neither overrides Activate here.
 */
using ProtoBuf;
using Thea2.Server;
using UnityEngine;

namespace Thea2.Common
{
    [ProtoContract]
    public class NOCSEventInvitationMaster : NOrder
    {
        /// <summary>
        /// Serialized by its numeric value, so reordering members changes what peers decode.
        /// </summary>
        public enum MessageType
        {
            Invite,
            Forbid,
            Finished
        }

        [ProtoMember(1)]
        public string moduleName;
        [ProtoMember(2)]
        public int advIndex;
        [ProtoMember(3)]
        public int identifierID;
        [ProtoMember(4)]
        public MessageType message;
        [ProtoMember(5)]
        public int targetPlayerID;

        public NOCSEventInvitationMaster()
            : base()
        {
        }
    }

    [ProtoContract]
    public class NOCSEventInvitationSlave : NOrder
    {

        [ProtoMember(1)]
        public string moduleName;
        [ProtoMember(2)]
        public int advIndex;
        [ProtoMember(3)]
        public int identifierID;
        [ProtoMember(4)]
        public bool accept;
        [ProtoMember(5)]
        public int targetPlayerID;

        public NOCSEventInvitationSlave()
            : base()
        {
        }
    }
}
