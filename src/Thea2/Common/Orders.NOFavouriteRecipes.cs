/*
 * Carries a list of favourite crafting tasks under proto tag 4 and defines no Activate override.
 */
namespace Thea2.Common
{
    using System.Collections.Generic;
    using ProtoBuf;
    using Thea2.Client;

    //from server vers
    [ProtoContract]
	public class NOFavouriteRecipes : NOrder
	{
		[ProtoMember(4)]
		public List<CraftingTask> favoriteRecipes;

		public NOFavouriteRecipes() { }
	}
}
