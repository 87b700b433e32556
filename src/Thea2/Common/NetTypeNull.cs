/*
 * Represents an absent network value that always reports itself null-or-empty and equals only
 * another NetTypeNull.
 */
namespace Thea2.Common
{
    [ProtoBuf.ProtoContract]
    public class NetTypeNull : NetType
    {
        [ProtoBuf.ProtoMember(1)]
        public bool emptyField = false;

        public NetTypeNull()
        {
        }

        public override bool IsNullOrEmpty()
        {
            return true;
        }

        public override bool ValueEqual<T>(T type)
        {
            return type is NetTypeNull;
        }
    }
}
