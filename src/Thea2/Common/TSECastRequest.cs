/*
 * A protobuf event asking to cast the skill with skillID from castingPosition onto the given
 * battle slots. A null slot list stays null instead of becoming an empty NetListInt.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Thea2.Common
{
     [ProtoBuf.ProtoContractAttribute]
	public class TSECastRequest : TSEvent
	{
		[ProtoBuf.ProtoMemberAttribute(1)]
		public int skillID;
		[ProtoBuf.ProtoMemberAttribute(2)]
		public NetListInt targetBattleSlots;
		[ProtoBuf.ProtoMemberAttribute(3)]
		public int castingPosition;

		public TSECastRequest()
		{
		}

        public TSECastRequest(TSEvent.Events updateType, int skillID, int position, List<int> targetBattleSlots) : base(updateType)
		{
			this.skillID = skillID;
			castingPosition = position;
			if (targetBattleSlots != null)
			{
                this.targetBattleSlots = new NetListInt(targetBattleSlots, -1);
			}
			else
			{
				this.targetBattleSlots = null;
			}
		}
	}
}
