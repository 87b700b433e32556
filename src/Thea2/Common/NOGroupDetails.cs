/*
 * Carries one group's entity list, or its removal, and applies it to the matching ClientGroupData
 * on activation. The key combines type name and group ID, delta support is on, and assigning a
 * different list through EntityList calls MarkLivingObjectsDirty.
 */
using ProtoBuf;
using PrinoVio;
using Thea2.Server;
using Thea2.General;
using Thea2.Client;
using System.Collections.Generic;

namespace Thea2.Common
{
	[ProtoContract]
	public class NOGroupDetails : NOrder
	{
		private int group;
		private bool removed;
		private bool entityListData;
		private ClientEntityList entityList;

		[ProtoMember(1)]
		public int Group {
			get {
				return this.group;
			}
			set {
				this.group = value;
			}
		}
		[ProtoMember(2)]
		public bool Removed {
			get {
				return this.removed;
			}
			set {
				this.removed = value;
			}
		}
		[ProtoMember(3)]
		public bool EntityListData {
			get {
				return this.entityListData;
			}
			set {
				this.entityListData = value;
			}
		}
		[ProtoMember(6)]
		public ClientEntityList EntityList {
			get {
				return this.entityList;
			}
			set {				
				if( this.entityList != value )
				{					
					MarkLivingObjectsDirty();
				}
				this.entityList = value;
			}
		}
		
		public void From( Group gb )
		{
            // Owned groups get a forbidden-usage set before their entity list is taken.
            if( gb.ownerID > 0 && gb.forbidden == null )
            {
                gb.forbidden = NetForbiddenUsages.Create();
            }
			this.group = gb.ID;			
			// Goes through the property, unlike RemoveGroup, so a changed list calls
			// MarkLivingObjectsDirty.
			this.EntityList = gb.GetClientEntityList(false);
			this.EntityListData = true;
		}

		public void RemoveGroup( Group gb )
		{
			this.group = gb.ID;			
			this.removed = true;			
		}
			
		public override string GetKeyID ()
		{
			// For example group 17 gives "Thea2.Common.NOGroupDetails17".
			return this.GetType().ToString() + this.Group;
		}
		
		public override bool SupportDelta ()		
		{
			return true;
		}
		
		public override void Activate ( NONetworkOrder source )
		{
			var g = ClientGroupData.GetFor(this.Group);
			// Orders for groups the client does not know are dropped without raising the event.
			if( g != null )
			{				
				if( this.Removed==true )
				{					
					ClientGroupData.Remove(this.Group);					
				}
				else
				{					
					if( this.EntityListData == true )
					{		
						// A null list or null entities clears the group's entities; otherwise they
						// are copied into a new list.
						if( this.EntityList != null && this.EntityList.entities != null )
							g.Entities = new List<ClientEntity>(this.EntityList.entities);
						else
						{
							if( g.Entities != null )
								g.Entities.Clear();
							else
								g.Entities = new List<ClientEntity>();
						}
					}					
					g.Get().updateIteration++;	
					g.EntitiesUpToDate();
				}				
				MHEventSystem.TriggerEvent( this, g );
			}			
		}
	}	
}
