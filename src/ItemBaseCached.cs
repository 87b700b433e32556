/*
 * Saves the item library and its lookup tables to a protobuf cache file and restores them, so they
 * can be rebuilt without going through the full load. PrepareForSerialization copies static state
 * from ItemBase and DescriptionInfoUtils into this object's members, and Save writes it. Load
 * reads the file back, and ReadAfterDeserialization checks the database hash and then pushes the
 * data back into those same statics. Cross-references are stored as positions in the items list,
 * so that list's order must be the same on both sides.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using ProtoBuf;
using Thea2.Common;
using Thea2.Server;
using DBDef;

[ProtoContract]
public class ItemBaseCached
{
    [ProtoMember(1)]
    public int unused_ID;

    [ProtoMember(2)]
    public List<ItemBase> items;

    [ProtoMember(3)]
    public List<DBReference<DBDef.ItemCargo>> cargos;

    [ProtoMember(4)]
    public List<ItemsList> cargoContainers;

    [ProtoMember(5)]
    public List<int> resourceItems;

    [ProtoMember(6)]
    public List<CustomDescriptionInfo> customDescriptionInfos;

    [ProtoMember(7)]
    public MHHash dbHash;

    public void PrepareForSerialization()
    {
        dbHash = Thea2.Common.DataBase.databaseHash;

        // This stores a reference to ItemBase.items, not a copy, so the list written out is the
        // live one.
        items = ItemBase.items; //this should be enough to move all data actually

        cargos = new List<DBReference<ItemCargo>>();
        cargoContainers = new List<ItemsList>();
        // cargos and cargoContainers are parallel lists: the key at position i belongs with the
        // container at position i.
        foreach(var pair in ItemBase.itemCargoItems)
        {
            //how unity serializing works is retarded.
            cargos.Add(pair.Key);
            ItemsList il = new ItemsList(pair.Value);
            cargoContainers.Add(il);
        }

        resourceItems = new List<int>();
        foreach(var pair in ItemBase.resourceToItem)
        {
            // Only the item's library index is stored, not the Resource key; on load the key is
            // recovered through GetResource().
            resourceItems.Add(pair.Value.GetLibraryIndex());
        }

        // When the dictionary is null, customDescriptionInfos stays null, and on load the
        // dictionary is then left untouched.
        if(DescriptionInfoUtils.customDIdictionary != null)
        {
            customDescriptionInfos = new List<CustomDescriptionInfo>();
            foreach(var pair in DescriptionInfoUtils.customDIdictionary)
            {
                customDescriptionInfos.Add(new CustomDescriptionInfo(pair.Key, pair.Value));
            }
        }

        Debug.Log("ItemBaseCached: Ready for Serialization");
    }

    public bool ReadAfterDeserialization()
    {
        if(dbHash != Thea2.Common.DataBase.databaseHash)
        {
            // A hash mismatch rejects the cache unless the PlayerPrefs key is set and nonzero, in
            // which case loading continues with an error logged.
            if(PlayerPrefs.HasKey("ForceToLoadItemCache") == false || PlayerPrefs.GetInt("ForceToLoadItemCache") == 0)
            {
                return false;
            }
            else
            {
                Debug.LogError("[BE CAREFUL!] Game starts trying to force item cache after detecting differences, it can lead to errors later. Continue at your own risk!");
            }
        }

        ItemBase.items = items;

        foreach(var fakeitem in items)
        {
            EntityManager.Get().RegisterPostLoad(fakeitem);
        }

        // If cargos[1] resolves to null, its container is skipped; pairing by i keeps every later
        // cargo matched with its own container.
        ItemBase.itemCargoItems = new Dictionary<ItemCargo, List<ItemBase>>();
        for(int i = 0; i < cargos.Count; i++)
        {
            var get = cargos[i].Get();
            if(get == null)
            {
                Debug.LogError("Loading Cache failed to link data with item cargo");
                continue;
            }
            ItemBase.itemCargoItems[get] = cargoContainers[i].Get(items);
        }

        ItemBase.resourceToItem = new Dictionary<Resource, ItemResource>();
        foreach(int index in resourceItems)
        {
            // Each stored index is used directly as a position in items; an entry that is not an
            // ItemResource is logged and left out of the map.
            var it = items[index];
            if(it is ItemResource)
            {
                ItemBase.resourceToItem[(items[index] as ItemResource).GetResource()] = items[index] as ItemResource;
            }
            else
            {
                Debug.LogError("[ERROR]item is not a resource! cache invalid");
            }
        }

        // For example, with 300 cached items minIndex becomes 300, so entities registered later
        // start above the loaded range.
        EntityManager.Get().minIndex = items.Count; //so new items are not overriding loaded data

        if(customDescriptionInfos != null)
        {
            // The dictionary is replaced with an empty one before each entry's PostDeCache runs.
            DescriptionInfoUtils.customDIdictionary = new Dictionary<DescriptionInfo, long>();
            foreach(CustomDescriptionInfo cdi in customDescriptionInfos)
            {
                cdi.PostDeCache();
            }
        }

        Debug.Log("ItemBaseCached: Processed pos Deserialization");
        return true;
    }

    public static void Save()
    {
        ItemBaseCached ic = new ItemBaseCached();
        ic.PrepareForSerialization();

        SaveManager.SaveData<ItemBaseCached>(ic, "items.cache", SaveManager.GetStorageDataPath(true), false);
    }

    public static bool Load()
    {
        var foo = SaveManager.GetStorageDataPath(true);

        MHHash hash;

        // Returns false when no data comes back or when the hash check rejects it.
        var ic = SaveManager.LoadData<ItemBaseCached>("items.cache", foo, false, out hash);

        if(ic != null)
        {
            return ic.ReadAfterDeserialization();
        }

        return false;
    }

    public static void Delete()
    {
        var foo = SaveManager.GetStorageDataPath(true);

        var path = Path.Combine(foo, "items.cache");

        if(File.Exists(path))
            File.Delete(path);

        Debug.Log("Data Item Cached Cleared");
    }
}
