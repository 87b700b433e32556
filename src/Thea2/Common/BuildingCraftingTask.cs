/*
 * Builds crafting tasks for items tagged as buildings. Populate looks up the one crafted item in
 * the global item list whose recipe source, both ingredient names and both counts match the given
 * materials. It then sets up a single-unit task whose required work is the item's crafting cost.
 * NewItemAboutToCraft recycles the owner group's stacks that share the new building's source, and
 * GetTaskInGroup returns the group's building and item crafting tasks together.
 */
using DBDef;
using System.Linq;
using Thea2.Server;
using ProtoBuf;
using System.Collections.Generic;
using Thea2.General;
using System;
using UnityEngine;
using Group = Thea2.Server.Group;

namespace Thea2.Common
{
    [ProtoContract]
    public class BuildingCraftingTask : CraftingTask
    {
        public BuildingCraftingTask() : base()
        {
        }

        public override void Populate(DBDef.CountedResource material1, CountedResource material2)
        {
            base.Populate(material1, material2);

            if (material1 == null || material2 == null)
                return;

            // Ingredients must match in order: material1 against slot 0 and material2 against slot
            // 1, with exact counts, so swapped materials find nothing.
            List<ItemBase> ib = ItemBase.items.Where(o => o.GetSource() == source.Get() && (o as ItemCrafted).recipeIngredientCount[0] == material1.resourceCount
            && (o as ItemCrafted).recipeIngredientCount[1] == material2.resourceCount &&
            (o as ItemCrafted).recipeIngreadients[0].Get() == material1.resourceName && (o as ItemCrafted).recipeIngreadients[1].Get() == material2.resourceName).ToList();

            // With zero or several matches, the task keeps only what base.Populate set and none of
            // the item fields below are filled in.
            if (ib.Count != 1)
            {
                Debug.LogError("[ERROR]Number of options in recipe is different than 1: " + ib.Count);
                return;
            }

            ItemCrafted ir = ib[0] as ItemCrafted;

            itemLibraryIndex = ir.GetLibraryIndex();
            // One building per task: a pack of one and one unit remaining.
            packSize = 1;
            requiredWork = ir.GetCraftingCost();
            remainingCount = 1;
        }

        public void SetSkill(Skill skill)
        {
            this.skill = skill;
        }

        public void NewItemAboutToCraft(ItemBase ib)
        {
            Group g = EntityManager.Get(groupOwner, true) as Group;

            DBDef.DBClass recipeSource = ib.GetSource();

            if(g.items != null)
            {
                if (ib.attributes.Contains(TAG.BUILDING))
                {
                    // Every stack whose item comes from the same recipe source as the new item is
                    // recycled with its full count, e.g. a stack of 2 calls Recycle(2, ...).
                    List<CountEntityBase> ceb = g.items.FindAll(o => o.GetItem().GetSource() == recipeSource);
                    foreach(CountEntityBase c in ceb)
                    {
                        ItemCrafted ic = c.GetItem() as ItemCrafted;
                        // Entries whose item is not an ItemCrafted are skipped rather than
                        // recycled.
                        if (ic == null)
                            continue;
                        ic.Recycle(c.count, NOGameDifficultySettings.DismantleTest(), NOGameDifficultySettings.DismantleTest());
                    }
                }
            }
        }

        public override float GetWorkMultiplier()
        {
            return GetWorkMultiplier<BuildingCraftingTask>();
        }

        public override List<GroupTask> GetTaskInGroup()
        {
            Group g = EntityManager.Get<Group>(groupOwner, true);
            // Returns null, not an empty list, when the owner group or its task list is missing.
            if (g == null || g.tasks == null)
                return null;
            return g.tasks.FindAll(o => o is BuildingCraftingTask || o is ItemCraftingTask);
        }
    }
}
