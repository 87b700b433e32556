using System.Collections.Generic;
using DBDef;
using Thea2.Common;
using Thea2.Server;
using UnityEngine;
using Group = Thea2.Server.Group;

namespace GameScript
{
    /// <summary>
    /// The adventure logic scripts the shipped modules name (Modules/*.xml, a node's logic).
    /// AdventureManager calls them by the prefix of their kind (the event editor offers each kind
    /// its prefix): filters FwT_ (a list made from the event's data, with the logic entry's tag,
    /// called with the event data, the LogicFilter and the node; the list takes the filter's
    /// name) and result modifiers FMO_ (the change a node makes when the event reaches it, called
    /// with the adventure status, the event data, the LogicModifier and the node; what it gives
    /// or takes is recorded as the node's changes, which the player is shown).
    /// </summary>
    public class AdventureScripts : ScriptBase
    {
        /// <summary>
        /// The items of the event's primary groups (one group per player taking part) that carry
        /// the tag of the logic entry, or all their items when it names none; every unit of a
        /// stack is one entry of the list.
        /// </summary>
        [Script(null)]
        [Script(typeof(Tag))]
        public static AdvList FwT_ItemsWithTag(AdventureEventData d, LogicFilter filter, AdvNode node)
        {
            Tag tag = null;
            if (filter.scriptCallWithTag != null && !string.IsNullOrEmpty(filter.scriptCallWithTag.tag))
            {
                tag = Globals.GetInstanceFromDB<Tag>(filter.scriptCallWithTag.tag);
            }

            AdvListManager manager = d.GetListManager();
            AdvList list = manager.CreateNewList(filter.name);
            List<Group> groups = d.GetPrimaryGroups();
            if (groups == null)
            {
                return list;
            }
            foreach (Group g in groups)
            {
                if (g == null || g.items == null)
                {
                    continue;
                }
                foreach (CountEntityBase ceb in g.items)
                {
                    ItemBase item = ceb.GetItem() as ItemBase;
                    if (item == null)
                    {
                        continue;
                    }
                    if (tag == null || (item.attributes != null && item.attributes.Contains(tag, FInt.ONE)))
                    {
                        manager.AddItem(ceb, list);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Puts the items of the item cargo the logic entry names (ITEM_CARGO-X) into one of the
        /// event's primary groups and records each as a change of the node.
        /// </summary>
        [Script(typeof(ItemCargo))]
        public static void FMO_AddItemCargo(NOAdventureStatus s, AdventureEventData d, LogicModifier modifier, AdvNode node)
        {
            ItemCargo cargo = modifier.scriptCallWithTag == null ? null : Globals.GetInstanceFromDB<ItemCargo>(modifier.scriptCallWithTag.tag);
            if (cargo == null)
            {
                Debug.LogError("[ERROR]FMO_AddItemCargo: no item cargo named " + (modifier.scriptCallWithTag == null ? null : modifier.scriptCallWithTag.tag));
                return;
            }
            Group group = d.GetRandomPrimaryGroup();
            if (group == null)
            {
                Debug.LogError("[ERROR]FMO_AddItemCargo: the event has no group to give the items to");
                return;
            }

            // a new item joins a stack the group already holds: the change is what was added
            var before = new Dictionary<EntityInstance, int>();
            if (group.items != null)
            {
                foreach (CountEntityBase ceb in group.items)
                {
                    before[ceb.GetItem()] = ceb.count;
                }
            }
            List<CountEntityBase> added = ItemBase.InstantaiteFrom(cargo, group);
            if (added == null)
            {
                return;
            }
            foreach (CountEntityBase ceb in added)
            {
                int had;
                before.TryGetValue(ceb.GetItem(), out had);
                AdventureEventDataChange change = new AdventureEventDataChange();
                change.GatherReferenceInfo(ceb.GetItem());
                change.count = ceb.count - had;
                change.playerID = group.ownerID;
                d.AddUncollectedAdventureChange(change);
            }
        }
    }
}
