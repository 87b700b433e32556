/*
 * Sends a group's task list and worker limits to clients. On activation the client record for that
 * group, if any, takes the received task list by reference and an event is raised; assigning a
 * different list through GroupTasks calls MarkLivingObjectsDirty.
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
	public class NOGroupTasks : NOrder
	{
		private int group;
		private List<GroupTask> groupTasks;
		[ProtoMember(2)]
		public FInt maxGatheringWorkersPerTask;
		[ProtoMember(3)]
		public FInt maxCraftingWorkersPerTask;
		[ProtoMember(4)]
		public FInt maxResearchWorkersPerTask;
		[ProtoMember(5)]
		public FInt maxRitualsWorkersPerTask;

		[ProtoMember(1)]
		public int Group 
		{
			get {
				return this.group;
			}
			set {
				this.group = value;
			}
		}
		[ProtoMember(6)]
		public List<GroupTask> GroupTasks 
		{
			get {
				return this.groupTasks;
			}
			set {				
				if( this.groupTasks != value )
				{					
					MarkLivingObjectsDirty();
				}
				this.groupTasks = value;
			}
		}

		public override void Activate ( NONetworkOrder source )
		{
			var g = ClientGroupData.GetFor(this.Group);
			// Unknown group IDs are ignored without an event.
			if( g != null )
			{
				g.tasks = GroupTasks;
				MHEventSystem.TriggerEvent( this, g );
			}			
		}						
	}	
}
