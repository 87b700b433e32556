/*
 * Defines two serializable adventure-invitation orders. NOAdventureInvitation carries one
 * invitation: a module name, an adventure index, an identifier, whether it may be ignored, an
 * invite flag and its source. NOAdventureInvitationMaster carries the same adventure fields plus a
 * players list whose entries pair two integers with an InvStatus.
 */
using ProtoBuf;
using PrinoVio;
using Thea2.General;
using Thea2.Server;
using System.Collections.Generic;

namespace Thea2.Common
{
	[ProtoContract]
	public class NOAdventureInvitation : NOrder
	{
		[ProtoMember(1)]
		public string moduleName;
		[ProtoMember(2)]
		public int advIndex;
		[ProtoMember(3)]
		public int identifierID;
		[ProtoMember(4)]
		public bool canIgnore;
		[ProtoMember(5)]
		public bool invite;
        [ProtoMember(6)]
		public int invitationSource;
	}

	[ProtoContract]
	public class NOAdventureInvitationMaster : NOrder
	{
        public enum InvStatus
        {
            NotInvited,
            Invited,
            Confirmed,
            Refused,
            MAX
        }

		[ProtoMember(1)]
		public string moduleName;
		[ProtoMember(2)]
		public int advIndex;
		[ProtoMember(3)]
		public int identifierID;
		[ProtoMember(4)]
		public bool canIgnore;
        [ProtoMember(5)]
        public List<PrinoVio.Multitype<int, int, InvStatus>> players;
	}	
}
