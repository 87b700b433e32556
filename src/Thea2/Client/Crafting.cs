/*
 * Crafting variant of the crafting task list that sets the crafting tag and lists only item and
 * building crafting tasks.
 */
using UnityEngine;
using UnityEngine.UI;
using PrinoVio;
using Thea2.Common;

namespace Thea2.Client
{
    public class Crafting : CraftingTaskScreenBase
    {
        public override void OnStart()
        {
            taskTag = DBDef.TAG.CRAFTING;

            base.OnStart();
        }

        protected override bool SelectRelevantTasks(GroupTask t)
        {
            return (t is ItemCraftingTask) || (t is BuildingCraftingTask);
        }
    }
}
