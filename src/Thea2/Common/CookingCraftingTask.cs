/*
 * Builds crafting tasks for cooking recipes, using the same two-ingredient lookup as the building
 * task but matching ItemResource entries. The pack size comes from the recipe's itemsAmount, and
 * remainingCount is -1 instead of a count of one.
 */
using DBDef;
using System.Linq;
using Thea2.Server;
using ProtoBuf;
using Group = Thea2.Server.Group;

namespace Thea2.Common
{
    [ProtoContract]
    public class CookingCraftingTask : CraftingTask
    {
        public CookingCraftingTask() : base()
        {
        }

        public override void Populate(DBDef.CountedResource material1, CountedResource material2)
        {
            base.Populate(material1, material2);

            if (material1 == null || material2 == null)
                return;

            // A match needs the same recipe source plus ingredient 0 equal to material1 and
            // ingredient 1 equal to material2, in both name and count.
            var ib = ItemBase.items.Where(o => o.GetSource() == source.Get() && (o as ItemResource).recipeIngredientCount[0] == material1.resourceCount
            && (o as ItemResource).recipeIngredientCount[1] == material2.resourceCount &&
            (o as ItemResource).recipeIngreadients[0].Get() == material1.resourceName && (o as ItemResource).recipeIngreadients[1].Get() == material2.resourceName).ToList();

            // Any result other than exactly one match logs an error and leaves only the base
            // population in place.
            if (ib.Count != 1)
            {
                UnityEngine.Debug.LogError("[ERROR]Number of options in recipe is different than 1: " + ib.Count);
                return;
            }

            ItemResource ir = ib[0] as ItemResource;

            itemLibraryIndex = ir.GetLibraryIndex();
            // Each completed pack yields the recipe's itemsAmount units, e.g. itemsAmount 3 gives
            // packs of 3.
            packSize = (source.Get() as ItemRecipe).itemsAmount;
            requiredWork = ir.GetCraftingCost();
            remainingCount = -1;
        }

        public override float GetWorkMultiplier()
        {
            return GetWorkMultiplier<CookingCraftingTask>();
        }

        public override System.Collections.Generic.List<GroupTask> GetTaskInGroup()
        {
            Group g = EntityManager.Get<Group>(groupOwner, true);
            // A missing group or task list yields null, so callers must check for null before use.
            if (g == null || g.tasks == null)
                return null;
            return g.tasks.FindAll(o => o is CookingCraftingTask || o is ResourceCraftingTask);
        }
    }
}
