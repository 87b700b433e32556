/*
 * Card-game event message that is protobuf-serializable and queued between threads by
 * TSEventSystem; subtypes tagged 151, 152, 155 and 156 add payloads. It never supports delta
 * encoding.
 */
using ProtoBuf;
using UnityEngine;

namespace Thea2.Common
{
	[ProtoContract]
	[ProtoInclude(151, typeof(TSESimpleBool))]
	[ProtoInclude(152, typeof(TSESimpleInt))]
	[ProtoInclude(155, typeof(TSEData))]
	[ProtoInclude(156, typeof(TSECastRequest))]
	public class TSEvent : NetworkBase
    {
        [ProtoMember(1)]
        public TSEvent.Events name;
        [ProtoMember(2)]
        public int cardGameID;

		public TSEvent()
        {
        }

        public TSEvent(TSEvent.Events eName)
        {
            this.name = eName;
        }

        public enum Events
        {
            None,
            Kill,
            IniStart,
            IniEnd,
            RollStart,
            RollEnd,
            PrepStart,
            BattlefieldUpdate,
            FriendlyTurnStart,
            EnemyTurnStart,
            Resolve,
            CastSkillRequest,
            EndTurnRequest,
            SkipToResolveRequest,
            SurrenderRequest,			
            TargetSelection,
            CardGameUpdateFavSkill,
            DebugCardGamePlayForPlayer
        }

        public override bool SupportDelta()
        {
            return false;
        }

        public override string GetKeyID()
        {
            // The key is only the enum name, so two events of the same kind with different
            // cardGameID values share a key.
            return this.name.ToString();
        }

        public override string ToString()
        {
            // No separator is placed between id and name, so game 3 with Kill prints as "TSEvent
            // 3Kill".
            return "TSEvent " + cardGameID.ToString() + name.ToString();
        }
    }
}
