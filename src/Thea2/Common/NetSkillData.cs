/*
 * Holds a skill's reference, level, counter and delay scaler as one synced value that is sent
 * whole or not at all. StripForDelta compares all four fields with the previous value. It returns
 * the whole object marked Replace when anything differs and null when nothing does.
 * RepairFromDelta only clears the mode, since a received object already carries every field.
 */
using System;


namespace Thea2.Common
{
    /**
        Synced value of one skill
    */
	[ProtoBuf.ProtoContractAttribute]
	public class NetSkillData : NetTypeAtomic
	{
        
        [ProtoBuf.ProtoMemberAttribute(2)]
		public string dbRef;
        [ProtoBuf.ProtoMemberAttribute(3)]
        public FInt level;
        [ProtoBuf.ProtoMemberAttribute(4)]
        public int counter;
        [ProtoBuf.ProtoMemberAttribute(5)]
        public float delayScaler;
		
        public NetSkillData()
		{
		}
        /// <summary>
        /// counter defaults to 0 and delayScaler to 1f when the caller omits them.
        /// </summary>
        public NetSkillData(string dbRef, FInt level, int counter = 0, float delayScaler = 1f)
		{
            this.dbRef = dbRef;
            this.level = level;
            this.counter = counter;
            this.delayScaler = delayScaler;
		}
        
        
		public override void RepairFromDelta<T>(T type)
		{
			Mode = Change.None;
		}

		public override T StripForDelta<T>(T type)
		{
			NetSkillData typeWithSameType = type as NetSkillData;
			// Example: if only counter went from 2 to 3, ValueEqual fails and the full object goes
			// out as Replace. If all four fields match, null tells the caller the skill is
			// unchanged.
			if (typeWithSameType == null || !ValueEqual<NetSkillData>(typeWithSameType))
			{
				Mode = Change.Replace;
				return this as T;
			}
			return null;
		}
		public override bool ValueEqual<T>(T type)
		{
			NetSkillData typeWithSameType = type as NetSkillData;
			if (typeWithSameType == null)
			{
				return false;
			}
            return
                dbRef.Equals(typeWithSameType.dbRef) &&
                level.Equals(typeWithSameType.level) &&
                counter.Equals(typeWithSameType.counter) &&
                delayScaler.Equals(typeWithSameType.delayScaler);
		}

		public override NetType Clone()
		{
			return new NetSkillData
			{
				Mode = base.Mode,
				dbRef = dbRef,
                level = level,
                counter = counter,
			    delayScaler = delayScaler,
			};
		}
		
		public override bool IsValid()
		{
			return true;
		}

		public override void Factory()
		{
		}
		
		public override bool IsNullOrEmpty()
		{
		    // A skill with no dbRef counts as empty, and NetType.ValueEqual treats an empty value
		    // as equal to null.
		    return String.IsNullOrEmpty(dbRef);
		}
    }
}
