/*
 * Selects the items an item cargo may contain: items whose rarity lies in the cargo's rounded
 * count range, then those with all required tags, none of the excluded tags and at least one
 * optional tag. The rarity band is cached in a dictionary guarded by a lock, so concurrent tasks
 * reuse one query per range. Any stage that leaves nothing logs a warning naming that stage and
 * returns an empty list, as does a result matching every item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PrinoVio;
using UnityEngine;
using Thea2.Server;
using DBDef;

namespace PrinoVio
{
public class TaskItemCargo : ITask
{
    public object lockObject;

    public ItemCargo ic;
    public List<ItemBase> items;

    /// <summary>
    /// Keyed by rounded min and max rarity; read and written only under lockObject.
    /// </summary>
    public Dictionary<Multitype<int, int>, IEnumerable<ItemBase>> cachedPerResourceBand;
    public object Execute()
    {
        var subTreeOfItems = default(IEnumerable<ItemBase>);
        
        int min = Mathf.RoundToInt(ic.resourceRarityRange.minimumCount);
        int max = Mathf.RoundToInt(ic.resourceRarityRange.maximumCount);
        
        
        lock (lockObject)
        {
            // Keys are matched by their two values with a linear scan rather than a dictionary
            // lookup.
            foreach (var kvp in cachedPerResourceBand)
            {
                if (kvp.Key.t0 == min && kvp.Key.t1 == max)
                {
                    subTreeOfItems = kvp.Value.ToList();
                    break;
                }
            }

            if (subTreeOfItems == null)
            {
                // The stored value is the unevaluated Where query over items; each task
                // materialises its own list with ToList.
                var cachedSubTreeOfItems = items.Where(o => o.rarity >= min && o.rarity <= max);
                cachedPerResourceBand[new Multitype<int, int>(min, max)] = cachedSubTreeOfItems;
                subTreeOfItems = cachedSubTreeOfItems.ToList();
            }
        }
        if(subTreeOfItems.Count() < 1)
        {
            UnityEngine.Debug.LogWarning("Item cargo " + ic.dbName + " is empty Due to rarity");
            return new List<ItemBase>();
        }
        if (ic.requiredTags != null && ic.requiredTags.Length > 0)
        {
            // A null required tag is only logged; filtering still proceeds.
            if (ic.requiredTags.Contains(null))
            {
                UnityEngine.Debug.LogError("[ERROR]cannot require null!");
            }
            subTreeOfItems = subTreeOfItems.Where(o => o.attributes.ContainsAll(ic.requiredTags));
        }

        if (subTreeOfItems.Count() < 1)
        {
            UnityEngine.Debug.LogWarning("Item cargo " + ic.dbName + " is empty Due to ContainsAll filter");
            return new List<ItemBase>();
        }
        if (ic.excludeTags != null && ic.excludeTags.Length > 0)
        {
            subTreeOfItems = subTreeOfItems.Where(o => o.attributes.ContainsNone(ic.excludeTags));
        }
        if (subTreeOfItems.Count() < 1)
        {
            UnityEngine.Debug.LogWarning("Item cargo " + ic.dbName + " is empty Due to ContainsNone filter");
            
            return new List<ItemBase>();
        }
        if (ic.optionalTags != null && ic.optionalTags.Length > 0)
        {
            subTreeOfItems = subTreeOfItems.Where(o => o.attributes.ContainsAny(ic.optionalTags));
        }

        if (subTreeOfItems.Count() < 1)
        {
            UnityEngine.Debug.LogWarning("Item cargo " + ic.dbName + " is empty Due to ContainsAny filter");
            return new List<ItemBase>();
        }

        // A cargo whose filters pass every item is treated as invalid and yields nothing.
        if (subTreeOfItems.Count() == items.Count())
        {
            UnityEngine.Debug.LogError("[ERROR]Item cargo contains ALL items! Item cargo is invalid! " +ic);
            return new List<ItemBase>();
        }

        return subTreeOfItems.ToList();

    }
}
}
