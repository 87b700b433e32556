/*
 * Stores a list of items as their library indices, so it can be serialized and later turned back
 * into objects by indexing into a source list; Get turns null or empty data into an empty list.
 */
using System.Collections.Generic;
using UnityEngine;
using ProtoBuf;
using Thea2.Common;
using Thea2.Server;

[ProtoContract]
public class ItemsList
{
    [ProtoMember(1)]
    public int[] items;

    public ItemsList()
    {
    }

    public ItemsList(List<ItemBase> data)
    {
        items = new int[data.Count];

        for(int i = 0; i < items.Length; i++)
        {
            items[i] = data[i].GetLibraryIndex();
        }
    }

    /// <summary>
    /// Each index is used as a position in source, so source must have the order the indices were
    /// taken from.
    /// </summary>
    public List<ItemBase> Get(List<ItemBase> source)
    {
        if (items == null || items.Length == 0)
            return new List<ItemBase>();

        List<ItemBase> ret = new List<ItemBase>(items.Length);
        for (int i = 0; i < items.Length; i++)
        {
            ret.Add(source[items[i]]);
        }
        return ret;
    }
}
