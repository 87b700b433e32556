/*
 * Turns worker output into items each turn: an abstract crafting task with recipe-driven subtypes
 * picked by FactoryFrom, and a gathering task that yields resources. CollectInfo fills
 * requiredWork, packSize and maxWorkers from item or resource data. AdvanceWork then adds worker
 * productivity to progress and produces one output each time progress reaches requiredWork,
 * carrying the remainder into the next cycle. Crafting takes its two ingredient stacks from the
 * owning group when a cycle starts, so progress above zero means that cycle is already paid, and
 * Destroy gives the materials back in that case. Both task types find their owning group through
 * EntityManager using the stored groupOwner id.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using PrinoVio;
using Thea2.Server;
using Thea2.General;
using UnityEngine;

namespace Thea2.Common
{
    /// <summary>
    /// The ProtoInclude numbers identify each subtype in serialized data, so they must stay stable
    /// and must not clash with the ProtoMember numbers of this class.
    /// </summary>
    [ProtoContract,ProtoInclude(110, typeof(CookingCraftingTask)), ProtoInclude(111, typeof(BuildingCraftingTask))
                ,ProtoInclude(112, typeof(ResourceCraftingTask)), ProtoInclude(113, typeof(ItemCraftingTask)), ProtoInclude(114, typeof(RitualsTask))]    
    public abstract class CraftingTask : GroupTask
    {      
        /// <summary>
        /// Index into ItemBase.items of the template item cloned for every output. Similar also
        /// compares it to decide whether two tasks match.
        /// </summary>
        [ProtoMember(1)]
        public int itemLibraryIndex;
        /// <summary>
        /// Optional. When it is set, every crafted item gets a SkillInstance built from it.
        /// </summary>
        [ProtoMember(2)]
        public DBReference<DBDef.Skill> skill;
        /// <summary>
        /// Recipe definition behind this task. GetUnlockedRecipe matches unlocked recipes against
        /// its dbName.
        /// </summary>
        [ProtoMember(6)]
        public DBReference<DBDef.DBClass> source;

        /// <summary>
        /// Not serialized. GetLibrarySource fills this cache lazily and Populate clears it.
        /// </summary>
        ItemBase libraryReference;

        public CraftingTask()
        {
            relatedAttribute = DBDef.TAG.CRAFTING;
        }

        /// <summary>
        /// Resolves the owning group, then its player, and searches that player's unlockedRecipes
        /// for the entry whose recipeSource equals this task's source name. Returns null if the
        /// group is gone or nothing matches.
        /// </summary>
        public CraftingRecipe GetUnlockedRecipe()
        {
            Group g = (EntityManager.Get(groupOwner) as Group);
            if (g == null)
                return null;
            SPlayer p = GameInstance.Get().GetPlayer(g.ownerID);
            CraftingRecipe ret = null;
            if (p.unlockedRecipes != null)
                ret = p.unlockedRecipes.Find(o => o.recipeSource == source.dbName);
            if (ret == null && p.unlockedRecipes != null)
                ret = p.unlockedRecipes.Find(o => o.recipeSource == source.dbName);
            return ret;
        }

        /// <summary>
        /// A positive progress means PayForNextCraft has already taken the current cycle's
        /// materials, so they are returned first. ResourceCraftingTask does this in its own
        /// CustomDestroy. Every other subtype spawns a resource item for each non-null ingredient
        /// and adds the recipe counts back to the group.
        /// </summary>
        public override bool Destroy()
        {
            if (progress > 0)
            {
                if (this is ResourceCraftingTask)
                {
                    (this as ResourceCraftingTask).CustomDestroy();
                }
                else
                {
                    Group g = EntityManager.Get(groupOwner) as Group;
                    var r1 = GetMaterial1();
                    var r2 = GetMaterial2();
                    var c1 = GetMaterial1Count();
                    var c2 = GetMaterial2Count();

                    ItemResource ir;
                    if (r1 != null)
                    {
                        ir = ItemBase.SpawnItemForResource(r1);
                        g.AddItem(ir, c1);
                    }
                    if (r2 != null)
                    {
                        ir = ItemBase.SpawnItemForResource(r2);
                        g.AddItem(ir, c2);
                    }
                }
            }
            // base.Destroy is evaluated first, so it always runs. The result is also true whenever
            // a cycle was in progress, even if the base call returned false.
            if (base.Destroy() || progress > 0)
                return true;
            return false;
        }

        /// <summary>
        /// Maps the recipe definition type to a task subtype and stores the recipe as the task's
        /// source. Item recipes tagged COOKED_FOOD become cooking tasks and all other item recipes
        /// become item crafting tasks. Any other definition type logs an error and returns null, so
        /// callers must handle null.
        /// </summary>
        public static CraftingTask FactoryFrom(DBDef.DBClass source)
        {
            if (source is DBDef.RitualRecipe)
                return new RitualsTask() { source = (DBReference<DBDef.DBClass>)source };
            else if (source is DBDef.ResourceRecipe)
                return new ResourceCraftingTask() { source = (DBReference<DBDef.DBClass>)source };
            else if (source is DBDef.BuildingRecipe)
                return new BuildingCraftingTask() { source = (DBReference<DBDef.DBClass>)source };
            else if (source is DBDef.ItemRecipe)
            {
                // The recipe's tag array may be null. That case falls through to ItemCraftingTask.
                var tags = (source as DBDef.ItemRecipe).recipeBase.tags;
                DBDef.Tag t = DBDef.TAG.COOKED_FOOD;
                if (tags != null && Array.Find(tags, o => o.tag == t) != null)
                    return new CookingCraftingTask() { source = (DBReference<DBDef.DBClass>)source };
                else
                    return new ItemCraftingTask() { source = (DBReference<DBDef.DBClass>)source };
            }
            else
            {
                Debug.LogError("[ERROR]Unknown crafting type");
                return null;
            }
        }

        /// <summary>
        /// Clearing the cache makes the next GetLibrarySource call read ItemBase.items again at the
        /// current itemLibraryIndex. The base version ignores both ingredient arguments.
        /// </summary>
        public virtual void Populate(DBDef.CountedResource r1, DBDef.CountedResource r2)
        {
            libraryReference = null;
        }

        public override void AdvanceWork()
        {
            // Work happens only with at least one assigned worker.
            if (workers != null && workers.Count > 0)
            {
                Group g = EntityManager.Get(groupOwner) as Group;

                int workersProductyvity = GetWorkersProductivity(g);

                // CanWork stays true while a paid cycle is under way (progress above zero), even
                // if the group no longer holds materials for another cycle. When it is false,
                // workers are moved away and the turn produces nothing.
                if (CanWork() == false)
                {
                    MoveWorkersSomewhere();
                    return;
                }

                ItemBase itemLibrary = ItemBase.items[itemLibraryIndex];

                // A group that is not yet a settlement cannot finish building items within hex
                // distance under 4 of any player settlement, or of an enemy settlement whose
                // faction flag is true. Instead it registers a too-close event and stops for the
                // turn without adding progress.
                if (!g.settlement)
                {
                    if (itemLibrary.attributes.Contains(DBDef.TAG.BUILDING))
                    {
                        List<Group> settl = GameInstance.Get().GetPlayerSettlements();
                        if (settl.Find(o => HexCoordinates.HexDistance(o.position, g.position) < 4) != null ||
                            GameInstance.Get().GetEnemySettlements().Find(o => o.faction == true && HexCoordinates.HexDistance(o.position,g.position) < 4) != null)
                        {
                            ClientTurnSummaryData.RegisterBuildToCloseEvent(g, this);
                            return;
                        }
                    }
                }

                // A remainingCount of 0 means the requested run is finished.
                if (remainingCount == 0)
                    return;

                // Zero progress means no cycle has been paid yet, so materials are taken up front.
                // CanWork has already confirmed through CanStartNewWork that they are present.
                if (progress == 0)
                {
                    PayForNextCraft();
                }

                // Example: requiredWork 10, productivity 25, progress 0, remainingCount 3. The
                // first cycle is paid and progress becomes 25. The loop then makes item 1
                // (progress 15, count 2) and pays cycle 2. It makes item 2 (progress 5, count 1)
                // and pays cycle 3. It exits with 5 progress carried over.
                progress += workersProductyvity;

                while (progress >= requiredWork)
                {
                    progress -= requiredWork;
                    // A count of -1 stays at -1, because Max(-1, -2) is -1. Such a task never
                    // reaches 0 and keeps producing. Positive counts drop by one per item.
                    remainingCount = Mathf.Max(-1, remainingCount - 1);
                    ItemBase newItem = itemLibrary.Clone<ItemBase>(true);


                    // Skill power comes from the unlocked recipe's essenceBoostUnlocked, read as a
                    // percentage bonus. For example, a boost of 25 gives (100 + 25) * 0.01 = 1.25.
                    // Without an unlocked recipe the power is 1.
                    if (skill != null)
                    {
                        CraftingRecipe recipe = GetUnlockedRecipe();
                        if (recipe != null)
                        {
                            newItem.skill = SkillInstance.Instantiate(skill, newItem, (100 + recipe.essenceBoostUnlocked) * 0.01f);
                        }
                        else
                        {
                            newItem.skill = SkillInstance.Instantiate(skill, newItem, 1f);
                        }
                        newItem.skill.delayMultiplier = newItem.GetResourceType().delay;
                        // The group's best skill value, divided by 10, sets the item's craft
                        // chances.
                        FInt skillResult = GetBestSkill(g);
                        newItem.GetCraftChancesForSkill(skillResult / 10, true);
                    }

                    // Building tasks get a hook on each new item. For other tasks, the named ring
                    // recipe triggers an achievement when its first material is exactly 4 steps
                    // from the resource root.
                    if (this is BuildingCraftingTask)
                        (this as BuildingCraftingTask).NewItemAboutToCraft(newItem);
                    else
                        if (newItem.GetSource() != null && newItem.GetSource().dbName == "ITEM_REC-COSMIC_RING")
                        {
                            var mat = GetMaterial1();
                            if (DBTypeUtils<DBDef.Resource>.StepsToRoot(mat) == 4)
                            {
                                AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.MyPrecious, g.ownerID);
                            }
                        }
                    // The type check also matches subclasses of ItemCraftingTask. The achievement
                    // is checked only when the player's running count equals 50 exactly.
                    if (this is ItemCraftingTask)
                    {
                        SPlayer player = GameInstance.Get().GetPlayer(GetGroupOwner().ownerID);
                        player.craftedEquipmentCount += 1;
                        if (player.craftedEquipmentCount == 50)
                        {
                            AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.MasterSmith, g.ownerID);
                        }
                    }

                    // Each finished cycle adds packSize copies of the new item to the group.
                    g.AddItem(newItem, packSize);
                    // Leftover progress is kept only if another cycle can be paid right away,
                    // which preserves the rule that positive progress means a paid cycle.
                    // Otherwise it is dropped to 0, so the next turn starts a fresh cycle and pays
                    // again.
                    if (progress > 0)
                    {
                        if (remainingCount == 0 || !CanStartNewWork())
                            progress = 0;
                        else
                            PayForNextCraft();
                    }
                    // The first building a non-settlement group crafts turns it into a settlement,
                    // ends camping and marks that the player had a village.
                    if (!g.settlement)
                    {
                        if (newItem.attributes.Contains(DBDef.TAG.BUILDING))
                        {
                            g.settlement = true;
                            g.camping = false;
                            SPlayer p = GameInstance.Get().GetPlayer(g.ownerID);
                            if (p != null)
                                p.hadVillage = true;

                            //name your village
                            var nameList = Globals.GetInstanceFromDB<DBDef.NameCollection>("NAME_COLLECTION-VILLAGE");
                            if (nameList != null && nameList.characterMales != null)
                            {
                                // Name selection starts at a random index and wraps with modulo.
                                // With 5 names and a start of 3, it tries 3, 4, 0, 1, 2 and takes
                                // the first name none of the player's groups uses. If every name
                                // is taken, the group name is left unchanged.
                                List<Group> ourGroups = GameInstance.Get().GetPlayerGroups();
                                List<string> names = new List<string>(nameList.characterMales);
                                int nameLen = nameList.characterMales.Length;
                                int randomStart = UnityEngine.Random.Range(0, nameLen);
                                for (int i = 0; i < nameLen; i++)
                                {
                                    string name = nameList.characterMales[(i + randomStart) % nameLen];
                                    if (ourGroups.Find(o => o.groupName == name) == null)
                                    {
                                        g.groupName = name;
                                        break;
                                    }
                                }
                                
                            }


                        }
                    }
                    // One completion event is registered per item produced, so a turn that
                    // finishes several cycles registers several events.
                    ClientTurnSummaryData.RegisterTaskCompleteEvent(newItem, g, this);
                }
            }
        }

        /// <summary>
        /// The base result is ignored. The task can work while a paid cycle is in progress or while
        /// the next cycle is affordable.
        /// </summary>
        protected override bool CanWork()
        {
            base.CanWork();
            if (progress > 0 || CanStartNewWork() == true)
                return true;
            return false;
        }

        /// <summary>
        /// Checks the owning group's resource stacks against both ingredient quantities. The base
        /// result is ignored here too.
        /// </summary>
        protected override bool CanStartNewWork()
        {
            base.CanStartNewWork();
            Group g = EntityManager.Get(groupOwner) as Group;
            var resA = GetMaterial1();
            var resB = GetMaterial2();
            var q1 = GetMaterial1Count();
            var q2 = GetMaterial2Count();
            // When both ingredients are the same resource, one stack must cover the sum. For
            // example, quantities 3 and 2 need a single stack of at least 5.
            if (resA == resB)
            {
                int totalCount = q1 + q2;
                CountEntityBase ei = g.items.Find(o => o.GetItem() is ItemResource && (o.GetItem() as ItemResource).resource.Get() == resA);
                if (ei == null)
                    return false;
                if (ei.count >= totalCount)
                    return true;
                return false;
            }
            else
            {
                // When the ingredients differ, each must have its own stack, and each stack is
                // checked against its own quantity.
                CountEntityBase eiA = g.items.Find(o => o.GetItem() is ItemResource && (o.GetItem() as ItemResource).resource.Get() == resA);
                CountEntityBase eiB = g.items.Find(o => o.GetItem() is ItemResource && (o.GetItem() as ItemResource).resource.Get() == resB);
                if (eiA == null || eiB == null)
                    return false;
                if (eiA.count >= q1 && eiB.count >= q2)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Takes both ingredient quantities from the group without checking again, so it relies on
        /// CanStartNewWork having passed. For a shared resource, the stack is looked up again after
        /// the first take, so both amounts come out of it in turn.
        /// </summary>
        protected virtual void PayForNextCraft()
        {
            Group g = EntityManager.Get(groupOwner) as Group;
            var resA = GetMaterial1();
            var resB = GetMaterial2();
            var q1 = GetMaterial1Count();
            var q2 = GetMaterial2Count();

            CountEntityBase eiA = g.items.Find(o => o.GetItem() is ItemResource && (o.GetItem() as ItemResource).resource.Get() == resA);
            g.TakeItem(eiA.GetItem(), q1);
            CountEntityBase eiB = g.items.Find(o => o.GetItem() is ItemResource && (o.GetItem() as ItemResource).resource.Get() == resB);
            g.TakeItem(eiB.GetItem(), q2);
        }

        /// <summary>
        /// Caches the library template on first use. Populate resets the cache.
        /// </summary>
        public virtual ItemBase GetLibrarySource()
        {
            if (libraryReference == null)
            {
                libraryReference = ItemBase.items[itemLibraryIndex];
            }
            return libraryReference;
        }

        /// <summary>
        /// Returns the recipe definition cast to T. It returns null when there is no source or the
        /// definition is not a T.
        /// </summary>
        public T GetRecipe<T>() where T : DBDef.DBClass
        {
            if (source != null)
                return (source.Get() as T);
            return null;
        }

        public override DBDef.DescriptionInfo GetDescriptionInfo()
        {
            return GetLibrarySource().GetDescriptionInfo();
        }

        public override Texture2D GetIcon()
        {
            return AssetManager.GetTexture(TextureAtlasses.Items, GetDescriptionInfo().iconName);
        }

        public override string GetName()
        {
            return Localization.Get(GetDescriptionInfo().name,true);
        }

        /// <summary>
        /// Ingredient 1 is entry 0 of the template's ingredient array, or null when that array is
        /// missing or empty. Subtypes may override where materials come from.
        /// </summary>
        public virtual DBDef.Resource GetMaterial1()
        {
            if (GetLibrarySource().recipeIngreadients != null && GetLibrarySource().recipeIngreadients.Length > 0)
                return (DBDef.Resource)GetLibrarySource().recipeIngreadients[0];
            return null;
        }

        /// <summary>
        /// Quantity of ingredient 1 from entry 0 of the count array, or 0 when it is absent.
        /// </summary>
        public virtual int GetMaterial1Count()
        {
            if (GetLibrarySource().recipeIngredientCount != null && GetLibrarySource().recipeIngredientCount.Length > 0)
                return GetLibrarySource().recipeIngredientCount[0];
            return 0;
        }

        /// <summary>
        /// Ingredient 2 is entry 1 of the ingredient array, or null when the recipe lists fewer
        /// than two.
        /// </summary>
        public virtual DBDef.Resource GetMaterial2()
        {
            if (GetLibrarySource().recipeIngreadients != null && GetLibrarySource().recipeIngreadients.Length > 1)
                return (DBDef.Resource)GetLibrarySource().recipeIngreadients[1];
            return null;
        }

        /// <summary>
        /// Quantity of ingredient 2 from entry 1 of the count array, or 0 when it is absent.
        /// </summary>
        public virtual int GetMaterial2Count()
        {
            if (GetLibrarySource().recipeIngredientCount != null && GetLibrarySource().recipeIngredientCount.Length > 1)
                return GetLibrarySource().recipeIngredientCount[1];
            return 0;
        }

        /// <summary>
        /// Except for resource and ritual tasks, which keep their current requiredWork, the work
        /// per cycle is the template's crafting cost rounded to an int. A zero packSize becomes 1,
        /// and the worker cap comes from the group's crafting limit.
        /// </summary>
        public override void CollectInfo(Group g)
        {
            base.CollectInfo(g);
            if (!(this is ResourceCraftingTask) && !(this is RitualsTask))
                requiredWork = Mathf.RoundToInt((float)GetLibrarySource().GetCraftingCost());

            if (packSize == 0)
                packSize = 1;

            maxWorkers = g.maxCraftingWorkersPerTask.ToInt();
        }

        /// <summary>
        /// Client-side counterpart of the Group overload, using the same rules.
        /// </summary>
        public override void CollectInfo(ClientGroup g)
        {
            base.CollectInfo(g);
            if (!(this is ResourceCraftingTask) && !(this is RitualsTask))
                requiredWork = Mathf.RoundToInt((float)GetLibrarySource().GetCraftingCost());

            if (packSize == 0)
                packSize = 1;

            maxWorkers = g.maxCraftingWorkersPerTask.ToInt();
        }

        /// <summary>
        /// Beyond the base check, two crafting tasks match when they make the same library item and
        /// either both lack a skill or both skills resolve to the same definition.
        /// </summary>
        public override bool Similar(GroupTask gt)
        {
            if (base.Similar(gt) == false)
                return false;

            CraftingTask ct = gt as CraftingTask;

            if (ct != null && itemLibraryIndex == ct.itemLibraryIndex)
            {
                if (skill != null && ct.skill != null && skill.Get() == ct.skill.Get())
                    return true;
                if (skill == null && ct.skill == null)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a preview of one output for the client. Skill power comes from the client's copy
        /// of the recipe when one is found, and is 1 otherwise. The preview carries packSize as its
        /// count.
        /// </summary>
        public ClientEntityItem GetItem()
        {
            ItemBase i = ItemBase.items[itemLibraryIndex];
            ItemBase newItem = i.Clone<ItemBase>(false);
            if (skill != null)
            {
                bool addedSkill = false;

                if (source != null)
                {
                    CraftingRecipe recipe = ClientManager.GetClientRecipe(source.Get());
                    if (recipe != null)
                    {
                        addedSkill = true;
                        newItem.skill = SkillInstance.Instantiate(skill, newItem, (100 + recipe.essenceBoostUnlocked) * 0.01f);
                    }
                }
                if (addedSkill == false)
                {
                    newItem.skill = SkillInstance.Instantiate(skill, newItem, 1f);
                }
            }
            ClientEntityItem clientEntity = new ClientEntityItem(newItem, packSize);
            return clientEntity;
        }
    }

    /// <summary>
    /// Gathers one resource. Each time progress reaches requiredWork the group receives packSize
    /// units of it, or, for terrain artifacts, the artifact tile is processed instead.
    /// </summary>
    [ProtoContract]
    public class GatheringTask : GroupTask
    {
        /// <summary>
        /// The gathered resource. GetResource, GetDescriptionInfo and CollectInfo all read from it.
        /// </summary>
        [ProtoMember(1)]
        public DBReference<DBDef.Resource> resource;

        public GatheringTask()
        {
            relatedAttribute = DBDef.TAG.GATHERING;
        }

        public override void AdvanceWork()
        {
            // Unlike crafting, this runs whenever the worker list exists, even if it is empty.
            if (workers != null)
            {
                Group g = EntityManager.Get(groupOwner) as Group;

                int workersProductyvity = GetWorkersProductivity(g);

                // With this difficulty option set to 1, productivity above one cycle's work is
                // halved. For example, requiredWork 10 and productivity 30 give 10 + 20 / 2 = 20.
                if (workersProductyvity > requiredWork && NOGameDifficultySettings.GetInt("UI_GATHERING_MAX_1PACK") == 1)
                {
                    workersProductyvity = requiredWork + (workersProductyvity - requiredWork) / 2;
                }

                progress += workersProductyvity;

                // In summer, every worker gains 0.5 XP each turn, whether or not anything is
                // produced.
                if (GameplayUtils.CalculateSeasonServer() == (DBDef.Tag)DBDef.TAG.SUMMER)
                {
                    foreach (int id in workers)
                    {
                        var charac = EntityManager.Get<Character>(id);
                        charac.AddXP(new FInt(0.5f));
                    }
                }

                // Besides the work threshold, the loop also stops once a limited count reaches 0.
                while (progress >= requiredWork && remainingCount != 0)
                {
                    progress -= requiredWork;
                    remainingCount = Mathf.Max(-1, remainingCount - 1);
                    ItemResource newItem = ItemBase.SpawnItemForResource(GetResource());

                    // A terrain artifact is never added to inventory. Instead the group's
                    // gathering area is searched for the tile where an artifact was recorded, with
                    // MAX meaning none was found.
                    if (GetResource() == (DBDef.Resource)DBDef.RES.TERRAIN_ARTIFACT)
                    {
                        ResearchArtifactsTerrain.TerrainArtifacts type = ResearchArtifactsTerrain.TerrainArtifacts.MAX;
                        Vector3i pos = Vector3i.zero;
                        if (GetGroupOwner().gatheringRangeArea != null)
                            foreach (Vector3i v in GetGroupOwner().gatheringRangeArea)
                            {
                                foreach (Multitype<ResearchArtifactsTerrain.TerrainArtifacts, Vector3i> xx in GameInstance.Get().GetResearchArtifacts().terrainArtifacts)
                                {
                                    if (v == xx.t1)
                                    {
                                        type = xx.t0;
                                        pos = xx.t1;
                                        break;
                                    }
                                }
                                // The inner break only leaves the artifact list, so this check
                                // ends the scan of the area once a match is found.
                                if (type != ResearchArtifactsTerrain.TerrainArtifacts.MAX)
                                    break;
                            }
                        // When no recorded artifact lies in range, the method returns and nothing
                        // more is produced this turn.
                        if (type == ResearchArtifactsTerrain.TerrainArtifacts.MAX)
                        {
                            return;
                        }
                        // The item is used only for the turn summary here and is not added to the
                        // group.
                        if (newItem != null)
                            ClientTurnSummaryData.RegisterTaskCompleteEvent(newItem, g, this);
                        DataCell dc = World.GetHex(pos);
                        if (dc == null)
                        {
                            Debug.LogError("Artifact on the water error");
                            return;
                        }
                        // Registers the find for the group, removes the artifact resource from the
                        // tile, and then places a replacement resource chosen by the tile's biome.
                        GameInstance.Get().GetResearchArtifacts().TerrainArtifactFound(EntityManager.Get<Group>(groupOwner), pos, type);
                        GameInstance.Get().RemoveResource(pos, DBDef.RES.TERRAIN_ARTIFACT, true);
                        //Generate proper resource
                        if (dc.biome.source == (DBDef.Biome)DBDef.BIOME.DEFAULT)
                        {
                            // Candidates for the default biome are resources exactly one step from
                            // the root.
                            List<DBDef.Resource> temp = new List<DBDef.Resource>();
                            foreach (DBDef.Resource r in Globals.GetTypeFromDB<DBDef.Resource>())
                            {
                                int stepsToRoot = DBTypeUtils<DBDef.Resource>.StepsToRoot(r);
                                if (stepsToRoot == 1)
                                {
                                    // The chained ifs reach continue only when none of the six
                                    // listed resources is a parent. A resource is therefore kept
                                    // when at least one of them is among its parents.
                                    if(Array.Find(r.parents, o=>o == (DBDef.Resource)DBDef.RES.WOOD) == null)
                                    if (Array.Find(r.parents, o => o == (DBDef.Resource)DBDef.RES.SANDSTONE) == null)
                                    if (Array.Find(r.parents, o => o == (DBDef.Resource)DBDef.RES.BONE) == null)
                                    if (Array.Find(r.parents, o => o == (DBDef.Resource)DBDef.RES.AMBER) == null)
                                    if (Array.Find(r.parents, o => o == (DBDef.Resource)DBDef.RES.LEATHER) == null)
                                    if (Array.Find(r.parents, o => o == (DBDef.Resource)DBDef.RES.IRON) == null)
                                            continue;

                                    temp.Add(r);

                                }
                            }
                            // A uniformly random candidate is placed on the tile.
                            int rand = UnityEngine.Random.Range(0, temp.Count);
                            GameInstance.Get().AddResource(pos, temp[rand], true, false);
                        }
                        else if (dc.biome.source == (DBDef.Biome)DBDef.BIOME.ANCIENT_FOREST)
                        {
                            // The int Range has an exclusive upper bound, so it returns 0 or 1,
                            // giving each resource even odds.
                            if (UnityEngine.Random.Range(0,2) == 0)
                                GameInstance.Get().AddResource(pos, DBDef.RES.MYTHICAL_LEATHER, true, false);
                            else
                                GameInstance.Get().AddResource(pos, DBDef.RES.ANCIENT_WOOD, true, false);
                        }
                        else if (dc.biome.source == (DBDef.Biome)DBDef.BIOME.DARKNESS)
                        {
                            // The remaining listed biomes each get one fixed resource. A biome not
                            // listed here gets no replacement.
                            GameInstance.Get().AddResource(pos, DBDef.RES.DRAGON_BONE, true, false);
                        }
                        else if (dc.biome.source == (DBDef.Biome)DBDef.BIOME.ICY)
                        {
                            GameInstance.Get().AddResource(pos, DBDef.RES.DIAMOND, true, false);
                        }
                        else if (dc.biome.source == (DBDef.Biome)DBDef.BIOME.METALLIC)
                        {
                            GameInstance.Get().AddResource(pos, DBDef.RES.MITHRILL, true, false);
                        }
                        else if (dc.biome.source == (DBDef.Biome)DBDef.BIOME.VOLCANIC)
                        {
                            GameInstance.Get().AddResource(pos, DBDef.RES.OBSIDIAN, true, false);
                        }
                    }
                    else
                    if (newItem != null)
                    {
                        // An ordinary resource goes straight into the group's items.
                        g.AddItem(newItem, packSize);
                        ClientTurnSummaryData.RegisterTaskCompleteEvent(newItem, g, this);
                    }
                }
            }
        }

        public override DBDef.DescriptionInfo GetDescriptionInfo()
        {
            return (resource.Get() as DBDef.Resource).descriptionInfo;
        }

        public override Texture2D GetIcon()
        {
            return AssetManager.GetTexture(TextureAtlasses.Items, GetDescriptionInfo().iconName);
        }

        public override string GetName()
        {
            return Localization.Get(GetDescriptionInfo().name, true);
        }

        public DBDef.Resource GetResource()
        {
            return resource.Get() as DBDef.Resource;
        }

        /// <summary>
        /// Setting the resource also makes the task unlimited, because -1 is never decremented to
        /// 0.
        /// </summary>
        public void SetResource(DBDef.Resource r)
        {
            resource = r as DBDef.Resource;
            remainingCount = -1;
        }

        /// <summary>
        /// Work per cycle is the resource's production points, rounded. The pack size is ten times
        /// the gathering multiplier, so 1.5 gives 15 units per cycle. The worker cap comes from the
        /// group's gathering limit.
        /// </summary>
        public override void CollectInfo(Group g)
        {
            base.CollectInfo(g);
            requiredWork = Mathf.RoundToInt(GetResource().productionPoints);
            packSize = Mathf.RoundToInt(GetResource().gatheringMultiplier * 10f);
            maxWorkers = g.maxGatheringWorkersPerTask.ToInt();
        }

        /// <summary>
        /// Client-side counterpart of the Group overload, using the same rules.
        /// </summary>
        public override void CollectInfo(ClientGroup g)
        {
            base.CollectInfo(g);
            requiredWork = Mathf.RoundToInt(GetResource().productionPoints);
            packSize = Mathf.RoundToInt(GetResource().gatheringMultiplier * 10f);
            maxWorkers = g.maxGatheringWorkersPerTask.ToInt();
        }

        /// <summary>
        /// Builds a one-entry preview of a cycle's yield: an item spawned for the resource, with
        /// packSize as the count.
        /// </summary>
        public ClientEntityItem GetItem()
        {
            ItemResource i = ItemBase.SpawnItemForResource(GetResource());
            ClientEntityItem clientEntity = new ClientEntityItem(i, packSize);
            return clientEntity;
        }

        /// <summary>
        /// Scales base productivity by the seasonal gather factor for this resource at the current
        /// turn number, then rounds. For example, 12 at a factor of 0.75 gives 9.
        /// </summary>
        public override int GetWorkersProductivity(Group g)
        {
            int workersProductyvity = base.GetWorkersProductivity(g);

            int turn = Thea2.Client.FSMCoreGame.GetTurnData().turnNumber;
            int newProd = Mathf.RoundToInt((float)workersProductyvity * GameplayUtils.GetSeasonalGather(resource.Get(), turn));
            return newProd;
        }

        /// <summary>
        /// Same seasonal scaling for client-side group data.
        /// </summary>
        public override int GetWorkersProductivity(ClientGroupData g)
        {
            int workersProductyvity = base.GetWorkersProductivity(g);

            int turn = Thea2.Client.FSMCoreGame.GetTurnData().turnNumber;
            int newProd = Mathf.RoundToInt((float)workersProductyvity * GameplayUtils.GetSeasonalGather(resource.Get(), turn));
            return newProd;
        }

        /// <summary>
        /// Delegates to the generic helper, typed on GatheringTask.
        /// </summary>
        public override float GetWorkMultiplier()
        {
            return GetWorkMultiplier<GatheringTask>();
        }

        /// <summary>
        /// Returns every gathering task on the owning group, or null when the group or its task
        /// list is missing.
        /// </summary>
        public override List<GroupTask> GetTaskInGroup()
        {
            Group gr = EntityManager.Get<Group>(groupOwner);
            if (gr == null || gr.tasks == null)
                return null;
            return gr.tasks.FindAll(o => o is GatheringTask);
        }
    }
}
