/*
 * Serializable record of one card action, holding the acting card's ID, the skill used and the
 * target IDs under protobuf tags 1 to 3.
 */
using ProtoBuf;


namespace Thea2.Common
{
    [ProtoContract]
    public class NetCardAction : NetTypeAdvanced
    {
        [ProtoMember(1)]
        public int sourceCardID;
        [ProtoMember(2)]
        public int skillID;
        [ProtoMember(3)]
        public NetListInt targets;

        public NetCardAction()
        {

        }
    }
}
