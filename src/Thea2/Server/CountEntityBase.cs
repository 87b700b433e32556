/*
 * Pairs a serialized entity reference with a count. Helpers resolve the reference and return it
 * typed as an item or as crafted equipment, or null when it is another type.
 */
using ProtoBuf;

namespace Thea2.Server
{
	[ProtoContract]
	public class CountEntityBase
	{
		public CountEntityBase()
		{
		}

		public ItemBase GetItem()
		{
			EntityInstance entityInstance = this.item.Get();
			if (entityInstance is ItemBase)
			{
				return entityInstance as ItemBase;
			}
			return null;
		}

		public ItemCraftedEquipment GetAsEquipment()
		{
			EntityInstance entityInstance = this.item.Get();
			if (entityInstance is ItemCraftedEquipment)
			{
				return entityInstance as ItemCraftedEquipment;
			}
			return null;
		}

		public bool IsEquipment()
		{
			return this.item.Get() is ItemCraftedEquipment;
		}

		[ProtoMember(1)]
		public EntityReference<EntityInstance> item;

		[ProtoMember(2)]
		public int count;
	}
}
