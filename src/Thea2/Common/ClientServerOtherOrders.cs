/*
 * Network orders that a client sends to the server, each handled on the server by its Activate
 * method; the NONetworkOrder passed in carries the sending player's ID as sender. They cover group
 * detail requests, equipping items, moving items or characters between groups, removing empty
 * groups, camp and local-event actions, turn messages, demo fights and items, replacing a group's
 * task list and querying unlocks. Several handlers first check that the sender owns the groups
 * involved, then change server state and answer through PhotonManager with group details, task
 * data, visibility or unlock messages. Server code can also build and activate some of these
 * orders itself, with a NONetworkOrder whose sender is the player who should receive the reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MasterServerToolkit.Networking;

using Thea2.Client;
using Thea2.Server;
using PrinoVio;
using UnityEngine;


namespace Thea2.Common
{
    //Called to server to request details information about given group
    [ProtoBuf.ProtoContract]
    public class NOCSRequestGroupDetails : NOrder
    {
        /// <summary>
        /// ID of the group whose details are sent back; Activate looks it up and only logs if it is
        /// missing.
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public int group;
        /// <summary>
        /// When true the entity list is sent even if the group is not marked entityOutdated.
        /// </summary>
        [ProtoBuf.ProtoMember(2)]
        public bool addEntityInfo;
        /// <summary>
        /// When true the task data is sent even if the group is not marked tasksOutdated.
        /// </summary>
        [ProtoBuf.ProtoMember(3)]
        public bool addTaskInfo;
        /// <summary>
        /// When true each character's attribute change log is sent, but only for characters whose
        /// ProduceAttributeChangeLog returns true.
        /// </summary>
        [ProtoBuf.ProtoMember(4)]
        public bool addAttributeLogs;


        #region "Internal server functions to generate orders"
        //Function used when we want to generate data and recive it
        public static void ServerSelfRequestAllPlayersOwnGroups()
        {
            // A call with no arguments binds to this overload rather than the one with optional
            // flags, and each player gets every kind of information through the one-player
            // method's defaults.
            foreach (var player in Thea2.Server.GameInstance.Get().players)
            {
                NOCSRequestGroupDetails.ServerSelfRequestOnePlayerOwnGroups(player.ID);
            }
        }

        //Function used when we want to generate data and recive it
        public static void ServerSelfRequestAllPlayersOwnGroups(bool entityInfo = true, bool tasks = true, bool attLog = true)
        {
            // Forwards the three flags unchanged to every player's own groups, so callers can
            // leave out task data or attribute logs for all players at once.
            foreach (var player in Thea2.Server.GameInstance.Get().players)
            {
                NOCSRequestGroupDetails.ServerSelfRequestOnePlayerOwnGroups(player.ID, entityInfo, tasks, attLog);
            }
        }

        //Function used when we want to generate data and recive it
        public static void ServerSelfRequestOneGroup( int groupID, bool addTasks = true)
        {
            // The order is only built for a group the EntityManager still knows; a missing ID is
            // logged and nothing is sent.
            var group = EntityManager.Get<Server.Group>(groupID, true);
            if (group == null )
            {
                Debug.LogError("[ERROR]Group requested to send update does not exists! " + groupID);
                return;
            }

            // Entity info is always sent and attribute logs never are; only task data depends on
            // the caller.
            var newOrder = new NOCSRequestGroupDetails();
            newOrder.group = group.ID;
            newOrder.addEntityInfo = true;
            newOrder.addTaskInfo = addTasks;
            newOrder.addAttributeLogs = false;
        

            NONetworkOrder networkOrder = new NONetworkOrder();
            // No network message is received here: Activate is called directly, and setting sender
            // to the group's owner makes every reply go to that owner.
            networkOrder.sender = group.ownerID;

            newOrder.Activate(networkOrder);
        }

        //Function used when we want to generate data and recive it
        public static void ServerSelfRequestOneGroup(int groupID, List<int> targets)
        {
            var group = EntityManager.Get<Server.Group>(groupID, true);
            if (group == null )
            {
                Debug.LogError("[ERROR]Group requested to send update does not exists! " + groupID);
                return;
            }


           // Activate reads these fields but never changes them, so one order is reused for every
           // target.
           var newOrder = new NOCSRequestGroupDetails();
            newOrder.group = group.ID;
            newOrder.addEntityInfo = true;
            newOrder.addTaskInfo = true;
            newOrder.addAttributeLogs = false;

            foreach (var targetID in targets)
            {
                NONetworkOrder networkOrder = new NONetworkOrder();
                networkOrder.sender = targetID;
                // Each target gets its own set of replies. The first activation clears the group's
                // outdated flags, but since both add flags are true, later targets still receive
                // the entity list and tasks.
                newOrder.Activate(networkOrder);
            }
        }


        //Function used when we want to generate data and recive it
        public static void ServerSelfRequestOnePlayerOwnGroups(int playerID, bool entityInfo = true, bool tasks = true, bool attLog = true)
        {
            // Groups are matched on ownerID alone, so a player with no groups results in no orders
            // and no messages.
            var groups = GameInstance.Get().GetPlayerGroups().FindAll(o => o.ownerID == playerID);


            // A missing player is only logged; the method does not return, and the loop below
            // still runs over whatever groups matched that ID.
            if (GameInstance.Get().GetPlayers().Find(o => o.ID == playerID) == null)
            {
                Debug.LogError("[ERROR]Player requested to send update does not exists! " + playerID);
            }


            foreach (var group in groups)
            {
                var newOrder = new NOCSRequestGroupDetails();
                newOrder.group = group.ID;
                newOrder.addEntityInfo = entityInfo;
                newOrder.addTaskInfo = tasks;
                newOrder.addAttributeLogs = attLog;
                NONetworkOrder networkOrder = new NONetworkOrder();
                networkOrder.sender = playerID;
                newOrder.Activate(networkOrder);
            }
        }

        #endregion

        /// <summary>
        /// Looks up the group, sanitizes it if it has a positive owner, then sends up to three
        /// kinds of replies to source.sender: the entity list, the task data, and per-character
        /// attribute logs. Each part is decided on its own, so a request can produce zero to all of
        /// them.
        /// </summary>
        public override void Activate(NONetworkOrder source)
        {
            // The details message is built before the lookup; if the group is missing it is
            // dropped and nothing at all is sent.
            var newOrder = new NOGroupDetails();
            newOrder.Group = group;
            var grp = EntityManager.Get().GetEntity(group, true) as Group;
            if (grp == null)
            {
                Debug.LogError("[ERROR]No group by this iD! " + group);
                return;
            }
            // Only groups with a positive ownerID are sanitized before sending; groups with zero
            // or negative owners are sent as they are.
            if (grp.ownerID > 0)
            {
                grp.SanitizeCharacters();
                grp.Sanitize(true, true, false);   
            }

            // The outdated flag is cleared as soon as data is sent, so a later request without
            // addEntityInfo skips the list until something marks it outdated again. Example: flag
            // false and entityOutdated true sends once, then a second identical request sends
            // nothing.
            if (addEntityInfo || grp.entityOutdated)
            {
                grp.entityOutdated = false;
                newOrder.EntityList = grp.GetClientEntityList();
                newOrder.EntityListData = true;

                PhotonManager.SendToPlayer(newOrder, source.sender, PhotonManager.EPhotonMessageID.ServerAnswer);
            }


            // Same pattern as the entity list, using tasksOutdated. The task list is deep-cloned
            // with protobuf, so the message holds a copy and not the group's live list.
            if (addTaskInfo || grp.tasksOutdated)
            {
                grp.tasksOutdated = false;
                PhotonManager.SendToPlayer(new NOGroupTasks()
                {
                    maxCraftingWorkersPerTask = grp.maxCraftingWorkersPerTask,
                    maxGatheringWorkersPerTask = grp.maxGatheringWorkersPerTask,
                    maxResearchWorkersPerTask = grp.maxResearchWorkersPerTask,
                    maxRitualsWorkersPerTask = grp.maxRitualsWorkersPerTask,
                    Group = grp.ID,
                    GroupTasks = ProtoBuf.Serializer.DeepClone(grp.tasks)
                }
                , source.sender, PhotonManager.EPhotonMessageID.ServerAnswer);
            }

            // A group without a character list sends no logs even when they were asked for. These
            // logs are sent without a message ID argument, unlike the two replies above.
            if (addAttributeLogs && (grp.characters != null))
            {
                foreach (var character in grp.characters)
                {
                    if (character.Get().attributes.ProduceAttributeChangeLog())
                    {
                        var newLog = new NOAttributeFinalLog(character.Get().attributes);
                        PhotonManager.SendToPlayer(newLog, source.sender);
                    }
                }
            }
        }
    }

    //Requests server to re equipt characters
    [ProtoBuf.ProtoContract]
    public class NOCSRequestChangeEquipment : NOrder
    {
        /// <summary>
        /// ID of the character whose equipment changes; it must resolve to a Character or the order
        /// is dropped.
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public int characterID;
        /// <summary>
        /// ID of the item; it must resolve to ItemCraftedEquipment.
        /// </summary>
        [ProtoBuf.ProtoMember(2)]
        public int itemID;
        /// <summary>
        /// True equips the item, false takes it off the character.
        /// </summary>
        [ProtoBuf.ProtoMember(3)]
        public bool equip;

        /// <summary>
        /// Checks that the character exists, has a group, and that its group belongs to the sender,
        /// then the same for the item. It applies the change, sends an attribute log if one is
        /// produced, and resends the character's group contents. Any failed check logs and returns
        /// before anything changes.
        /// </summary>
        public override void Activate(NONetworkOrder source)
        {
            var character = EntityManager.Get().GetEntity<Character>(characterID);
            if (character == null)
            {
                Debug.LogError("[ERROR]Request to reequip character which does not exists");
                return;
            }

            Group chGroup = character.GetGroup();
            if (chGroup == null)
            {
                Debug.LogError("[ERROR]No group in equipment change!");
                return; //DO nothing, its a broken entity
            }

            // Ownership is checked on the character's group. Because of this check, the item check
            // below only matters when the item sits in another group.
            if (character.GetGroup().ownerID != source.sender)
            {
                Debug.LogError("[ERROR]Sender requesting reequip is not an owner of " + character.name + "!");
                return;
            }

            var item = EntityManager.Get().GetEntity<ItemCraftedEquipment>(itemID);
            if (item == null)
            {
                Debug.LogError("[ERROR]Equipment requested to change cannot be found for " + character.name + "!");
                return;
            }
            Group itGroup = item.GetGroup();

            if (itGroup == null)
            {
                Debug.LogError("[ERROR]No group in equipment change on item side!");
                return; //DO nothing, its a broken entity
            }

            // An item from another group is allowed only when the sender also owns that group, so
            // both groups belong to the sender by the time the change is applied.
            if (chGroup != itGroup)
            {
                Debug.LogWarning("Request to equip item from different group! ensure this is safe!");
                if (itGroup.ownerID != source.sender)
                {
                    Debug.LogError("[ERROR]Sender requesting reequip is not an owner of the item!");
                    return;
                }
            }

            if (equip)
            {
                character.EquipItem(item);
            }
            else
            {
                // The second argument passed to UnEquip is always true here.
                character.UnEquip(item, true);
            }

            // The attribute log reflects the change just made and is sent only if
            // ProduceAttributeChangeLog reports one.
            if (character.attributes.ProduceAttributeChangeLog())
            {
                var newLog = new NOAttributeFinalLog(character.attributes);
                PhotonManager.SendToPlayer(newLog, source.sender);
            }

            // Only the character's group is resent; when the item came from another group, that
            // group's contents are not sent here.
            PhotonManager.SendToPlayer(new NOGroupDetails()
            {
                Group = chGroup.ID,
                EntityList = chGroup.GetClientEntityList(),
                EntityListData = true
            }
            , source.sender, PhotonManager.EPhotonMessageID.ServerAnswer);

        }
    }

    /// <summary>
    /// Moves count units of an item out of the group that currently holds it, into groupTo or, when
    /// groupTo is -1, into a group created for the move. The sender must own the source group and
    /// any existing target group; otherwise the order returns without a reply.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class NOCSRequestTransferItem : NOrder
    {
        /// <summary>
        /// Resolved as a generic EntityInstance; an unknown ID ends the order with no reply at all.
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public int itemID;
        /// <summary>
        /// Amount handed to Group.Transfer.
        /// </summary>
        [ProtoBuf.ProtoMember(2)]
        public int count;
        [ProtoBuf.ProtoMember(3)]
        public int groupFrom;
        /// <summary>
        /// Target group ID, or -1 to create a new group for the sender.
        /// </summary>
        [ProtoBuf.ProtoMember(4)]
        public int groupTo;

        public override void Activate(NONetworkOrder source)
        {

            //Transfer if the item exists
            var item = EntityManager.Get().GetEntity<EntityInstance>(itemID);
            if (item != null)
            {
                Group grpFrom = item.GetGroup();
                // The source group comes from the item itself and is checked against the sender
                // before anything is created or moved.
                if (grpFrom == null || grpFrom.ownerID != source.sender)
                {
                    return;
                }
                Group grpTo;
                var newOrder = new NOGroupDetails();
                // The new group copies the source group's owner and position and is registered
                // before Transfer is called.
                if (groupTo == -1)
                {
                    grpTo = new Group();
                    grpTo.ownerID = grpFrom.ownerID;
                    grpTo.position = grpFrom.position;
                    grpTo.Register();
                    // A failed transfer is only logged: the new group stays registered and both
                    // groups are still sent back below.
                    if (!grpFrom.Transfer(item, count, grpTo))
                    {
                        Debug.Log("Transfer failed " + grpFrom.ownerID);
                    }
                    else
                    {
                        // After a split into a new group, every player gets the full list of
                        // visible map groups so the new group appears on their maps.
                        var grp = GameInstance.Get().GetVisibleGroups();
                        NOVisibleMapGroups newVisibilityOrder = new NOVisibleMapGroups();
                        newVisibilityOrder.AddGroups(grp);
                        PhotonManager.SendToAllPlayers(newVisibilityOrder);
                    }
                }
                else
                {
                    grpTo = EntityManager.Get().GetEntity<Group>(groupTo);

                    if (grpTo == null || grpTo.ownerID != source.sender)
                    {
                        return;
                    }

                    if (!grpFrom.Transfer(item, count, grpTo))
                    {
                        Debug.Log("Transfer failed " + grpFrom.ownerID);
                    }
                }

                // Both groups are sent to the sender whether or not the transfer succeeded, so the
                // client sees the server's actual state.
                newOrder.Group = grpFrom.ID;
                newOrder.EntityList = grpFrom.GetClientEntityList();
                newOrder.EntityListData = true;
                PhotonManager.SendToPlayer(newOrder, source.sender, PhotonManager.EPhotonMessageID.ServerAnswer);

                PhotonManager.SendToPlayer(new NOGroupDetails()
                {
                    Group = grpTo.ID,
                    EntityList = grpTo.GetClientEntityList(),
                    EntityListData = true
                }
                , source.sender, PhotonManager.EPhotonMessageID.ServerAnswer);
            }
        }
    }


    //This function cleans up the empty groups of the owner
    [ProtoBuf.ProtoContract]
    public class NOCSRequestCleanupGroupsAt : NOrder
    {
        /// <summary>
        /// Owner whose expeditions are cleaned up; it must equal the sender or the order does
        /// nothing.
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public int ownerID;

        public override void Activate(NONetworkOrder source)
        {
            // A player cleans up only his own groups.
            if (ownerID != source.sender)
                return;

            // Only the expeditions of this owner are scanned; other kinds of groups are left
            // alone.
            var groups = GameInstance.Get().GetPlayerExpeditions().FindAll(o => o.ownerID == ownerID);
            foreach (var group in groups)
            {
                // A group with no characters is destroyed. The removal notice is broadcast only
                // when it also has no items, so a group with items but no characters is destroyed
                // without that notice.
                if (group.characters == null || group.characters.Count == 0)
                {
                    if (group.items == null || group.items.Count == 0)
                    {
                        
                        PhotonManager.SendToAllPlayers(new NOGroupDetails()
                        {
                            Group = group.ID,
                            Removed = true
                        });
                    }
                    group.Destroy();
                }
            }

        }
    }

    //This function should be used for any large transfers as per raids
    [ProtoBuf.ProtoContract]
    public class NOCSRequestTransferLarge : NOrder
    {
        /// <summary>
        /// Flat list of records built by AddRecord. A character record is 2 ints: target group,
        /// character ID. An item record is 5 ints: target group, item or original ID, original
        /// flag, count, equipped flag. Example: character 12 and 3 units of item 7 both going to
        /// group 40 give [40,12,40,7,0,3,0].
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public NetListInt transferData;

        /// <summary>
        /// Leaves transferData unset; AddRecord creates the list when the first record is added.
        /// </summary>
        public NOCSRequestTransferLarge()
        {

        }

        /// <summary>
        /// Client side: appends one record for a client entity, using its GroupOwner as the target
        /// group.
        /// </summary>
        public void AddRecord(ClientEntity ce)
        {
            // The list is created on the first record, so an order that never had a record sends
            // an empty or unset list, and Activate then moves nothing.
            if (transferData.IsNullOrEmpty()) //First character detaction
            {
                transferData = new NetListInt(new List<int>(), 0);
            }


            if (ce is ClientEntityCharacter)
            {
                transferData.value.Add(ce.GroupOwner);
                transferData.value.Add(ce.Id);
            }
            else
            {
                transferData.value.Add(ce.GroupOwner);
                // If the client item maps to an original in the client's dictionary, the
                // original's ID is sent with flag 1; Activate then clones it instead of moving it.
                if ((ClientManager.GetDictionaryForOriginals() != null) 
                    && ClientManager.GetDictionaryForOriginals().ContainsKey(ce as ClientEntityItem))
                {
                    var original = ClientManager.GetDictionaryForOriginals()[ce as ClientEntityItem];
                    transferData.value.Add(original.Id);
                    transferData.value.Add(1);
                }
                else
                {
                    transferData.value.Add(ce.Id);
                    transferData.value.Add(0);
                }
                transferData.value.Add((ce as ClientEntityItem).Count);
                // The item counts as equipped when its Owner is positive.
                var isEq = (ce as ClientEntityItem).Owner > 0;
                transferData.value.Add(isEq ? 1 : 0);
            }
        }

        /// <summary>
        /// Parses every record and validates ownership before changing anything, so one bad record
        /// rejects the whole batch. It then clones original items into their targets, moves
        /// characters and sets item counts, destroys empty expeditions, and broadcasts visibility
        /// and obsolete-group notices. Finally it refreshes all of the sender's groups.
        /// </summary>
        public override void Activate(NONetworkOrder source)
        {
            List<Multitype<int, int, bool, int, bool>> transferRecords = new List<Multitype<int, int, bool, int, bool>>();
            //Build the data
            if (!transferData.IsNullOrEmpty())
            {
                //We begin at index 0 as this is "original group"
                for (int i = 0; i < transferData.value.Count; )
                {
                    // How long each record is, 2 or 5 ints, is decided by the server-side type of
                    // the entity, not by a marker in the list. An ID that does not resolve is
                    // parsed as a 5-int item record.
                    int toGroup = transferData.value[i];
                    int itemID = transferData.value[i + 1];

                    //If this is not a character
                    EntityInstance ent = EntityManager.Get().GetEntity<EntityInstance>(itemID);
                    var entGroup = ent != null ? ent.GetGroup() : null;
                    // The entity's current group must belong to the sender; an entity with no
                    // group, or one not found, passes this check.
                    if (entGroup != null && entGroup.ownerID != source.sender)
                    {
                        return;
                    }
                    // Only targets that already exist are checked against the sender; an unknown
                    // target ID stands for a group to be created.
                    if (EntityManager.Get().HaveEntity(toGroup))
                    {
                        var toGrp = EntityManager.Get().GetEntity<Group>(toGroup);
                        if (toGrp == null || toGrp.ownerID != source.sender)
                        {
                            return;
                        }
                    }
                    if (!(ent is Character))
                    {
                        var isOriginal = transferData.value[i + 2] > 0;
                        var itemCount = transferData.value[i + 3];
                        var isEq = transferData.value[i + 4] > 0;

                        i += 5;
                        transferRecords.Add(new Multitype<int, int, bool, int, bool>(toGroup, itemID, isOriginal, itemCount, isEq));
                    }
                    else
                    {
                        i += 2;
                        transferRecords.Add(new Multitype<int, int, bool, int, bool>(toGroup, itemID, false, 0, false));
                    }
                }
            }

            //Generic transfer
            int newGroupID = 0;
            // The first record whose target ID is not an existing entity creates the new group,
            // and newGroupID remembers that ID so later records with the same ID reuse it.
            Group newGroup = null;

            //First transfer original artifacts and equipment
            var orgItems = transferRecords.FindAll(o => o.t2 == true);
            // Originals are handled first: each is cloned into its target with the recorded count,
            // and the original entity stays where it is.
            foreach (var tr in orgItems)
            {
                var entity = EntityManager.Get().GetEntity<EntityInstance>(tr.t1);
                // Since newGroupID starts at 0, this holds only while no group has been created,
                // the target ID is not 0, and no entity has that ID.
                if ((newGroupID == 0) && (newGroupID != tr.t0) && (!EntityManager.Get().HaveEntity(tr.t0)))
                {
                    if (entity == null || entity.GetGroup() == null)
                    {
                        Debug.LogError("[ERROR]moved item does not belong to the group");
                        return;
                    }
                    
                    newGroup = new Group();
                    newGroup.ownerID = entity.GetGroup().ownerID;
                    newGroup.position = entity.GetGroup().position;
                    newGroup.Register();
                    newGroupID = tr.t0;
                }
                Group to = null;
                if (newGroupID == tr.t0)
                {
                    to = newGroup;
                }
                else
                {
                    if (EntityManager.Get().HaveEntity(tr.t0))
                    {
                        to = EntityManager.Get().GetEntity<Group>(tr.t0);
                    }
                }

                // This check runs after a group may already have been created for this record;
                // returning here keeps the new group and any earlier copies.
                if (entity == null)
                {
                    Debug.LogError("[ERROR]Transfered item no longer exists!");
                    return;
                }

                //Clone original 
                ItemBase newEnt = entity.Clone<ItemBase>(false);
                // The clone's owner is cleared so it is not tied to the character that has the
                // original equipped.
                if (newEnt is ItemCraftedEquipment)
                {
                    (newEnt as ItemCraftedEquipment).owner = null;
                }

                to.AddItem(newEnt, tr.t3);
            }

            //Transfer the rest
            HashSet<int> affectedGroups = new HashSet<int>();
            var restItems = transferRecords.FindAll(o => o.t2 == false);
            foreach (var tr in restItems)
            {
                var entity = EntityManager.Get().GetEntity<EntityInstance>(tr.t1);
                if ((newGroupID == 0) && (newGroupID != tr.t0) &&  (!EntityManager.Get().HaveEntity(tr.t0)))
                {
                    if (entity == null || entity.GetGroup() == null)
                    {
                        Debug.LogError("[ERROR]moved item does not belong to the group");
                        return;
                    }
                    newGroup = new Group();
                    newGroup.ownerID = entity.GetGroup().ownerID;
                    newGroup.position = entity.GetGroup().position;
                    newGroup.Register();
                    newGroupID = tr.t0;
                }
                Group to = null;
                if (newGroupID == tr.t0)
                {
                    to = newGroup;
                }
                else
                {
                    if (EntityManager.Get().HaveEntity(tr.t0))
                    {
                        to = EntityManager.Get().GetEntity<Group>(tr.t0);
                        // Existing target groups are recorded even when the record only empties an
                        // item in its source group.
                        affectedGroups.Add(to.ID);
                    }
                }

                if (entity == null)
                {
                    Debug.LogError("[ERROR]Transfered item no longer exists!");
                    return;
                }
                // Characters are added whole to the target; item records instead set a count.
                if (entity is Character)
                {
                    to.AddCharacter(entity);
                    affectedGroups.Add(to.ID);
                }
                else
                {
                    // A count of 0 sets the item's count to 0 in its current group. Any other
                    // value sets the count in the target group to exactly that number, e.g. 3
                    // makes the target hold 3 of that item.
                    if (tr.t3 == 0)
                    {
                        affectedGroups.Add(entity.group.Get().ID);
                        entity.group.Get().SetItemCount(entity, 0);
                    }
                    else
                    {
                        affectedGroups.Add(to.ID);
                        to.SetItemCount(entity, tr.t3);
                    }
                }
            } //foreach restItems

            //Clean up groups which have nothing in them!
            var ngrps = GameInstance.Get().GetPlayerExpeditions().FindAll(o => (o.characters == null || o.characters.Count == 0)
                                                                                && (o.items == null || o.items.Count == 0));
            // All players' expeditions with no characters and no items are destroyed here, not
            // just the sender's.
            foreach (Group gr in ngrps)
            {
                gr.Destroy();
            }


            if (newGroup != null)
            {
                // Attributes are set up on the new group only after all characters and items have
                // been added to it.
                newGroup.EnsureAttributes();
            }

            //Update visible groups on map
            var grp = GameInstance.Get().GetVisibleGroups();
            NOVisibleMapGroups newVisibilityOrder = new NOVisibleMapGroups();
            newVisibilityOrder.AddGroups(grp);
            PhotonManager.SendToAllPlayers(newVisibilityOrder);

            //Send to each touched group its content!
            if (affectedGroups != null)
            {
                // Every player is told which group IDs changed so that they can refresh them.
                PhotonManager.SendToAllPlayers(new NOObsoleteEntitiesInGroup(affectedGroups.ToList()));
            }

            //Request update for ownder!
            NOCSRequestGroupDetails.ServerSelfRequestOnePlayerOwnGroups(source.sender);

        } //Activate
    }




    //Order sent to server to perform some group action
    [ProtoBuf.ProtoContract]
    public class NOCSGroupAction : NOrder
    {
        /// <summary>
        /// Group actions a client may request; Activate handles the first three and ignores any
        /// other value.
        /// </summary>
        public enum Action
        {
            SetupCamp,
            BreakCamp,
            TriggerLocalEvent,
            MAX
        }

        /// <summary>
        /// ID of the acting group; it is looked up only among player expeditions.
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public int group;
        [ProtoBuf.ProtoMember(2)]
        public Action action;

        /// <summary>
        /// Acts only on an expedition owned by the sender; any other request returns silently.
        /// </summary>
        public override void Activate(NONetworkOrder source)
        {
            var gb = GameInstance.Get().GetPlayerExpeditions().Find(o => (o.ID == group));

            if ((gb == null) || (gb.ownerID != source.sender))
            {
                return;
            }

            if (action == Action.SetupCamp)
            {
                gb.SetupCamp();
            }
            else if (action == Action.BreakCamp)
            {
                gb.BreakpCamp();
            }
            else if (action == Action.TriggerLocalEvent)
            {
                // The local event is the first enemy group at exactly the same position as the
                // acting group; if none is there, nothing happens.
                var eventGrp = GameInstance.Get().GetEnemyGroups().Find(o => o.position == gb.position);
                if (eventGrp != null)
                {
                    // The module is matched by name and the event by uniqueID. The outer break
                    // stops after the first module with that name even if it has no matching
                    // event. Example: two modules named the same with the event in the second one
                    // means no event is triggered.
                    foreach (var module in AdventureLibrary.modules)
                    {
                        if (module.name == eventGrp.eventModuleName)
                        {
                            foreach (var evt in module.events)
                            {
                                if (evt.uniqueID == eventGrp.eventID)
                                {
                                    //Trigger event!
                                    AdventureManager.TriggerEvent(gb.ownerID, evt, gb, eventGrp);
                                    break;
                                }
                            }
                            break;
                        }
                    }
                }
            }
        }
    }

    //Sent by client to confirm messages etc.
    [ProtoBuf.ProtoContract]
    public class NOCSClientMessage : NOrder
    {
        /// <summary>
        /// Messages a client can send to confirm world creation or toggle end of turn.
        /// </summary>
        public enum Message
        {
            None,
            WorldCreationCompleteRecived,
            EndTurnOn,
            EndTurnOff,
            MAX
        }
 
        /// <summary>
        /// Empty constructor used when the message is set afterwards or filled in by
        /// deserialization.
        /// </summary>
        public NOCSClientMessage()
        {
        }

        public NOCSClientMessage(Message m)
        {
            this.message = m;
        }

        [ProtoBuf.ProtoMember( 1)]
        public Message message;


        public override void Activate(NONetworkOrder source)
        {
            // The message field is not read here; the whole network order, including the sender,
            // is passed to the turn manager.
            ServerManager.GetTurnManager().HandleEvent(source);
        }
    }

    //Sent by client when player wants to change option
    [ProtoBuf.ProtoContract]
    public class NOCSAdventureAction : NOrder
    {
        /// <summary>
        /// Chosen option and node pair for an adventure step; this class overrides no Activate and
        /// only carries the data.
        /// </summary>
        [ProtoBuf.ProtoMember( 1)]
        public int selectedOption;
        [ProtoBuf.ProtoMember( 2)]
        public int fromNode;
        [ProtoBuf.ProtoMember( 3)]
        public int toNode;
    }

    //Sent by client to start a demo fight or spawn demo items
    [ProtoBuf.ProtoContract]
    public class NOCSDemoRequest : NOrder
    {
        [ProtoBuf.ProtoMember( 1)]
        public string atackGroupNamed;
        [ProtoBuf.ProtoMember( 2)]
        public string itemSpawn1;
        [ProtoBuf.ProtoMember( 3)]
        public string itemSpawn2;
        [ProtoBuf.ProtoMember( 4)]
        public DBDef.EChallengeType type;
        [ProtoBuf.ProtoMember( 5)]
        public int index;

        /// <summary>
        /// A non-empty attack group name starts a demo fight against the first player group.
        /// Otherwise up to two cargo items are spawned into that group, and demo data is set up
        /// first if no player group exists.
        /// </summary>
        public override void Activate(NONetworkOrder source)
        {
            // Values are read from the order held in source.data, not from this instance's fields.
            var noCsDemo = source.data as NOCSDemoRequest;

            if (!string.IsNullOrEmpty(noCsDemo.atackGroupNamed) )
            {
                var dbGroup = Globals.GetInstanceFromDB<DBDef.Group>(noCsDemo.atackGroupNamed);

                if (dbGroup == null)
                {
                    Debug.LogError("[ERROR]Group name " + noCsDemo.atackGroupNamed + " cannot be found");
                    return;
                }

                // Builds the attacking group from the database definition at the zero position; a
                // null result ends the request silently.
                var atGroup = Group.FactoryFromDBGroup(dbGroup, -1, PrinoVio.Vector3i.zero, false);

                if (atGroup == null)
                {
                    return;
                }

                Group defGroup = null;
                
                // The first player group is always the defender, and its owner is passed to
                // StartCardGame.
                defGroup = GameInstance.Get().GetPlayerGroups()[0];

                // All players receive both sides' entity lists before the card game starts.
                PhotonManager.SendToAllPlayers(new NOPreFightGroupsInfo()
                {
                    groupA = defGroup.GetClientEntityList(true),
                    groupB = atGroup.GetClientEntityList(true)
                });

                ServerManager.Get().StartCardGame(noCsDemo.type, defGroup.GetCharactersAsList(), atGroup.GetCharactersAsList(), defGroup.ownerID);
            }
            else
            {
                Group itemsGroup = null;
                // InitializeForDemo runs only when there are no player groups, so that index 0 can
                // be read on the next line.
                if (GameInstance.Get().GetPlayerGroups() == null || GameInstance.Get().GetPlayerGroups().Count == 0)
                {
                    ServerManager.Get().InitializeForDemo();
                }
                itemsGroup = GameInstance.Get().GetPlayerGroups()[0];

                //Add items!
                if (!string.IsNullOrEmpty(noCsDemo.itemSpawn1))
                {
                    var ic = Globals.GetInstanceFromDB<DBDef.ItemCargo>(noCsDemo.itemSpawn1);
                    if (ic != null)
                    {
                        var itemPr = Server.ItemBase.InstantaiteFrom(ic, itemsGroup);
                    }
                    else
                    {
                        // An item name that is not found in the database is only logged, and the
                        // other item is still spawned.
                        Debug.LogWarning("IC " + noCsDemo.itemSpawn1);
                    }
                }

                //Add items!
                if (!string.IsNullOrEmpty(noCsDemo.itemSpawn2))
                {
                    var ic = Globals.GetInstanceFromDB<DBDef.ItemCargo>(noCsDemo.itemSpawn2);
                    if (ic != null)
                    {
                        var itemPr = Server.ItemBase.InstantaiteFrom(ic, itemsGroup);
                    }
                    else
                    {
                        Debug.LogWarning("IC " + noCsDemo.itemSpawn2);
                    }
                }

            }

        }
    }

    //Sent by client with changes to a trade offer
    [ProtoBuf.ProtoContract]
    public class NOCSTradeOfferChanges : NOrder
    {

        /// <summary>
        /// ID of the item whose offered amount changes; this class overrides no Activate and only
        /// carries data.
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public int item;

        /// <summary>
        /// Amount of the item offered.
        /// </summary>
        [ProtoBuf.ProtoMember(2)]
        public int offerCount;

        //iI this is true, items are discarded from internal list, as they are to be erased
        [ProtoBuf.ProtoMember(3)]
        public bool cancel;

        /// <summary>
        /// Set to confirm the offer.
        /// </summary>
        [ProtoBuf.ProtoMember(4)]
        public bool confirm;
    }


    //Sent by client with new data for his own group to server
    [ProtoBuf.ProtoContract]
    public class NOCSTasksChanges : NOrder
    {
        /// <summary>
        /// Complete new task list for the group; it replaces the old list and is not merged into
        /// it.
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public List<GroupTask> tasksData;

        /// <summary>
        /// Serialized as member 3; member 2 is not used in this contract.
        /// </summary>
        [ProtoBuf.ProtoMember(3)]
        public int groupID;

        public override void Activate(NONetworkOrder source)
        {
            // A missing or empty list changes nothing, so this order cannot reduce a group's tasks
            // to none.
            if (tasksData != null && tasksData.Count > 0)
            {
                var group = EntityManager.Get<Group>(groupID, false);
                if (group == null || group.ownerID != source.sender)
                {
                    return;
                }

                if (tasksData == null)
                {
                    tasksData = new List<GroupTask>();
                }

                if (group.tasks != null)
                {
                    // Old tasks whose ID is missing from the new list are destroyed. Tasks with
                    // matching IDs are not destroyed and are replaced by the incoming objects
                    // below. Example: old IDs 1,2,3 and new IDs 2,3 destroys only task 1.
                    for (int i = group.tasks.Count - 1; i >= 0; i--)
                    {
                        var td = group.tasks[i];

                        if (tasksData.Find(o => o.ID == td.ID) == null)
                        {
                            td.Destroy();
                        }
                    }
                }

                // The group takes the deserialized list itself, then Sanitize runs with its first
                // flag set.
                group.tasks = tasksData;
                group.Sanitize(true, false, false);
            }
        } //Activate function    
    }

    //Sent by client which wants to get unlocks of all its given groups
    [ProtoBuf.ProtoContract]
    public class NOCSGetUnlocks : NOrder
    {
        //If this is true, unlocked technologies are included as well
        [ProtoBuf.ProtoMember(3)]
        public bool getTechsUnlocks;

        //Function used when we want to generate data and recive it
        public static void SelfRequest(int player)
        {
            // Server-side entry point: always includes technologies and sends the result straight
            // to the given player.
            var newGet = new NOCSGetUnlocks();
            newGet.getTechsUnlocks = true;
            newGet.Request(player);
        }


        public override void Activate(NONetworkOrder source)
        {
            // A client request uses its own getTechsUnlocks flag, and the reply goes to the
            // sender.
            Request(source.sender);
        }

        /// <summary>
        /// Collects the player's unlock points, research progress, recipes and unlocked names into
        /// a single NOUnlocks message. An unknown player only gets a log entry and no message.
        /// </summary>
        private void Request(int player)
        {
            //At the moment we are not building per group unlock system!
            //we use "group of player" unlock - research system!
            //We include all unlocks from all groups of a player

            var data = new NOUnlocks();

            var p = GameInstance.Get().GetPlayer(player);
            if (p != null)
            {
                data.unlockPoints = p.unlockPoints;

                // The research points needed depend on how many unlock points the player has
                // unlocked in total.
                int rpRequired = GameplayUtils.RPRequiredForAdvancement(p.totalUnlockedPoints); 

                // Progress is a clamped 0..1 fraction; e.g. 30 points out of 120 needed gives
                // 0.25, and any amount past the requirement gives 1.
                data.unlockProgress = Mathf.Clamp01(p.researchProgress.ToFloat() / rpRequired);
                data.rpProgress = p.researchProgress;
                data.rpRequired = new FInt(rpRequired);


                // The lists are created if missing so the AddRange calls below always have a
                // target, even when the player has nothing unlocked.
                if (data.unlockedRecipes == null)
                {
                    data.unlockedRecipes = new List<CraftingRecipe>();
                }
                if (p.unlockedRecipes != null)
                {
                    data.unlockedRecipes.AddRange(p.unlockedRecipes);
                }

                //Add others unlocks et
                if (data.unlocks == null)
                {
                    data.unlocks = new List<string>();
                }
                if (p.unlockedResources != null)
                {
                    data.unlocks.AddRange(p.unlockedResources);
                }

                // Technologies are added to the same unlocks list as resources, so the client
                // receives one combined list of names.
                if (getTechsUnlocks)
                {
                    if (data.unlocks == null)
                    {
                        data.unlocks = new List<string>();
                    }
                    if (p.unlockedTechs != null)
                    {
                        data.unlocks.AddRange(p.unlockedTechs);
                    }
                }

                PhotonManager.SendToPlayer(data, player);
            }
            else
            {
                Debug.LogError("[ERROR]Missing player which send the message. Its unlikely this would ever happen! " + player);
            }
        }
    }

}
