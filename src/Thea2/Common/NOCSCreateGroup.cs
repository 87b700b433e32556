/*
 * Handles two client orders: a bulk move of characters, items and resources between groups, and a
 * ping echo. The bulk order first dismantles listed items. It then moves characters, then items
 * and resources, collecting every target and source group in one dictionary and every changed
 * group ID in one set. Afterwards, unnamed groups get a name, and all players receive the visible
 * group list and the affected IDs. Each collected group is then destroyed if it holds nothing, or
 * has its details resent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Thea2.Server;
using UnityEngine;
using PrinoVio;

namespace Thea2.Common
{
    [ProtoContract]
    public class NOCSTransferItemsBulk : NOrder
    {
        [ProtoMember(1)]
        public List<PrinoVio.Multitype<int, int, int>> transferData; //Target group ID, ItemID <0 for resource, >0 for instance>, itemCOunt <if ID <0 this is used as ResID>
        /// <summary>
        /// Pairs of an entity ID and the count to remove from that entity's group; handled before
        /// any transfer.
        /// </summary>
        [ProtoMember(2)]
        public List<PrinoVio.Multitype<int, int>> dismantleData;
        /// <summary>
        /// Map position given to every group this order creates.
        /// </summary>
        [ProtoMember(3)]
        public Vector3i pos;
        /// <summary>
        /// Applied to every unnamed group the order touches; when empty, a free name of the form
        /// Group1, Group2 and so on is generated instead.
        /// </summary>
        [ProtoMember(4)]
        public string groupName;

        public NOCSTransferItemsBulk()
            : base()
        {
        }

        /// <summary>
        /// Step order matters: dismantling runs first, then characters move, then items and
        /// resources. New target groups therefore already sit in the groups dictionary before any
        /// item is added to them.
        /// </summary>
        public override void Activate(NONetworkOrder source)
        {
            // IDs of groups whose contents changed, sent to all players at the end in
            // NOObsoleteEntitiesInGroup.
            HashSet<int> affectedGroups = new HashSet<int>();
            if (dismantleData != null)
            {
                foreach (Multitype<int, int> t in dismantleData)
                {
                    var ei = EntityManager.Get<Server.EntityInstance>(t.t0, true);
                    if (ei == null)
                    {
                        Debug.LogError("Item designed to dismantle does not exists!");
                        continue;
                    }
                    var item = ei as Server.ItemCrafted;
                    if (item is ItemCraftedEquipment)
                    {
                        ItemCraftedEquipment itemEq = item as ItemCraftedEquipment;
                        itemEq.UnEquip(false, false);
                    }
                    // The group ID is recorded before RemoveItem, while the item still reports its
                    // group.
                    affectedGroups.Add(item.GetGroup().ID);
                    item.GetGroup().RemoveItem(item, t.t1);
                }
            }

            // Every target and source group seen, keyed by the requested target ID or by the
            // source group's own ID; all of them are named, then destroyed or refreshed below.
            Dictionary<int, Group> groups = new Dictionary<int, Group>();
            foreach (PrinoVio.Multitype<int, int, int> t in transferData)
            {
                // First pass takes only positive IDs that resolve to a Character; resources (IDs
                // of zero or less) and plain items wait for the second pass.
                if (t.t1 <= 0)
                {
                    continue;
                }
                Server.EntityInstance wantedIngredient = EntityManager.Get<Server.EntityInstance>(t.t1, true);
                if (!(wantedIngredient is Server.Character))
                {
                    continue;
                }
                Group g = null;
                if (groups.ContainsKey(t.t0))
                {
                    g = groups[t.t0];
                }
                else
                {
                    // Target IDs within ten of int.MaxValue are never looked up, so they always
                    // create a new group, and entries sharing such an ID share it through the
                    // dictionary. Example: two characters sent to int.MaxValue - 1 end up together
                    // in one new registered group owned by the sender.
                    if (t.t0 < int.MaxValue - 10)
                    {
                        g = EntityManager.Get<Group>(t.t0, true);
                    }
                    if (g == null)
                    {
                        g = new Group();
                        g.ownerID = source.sender;
                        g.position = pos;
                        g.Register();
                    }
                    groups[t.t0] = g;
                }
                Group prevG = (wantedIngredient.group.Get() as Group);
                // The source group is stored too, so it is later checked for emptiness and either
                // destroyed or refreshed.
                groups[prevG.ID] = prevG;

                affectedGroups.Add(g.ID);
                g.AddCharacter(wantedIngredient as Server.Character, false);
            }
            foreach (PrinoVio.Multitype<int, int, int> t in transferData)
            {
                Server.EntityInstance wantedIngredient;
                if (t.t1 <= 0)
                {
                    ItemBase ib = null;
                    // Finds the resource item whose ID equals the requested one; the loop does not
                    // stop early, so the last match wins.
                    foreach (var p in ItemBase.resourceToItem)
                    {
                        if (p.Value.ID == t.t1)
                        {
                            ib = p.Value;
                        }
                    }
                    if (ib == null)
                    {
                        Debug.LogError("Unknown resource with index : " + t.t1);
                    }
                    // A new resource instance is cloned for each entry, with t2 passed on to
                    // AddItem.
                    wantedIngredient = ib.Clone<ItemResource>(true);
                }
                else
                {
                    wantedIngredient = EntityManager.Get<Server.EntityInstance>(t.t1, true);
                }
                // Characters were already moved in the first pass.
                if (wantedIngredient is Server.Character)
                {
                    continue;
                }

                Group g = null;
                if (groups.ContainsKey(t.t0))
                {
                    g = groups[t.t0];
                }
                else
                {
                    if (t.t0 < int.MaxValue - 10)
                    {
                        g = EntityManager.Get<Group>(t.t0, true);
                    }
                    if (g == null)
                    {
                        g = new Group();
                        g.ownerID = source.sender;
                        g.position = pos;
                        g.Register();
                    }
                    affectedGroups.Add(g.ID);
                    groups[t.t0] = g;
                }

                // A freshly cloned resource may have no group, so a source group is recorded only
                // when one exists.
                if (wantedIngredient.group != null)
                {
                    Group prevG = (wantedIngredient.group.Get() as Group);
                    groups[prevG.ID] = prevG;
                }
                affectedGroups.Add(g.ID);
                g.AddItem(wantedIngredient, t.t2, true); // 3rd value is used as resID...
            }

            foreach (KeyValuePair<int, Group> t in groups)
            {
                if (String.IsNullOrEmpty(t.Value.groupName))
                {
                    if (string.IsNullOrEmpty(groupName))
                    {
                        //Create group name;
                        int nameID = 1;
                        string newName = null;
                        // Tries Group1, Group2 and so on against every player group; with Group1
                        // and Group2 taken, the result is Group3.
                        while (true)
                        {
                            newName = "Group" + nameID;
                            if (GameInstance.Get().GetPlayerGroups().Find(o => o.groupName == newName) == null)
                            {
                                break;
                            }
                            nameID++;
                        }
                        t.Value.groupName = newName;
                    }
                    else
                    {
                        t.Value.groupName = groupName;
                    }
                }
            }


            // Both broadcasts go to all players, not only the sender.
            List<ClientGroup> visibleGroups = GameInstance.Get().GetVisibleGroups();

            NOVisibleMapGroups vis = new NOVisibleMapGroups();
            vis.AddGroups(visibleGroups);
            PhotonManager.SendToAllPlayers(vis);
            PhotonManager.SendToAllPlayers(new NOObsoleteEntitiesInGroup(affectedGroups.Select(o => o).ToList()));

            foreach (KeyValuePair<int, Group> t in groups)
            {
                // Counts a null list as empty. A group with no items and no characters is
                // announced as removed and destroyed; others get their details resent. Groups
                // touched only by dismantling are not in the dictionary, so they are not checked.
                if ((t.Value.items == null || t.Value.items.Count < 1) && (t.Value.characters == null || t.Value.characters.Count < 1))
                {
                    NOGroupDetails or = new NOGroupDetails();
                    or.RemoveGroup(t.Value);
                    PhotonManager.SendToAllPlayers(or);
                    t.Value.Destroy();
                }
                else
                {
                    NOCSRequestGroupDetails.ServerSelfRequestOneGroup(t.Value.ID, true);
                }
            }

            base.Activate(source);
        }
    }

    [ProtoContract]
    public class NOCSPing : NOrder
    {
        [ProtoMember(1)]
        public int pingID;

        public void Initialize()
        {
            // Picks a random tag; the server's reply carries the same value back.
            pingID = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
        }

        public override void Activate(NONetworkOrder source)
        {
            base.Activate(source);
            // Replies only to the sender, copying pingID into NOPing.
            PhotonManager.SendToPlayer(new NOPing { pingID = pingID }, source.sender, PhotonManager.EPhotonMessageID.ServerAnswer);
        }
    }
}
