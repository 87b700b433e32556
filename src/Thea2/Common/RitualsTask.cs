/*
 * A crafting task that performs one ritual from two counted resources. AdvanceWork adds the
 * workers' productivity to progress on each call and pays when a craft begins. On completion it
 * runs the recipe's script with the owning group and this task, then records a turn-summary event.
 */
using UnityEngine;
using System.Collections.Generic;
using Thea2.Server;
using DBDef;
using ProtoBuf;
using Thea2.General;
using Thea2.Common;
using PrinoVio;
using Group = Thea2.Server.Group;

namespace Thea2.Common
{
	[ProtoContract]
	public class RitualsTask : CraftingTask
	{
		/// <summary>
		/// Protobuf tags 3 to 6 identify these fields in serialized data, so changing them breaks
		/// reading existing data.
		/// </summary>
		[ProtoMember(3)]
		public DBReference<Resource> res1;
		[ProtoMember(4)]
		public DBReference<Resource> res2;
		[ProtoMember(5)]
		public int res1Count;
		[ProtoMember(6)]
		public int res2Count;

		public RitualsTask()
		{
			relatedAttribute = DBDef.TAG.RITUALS;
		}

		/// <summary>
		/// Both resources are stored by reference and count. A packSize and remainingCount of 1
		/// make this a single ritual, and its work cost comes from the recipe.
		/// </summary>
		public override void Populate( CountedResource r1, CountedResource r2 )
		{
			res1 = r1.resourceName;
			res2 = r2.resourceName;
			res1Count = r1.resourceCount;
			res2Count = r2.resourceCount;
			
			packSize = 1;
			requiredWork = GetRecipe<RitualRecipe>().workCost;
			remainingCount = 1;// items count that can be created given this input
		}

		public override Thea2.Server.ItemBase GetLibrarySource()
		{
			return null;
		}

		public override void AdvanceWork()
		{
			if (workers != null && workers.Count > 0)
			{
				Group group = EntityManager.Get( groupOwner ) as Group;

				int productivity = GetWorkersProductivity( group );
				if (!CanWork())
					return; //group had no wood or metal or nv to pay wages, cannot work

				if (remainingCount == 0)
				{
					//no more crafting possible, possible due to missing resources or because this array is completed
					return; // not possible to craft anymore
				}

				// Payment happens only when a craft begins, while progress is still 0, so later
				// calls for the same craft don't charge again.
				if (progress == 0)
					PayForNextCraft();

				progress += productivity;
				// Example: requiredWork 5, productivity 7, remainingCount 1. Progress 7 completes
				// one run and leaves 2, remainingCount drops to 0, so the leftover is discarded
				// and progress is reset to 0.
				while (progress >= requiredWork)
				{
					progress -= requiredWork;
					remainingCount = Mathf.Max( -1, remainingCount - 1 ); // decreases only if remaining count >= 0

					Script sendAfterInput = GetRecipe<RitualRecipe>().script;
					Globals.CallFunction( sendAfterInput, new object[] { group, this } );

					if (progress > 0)
					{
						if (remainingCount == 0 || !CanStartNewWork())
						{
							progress = 0;
						}
						else
						{
							// Leftover progress carries into the next craft only after paying for
							// it.
							PayForNextCraft();
						}
					}

					ClientTurnSummaryData.RegisterEvent( GetRecipe<RitualRecipe>(), group, this );
				}
			}
		}

		public override DescriptionInfo GetDescriptionInfo()
		{
			return GetRecipe<RitualRecipe>().recipeBase.descriptionInfo;
		}

		public override Texture2D GetIcon()
		{
			return AssetManager.GetTexture( GetDescriptionInfo().iconName );
		}

		public override string GetName()
		{
			return Localization.Get( GetDescriptionInfo().name );
		}

		public override DBDef.Resource GetMaterial1()
		{
			if (res1 != null)
			{
				return res1.Get();
			}
			return null;
		}

		public override int GetMaterial1Count()
		{
			return res1Count;
		}

		public override DBDef.Resource GetMaterial2()
		{
			if (res2 != null)
			{
				return res2.Get();
			}
			return null;
		}

		public override int GetMaterial2Count()
		{
			return res2Count;
		}

		public override void CollectInfo(Group g)
		{
			base.CollectInfo(g);

			//guard against division by 0
			if (this.packSize == 0)
				this.packSize = 1;
			// The worker cap is the group's ritual worker limit, converted to an int.
			this.maxWorkers = g.maxRitualsWorkersPerTask.ToInt();
		}

		public override void CollectInfo(ClientGroup g)
		{
			base.CollectInfo(g);

			if (this.packSize == 0)
				this.packSize = 1;
			this.maxWorkers = g.maxRitualsWorkersPerTask.ToInt();
		}

		/// <summary>
		/// Tasks match only when the base check passes and both are ritual tasks with the same
		/// source, resources and counts.
		/// </summary>
		public override bool Similar(GroupTask gt)
		{
			if (!base.Similar(gt)) return false;

			RitualsTask rt = gt as RitualsTask;
			if (rt == null) return false;

			//probably not needed
			if (this.source.Get() != rt.source.Get()) return false;

			if (this.res1 != rt.res1 || this.res2 != rt.res2
				|| this.res1Count != rt.res1Count || this.res2Count != rt.res2Count)
				return false;

			return true;
		}

		public override float GetWorkMultiplier()
		{
			return GetWorkMultiplier<RitualsTask>();
		}

		public override List<GroupTask> GetTaskInGroup()
		{
			// Returns null when there is no owning group or task list; otherwise returns every
			// ritual task of that group.
			Group groupOwner = EntityManager.Get<Group>( this.groupOwner );
			if (groupOwner == null || groupOwner.tasks == null)
				return null;
			return groupOwner.tasks.FindAll( o => o is RitualsTask );
		}
	}
}
