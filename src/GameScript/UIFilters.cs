using System.Collections.Generic;
using Thea2.Common;

namespace GameScript
{
    /// <summary>
    /// The fixed inventory filters of the group, trade and equipment screens (UIF_ scripts). Each
    /// takes the entity list shown so far and returns a new list with the entities it keeps, in
    /// their order; the input list is never changed. A null list gives null, which ends the
    /// screens' filter chain.
    /// </summary>
    public class UIFilters : ScriptBase
    {
        /// <summary>
        /// Keeps everything, characters and items alike.
        /// </summary>
        [Script(null)]
        public static List<ClientEntity> UIF_NoFilter(List<ClientEntity> entities)
        {
            return Keep(entities, o => true);
        }

        /// <summary>
        /// Keeps only characters.
        /// </summary>
        [Script(null)]
        public static List<ClientEntity> UIF_CharactersFilter(List<ClientEntity> entities)
        {
            return Keep(entities, o => o.IsCharacter());
        }

        /// <summary>
        /// Keeps only items, dropping the characters of the group.
        /// </summary>
        [Script(null)]
        public static List<ClientEntity> UIF_ItemsFilter(List<ClientEntity> entities)
        {
            return Keep(entities, o => o.IsItem());
        }

        /// <summary>
        /// Keeps crafted equipment: items of the equipment subtype that are neither raw resources
        /// nor food.
        /// </summary>
        [Script(null)]
        public static List<ClientEntity> UIF_EquipmentFilter(List<ClientEntity> entities)
        {
            return Keep(entities, o =>
            {
                ClientEntityItem item = o as ClientEntityItem;
                return item != null
                    && item.ESubtype == ClientEntityItem.Subtype.Equipment
                    && !item.IsResource()
                    && !item.IsFood();
            });
        }

        /// <summary>
        /// Keeps resources (items made of no materials), raw food included; buildings are left
        /// out.
        /// </summary>
        [Script(null)]
        public static List<ClientEntity> UIF_ResourcesFilter(List<ClientEntity> entities)
        {
            return Keep(entities, o =>
            {
                ClientEntityItem item = o as ClientEntityItem;
                return item != null
                    && item.ESubtype != ClientEntityItem.Subtype.Building
                    && item.IsResource();
            });
        }

        /// <summary>
        /// Keeps food, raw or cooked.
        /// </summary>
        [Script(null)]
        public static List<ClientEntity> UIF_FoodFilter(List<ClientEntity> entities)
        {
            return Keep(entities, o => o.IsFood());
        }

        /// <summary>
        /// Drops items a character has equipped (their Owner is the character's id); everything
        /// else stays.
        /// </summary>
        [Script(null)]
        public static List<ClientEntity> UIF_ForbidEquippedFilter(List<ClientEntity> entities)
        {
            return Keep(entities, o =>
            {
                ClientEntityItem item = o as ClientEntityItem;
                return item == null || item.Owner <= 0;
            });
        }

        static List<ClientEntity> Keep(List<ClientEntity> entities, System.Predicate<ClientEntity> keep)
        {
            if (entities == null)
            {
                return null;
            }
            return entities.FindAll(o => o != null && keep(o));
        }
    }
}
