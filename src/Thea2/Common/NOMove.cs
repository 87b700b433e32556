/*
 * Moves a client's group along a received path. Activation looks up the group by ID, ignores
 * unknown IDs, hands the whole order to the group's Move, and for the local player's groups plays
 * a land or water movement sound.
 */
using ProtoBuf;
using UnityEngine;
using PrinoVio;
using Thea2.Server;
using System.Collections.Generic;
using Thea2.General;
using Thea2;
using Thea2.Client;

namespace Thea2.Common
{
	[ProtoContract]
	public class NOMove : NOrder
	{
		// SENT TO THE CLIENTS

		[ProtoMember(1)]
		public int group;
		[ProtoMember(2)]
		public List<Vector3i> path;
	    [ProtoMember(3)]
	    public sbyte newMPCount;

		// CLIENT SIDE ONLY

		public override void Activate ( NONetworkOrder source )
		{
			ClientGroupData clientGroup = ClientGroupData.GetFor( this.group );			

			if( clientGroup == null )
			{
				return;
			}			

			clientGroup.Get().Move(this);

			// play movement sound once on the client
			if( clientGroup.GetOwnerID() == RootNetworkManager.GetMyPlayerID() )
			{
				// The position is read after Move has run.
				if( World.IsLand(clientGroup.GetPos()) ) 
				{
				    AudioLibrary.RequestSFX("Move");
				}
				else
				{
				    AudioLibrary.RequestSFX("WaterMove");
				}
			}

			base.Activate ( source );
		}						
	}
}
