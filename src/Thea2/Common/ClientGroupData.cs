/*
 * Collects per-player turn summary events on the server and holds each group's rules for which
 * items may be eaten or burned. ClientTurnSummaryData keeps a static per-player buffer.
 * StartCollectingData creates one list per player, the Register methods append events
 * (snapshotting tasks by deep clone), and Send ships each list to its player and then clears the
 * buffer, so the calls must come in that order each turn. NetForbiddenUsages stores food and fuel
 * item ID lists whose meaning depends on an allow-new flag. It also implements delta stripping and
 * repair, so an unchanged value is not sent again.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using PrinoVio;
using Thea2.General;
using Thea2.Server;

namespace Thea2.Common
{
    [ProtoContract]
    public class ClientTurnSummaryData
    {
        /// <summary>
        /// Protobuf serializes this enum by its integer values, so reordering or inserting members
        /// changes what peers read.
        /// </summary>
        public enum TSType
        {
            ChangeSeason,
            AdvancementPoint,
            GatheringComplete,
            BuildingComplete,
            RitualComplete,
            ResearchTaskComplete,
            ItemComplete,
            EnemySighted,
            ResourceDepleted,
            CharacterLevelUp,
            UnassignedTask,
            BuildToClose,
            VPUpdate
        }
        [ProtoMember(1)]
        public TSType tsType;
        [ProtoMember(2)]
        public int relatedValue;
        [ProtoMember(3)]
        public int groupID;
        [ProtoMember(4)]
        public Vector3i position;
        [ProtoMember(5)]
        public long descriptionInfoID;
        [ProtoMember(6)]
        public List<int> dataList;
        [ProtoMember(7)]
        public List<Vector3i> locations;
        [ProtoMember(8)]
        public GroupTask taskRef;
        [ProtoMember(9)]
        public string dbRef;

        /// <summary>
        /// Static buffer keyed by player ID and shared by every register call; it is null outside a
        /// Start-to-Send cycle.
        /// </summary>
        static Dictionary<int, List<ClientTurnSummaryData>> data;
        static bool collectingData;

        /// <summary>
        /// Two events count as alike when kind, related value, group, position, description ID and
        /// dbRef all match; dataList, locations and taskRef are not compared.
        /// </summary>
        public bool Similar(ClientTurnSummaryData d)
        {
            if (null != d && tsType == d.tsType && relatedValue == d.relatedValue && 
                groupID == d.groupID && position == d.position && descriptionInfoID == d.descriptionInfoID &&
                dbRef == d.dbRef)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts a fresh buffer with one empty list per current player, discarding anything that
        /// was not yet sent.
        /// </summary>
        public static void StartCollectingData()
        {
            collectingData = true;
            data = new Dictionary<int, List<ClientTurnSummaryData>>();  
            foreach(SPlayer p in GameInstance.Get().GetPlayers())
            {
                data[p.ID] = new List<ClientTurnSummaryData>();
            }
        }

        public static void StopCollectingData()
        {
            data = null;
            collectingData = false;
        }

        /// <summary>
        /// The task is deep-cloned, so later changes to the live task do not alter the queued
        /// event; a null task registers nothing. The other task-based register methods snapshot the
        /// same way.
        /// </summary>
        public static void RegisterTaskUnasignedEvent(Group g, GroupTask task)
        {
            if (null == task) return;
            RegisterEvent (new ClientTurnSummaryData(){
                    tsType = TSType.UnassignedTask, 
                    position = g.position,
                    groupID = g.ID,
                    taskRef = ProtoBuf.Serializer.DeepClone(task)
                }, g.ownerID);
        }

        public static void RegisterBuildToCloseEvent(Group g, GroupTask task)
        {
            if (null == task) return;
            RegisterEvent (new ClientTurnSummaryData(){
                    tsType = TSType.BuildToClose, 
                    position = g.position,
                    groupID = g.ID,
                    taskRef = ProtoBuf.Serializer.DeepClone(task)
                }, g.ownerID);
        }

        /// <summary>
        /// Resources count as gathering, items carrying the building tag as buildings, and anything
        /// else as a crafted item; c must be non-null, because its attributes are read unless it is
        /// a resource.
        /// </summary>
        public static void RegisterTaskCompleteEvent(ItemBase c, Group g, GroupTask task)
        {
            ClientTurnSummaryData d = new ClientTurnSummaryData();
            if(c is ItemResource)
            {
                d.tsType = TSType.GatheringComplete;
            }
            else if(c.attributes.Contains(DBDef.TAG.BUILDING))
            {
                d.tsType = TSType.BuildingComplete;
            }
            else
            {
                d.tsType = TSType.ItemComplete;
            }
            d.taskRef = ProtoBuf.Serializer.DeepClone(task);
            d.position = g.position;
            d.groupID = g.ID;
            d.descriptionInfoID = DBDef.DescriptionInfoUtils.GetInfoID(c.GetDescriptionInfo());
            RegisterEvent(d, g.ownerID);
        }

        public static void RegisterEvent(DBDef.RitualRecipe r, Group g, GroupTask task)
        {
            RegisterEvent (new ClientTurnSummaryData(){
                tsType = TSType.RitualComplete,
                position = g.position,
                groupID = g.ID,
                dbRef = r.dbName,
                taskRef = ProtoBuf.Serializer.DeepClone(task),
                descriptionInfoID = DBDef.DescriptionInfoUtils.GetInfoID(r.recipeBase.descriptionInfo)
            }, g.ownerID);
        }

        public static void RegisterResearchTaskEvent(Group g, GroupTask task)
        {
            RegisterEvent (new ClientTurnSummaryData(){
                    tsType = TSType.ResearchTaskComplete,
                    position = g.position,
                    groupID = g.ID,
                    taskRef = ProtoBuf.Serializer.DeepClone(task)
                }, g.ownerID);
        }

        public static void RegisterEvent(Character c, Group g)
        {
            RegisterEvent(new ClientTurnSummaryData()
                          {
                              tsType = TSType.CharacterLevelUp, position = g.position,
                              groupID = g.ID, relatedValue = c.ID
                          }, g.ownerID);
        }

        /// <summary>
        /// Not tied to a group, so position and groupID keep their defaults.
        /// </summary>
        public static void RegisterRPAdvancementEvent(int count, int ownerID)
        {
            RegisterEvent(new ClientTurnSummaryData(){tsType = TSType.AdvancementPoint, relatedValue = count}, ownerID);
        }

        /// <summary>
        /// A player value of -1 appends the same instance to every player's list; any other value
        /// must be a player ID registered by StartCollectingData. When collection was not started,
        /// it only logs and does not return.
        /// </summary>
        public static void RegisterEvent(ClientTurnSummaryData c, int player = -1)
        {
            if(!collectingData)
            {
                UnityEngine.Debug.LogError("[ERROR]Collecting data not initialized!");
            }
            if(player == -1)
            {
                foreach(KeyValuePair<int, List<ClientTurnSummaryData>> kvp in data)
                {
                    kvp.Value.Add(c);
                }
            }
            else
            {
                data[player].Add(c);
            }
        }

        /// <summary>
        /// Sends each player's list as one turn summary message, empty lists included, then ends
        /// collection, so the next turn must call StartCollectingData again before registering.
        /// </summary>
        public static void Send()
        {
            if (!collectingData)
            {
                UnityEngine.Debug.LogError("[ERROR]Collecting data not initialized!");
            }

            foreach (KeyValuePair<int, List<ClientTurnSummaryData>> kvp in data)
            {
                PhotonManager.SendToPlayer(new NOTurnSummary()
                                           {
                                               data = kvp.Value
                                           }, kvp.Key, PhotonManager.EPhotonMessageID.ServerAnswer);
            }
            StopCollectingData();
        }
    }

    [ProtoContract]
    public class NetForbiddenUsages : NetTypeAtomic
    {
        /// <summary>
        /// Item library IDs. With the matching allow-new flag true they list forbidden items; with
        /// it false they list allowed items. The getters create an empty list on demand, so the
        /// properties never return null.
        /// </summary>
        private List<int> foodList;
        private List<int> fuelList;

        [ProtoMember(1)]
        public List<int> FoodList
        {
            get
            {
                if(null == foodList)
                {
                    foodList = new List<int>();
                }
                return foodList;
            }
            set
            {
                foodList = value;
            }
        }

        [ProtoMember(2)]
        public List<int> FuelList
        {
            get
            {
                if (null == fuelList)
                {
                    fuelList = new List<int>();
                }
                return fuelList;
            }
            set
            {
                fuelList = value;
            }
        }

        private bool allowNewFuel;
        [ProtoMember(3)]
        public bool AllowNewFuel
        {
            get { return allowNewFuel; }
            set { allowNewFuel = value; }
        }

        private bool allowNewFood;
        [ProtoMember(4)]
        public bool AllowNewFood
        {
            get { return allowNewFood; }
            set { allowNewFood = value; }
        }

        /// <summary>
        /// The default state allows new food and fuel with empty lists, so every item starts out
        /// allowed.
        /// </summary>
        public static NetForbiddenUsages Create()
        {
            return new NetForbiddenUsages()
                       {
                           allowNewFuel = true,
                           allowNewFood = true
                       };
        }

        /// <summary>
        /// inForbiddenList is true when the ID is absent from FoodList. With AllowNewFood true,
        /// absence means allowed; with it false, the list names the allowed items, so presence
        /// means allowed. For example, with list {7} and AllowNewFood true, item 7 gives false and
        /// item 9 gives true; with AllowNewFood false the results swap. A null item gives false.
        /// </summary>
        public bool IsAllowedFood(ItemBase c)
        {
            if(null == c)
            {
                return false;
            }

            int itemID = c.GetLibraryIndex();
            bool inForbiddenList = !FoodList.Contains(itemID);
            if(AllowNewFood)
            {
                return inForbiddenList;
            }
            return !inForbiddenList;
        }

        /// <summary>
        /// Same rule keyed by LibraryItemID; an entity that is not an item is never allowed.
        /// </summary>
        public bool IsAllowedFood(ClientEntity c)
        {
            if(!(c is ClientEntityItem))
            {
                return false;
            }
            ClientEntityItem e = c as ClientEntityItem;
            int libraryItemID = e.LibraryItemID;
            bool inForbiddenList = !FoodList.Contains(libraryItemID);
            if (AllowNewFood)
            {
                return inForbiddenList;
            }
            return !inForbiddenList;
        }

        /// <summary>
        /// Same rule for fuel, using FuelList and AllowNewFuel.
        /// </summary>
        public bool IsAllowedFuel(ItemBase c)
        {
            if (null == c)
            {
                return false;
            }

            int itemID = c.GetLibraryIndex();
            bool inForbiddenList = !FuelList.Contains(itemID);
            if(AllowNewFuel)
            {
                return inForbiddenList;
            }
            return !inForbiddenList;
        }

        public bool IsAllowedFuel(ClientEntity c)
        {
            if (!(c is ClientEntityItem))
            {
                return false;
            }
            ClientEntityItem e = c as ClientEntityItem;
            int libraryItemID = e.LibraryItemID;
            bool inForbiddenList = !FuelList.Contains(libraryItemID);
            if (AllowNewFuel)
            {
                return inForbiddenList;
            }
            return !inForbiddenList;
        }

        /// <summary>
        /// Delta encoding for this atomic value: when it differs from the previous value it is sent
        /// whole, marked Replace; otherwise it is marked None and null is returned in its place.
        /// </summary>
        public override T StripForDelta<T>(T type)
        {
            if (!ValueEqual(type))
            {
                this.Mode = NetType.Change.Replace;
                return this as T;
            }
            this.Mode = NetType.Change.None;
            return null;
        }

        /// <summary>
        /// Rebuilds the full value after a delta arrives. None means no data came, so the flags and
        /// lists are copied from prev into new list instances, and later edits do not touch prev.
        /// Replace already carried every field. The mode is reset to None either way.
        /// </summary>
        public override void RepairFromDelta<T>(T prev)
        {
            if (this.Mode == NetType.Change.None)
            {
                if (!(prev is NetForbiddenUsages))
                {
                    UnityEngine.Debug.Log("Prev for this atomic net item is null and should contain data we prev to!");
                    return;
                }

                NetForbiddenUsages cast = (prev as NetForbiddenUsages);
                allowNewFuel = cast.allowNewFuel;
                allowNewFood = cast.allowNewFood;
                if(null != cast.foodList)
                {
                    foodList = new List<int>(cast.foodList);
                }
                else
                {
                    foodList = null;
                }

                if (null != cast.fuelList)
                {
                    fuelList = new List<int>(cast.fuelList);
                }
                else
                {
                    fuelList = null;
                }
            }
            else if(this.Mode == NetType.Change.Replace)
            {
                // We had all required data already
            }
                        
            this.Mode = NetType.Change.None;
        }

        public override bool IsValid()
        {
            return true;
        }

        public override void Factory()
        {}

        /// <summary>
        /// Equal only when both flags match and both lists match under CompareLists.
        /// </summary>
        public override bool ValueEqual<T>(T type)
        {
            if(!(type is NetForbiddenUsages))
            {
                return false;
            }
            NetForbiddenUsages t = (type as NetForbiddenUsages);

            if (allowNewFuel != t.allowNewFuel ||
                allowNewFood != t.allowNewFood)
            {
                return false;
            }

            if(!CompareLists(foodList, t.foodList) ||
               !CompareLists(fuelList, t.fuelList))
            {
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Two nulls are equal, but null and an empty list are not. Otherwise the counts must match
        /// and every element of a must appear in b, so order is ignored: {1,2} equals {2,1}.
        /// </summary>
        bool CompareLists(List<int> a, List<int> b)
        {
            if(null == a && null == b)
            {
                return true;
            }

            if(null == a || null == b)
            {
                return false;
            }

            if(a.Count != b.Count)
            {
                return false;
            }

            foreach(int i in a)
            {
                if(!b.Contains(i))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reports the value as non-empty whatever the lists hold.
        /// </summary>
        public override bool IsNullOrEmpty()
        {
            return false;
        }

        /// <summary>
        /// Switches the food mode while keeping the current status of the group's own food items.
        /// The new list holds the group's food IDs absent from the current list. For example, with
        /// AllowNewFood true, list {3} and the group holding 3 and 5, the new list is {5} and
        /// AllowNewFood becomes false, so 5 stays allowed and 3 stays forbidden. Items the group
        /// does not hold take the new mode's default. Asking for the current mode does nothing.
        /// </summary>
        public void FlipAllowNewFood(ClientGroupData cg, bool allow)
        {
            if(allowNewFood == allow)
            {
                return;
            }
            List<ClientEntity> food = cg.GetFood();

            List<int> newForbiddenList = new List<int>();
            foreach(ClientEntity e in food)
            {
                ClientEntityItem f = e as ClientEntityItem;
                if(!FoodList.Contains(f.LibraryItemID))
                {
                    newForbiddenList.Add(f.LibraryItemID);
                }
            }

            foodList = newForbiddenList;
            this.allowNewFood = !this.allowNewFood;
        }

        /// <summary>
        /// Same switch for fuel, built from the group's fuel items.
        /// </summary>
        public void FlipAllowNewFuel(ClientGroupData cg, bool allow)
        {
            if (allowNewFuel == allow)
            {
                return;
            }
            List<ClientEntity> fuel = cg.GetFuel();

            List<int> newForbiddenList = new List<int>();
            foreach (ClientEntity e in fuel)
            {
                ClientEntityItem f = e as ClientEntityItem;
                if (!FuelList.Contains(f.LibraryItemID))
                {
                    newForbiddenList.Add(f.LibraryItemID);
                }
            }

            fuelList = newForbiddenList;
            this.allowNewFuel = !this.allowNewFuel;
        }

        /// <summary>
        /// Sets one item's food status in line with the current mode: in allow-new mode the list
        /// holds forbidden IDs, so allowing removes and forbidding adds; otherwise the list holds
        /// allowed IDs, so the actions are reversed. A request that matches the current status
        /// changes nothing, so no ID is added twice.
        /// </summary>
        public void SetFood(ClientEntity c, bool allow)
        {
            if(!(c is ClientEntityItem))
            {
                return;
            }

            ClientEntityItem item = c as ClientEntityItem;
            int itemID = item.LibraryItemID;
            bool inForbiddenList = FoodList.Contains(itemID);
            if(AllowNewFood)
            {
                if(allow && inForbiddenList) // Allow food that is not currently allowed
                {
                    FoodList.Remove(itemID);
                }
                else if(!allow && !inForbiddenList) // Forbit food that is not currently forbidden
                {
                    FoodList.Add(itemID);
                }
            }
            else
            {
                if(allow && !inForbiddenList) // Allow food that is not currently allowed
                {
                    FoodList.Add(itemID);
                }
                else if(!allow && inForbiddenList) // Forbit food that is not currently forbidden
                {
                    FoodList.Remove(itemID);
                }
            }
        }

        /// <summary>
        /// Same as SetFood, applied to FuelList and AllowNewFuel.
        /// </summary>
        public void SetFuel(ClientEntity c, bool allow)
        {
            if (!(c is ClientEntityItem))
            {
                return;
            }

            ClientEntityItem item = c as ClientEntityItem;
            int itemID = item.LibraryItemID;
            bool inForbiddenList = FuelList.Contains(itemID);
            if (AllowNewFuel)
            {
                if (allow && inForbiddenList) // Allow fuel that is not currently allowed
                {
                    FuelList.Remove(itemID);
                }
                else if (!allow && !inForbiddenList) // Forbit fuel that is not currently forbidden
                {
                    FuelList.Add(itemID);
                }
            }
            else
            {
                if (allow && !inForbiddenList) // Allow fuel that is not currently allowed
                {
                    FuelList.Add(itemID);
                }
                else if (!allow && inForbiddenList) // Forbit fuel that is not currently forbidden
                {
                    FuelList.Remove(itemID);
                }
            }
        }

        /// <summary>
        /// Deep copy through protobuf, so only members marked for serialization carry over into the
        /// clone.
        /// </summary>
        public override NetType Clone()
        {
            return Serializer.DeepClone(this);
        }
    }
}
