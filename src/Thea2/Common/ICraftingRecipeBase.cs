/*
 * Protobuf base type that lets GroupTask and CraftingRecipe serialize polymorphically under tags
 * 98 and 99.
 */
using System.Xml.Serialization;
using ProtoBuf;

namespace Thea2.Common
{
	[ProtoBuf.ProtoContract]
	[ProtoBuf.ProtoInclude(98, typeof(GroupTask))]
	[ProtoBuf.ProtoInclude(99, typeof(CraftingRecipe))]
    public class ICraftingRecipeBase
    {
        public ICraftingRecipeBase()
        {
        }
    }
}
