/*
 * Carries unlock points, progress values, unlock names and unlocked recipes to the client, where
 * Activate hands the whole order to ClientManager.RecordUnlocks before running the base
 * activation.
 */
namespace Thea2.Common
{
    using System.Collections.Generic;
    using ProtoBuf;
    using PrinoVio;
    using Thea2.Client;

	//from server vers
	[ProtoContract]
	public class NOUnlocks : NOrder
	{
		[ProtoMember(1)]
		public int unlockPoints;
		[ProtoMember(2)]
		public float unlockProgress;
		[ProtoMember(3)]
		public FInt rpProgress;
		[ProtoMember(4)]
		public FInt rpRequired;
		[ProtoMember(5)]
		public List<string> unlocks;
		[ProtoMember(6)]
		public List<CraftingRecipe> unlockedRecipes;

		public NOUnlocks()
		{ }

		public override void Activate(NONetworkOrder source)
		{
			ClientManager.RecordUnlocks(this);
			base.Activate(source);
		}
	}
}
