/*
 * Builds library templates for crafted items and resource items from recipe data, and turns
 * templates into live items. Each crafted subclass's static Initialize walks its recipes' two
 * material rows and expands every listed resource through GetChildrenWithSelf. It then creates one
 * template per distinct pairing of ingredients and counts. Templates go into the shared items
 * list, and each gets a non-positive ID whose absolute value is its index there. Craft deep-clones
 * a template through protobuf and registers the copy. For crafted items, weight, crafting cost,
 * base value and recycling yield come from the two ingredients and their counts, while cooking
 * recipes are handled only by ItemResource.Initialize.
 */
using DBDef;
using System.Collections.Generic;
using Thea2.Common;
using UnityEngine;
using PrinoVio;
using System;
using ProtoBuf;
using System.Reflection;

namespace Thea2.Server
{
    /// <summary>
    /// Item crafted from a recipe and two ingredients.
    /// Weight, crafting cost and value depend on the ingredients.
    /// </summary>
    [ProtoContract]
    [ProtoInclude(125, typeof(ItemCraftedBuilding))]
    [ProtoInclude(126, typeof(ItemCraftedEquipment))]
    [ProtoInclude(127, typeof(ItemCraftedResource))]
    public abstract class ItemCrafted : ItemBase
    {
        [ProtoMember(1)]
        public bool requiresMoreThanMinRecipe;

        /// <summary>
        /// CreateForMaterial calls this after both ingredient arrays are set, so implementations
        /// may read recipeIngreadients and recipeIngredientCount; the overrides store the recipe
        /// and replace attributes with a fresh set.
        /// </summary>
        protected abstract void AddSource<T>(T recipe);

        /// <summary>
        /// A parameterless constructor is needed both by the new() constraint in CreateForMaterial
        /// and by protobuf deserialization during Craft.
        /// </summary>
        public ItemCrafted() { }

        /// <summary>
        /// Generates every ingredient combination for one recipe and registers each one as a
        /// template; T must derive from ItemCrafted, since the created object is cast to it and
        /// used without a null check.
        /// </summary>
        protected static void CreateForMaterial<T>(DBClass recipe, RecipeBase recipeBase, MaterialRow[] source, int materialRowIndex, List<Resource> selections, List<int> selectionCount) where T : new()
        {
            // A single row is paired with itself, so a row listing Wood produces a Wood and Wood
            // item; any row count other than one or two is logged and creates nothing.
            if (source.Length != 2)
            {
                if (source.Length == 1)
                {
                    source = new MaterialRow[] { source[0], source[0] };
                }
                else
                {
                    Debug.LogWarning("Recipe " + recipe.dbName + " offer " + source.Length + " number of resource rows!");
                    return;
                }
            }

            // Maps each first ingredient to the (second ingredient, first count, second count)
            // triples already built, so a combination reached twice through overlapping expansions
            // is created only once.
            Dictionary<Resource, List<Multitype<Resource, int, int>>> addedRess = new Dictionary<Resource, List<Multitype<Resource, int, int>>>();
            // Cooking recipes yield cooked-food ItemResource entries in ItemResource.Initialize
            // instead of crafted equipment.
            if (recipe.dbName.StartsWith("ITEM_REC-COOKING"))
            {
                return;
            }

            foreach (var resA in source[0].materials)
            {
                // Every member of the set returned for the listed resource becomes a candidate
                // first ingredient, and the same expansion is applied to the second row below.
                HashSet<Resource> childrenA = DBTypeUtils<Resource>.GetChildrenWithSelf(resA.resourceName);
                foreach (var resAChild in childrenA)
                {
                    List<Multitype<Resource, int, int>> added = null;
                    if (addedRess.ContainsKey(resAChild))
                    {
                        added = addedRess[resAChild];
                    }
                    else
                    {
                        added = new List<Multitype<Resource, int, int>>();
                        addedRess[resAChild] = added;
                    }
                    foreach (var resB in source[1].materials)
                    {
                        HashSet<Resource> childrenB = DBTypeUtils<Resource>.GetChildrenWithSelf(resB.resourceName);
                        foreach (var resBChild in childrenB)
                        {
                            // create new item
                            if (added.Find((Multitype<Resource, int, int> o) => { return ((object)o.t0) == ((object)resBChild) && o.t1 == resA.resourceCount && o.t2 == resB.resourceCount; }) != null)
                            {
                                // The lambda casts both sides to object, so the duplicate test is
                                // reference equality on the resource instances plus equal counts.
                                continue;
                            }
                            // The triple is recorded before the item is built, so later identical
                            // combinations in this recipe are skipped.
                            added.Add(new Multitype<Resource, int, int>(resBChild, resA.resourceCount, resB.resourceCount));

                            T item = new T();
                            ItemCrafted itemCrafted = (item as ItemCrafted);

                            // The ingredients must be in place before AddSource and
                            // AddMaterialAttributes run, because both read these arrays.
                            itemCrafted.recipeIngreadients = new DBReference<Resource>[2] { resAChild, resBChild };
                            itemCrafted.recipeIngredientCount = new int[2] { resA.resourceCount, resB.resourceCount };
                            // Rarity is the higher of the two ingredients' values, so ingredients
                            // with rarities 20 and 35 give 35.
                            itemCrafted.rarity = resAChild.rarity > resBChild.rarity ? resAChild.rarity : resBChild.rarity;
                            // AddSource replaces attributes with a new set, so it has to run
                            // before AddMaterialAttributes, which adds to that set.
                            itemCrafted.AddSource(recipe);
                            itemCrafted.AddMaterialAttributes();
                            itemCrafted.RegisterForSourceLibrary();
                            itemCrafted.FindDescriptionInfo(resAChild.dbName, resBChild.dbName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds resource-type tags from the ingredients; when both references compare equal, the
        /// shared resource's tags are applied once instead of twice.
        /// </summary>
        void AddMaterialAttributes()
        {
            if (recipeIngreadients[0] != recipeIngreadients[1])
            {
                attributes.InitializeFrom(recipeIngreadients[0].Get().tags, ETagType.ResourcesType);
                attributes.InitializeFrom(recipeIngreadients[1].Get().tags, ETagType.ResourcesType);
            }
            else
            {
                attributes.InitializeFrom(recipeIngreadients[0].Get().tags, ETagType.ResourcesType);
            }
        }

        /// <summary>
        /// The ID is the negated list size before adding, so an item added when items holds 40
        /// entries gets ID -40 and sits at index 40. Craft treats a negative ID as the mark of a
        /// template.
        /// </summary>
        protected virtual void RegisterForSourceLibrary()
        {
            ID = -1 * items.Count;
            items.Add(this);
        }

        /// <summary>
        /// Searches the items icon library for a matching recipe link and returns its description
        /// for this ingredient pair. Otherwise it falls back to the recipe's public recipeBase
        /// field read by reflection, and logs and returns null when that field does not exist.
        /// </summary>
        public DescriptionInfo FindDescriptionInfo(string firstRes, string secondRes)
        {
            var icons = Globals.GetInstanceFromDB<IconToRecipesLibrary>(ICON_TO_RECIPES_LIBRARY.ITEMS_LIBRARY);
            foreach (var t in icons.iconRecipeLink)
            {
                if (t.itemRecipe != null &&
                    t.itemRecipe.dbName == GetSource().dbName &&
                    t.resourceRecipe != null && t.resourceRecipe.dbName == GetSource().dbName &&
                    t.buildingRecipe != null && t.buildingRecipe.dbName == GetSource().dbName)
                {
                    foreach (var r in t.iconResLink)
                    {
                        // A link with no resource acts as a catch-all and returns at once, so a
                        // catch-all listed before specific links hides them.
                        if (r.resorceName == null)
                        {
                            return r.descriptionInfo;
                        }

                        if (r.resorceName.dbName == firstRes)
                        {
                            // A link naming only a first resource matches any second ingredient.
                            if (r.secondResorceName == null || r.secondResorceName.dbName == secondRes)
                            {
                                return r.descriptionInfo;
                            }
                        }
                    }
                }
            }
            // Reflection is used because GetSource returns the base DBClass; GetField finds only
            // public fields, and the value is cast with as, so a field holding something other
            // than a DescriptionInfo yields null.
            System.Reflection.FieldInfo fi = GetSource().GetType().GetField("recipeBase");
            if (fi != null)
            {
                DescriptionInfo di = fi.GetValue(GetSource()) as DescriptionInfo;
                return di;
            }
            Debug.Log("Item " + GetSource().dbName + " does not have description info for resources: " + firstRes + ", " + secondRes);
            return null;
        }

        /// <summary>
        /// Builds the recipe name followed by each ingredient name, separated by commas.
        /// </summary>
        public override string GetComaSepString()
        {
            var str = GetSource().dbName;
            str = str + ", ";
            foreach (var r in recipeIngreadients)
            {
                str = str + ", " + r.dbName;
            }
            return str;
        }

        /// <summary>
        /// DeepClone makes the copy through a protobuf serialize and deserialize round trip, so
        /// only serialized state reaches the new item.
        /// </summary>
        public override ItemBase Craft(float craftingQuality = 1f)
        {
            ItemBase spawnedItem = ProtoBuf.Serializer.DeepClone(this);
            // A clone of a template records the template's negative ID; a clone of an already
            // crafted item inherits that item's librarySource, so every copy points back at the
            // same template.
            if(ID < 0)
            {
                spawnedItem.librarySource = ID;
            }
            else
            {
                spawnedItem.librarySource = librarySource;
            }
            
            // The copied ID is cleared before Register so the live item does not carry the
            // template's ID.
            spawnedItem.ID = 0;
            spawnedItem.Register();
            // The cloned attributes are pointed at the clone itself and marked dirty.
            spawnedItem.attributes.owner = spawnedItem;
            spawnedItem.attributes.SetDirty();
            return spawnedItem;
        }

        /// <summary>
        /// Weight is the sum of ingredient weight times count. An item recipe then multiplies by
        /// its multiplier and adds its base, a building recipe multiplies only when its multiplier
        /// is positive, and the resource type's weight factor applies last. Example: 2 by 3 plus 1
        /// by 4 gives 10, multiplier 0.5 and base 1 give 6, and a factor of 1.5 gives 9. Without
        /// ingredients, weight is left unchanged.
        /// </summary>
        public override void CalcualteWeight()
        {
            if (recipeIngreadients != null)
            {
                float calcWeight = 0;

                for (int i = 0; i < recipeIngreadients.Length; i++)
                {
                    calcWeight += recipeIngreadients[i].Get().weight * recipeIngredientCount[i];
                }

                if (GetSource() is ItemRecipe)
                {
                    ItemRecipe ir = GetSource() as ItemRecipe;
                    calcWeight *= ir.weightMultiplier;
                    calcWeight += ir.weightBase;
                }
                else if (GetSource() is BuildingRecipe)
                {
                    BuildingRecipe ir = GetSource() as BuildingRecipe;
                    if (ir.weightMultiplier > 0)
                    {
                        calcWeight *= ir.weightMultiplier;
                    }
                }
                // Resource recipes skip both recipe branches and receive only this resource-type
                // factor.
                calcWeight *= GetResourceType().weight;
                weight = new FInt(calcWeight);
            }

        }

        /// <summary>
        /// Each ingredient unit costs 10 plus half the ingredient's rarity. Counts 3 and 2 with
        /// rarities 20 and 40 give 30 + 30 + 30 + 40 = 130. A craftingTimePercent of 50 halves that
        /// to 65, and a percent of 0 leaves it unscaled. The resource type's craftingCost factor
        /// applies before rounding, and the result is 0 without ingredients.
        /// </summary>
        public override int GetCraftingCost()
        {
            if (recipeIngreadients != null)
            {
                float cost = 0;
                for (int i = 0; i < recipeIngreadients.Length; i++)
                {
                    cost += recipeIngredientCount[i] * 10;
                    cost += .5f * recipeIngreadients[i].Get().rarity * recipeIngredientCount[i];
                }

                if (GetSource() != null)
                {
                    System.Reflection.FieldInfo fi = GetSource().GetType().GetField("recipeBase");
                    if (fi != null)
                    {
                        RecipeBase rbase = fi.GetValue(GetSource()) as RecipeBase;
                        if (rbase.craftingTimePercent != 0)
                        {
                            float per = rbase.craftingTimePercent * .01f;
                            cost *= per;
                        }
                    }
                }

                cost *= GetResourceType().craftingCost;
                return Mathf.RoundToInt(cost);
            }
            return 0;
        }

        /// <summary>
        /// Base value is the sum of ingredient worth times count, with no recipe or resource-type
        /// factor, and zero without ingredients.
        /// </summary>
        public FInt GetBaseValue()
        {
            if (recipeIngreadients != null)
            {
                float val = 0;
                for (int i = 0; i < recipeIngreadients.Length; i++)
                {
                    val += recipeIngreadients[i].Get().worth * recipeIngredientCount[i];
                }
                return new FInt(val);
            }
            return FInt.ZERO;
        }

        /// <summary>
        /// Returns part of the ingredients to the item's group and then removes count items from
        /// it; nothing happens when the item has no group or no ingredients.
        /// </summary>
        public void Recycle(int count, int percentageOfRes1, int percentageOfRes2)
        {
            if (recipeIngreadients != null && GetGroup() != null)
            {
                for (int i = 0; i < recipeIngreadients.Length; i++)
                {
                    int gainedItem = recipeIngredientCount[i];
                    if (i == 0)
                    {
                        // Yield is count times ingredient count times percent over 100, rounded.
                        // Recycling 2 items with 3 units at 50 percent gives 3. Mathf.RoundToInt
                        // sends exact halves to the even neighbour, so 2.5 becomes 2.
                        gainedItem = Mathf.RoundToInt(count * gainedItem * percentageOfRes1 * 0.01f);
                    }
                    else if (i == 1)
                    {
                        gainedItem = Mathf.RoundToInt(count * gainedItem * percentageOfRes2 * 0.01f);
                    }
                    DBReference<Resource> resName = recipeIngreadients[i];
                    Resource res = resName.Get();
                    ItemResource itemRes = ItemBase.SpawnItemForResource(res);
                    // An ingredient whose yield rounds to zero adds nothing, but the items are
                    // still removed afterward.
                    if (gainedItem > 0)
                    {
                        GetGroup().AddItem(itemRes, gainedItem);
                    }
                }
                GetGroup().RemoveItem(this, count);
            }
        }


    }


    /// <summary>
    /// Item crafted using a building recipe
    /// </summary>
    [ProtoContract]
    public class ItemCraftedBuilding : ItemCrafted
    {
        /// <summary>
        /// protobuf-net serializes each level of an included subclass separately, so field number 1
        /// here does not clash with the base class's field 1.
        /// </summary>
        [ProtoMember(1)]
        public DBReference<BuildingRecipe> source;
        /// <summary>
        /// This cache is not serialized, so an item produced by Craft starts without it and looks
        /// its description up again.
        /// </summary>
        private DescriptionInfo description;

        public ItemCraftedBuilding() : base()
        {

        }

        /// <summary>
        /// The new modifier hides ItemBase.Initialize, so this static method runs only when called
        /// through this type; it does nothing when the database returns no building recipes.
        /// </summary>
        new public static void Initialize()
        {
            List<BuildingRecipe> recipes = Globals.GetTypeFromDB<BuildingRecipe>();
            if (recipes == null)
            {
                return;
            }
            foreach (BuildingRecipe et in recipes)
            {
                MaterialRow[] dbMaterials = et.recipeBase.materialRows;
                CreateForMaterial<ItemCraftedBuilding>(et, et.recipeBase, dbMaterials, 0, new List<Resource>(), new List<int>());
            }
        }

        /// <summary>
        /// Stores the recipe, rebuilds attributes from the recipe's tags, and adds each
        /// ingredient's essences scaled by its count. Wild resources add 1.2 times as much, so an
        /// essence of 5 with count 3 from a Wild resource adds 18.
        /// </summary>
        protected override void AddSource<T>(T recipe)
        {
            source = recipe as BuildingRecipe;
            attributes = new Attributes(this);
            attributes.InitializeFrom(source.Get().recipeBase.tags);
            // Both loops run even when the ingredients are the same resource, so that resource's
            // essences are added once per row.
            foreach (CountedTag t in recipeIngreadients[0].Get().essences)
            {
                float mult = 1;
                if (recipeIngreadients[0].Get().resourceType == EResourceType.Wild)
                {
                    mult = 1.2f;
                }
                attributes.AddToBase(t.tag, t.amount * recipeIngredientCount[0] * mult);
            }
            foreach (CountedTag t in recipeIngreadients[1].Get().essences)
            {
                float mult = 1;
                if (recipeIngreadients[1].Get().resourceType == EResourceType.Wild)
                {
                    mult = 1.2f;
                }
                attributes.AddToBase(t.tag, t.amount * recipeIngredientCount[1] * mult);
            }
        }

        public override DBClass GetSource()
        {
            return (BuildingRecipe)source;
        }

        public override DescriptionInfo GetDescriptionInfo()
        {
            var icons = (IconToRecipesLibrary)(ICON_TO_RECIPES_LIBRARY.BUILDINGS_LIBRARY);
            foreach (var t in icons.iconRecipeLink)
            {
                // Among links for this recipe, the first one whose first resource equals the first
                // ingredient is taken. A later such link replaces it only when its second resource
                // also equals the second ingredient.
                if (t.buildingRecipe != null &&
                    t.buildingRecipe == source.Get())
                {
                    foreach (var r in t.iconResLink)
                    {
                        if (r.resorceName == recipeIngreadients[0].Get())
                        {
                            if (description == null)
                            {
                                description = r.descriptionInfo;
                            }
                            else if (r.secondResorceName == recipeIngreadients[1].Get())
                            {
                                description = r.descriptionInfo;
                            }
                        }
                    }
                }
            }
            // The recipe's own description is the fallback, and the result stays cached, so a
            // later call begins with it and only a full two-ingredient match can replace it.
            if (description == null)
            {
                description = source.Get().recipeBase.descriptionInfo;
            }
            return description;
        }
    }


    [ProtoContract]
    public class ItemCraftedEquipment : ItemCrafted
    {
        [ProtoMember(1)]
        public DBReference<ItemRecipe> source;

        /// <summary>
        /// The owner is serialized, so Craft's clone keeps whatever owner reference the source item
        /// had.
        /// </summary>
        [ProtoMember(3)]
        public EntityReference<Character> owner;

        /// <summary>
        /// This cache is not serialized, so cloned items rebuild it on first use.
        /// </summary>
        DescriptionInfo description;

        public ItemCraftedEquipment() : base()
        {

        }

        /// <summary>
        /// Also receives cooking recipes, which CreateForMaterial returns from without creating
        /// anything.
        /// </summary>
        new public static void Initialize()
        {
            List<ItemRecipe> recipes = Globals.GetTypeFromDB<ItemRecipe>();
            if (recipes == null)
            {
                return;
            }
            foreach (ItemRecipe et in recipes)
            {
                MaterialRow[] dbMaterials = et.recipeBase.materialRows;
                CreateForMaterial<ItemCraftedEquipment>(et, et.recipeBase, dbMaterials, 0, new List<Resource>(), new List<int>());
            }
        }

        /// <summary>
        /// Same essence rule as buildings: each ingredient's essences scale by its count, and Wild
        /// resources by a further 1.2.
        /// </summary>
        protected override void AddSource<T>(T recipe)
        {
            source = recipe as ItemRecipe;
            attributes = new Attributes(this);
            attributes.InitializeFrom(source.Get().recipeBase.tags);
            foreach (CountedTag t in recipeIngreadients[0].Get().essences)
            {
                float mult = 1;
                if (recipeIngreadients[0].Get().resourceType == EResourceType.Wild)
                {
                    mult = 1.2f;
                }
                attributes.AddToBase(t.tag, t.amount * recipeIngredientCount[0] * mult);
            }
            foreach (CountedTag t in recipeIngreadients[1].Get().essences)
            {
                float mult = 1;
                if (recipeIngreadients[1].Get().resourceType == EResourceType.Wild)
                {
                    mult = 1.2f;
                }
                attributes.AddToBase(t.tag, t.amount * recipeIngredientCount[1] * mult);
            }
        }

        public override DBClass GetSource()
        {
            return (ItemRecipe)source;
        }

        /// <summary>
        /// Returns null when no owner reference is set, instead of dereferencing it.
        /// </summary>
        public Character GetOwner()
        {
            if (owner != null)
            {
                return owner.Get();
            }
            return null;
        }

        /// <summary>
        /// Beyond the base check, two equipment items must have the same owner, so items worn by
        /// different characters never stack.
        /// </summary>
        public override bool IsStackableEqual(EntityInstance ei)
        {
            if(!base.IsStackableEqual(ei))
            {
                return false;
            }
            ItemCraftedEquipment eq = ei as ItemCraftedEquipment;
            if(eq.owner != owner)
            {
                return false;
            }
            return true;
        }

        public override DescriptionInfo GetDescriptionInfo()
        {
            var icons = (IconToRecipesLibrary)(ICON_TO_RECIPES_LIBRARY.ITEMS_LIBRARY);
            foreach (var t in icons.iconRecipeLink)
            {
                // The matching rules and cache behave as in
                // ItemCraftedBuilding.GetDescriptionInfo, here over item recipes.
                if (t.itemRecipe != null &&
                    t.itemRecipe == source.Get())
                {
                    foreach (var r in t.iconResLink)
                    {
                        if (r.resorceName == recipeIngreadients[0].Get())
                        {
                            if (description == null)
                            {
                                description = r.descriptionInfo;
                            }
                            else if (r.secondResorceName == recipeIngreadients[1].Get())
                            {
                                description = r.descriptionInfo;
                            }
                        }
                    }
                }
            }
            if (description == null)
            {
                description = source.Get().recipeBase.descriptionInfo;
            }
            return description;
        }

        /// <summary>
        /// With onlyIfSeparated set, the item is unequipped only when the owner's group differs
        /// from the item's group; without it, any owned item is unequipped, and restack is passed
        /// through.
        /// </summary>
        public void UnEquip(bool onlyIfSeparated, bool restack)
        {
            if (owner != null)
            {
                if (!onlyIfSeparated || owner.Get().group.Get() != group.Get())
                {
                    owner.Get().UnEquip(this, restack);
                }
            }
        }

        /// <summary>
        /// Counts the recipe's slot entries that are RightHand or None, so a list of RightHand and
        /// None gives 2 and a list with neither gives 0.
        /// </summary>
        public override int HandSlots()
        {
            int slots = 0;
            foreach (EInventorySlot slot in source.Get().inventorySlot)
            {
                if (slot == EInventorySlot.RightHand)
                {
                    slots++;
                }
                if (slot == EInventorySlot.None)
                {
                    slots++;
                }
            }
            return slots;
        }

        /// <summary>
        /// The item is removed from a live owner without restacking before the base destroy runs.
        /// </summary>
        public override void Destroy()
        {
            if (owner != null && owner.Get() != null)
            {
                owner.Get().UnEquip(this, false);
            }
            base.Destroy();
        }
    }

    [ProtoContract]
    public class ItemCraftedResource : ItemCrafted
    {
        [ProtoMember(1)]
        public DBReference<ResourceRecipe> source;

        /// <summary>
        /// Caches the output resource's description; it is not serialized.
        /// </summary>
        DescriptionInfo di;

        public ItemCraftedResource() : base()
        {

        }

        /// <summary>
        /// When the database returns no resource recipes, nothing is created.
        /// </summary>
        new public static void Initialize()
        {
            List<ResourceRecipe> recipes = Globals.GetTypeFromDB<ResourceRecipe>();
            if (recipes == null)
            {

            }
            else
            {
                foreach (ResourceRecipe et in recipes)
                {
                    MaterialRow[] dbMaterials = et.recipeBase.materialRows;
                    CreateForMaterial<ItemCraftedResource>(et, et.recipeBase, dbMaterials, 0, new List<Resource>(), new List<int>());
                }
            }
        }

        /// <summary>
        /// Only the recipe's tags are applied here, with no ingredient essences; ingredient
        /// resource-type tags come afterward from AddMaterialAttributes.
        /// </summary>
        protected override void AddSource<T>(T recipe)
        {
            source = recipe as ResourceRecipe;

            attributes = new Attributes(this);
            attributes.InitializeFrom(source.Get().recipeBase.tags);
        }

        public override DBClass GetSource()
        {
            return (ResourceRecipe)source;
        }

        public override DescriptionInfo GetDescriptionInfo()
        {
            if (di == null)
            {
                di = source.Get().resourceName.descriptionInfo;
            }
            return di;
        }
    }

    [ProtoContract]
    public class ItemResource : ItemBase
    {
        /// <summary>
        /// GetCraftingCost returns this for items whose source is an item recipe, which in
        /// Initialize means cooked food.
        /// </summary>
        public const int foodCraftWork = 50;

        /// <summary>
        /// GetCraftingCost returns this for items whose source is a resource recipe.
        /// </summary>
        public const int resourceCraftWork = 100;

        [ProtoMember(1)]
        public DBReference<Resource> resource;

        //generated from these
        [ProtoMember(2)]
        public DBReference<DBClass> recipeSource;

        public ItemResource() : base()
        {
        }

        /// <summary>
        /// Adds a placeholder when the shared list is empty so that no real resource receives ID 0.
        /// It then adds one template per database resource except cooked food, and finally one
        /// cooked-food template per ingredient combination of every cooking recipe.
        /// </summary>
        new public static void Initialize()
        {
            List<string> resources = Globals.GetNamesOfTypeFromDB<Resource>();
            var cookedRes = Globals.GetInstanceFromDB<Resource>(RES.COOKED_FOOD);

            if (items.Count == 0)
            {
                ItemResource ir = new ItemResource();
                ir.rarity = 150;
                ir.attributes = new Attributes(ir);
                items.Add(ir);
            }

            foreach (string r in resources)
            {
                // Cooked food gets no plain template and no resourceToItem entry; it exists only
                // as the cooked combinations built below.
                if (r == cookedRes.dbName)
                {
                    continue;
                }
                Resource res = Globals.GetInstanceFromDB<Resource>(r);
                ItemResource itItemResource = new ItemResource();
                itItemResource.resource = res;
                // List.Find gives the first resource recipe producing this resource, or the
                // default value when no recipe produces it.
                itItemResource.recipeSource = Globals.GetTypeFromDB<ResourceRecipe>().Find((ResourceRecipe o) => { return o.resourceName == res; });
                itItemResource.attributes = new Attributes(itItemResource);
                itItemResource.attributes.InitializeFrom(itItemResource.resource.Get().tags);
                itItemResource.rarity = itItemResource.resource.Get().rarity;
                if (itItemResource.resource.Get().essences != null)
                {
                    foreach (CountedTag t in itItemResource.resource.Get().essences)
                    {
                        float mult = 1;
                        if(itItemResource.resource.Get().resourceType == EResourceType.Wild)
                        {
                            mult = 1.2f;
                        }
                        // Plain resources add essences at their base amount, with no count, and
                        // Wild resources still get the 1.2 multiplier.
                        itItemResource.attributes.AddToBase(t.tag, t.amount * mult);
                    }
                }

                itItemResource.ID = -1 * items.Count;
                items.Add(itItemResource);
                // Lets code look up a resource's template directly instead of scanning items.
                resourceToItem[res] = itItemResource;
            }

            foreach (ItemRecipe ir in Globals.GetTypeFromDB<ItemRecipe>())
            {
                if (ir.dbName.StartsWith("ITEM_REC-COOKING"))
                {
                    ItemRecipe itItemRecipe = ir;
                    Dictionary<Resource, List<Multitype<Resource, int, int>>> addedRess = new Dictionary<Resource, List<Multitype<Resource, int, int>>>();

                    var source = itItemRecipe.recipeBase.materialRows;

                    // Pairs are expanded and deduplicated exactly as in CreateForMaterial.
                    foreach (var resA in source[0].materials)
                    {
                        HashSet<Resource> childrenA = DBTypeUtils<Resource>.GetChildrenWithSelf(resA.resourceName);
                        
                        foreach (var resAChild in childrenA)
                        {
                            List<Multitype<Resource, int, int>> added = null;
                            if (addedRess.ContainsKey(resAChild))
                            {
                                added = addedRess[resAChild];
                            }
                            else
                            {
                                added = new List<Multitype<Resource, int, int>>();
                                addedRess[resAChild] = added;
                            }
                            foreach (var resB in source[1].materials)
                            {
                                HashSet<Resource> childrenB = DBTypeUtils<Resource>.GetChildrenWithSelf(resB.resourceName);
                                foreach (var resBChild in childrenB)
                                {
                                    // create new item
                                    if (added.Find((Multitype<Resource, int, int> o) => { return ((object)o.t0) == ((object)resBChild) && o.t1 == resA.resourceCount && o.t2 == resB.resourceCount; }) != null)
                                    {
                                        continue;
                                    }
                                    added.Add(new Multitype<Resource, int, int>(resBChild, resA.resourceCount, resB.resourceCount));
                                    ItemResource newItemResource = new ItemResource();
                                    // Every cooked template uses the cooked food resource;
                                    // combinations differ in attributes, rarity, ingredients and
                                    // description.
                                    newItemResource.resource = cookedRes;
                                    newItemResource.recipeSource = itItemRecipe;
                                    newItemResource.attributes = new Attributes(newItemResource);
                                    
                                    // Tags are layered in this order: cooked food, then the
                                    // recipe, then the ingredients' resource-type tags weighted by
                                    // their counts.
                                    newItemResource.attributes.InitializeFrom(cookedRes.tags);

                                    newItemResource.attributes.InitializeFrom(itItemRecipe.recipeBase.tags);

                                    // A dish made from one resource applies that resource's tags
                                    // once, weighted by the combined count, and keeps its rarity.
                                    if (resAChild == resBChild)
                                    {
                                        newItemResource.attributes.InitializeFrom(resAChild.tags, ETagType.ResourcesType, new FInt(resA.resourceCount + resB.resourceCount));
                                        newItemResource.rarity = resAChild.rarity;
                                    }
                                    else
                                    {
                                        newItemResource.attributes.InitializeFrom(resAChild.tags, ETagType.ResourcesType, new FInt(resA.resourceCount));
                                        newItemResource.attributes.InitializeFrom(resBChild.tags, ETagType.ResourcesType, new FInt(resB.resourceCount));
                                        
                                        // Rarity is weighted by ingredient count: counts 2 and 1
                                        // with rarities 30 and 60 give fa = 2/3 and 20 + 20 = 40.
                                        float fa = (float)resA.resourceCount / (float)(resB.resourceCount + resA.resourceCount);
                                        newItemResource.rarity = Mathf.RoundToInt(fa * resAChild.rarity + (1 - fa) * resBChild.rarity);
                                    }
                                    
                                    newItemResource.recipeIngreadients = new DBReference<Resource>[2] { resAChild, resBChild };
                                    newItemResource.recipeIngredientCount = new int[2] { resA.resourceCount, resB.resourceCount };

                                    newItemResource.ID = -1 * items.Count;
                                    items.Add(newItemResource);

                                    // The description found for the pair is wrapped as this
                                    // template's custom description, which GetDescriptionInfo
                                    // checks first.
                                    DescriptionInfo di = ItemResource.FindDescriptionInfo(itItemRecipe, resAChild.dbName, resBChild.dbName);
                                    newItemResource.customDescriptionInfo = CustomDescriptionInfo.FactoryCDI(di);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks only at the first library link whose recipe equals the given recipe and returns
        /// null when no link matches. A link matching firstRes whose second resource is absent or
        /// equals secondRes returns at once. Otherwise the latest link matching firstRes wins over
        /// the first catch-all link. Example: links for a catch-all and for firstRes paired with
        /// another resource, where secondRes differs, return the second link's description.
        /// </summary>
        public static DescriptionInfo FindDescriptionInfo(ItemRecipe recipe, string firstRes, string secondRes)
        {
            var icons = Globals.GetInstanceFromDB<IconToRecipesLibrary>(ICON_TO_RECIPES_LIBRARY.ITEMS_LIBRARY);
            foreach (var t in icons.iconRecipeLink)
            {
                if (recipe == t.itemRecipe)
                {
                    int iT = 0;
                    DescriptionInfo tdi = null;
                    foreach (var r in t.iconResLink)
                    {
                        if (r.resorceName == null)
                        {
                            // iT ranks the partial matches found so far: 1 for a catch-all and 2
                            // for a first-resource match, so a catch-all never replaces either
                            // kind of earlier match.
                            if (iT < 1)
                            {
                                iT = 1;
                                tdi = r.descriptionInfo;
                            }
                        }
                        else if (r.resorceName.dbName == firstRes)
                        {
                            iT = 2;
                            tdi = r.descriptionInfo;
                            if (r.secondResorceName == null || r.secondResorceName.dbName == secondRes)
                            {
                                return r.descriptionInfo;
                            }
                        }
                    }
                    return tdi;
                }
            }
            return null;
        }

        public override DescriptionInfo GetDescriptionInfo()
        {
            // Cooked templates carry a custom description from Initialize, and it takes priority
            // over the resource's own description.
            if (customDescriptionInfo != null)
            {
                return customDescriptionInfo.GetDI();
            }
            if (resource == null || resource.Get() == null)
            {
                Debug.LogError("Resource is null and no other assumption is possible here");
            }
            return resource.Get().descriptionInfo;
        }

        /// <summary>
        /// Follows the same clone, source and registration steps as ItemCrafted.Craft, and also
        /// copies the template's resource reference onto the clone.
        /// </summary>
        public override ItemBase Craft(float craftingQuality = 1f)
        {
            ItemResource spawnedItem = ProtoBuf.Serializer.DeepClone(this);
            if (ID < 0)
            {
                spawnedItem.librarySource = ID;
            }
            else
            {
                spawnedItem.librarySource = librarySource;
            }

            spawnedItem.ID = 0;
            spawnedItem.Register();
            spawnedItem.resource = resource;
            spawnedItem.attributes.owner = spawnedItem;
            spawnedItem.attributes.SetDirty();
            return spawnedItem;
        }

        public override string GetComaSepString()
        {
            // Only the resource name is written, without ingredients.
            return resource.dbName;
        }

        public override DBClass GetSource()
        {
            // Returns null for the placeholder and for resources that no resource recipe produces.
            if (recipeSource == null)
            {
                return null;
            }
            return recipeSource.Get();
        }

        public override void CalcualteWeight()
        {
            // Weight comes from GetResource alone, with no ingredient counts.
            weight = new FInt(GetResource().weight);
        }

        /// <summary>
        /// A resource made by a resource recipe costs 100, cooked food from an item recipe costs
        /// 50, and anything without a recipe costs 1.
        /// </summary>
        public override int GetCraftingCost()
        {
            if (recipeSource != null && recipeSource.Get() != null)
            {
                if (recipeSource.Get() is ResourceRecipe)
                {
                    return resourceCraftWork;
                }
                if (recipeSource.Get() is ItemRecipe)
                {
                    return foodCraftWork;
                }
            }
            return 1;
        }
    }
}
