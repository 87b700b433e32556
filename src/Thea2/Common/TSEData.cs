/*
 * Wraps any NetType as an event payload and opts it into delta transport. StripForDelta and
 * RepairFromDelta pass the payload and a clone of the previous message's payload to the NetType
 * delta routines. They do nothing when there is no previous TSEData payload. CloneTSEData
 * deep-copies the payload and copies the event header fields.
 */
using ProtoBuf;

namespace Thea2.Common
{
   [ProtoBuf.ProtoContractAttribute]
	public class TSEData : TSEvent
	{
		[ProtoBuf.ProtoMemberAttribute(1)]
		public NetType data;

		public TSEData()
		{
		}

		public TSEData(TSEvent.Events eventName, NetType data) : base(eventName)
		{
			this.data = data;
		}

		public override bool SupportDelta()
		{
			return true;
		}

		public override string ToString()
		{
            return "TSEData : "+name +". "+ (data == null ? "null" : data.ToString());
		}

		public override NetworkBase StripForDelta(NetworkBase previous)
		{
			if (previous == null || !(previous is TSEData) || (previous as TSEData).data == null)
			{
				return this;
			}
            // The previous data is cloned because stripping and repair alter their arguments; a
            // null previous data leaves the message whole.
            data = NetType.StripForDelta(data, (previous as TSEData).data.Clone());
            return this;
        }

		public override void RepairFromDelta(NetworkBase previous)
		{
			if (previous == null || !(previous is TSEData) || (previous as TSEData).data == null)
			{
				return;
			}

            // Repair must see the same previous message the sender stripped against, or the merged
            // payload will not match the sender's.
            data = NetType.RepairFromDelta(data, (previous as TSEData).data.Clone());
        }

        public TSEData CloneTSEData() {
		    var result = new TSEData();

            if(data!=null)
                result.data = data.Clone();

		    result.name = name;
		    result.cardGameID = cardGameID;
		    result.keyID = keyID;
		    result.sender = sender;
		    result.messageID = messageID;
		    result.useDelta = useDelta;
		    return result;
        }
	}
}
