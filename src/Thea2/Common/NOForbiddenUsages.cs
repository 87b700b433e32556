/*
 * Carries a group's forbidden-usage data: Factory builds the order from a Group, and Activate
 * copies the data onto the client record with the same group ID, if one exists.
 */
using ProtoBuf;
using UnityEngine;
using PrinoVio;
using Thea2.Server;
using Thea2;
using Thea2.Client;
using Thea2.General;

namespace Thea2.Common
{
	[ProtoContract]
	public class NOForbiddenUsages : NOrder
	{
		[ProtoMember(1)]
		public int groupID;
		[ProtoMember(2)]
		public NetForbiddenUsages forbidden;

        public static NOForbiddenUsages Factory(Group g)
        {
            NOForbiddenUsages o = new NOForbiddenUsages();
            // Creates the group's set on first use so the order never carries null; the order then
            // holds the same object the group keeps.
            if( g.forbidden == null ) {
                g.forbidden = NetForbiddenUsages.Create();
            }
            o.groupID = g.ID;
            o.forbidden = g.forbidden;
            return o;
        }

		public override void Activate(NONetworkOrder source)
		{
			ClientGroupData gdata = ClientGroupData.GetFor( this.groupID );
            if (gdata != null)
            {
				gdata.forbidden = this.forbidden;				
            }
			base.Activate (source);
		}
	}	
}
