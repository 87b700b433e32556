/*
 * Builds network snapshots of game items and sends changes to them as diffs. ClientEntityItem
 * copies one server item into protobuf-serializable fields in Initialize: id, library index,
 * subtype, food and fuel tags, recipe ingredients, owner, skill and weight. It can also price the
 * item from resource worth, recipe materials, quality tags and skill power. ClientEntityList keeps
 * a set of client entities both as a serialized list and as an Id-keyed dictionary that is rebuilt
 * lazily. StripForDelta uses that dictionary to turn a full list into changed, added and removed
 * records against a previous state, and RepairFromDelta merges such a delta back onto the previous
 * state.
 */
namespace Thea2.Common
{
    using Server;
    using PrinoVio;
    using UnityEngine;
    using ProtoBuf;
    using System;
    using System.Collections.Generic;
    using Thea2.General;
    /// <summary>
    /// Protobuf-serializable snapshot of one item. Member numbers 1 to 10 and 20 to 23 define the
    /// wire format, so sender and receiver must agree on them.
    /// </summary>
    [ProtoContract]
    public class ClientEntityItem : ClientEntity
    {
        private int count;
        private int owner;
        private int libraryItemID;
        private FInt weight;
        private byte material1Count;
        private byte material2Count;
        private bool isFood;
        private bool isFuel;
        private string alternativeOwnerName;
        private NetString recipeDBID;
        private NetString resourceDBID;
        private Subtype eSubtype;
        /// <summary>
        /// Recipe resolved from RecipeDBID and cached by GetRecipe after the first successful
        /// lookup. It is not a proto member, so every deserialized copy starts with it empty.
        /// </summary>
        private DBDef.DBClass recipe;
        /// <summary>
        /// Minus one means no recipe material. While Material1DescriptionInfoID stays negative,
        /// CalculateValue prices the item from resource worth. This holds for any item not built
        /// from an ItemRecipe or BuildingRecipe.
        /// </summary>
        private long material1DescriptionInfoID = -1L;
        private long material2DescriptionInfoID = -1L;

        public ClientEntityItem()
        {
        }

        /// <summary>
        /// Takes the item and its stack count from a counted wrapper; see Initialize for the flags.
        /// </summary>
        public ClientEntityItem(CountEntityBase source, bool storeOwnerName = false, bool calculateValue = false)
        {
            this.Initialize(source.GetItem(), source.count, storeOwnerName, calculateValue);
        }

        public ClientEntityItem(ItemBase source, int count, bool storeOwnerName = false, bool calculateValue = false)
        {
            this.Initialize(source, count, storeOwnerName, calculateValue);
        }

        [ProtoMember(1)]
        public int Count
        {
            get
            {
                return this.count;
            }
            set
            {
                this.count = value;
            }
        }

        [ProtoMember(2)]
        public int Owner
        {
            get
            {
                return this.owner;
            }
            set
            {
                this.owner = value;
            }
        }

        [ProtoMember(3)]
        public int LibraryItemID
        {
            get
            {
                return this.libraryItemID;
            }
            set
            {
                this.libraryItemID = value;
            }
        }

        [ProtoMember(4)]
        public FInt Weight
        {
            get
            {
                return this.weight;
            }
            set
            {
                this.weight = value;
            }
        }

        [ProtoMember(5)]
        public long Material1DescriptionInfoID
        {
            get
            {
                return this.material1DescriptionInfoID;
            }
            set
            {
                this.material1DescriptionInfoID = value;
            }
        }

        [ProtoMember(6)]
        public long Material2DescriptionInfoID
        {
            get
            {
                return this.material2DescriptionInfoID;
            }
            set
            {
                this.material2DescriptionInfoID = value;
            }
        }

        [ProtoMember(7)]
        public byte Material1Count
        {
            get
            {
                return this.material1Count;
            }
            set
            {
                this.material1Count = value;
            }
        }

        [ProtoMember(8)]
        public byte Material2Count
        {
            get
            {
                return this.material2Count;
            }
            set
            {
                this.material2Count = value;
            }
        }

        [ProtoMember(9)]
        public bool Food
        {
            get
            {
                return this.isFood;
            }
            set
            {
                this.isFood = value;
            }
        }

        [ProtoMember(10)]
        public bool Fuel
        {
            get
            {
                return this.isFuel;
            }
            set
            {
                this.isFuel = value;
            }
        }

        [ProtoMember(20)]
        public string AlternativeOwnerName
        {
            get
            {
                return this.alternativeOwnerName;
            }
            set
            {
                // From here on, setters call MarkLivingObjectsDirty only when the value actually
                // changes. The numeric properties above assign without any notification.
                if (this.alternativeOwnerName != value)
                {
                    base.MarkLivingObjectsDirty();
                }
                this.alternativeOwnerName = value;
            }
        }

        [ProtoMember(0x15)]
        public NetString RecipeDBID
        {
            get
            {
                return this.recipeDBID;
            }
            set
            {
                if (this.recipeDBID != value)
                {
                    base.MarkLivingObjectsDirty();
                }
                this.recipeDBID = value;
            }
        }

        [ProtoMember(0x16)]
        public NetString ResourceDBID
        {
            get
            {
                return this.resourceDBID;
            }
            set
            {
                if (this.resourceDBID != value)
                {
                    base.MarkLivingObjectsDirty();
                }
                this.resourceDBID = value;
            }
        }

        [ProtoMember(0x17)]
        public Subtype ESubtype
        {
            get
            {
                return this.eSubtype;
            }
            set
            {
                if (this.eSubtype != value)
                {
                    base.MarkLivingObjectsDirty();
                }
                this.eSubtype = value;
            }
        }

        /// <summary>
        /// Fills the snapshot from a server item. The material ids and counts are written before
        /// the optional CalculateValueIncludingSkill call, because CalculateValue prices crafted
        /// items from them.
        /// </summary>
        public void Initialize(ItemBase source, int count, bool storeOwnerName = false, bool calculateValue = false)
        {
            base.Id = source.ID;
            this.LibraryItemID = source.GetLibraryIndex();
            base.DescriptionInfoID = DBDef.DescriptionInfoUtils.GetInfoID(source.GetDescriptionInfo());
            // A positive Id is expected to match the owner entity id stored in the item's
            // attributes. A mismatch is only logged, and the copy goes on.
            if ((base.Id > 0) && (base.Id != source.attributes.owner.entityID))
            {
                UnityEngine.Debug.LogError("Attributes owner Mismatch on item " + base.Id + " vs " + source.attributes.owner.entityID + " item DescriptionInfo:" + source.GetDescriptionInfo().name);
            }
            // Subtype is chosen in this order: crafted equipment, then crafted building, then any
            // item with a resource. On a new instance, an item matching none of these keeps the
            // enum default, Equipment.
            if (source is ItemCraftedEquipment)
            {
                this.ESubtype = Subtype.Equipment;
            }
            else if (source is ItemCraftedBuilding)
            {
                this.ESubtype = Subtype.Building;
            }
            else if (source.GetResource() != null)
            {
                this.ESubtype = Subtype.Resource;
                // Food and fuel flags are read only for resource items; other subtypes keep false
                // on a new instance.
                this.isFood = source.attributes.Contains(DBDef.TAG.FOOD);
                this.isFuel = source.attributes.Contains(DBDef.TAG.FUEL);
            }
            if (base.DescriptionInfoID < 0L)
            {
                DBDef.DescriptionInfoUtils.GetInfoID(source.GetDescriptionInfo());
            }
            // Minus one marks an item that belongs to no group.
            base.GroupOwner = (source.group != null) ? source.group.Get().ID : -1;
            base.Attributes = new ClientAttributes(source.attributes);
            if (source.GetSource() != null)
            {
                this.RecipeDBID = new NetString(source.GetSource().dbName);
            }
            if (source.GetResource() != null)
            {
                this.ResourceDBID = new NetString(source.GetResource().dbName);
            }
            // Only item and building recipes have their two ingredient slots copied. Counts are
            // narrowed to byte, so a count above 255 wraps: for example, 300 becomes 44.
            if ((source.GetSource() != null) && ((source.GetSource() is DBDef.ItemRecipe) || (source.GetSource() is DBDef.BuildingRecipe)))
            {
                if (source.recipeIngreadients.Length != 2)
                {
                    Debug.LogError("[ERROR]Recipe uses different than 2 ingredients!");
                }
                this.Material1DescriptionInfoID = DBDef.DescriptionInfoUtils.GetInfoID(source.recipeIngreadients[0].Get().descriptionInfo);
                this.Material2DescriptionInfoID = DBDef.DescriptionInfoUtils.GetInfoID(source.recipeIngreadients[1].Get().descriptionInfo);
                this.Material1Count = (byte) source.recipeIngredientCount[0];
                this.Material2Count = (byte) source.recipeIngredientCount[1];
            }
            this.Count = count;
            // Owner is the equipment owner's ID, and the owner's name goes into
            // AlternativeOwnerName. Any other item, or equipment whose owner reference is empty or
            // resolves to null, gets -1 and leaves the name untouched.
            ItemCraftedEquipment equip = source as ItemCraftedEquipment;
            if ((equip != null) && (equip.owner != null))
            {
                if (equip.owner.Get() != null)
                {
                    this.Owner = equip.owner.Get().ID;
                    this.AlternativeOwnerName = equip.owner.Get().name;
                }
                else
                {
                    this.Owner = -1;
                }
            }
            else
            {
                this.Owner = -1;
            }
            if (calculateValue)
            {
                this.CalculateValueIncludingSkill(source.skill);
            }
            if (source.skill != null)
            {
                List<NetType> list = new List<NetType>();
                list.Add(new NetSkillData(source.skill.source.dbName, source.skill.level, 0, source.skill.GetDelayMultiplier()));
                base.EffectsSkills = new NetList(list);
            }
            this.Weight = source.weight;
        }

        /// <summary>
        /// Returns null both when there is no recipe and when the recipe is not of type T.
        /// </summary>
        public T GetRecipe<T>() where T: DBDef.DBClass
        {
            DBDef.DBClass recipe = this.GetRecipe();
            return (recipe as T);
        }

        public DBDef.ItemRecipe GetRecipeIfItemRecipe()
        {
            DBDef.DBClass recipe = this.GetRecipe();
            if (recipe is DBDef.ItemRecipe)
            {
                return (recipe as DBDef.ItemRecipe);
            }
            return null;
        }

        /// <summary>
        /// Resolves the recipe by database name on first use and caches it. An empty RecipeDBID
        /// returns null without a lookup. A lookup that finds nothing is retried on the next call,
        /// because the cache stays null.
        /// </summary>
        public DBDef.DBClass GetRecipe()
        {
            if ((this.recipe == null) && !NetType.IsNullOrEmpty(this.RecipeDBID))
            {
                this.recipe = (DBDef.DBClass)Globals.GetInstanceFromDB(this.RecipeDBID.value);
            }
            return this.recipe;
        }

        /// <summary>
        /// Unlike GetRecipe, this looks the resource up again on every call; it returns null only
        /// when ResourceDBID is null or the lookup finds nothing.
        /// </summary>
        public DBDef.Resource GetResource()
        {
            if (this.ResourceDBID == null)
            {
                return null;
            }
            return Globals.GetInstanceFromDB<DBDef.Resource>(this.ResourceDBID.value);
        }

        /// <summary>
        /// Prices the item with CalculateValue, then raises the price by the skill's power. The
        /// factor is 1 + sqrt(power) × 0.1, kept at no less than 1. For example, power 25 gives a
        /// factor of 1.5, so a value of 100 becomes 150; the result is truncated to int.
        /// </summary>
        public void CalculateValueIncludingSkill(SkillInstance si)
        {
            this.CalculateValue();
            if (si != null)
            {
                float power = si.GetPower();
                float factor = 1f + (Mathf.Sqrt(power) * 0.1f);
                base.Value = (int) (base.Value * Mathf.Max(factor, 1f));
            }
        }

        /// <summary>
        /// Sets base.Value from recipe materials or resource worth, then applies quality. An item
        /// with no material (negative Material1DescriptionInfoID) is priced as the resource that
        /// shares its description info. A crafted item sums count × worth over both materials.
        /// Example: 3 of a material worth 10 plus 2 of one worth 5 gives 40. Trash quality halves
        /// this to 20 by integer division, and masterpiece quality raises it to 60.
        /// </summary>
        private void CalculateValue()
        {
            int value = 0;
            if (this.Material1DescriptionInfoID < 0L)
            {
                List<DBDef.Resource> resources = Globals.GetTypeFromDB<DBDef.Resource>();
                DBDef.DescriptionInfo di = DBDef.DescriptionInfoUtils.GetDescriptionInfo(base.DescriptionInfoID, true);
                DBDef.Resource resource = resources.Find(o => o.descriptionInfo == di);
                // If no resource shares the description info, a recipe tagged as cooked food falls
                // back to the cooked-food resource. If no resource is found at all, the error is
                // logged and Value is left unchanged.
                if (resource == null)
                {
                    if (!NetType.IsNullOrEmpty(this.RecipeDBID))
                    {
                        DBDef.ItemRecipe recipe = (DBDef.ItemRecipe)this.RecipeDBID.value;
                        if (recipe.recipeBase.tags != null)
                        {
                            DBDef.Tag cf = (DBDef.Tag)DBDef.TAG.COOKED_FOOD;
                            if (Array.Find(recipe.recipeBase.tags, o => o.tag == cf) != null)
                            {
                                resource = Globals.GetInstanceFromDB<DBDef.Resource>(DBDef.RES.COOKED_FOOD);
                            }
                        }
                    }
                    if (resource == null)
                    {
                        Debug.LogError("[ERROR]No resrource found!");
                        return;
                    }
                }
                value = resource.worth;
            }
            else
            {
                DBDef.DescriptionInfo material1Info = DBDef.DescriptionInfoUtils.GetDescriptionInfo(this.Material1DescriptionInfoID, false);
                DBDef.DescriptionInfo material2Info = DBDef.DescriptionInfoUtils.GetDescriptionInfo(this.Material2DescriptionInfoID, false);
                if (material1Info != null)
                {
                    List<DBDef.Resource> resources = Globals.GetTypeFromDB<DBDef.Resource>();
                    DBDef.Resource material1 = resources.Find(o => o.descriptionInfo == material1Info);
                    int worth = material1.worth;
                    value = this.Material1Count * worth;
                }
                if (material2Info != null)
                {
                    List<DBDef.Resource> resources = Globals.GetTypeFromDB<DBDef.Resource>();
                    DBDef.Resource material2 = resources.Find(o => o.descriptionInfo == material2Info);
                    int worth = material2.worth;
                    value += this.Material2Count * worth;
                }
            }
            base.Value = value;
            // Trash quality is checked first, so an item carrying both tags is halved and never
            // gets the masterpiece bonus.
            if (base.GetAttribute(DBDef.TAG.TRASH_QUALITY) > 0)
            {
                base.Value /= 2;
            }
            else if (base.GetAttribute(DBDef.TAG.MASTERPIECE_QUALITY) > 0)
            {
                base.Value = (int) (base.Value * 1.5f);
            }
        }

        public override MHHash Get_MHHash()
        {
            MHHash hash = base.Get_MHHash();
            return (hash + this.libraryItemID);
        }

        public enum Subtype
        {
            Equipment,
            Resource,
            Building
        }
    }
    /// <summary>
    /// Set of client entities keyed by Id. The entities list is the serialized form and
    /// entitiesDictionary the working form. dirtyDict means the dictionary has changes the list
    /// lacks, and dirtyList means the reverse. As a delta, entities holds only changed or new
    /// entities, and removedRecords holds the Ids to drop.
    /// </summary>
    [ProtoContract]
    public class ClientEntityList : NetTypeAtomic
    {
        [ProtoMember(1)]
        public List<ClientEntity> entities;
        [ProtoMember(2)]
        public List<int> removedRecords;
        private Dictionary<int, ClientEntity> entitiesDictionary;
        private bool dirtyDict;
        private bool dirtyList;

        public ClientEntityList()
        {
        }

        /// <summary>
        /// Rebuilds the list from the dictionary values when the dictionary is marked newer; a null
        /// dictionary yields a null list. The new order follows dictionary enumeration, not the
        /// previous list order.
        /// </summary>
        private void DictionaryToList()
        {
            if (this.dirtyDict)
            {
                if (this.entitiesDictionary != null)
                {
                    this.entities = new List<ClientEntity>(this.entitiesDictionary.Values);
                }
                else
                {
                    this.entities = null;
                }
                this.dirtyDict = false;
            }
        }

        /// <summary>
        /// Brings the dictionary in line with the list. Staleness is detected only when one side is
        /// null or the counts differ, so in-place list edits that keep the count need MakeListDirty
        /// first. A null list with a non-null dictionary turns the dictionary to null. If both are
        /// null and the list is not marked dirty, the result is an empty dictionary. Duplicate Ids
        /// in the list collapse to the last entry, so the counts then differ and each later call
        /// rebuilds again.
        /// </summary>
        private void ListToDictionary()
        {
            if ((this.entities != null) || (this.entitiesDictionary != null))
            {
                if ((this.entities == null) || (this.entitiesDictionary == null))
                {
                    this.dirtyList = true;
                }
                else if (this.entities.Count != this.entitiesDictionary.Count)
                {
                    this.dirtyList = true;
                }
            }
            if (this.entitiesDictionary == null)
            {
                this.entitiesDictionary = new Dictionary<int, ClientEntity>();
            }
            if (this.dirtyList)
            {
                if (this.entities != null)
                {
                    this.entitiesDictionary.Clear();
                    foreach (ClientEntity entity in this.entities)
                    {
                        this.entitiesDictionary[entity.Id] = entity;
                    }
                }
                else
                {
                    this.entitiesDictionary = null;
                }
                this.dirtyList = false;
            }
        }

        public List<ClientEntity> GetEntities()
        {
            if (this.dirtyDict)
            {
                this.DictionaryToList();
            }
            return this.entities;
        }

        public void MakeListDirty()
        {
            this.dirtyList = true;
        }

        public override void Factory()
        {
            this.entitiesDictionary = new Dictionary<int, ClientEntity>();
            this.entities = new List<ClientEntity>();
        }

        /// <summary>
        /// Valid means a dictionary exists after syncing. A null list with no dictionary therefore
        /// counts as valid, while a null list with a dictionary does not.
        /// </summary>
        public override bool IsValid()
        {
            this.ListToDictionary();
            return (this.entitiesDictionary != null);
        }

        public override bool IsNullOrEmpty()
        {
            this.ListToDictionary();
            return (this.entitiesDictionary == null || this.entitiesDictionary.Count == 0);
        }

        /// <summary>
        /// Applies this delta onto prev, the previous full state. In Add mode, a previous entity
        /// also present here is repaired from its old version, one listed in removedRecords is
        /// dropped, and any other is cloned in. Entities present only here stay as new. Example:
        /// prev {1,2,3} with delta entities {2} and removed {3} gives {1, repaired 2}. In Replace
        /// or None mode this instance already holds the full state. A missing prev or Remove mode
        /// only resets Mode.
        /// </summary>
        public override void RepairFromDelta<T>(T prev)
        {
            ClientEntityList entityList = prev as ClientEntityList;
            if (entityList == null || this.Mode == NetType.Change.Remove)
            {
                this.Mode = NetType.Change.None;
            }
            else
            {
                if (this.Mode == NetType.Change.Add)
                {
                    this.ListToDictionary();
                    entityList.ListToDictionary();
                    foreach (KeyValuePair<int, ClientEntity> kvp in entityList.entitiesDictionary)
                    {
                        if (this.entitiesDictionary.ContainsKey(kvp.Key))
                        {
                            this.entitiesDictionary[kvp.Key] = NetType.RepairFromDelta<ClientEntity>(this.entitiesDictionary[kvp.Key], kvp.Value);
                        }
                        else if (this.removedRecords == null || !this.removedRecords.Contains(kvp.Key))
                        {
                            this.entitiesDictionary[kvp.Key] = kvp.Value.Clone() as ClientEntity;
                        }
                    }
                    this.removedRecords = null;
                    // Drops the delta list so that DictionaryToList rebuilds it from the merged
                    // dictionary. Clearing dirtyList keeps the next ListToDictionary from
                    // overwriting the merge.
                    this.entities = null;
                    this.dirtyList = false;
                    this.dirtyDict = true;
                    this.DictionaryToList();
                }
                this.Mode = NetType.Change.None;
            }
        }

        /// <summary>
        /// Turns this full state into a delta against type, the previous state, and returns it; it
        /// returns default when nothing changed. A missing previous state, or one side with no
        /// dictionary, yields Replace carrying the full list. Otherwise entities is overwritten
        /// with stripped forms of changed entities plus clones of new ones, while the dictionary
        /// still holds the full set. removedRecords lists the Ids that only the previous state had.
        /// Mode becomes Add only if either list is non-empty.
        /// </summary>
        public override T StripForDelta<T>(T type)
        {
            ClientEntityList entityList = type as ClientEntityList;
            if (entityList == null)
            {
                this.Mode = NetType.Change.Replace;
                return (this as T);
            }
            this.ListToDictionary();
            entityList.ListToDictionary();
            if (this.entitiesDictionary == null && entityList.entitiesDictionary == null)
            {
                return default(T);
            }
            if (this.ValueEqual(entityList))
            {
                return default(T);
            }
            if (this.entitiesDictionary == null || entityList.entitiesDictionary == null)
            {
                this.Mode = NetType.Change.Replace;
                return (this as T);
            }
            this.entities = new List<ClientEntity>();
            this.removedRecords = new List<int>();
            foreach (KeyValuePair<int, ClientEntity> item in entityList.entitiesDictionary)
            {
                if (this.entitiesDictionary.ContainsKey(item.Key) == true)
                {
                    if (this.entitiesDictionary[item.Key].ValueEqual(item.Value) != true)
                    {
                        ClientEntity strippedEntity = NetType.StripForDelta(this.entitiesDictionary[item.Key], item.Value);
                        // An entity whose stripped form comes back null is left out of the delta.
                        if (strippedEntity != null)
                        {
                            this.entities.Add(strippedEntity);
                        }
                    }
                }
                else
                {
                    this.removedRecords.Add(item.Key);
                }
            }
            foreach (KeyValuePair<int, ClientEntity> self in this.entitiesDictionary)
            {
                if (!entityList.entitiesDictionary.ContainsKey(self.Key))
                {
                    this.entities.Add(this.entitiesDictionary[self.Key].Clone() as ClientEntity);
                }
            }
            if (this.entities.Count > 0 || this.removedRecords.Count > 0)
            {
                this.Mode = NetType.Change.Add;
            }
            return (this as T);
        }

        /// <summary>
        /// Equal when neither side has a dictionary, or when both hold the same Ids with
        /// value-equal entities. List order plays no part.
        /// </summary>
        public override bool ValueEqual<T>(T type)
        {
            ClientEntityList entityList = type as ClientEntityList;
            if (entityList == null)
            {
                return false;
            }
            this.ListToDictionary();
            entityList.ListToDictionary();
            if (this.entitiesDictionary == null && entityList.entitiesDictionary == null)
            {
                return true;
            }
            if (this.entitiesDictionary == null || entityList.entitiesDictionary == null || this.entitiesDictionary.Count != entityList.entitiesDictionary.Count)
            {
                return false;
            }
            foreach (KeyValuePair<int, ClientEntity> single in this.entitiesDictionary)
            {
                if (entityList.entitiesDictionary.ContainsKey(single.Key) == false || NetType.ValueEqual<ClientEntity>(entityList.entitiesDictionary[single.Key], single.Value) == false)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Deep-clones the proto members through protobuf, then copies Mode. It then replaces
        /// removedRecords and entities with fresh copies, cloning each entity through its own
        /// Clone. GetEntities is used so that pending dictionary changes reach the copy. The
        /// dictionary is not a proto member, so the copy rebuilds it from its list on first use.
        /// </summary>
        public override NetType Clone()
        {
            ClientEntityList client = ProtoBuf.Serializer.DeepClone<ClientEntityList>(this);
            client.Mode = this.Mode;
            if (this.removedRecords != null)
            {
                client.removedRecords = new List<int>(this.removedRecords);
            }
            if (GetEntities() != null)
            {
                client.entities = new List<ClientEntity>(GetEntities().Count);
                for (int i = 0; i < GetEntities().Count; i++)
                {
                    ClientEntity ei = GetEntities()[i];
                    client.entities.Add(ei.Clone() as ClientEntity);
                }
            }
            return client;
        }
    }
}
