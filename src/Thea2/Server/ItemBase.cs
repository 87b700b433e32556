/*
 * Keeps the static library of item templates and turns them into live items for groups, events and
 * loot. InitializeItems fills the library from the database in four stages (or restores it from a
 * cache), finalizes attributes and weights, then builds one candidate list per ItemCargo on worker
 * tasks and saves the result. Spawning then goes from InstantaiteFrom to InstantiateFromAsSingle,
 * which picks a template by rarity and, for equipment and buildings, a skill whose essences and
 * cost fit the template through GetSkillDataForItem and SpawnWithSkill. Resource-type blending
 * turns up to two recipe ingredients into the crafting-cost, value, essence, weight, delay and
 * fail multipliers, and these feed the trash and masterpiece rolls.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DBDef;
using PrinoVio;
using Thea2.Common;
using Thea2.General;
using UnityEngine;
using static Thea2.Common.AdventureEventDataChange;

namespace Thea2.Server
{
    /// <summary>
    /// ProtoInclude tags 121 and 122 let ProtoBuf restore the right subclass for resource and
    /// crafted items; the numbers must stay stable for saved data to load.
    /// </summary>
    [ProtoBuf.ProtoContract]
    [ProtoBuf.ProtoInclude(121, typeof(ItemResource))]
    [ProtoBuf.ProtoInclude(122, typeof(ItemCrafted))]
    public abstract class ItemBase : EntityInstance
    {

        /// <summary>
        /// Template library; each subclass Initialize appends to it, InitializeItems logs per-stage
        /// counts as differences of its Count, and GetLibrarySource indexes into it.
        /// </summary>
        public static List<ItemBase> items = new List<ItemBase>();
        public static Dictionary<ItemBase, List<SkillInstance>> itemSkills = new Dictionary<ItemBase, List<SkillInstance>>();
        /// <summary>
        /// Lookup used by GetItemForResource and SpawnItemForResource; values are the shared
        /// templates, not copies.
        /// </summary>
        public static Dictionary<Resource, ItemResource> resourceToItem = new Dictionary<Resource, ItemResource>();
        /// <summary>
        /// Built by InitializeItemCargoPacks as one candidate list per cargo;
        /// InstantiateFromAsSingle shuffles these lists in place, so their order changes on every
        /// spawn.
        /// </summary>
        public static Dictionary<ItemCargo, List<ItemBase>> itemCargoItems;
        /// <summary>
        /// Lazily filled cache for GetResourceType; without a ProtoMember attribute it is not
        /// serialized, so it is rebuilt on first use.
        /// </summary>
        public DBDef.ResourceType personalizedResourceType;

        [ProtoBuf.ProtoMember(1)]
        public SkillInstance skill;
        [ProtoBuf.ProtoMember(2)]
        public int rarity = 0;
        [ProtoBuf.ProtoMember(3)]
        public int librarySource = 0;
        [ProtoBuf.ProtoMember(4)]
        public FInt weight;
        [ProtoBuf.ProtoMember(5)]
        public CustomDescriptionInfo customDescriptionInfo;
        [ProtoBuf.ProtoMember(6)]
        public DBReference<Resource>[] recipeIngreadients;
        [ProtoBuf.ProtoMember(7)]
        public int[] recipeIngredientCount;

        /// <summary>
        /// Produces a new item from this template; spawning always calls it on library entries,
        /// never returns the template itself.
        /// </summary>
        public abstract ItemBase Craft(float craftingQuality = 1.0f);
        public abstract void CalcualteWeight();
        public abstract string GetComaSepString();
        public abstract DBClass GetSource();
        public abstract DescriptionInfo GetDescriptionInfo();

        public abstract int GetCraftingCost();

        protected ItemBase()
        { }

        /// <summary>
        /// Coroutine that yields Splash progress updates between stages so the loading screen keeps
        /// drawing.
        /// </summary>
        public static IEnumerator InitializeItems()
        {
            float t = Time.realtimeSinceStartup;
            float loaderT = Time.realtimeSinceStartup;
            // A valid cache replaces the whole build below, including cargo lists, so nothing
            // after this branch runs.
            if (ItemBaseCached.Load())
            {
                if (HoneyDebug.Get().loadingPerformance)
                    Debug.Log("(T) Items de-cache took: " + (Time.realtimeSinceStartup - t));
                yield return Splash.Update(string.Empty, 1, Splash.LoadingProcess.InitializeItemCache);
                yield break;
            }
			UnityEngine.Debug.LogWarning("(T) Items cache is missing or invalid, new cache will be produced!");

            //Instantiating from Data Base
            yield return Splash.Update(string.Empty, 0, Splash.LoadingProcess.InitializeItemFromDB);
            // The four Initialize calls run in this order, and each log reports items.Count minus
            // the count after the previous stage; reordering them mislabels the counts.
            ItemResource.Initialize();
            var numResource = items.Count;
            LogUtils.Log("Items", "Initialized Resource Items: " + numResource);
            yield return Splash.Update(string.Empty, 0.2f, Splash.LoadingProcess.InitializeItemFromDB);
            ItemCraftedBuilding.Initialize();
            var numCraftBuilding = items.Count;
            LogUtils.Log("Items", "Initialized ItemCraftedBuilding Items: " + (numCraftBuilding - numResource));
            numResource = numCraftBuilding;
            yield return Splash.Update(string.Empty, 0.4f, Splash.LoadingProcess.InitializeItemFromDB);
            ItemCraftedEquipment.Initialize();
            var numCraftEquipment = items.Count;
            LogUtils.Log("Items", "Initialized ItemCraftedEquipment Items: " + (numCraftEquipment - numResource));
            numResource = numCraftEquipment;
            yield return Splash.Update(string.Empty, 0.6f, Splash.LoadingProcess.InitializeItemFromDB);
            ItemCraftedResource.Initialize();
            var numCraftResource = items.Count;
            LogUtils.Log("Items", "Initialized ItemCraftedResource Items: " + (numCraftResource - numResource));
            numResource = numCraftResource;
            yield return Splash.Update(string.Empty, 0.8f, Splash.LoadingProcess.InitializeItemFromDB);
            if (HoneyDebug.Get().loadingPerformance)
            {
                LogUtils.PrintLog("Items");
            }
            // Attributes are finalized only after every stage has run; items without attributes
            // are logged and skipped, and those with rarity 150 or more keep their base-only
            // attribute mode.
            foreach (var item in items)
            {
                if (item.attributes==null)
                {
                    Debug.LogError("[ERROR]Item does not have attributes");
                    continue;
                }
                if (item.rarity >= 150)
                {
                    continue;
                }
                // Leaving base-only mode and marking dirty forces GetFinalDictionary to rebuild
                // final values, which CalcualteWeight then reads.
                item.attributes.baseOnlyMode = false;
                item.attributes.SetDirty();
                item.attributes.GetFinalDictionary(false);
                item.CalcualteWeight();
            }
            if (HoneyDebug.Get().loadingPerformance)
                Debug.Log("(T) Items creation took: " + (Time.realtimeSinceStartup - t));

            /////////////////////////
            //////ITEM CARGOS////////
            /////////////////////////
            t = Time.realtimeSinceStartup;
            // Cargo lists need the finished library, so they are built only after every template
            // has attributes and weights.
            yield return InitializeItemCargoPacks();
            if (HoneyDebug.Get().loadingPerformance)
                Debug.Log("(T) ItemCargos creation took: " + (Time.realtimeSinceStartup - t));
            t = Time.realtimeSinceStartup;

            // Saving last means the cache holds both the templates and the cargo lists; Load above
            // restores them on the next start.
            ItemBaseCached.Save();
            if (HoneyDebug.Get().loadingPerformance)
                Debug.Log("(T) Caching items took: " + (Time.realtimeSinceStartup - t));
        }

        /// <summary>
        /// One TaskItemCargo per ItemCargo shares the whole library, a common per-band cache and
        /// one lock, so tasks can reuse candidate lists for the same rarity band.
        /// </summary>
        private static IEnumerator InitializeItemCargoPacks()
        {
            itemCargoItems = new Dictionary<ItemCargo, List<ItemBase>>();

            // Keyed by a pair of ints and written by the tasks under lockObject; its entries are
            // shared between cargos with the same key.
            Dictionary<Multitype<int, int>, IEnumerable<ItemBase>> cachedPerResourceBand = new Dictionary<Multitype<int, int>, IEnumerable<ItemBase>>();
            var iCargos = Globals.GetTypeFromDB<ItemCargo>();
            if (iCargos == null)
                yield break;
            string searchedName = HoneyDebug.Get().breakPointICGeneration;
            object lockObject = new object();
            List<ITask> tasks = new List<ITask>();
            for (int i = 0; i < iCargos.Count; i++)
            {
                var iCargo = iCargos[i];
                TaskItemCargo t = new TaskItemCargo();
                t.ic = iCargo;
                t.items = items;
                t.cachedPerResourceBand = cachedPerResourceBand;
                t.lockObject = lockObject;
                tasks.Add(t);
            }

            // Tasks are handed over in cargo order; results are later read back by the same index,
            // so the two lists must stay aligned.
            MHThreadingSideLineSystem threads = MHThreadingSideLineSystem.Create(8, tasks);
            while (true)
            {
                // Yields a frame before each poll so the main thread never blocks while the tasks
                // run; progress p of total drives the splash bar.
                yield return null;
                int p = threads.GetProgress();
                int total = iCargos.Count;
                yield return Splash.Update("[" + p + "/" + total + "]", (((float)p) / total), Splash.LoadingProcess.CreationItemCache);
                if (threads.IsFinished())
                {
                    var results = threads.GetResults();
                    // Results not of type List<ItemBase> become null entries through the as cast.
                    for (int i = 0; i < iCargos.Count; i++)
                    {
                        itemCargoItems[iCargos[i]] = results[i] as List<ItemBase>;
                    }
                    break;
                }
            }
            threads.Destroy();
            if (HoneyDebug.Get().loadingPerformance)
                LogUtils.PrintLog("ICargo");
        }

        /// <summary>
        /// Spawns count items from a cargo straight into group g, with count drawn inclusively from
        /// numberOfItems (Random.Range with int bounds excludes the top, hence the +1). Returns the
        /// added stacks, or null for a null group, an unknown cargo, a zero count or a failed first
        /// spawn.
        /// </summary>
        public static List<CountEntityBase> InstantaiteFrom(ItemCargo ic, Group g, float craftingQuality = 1)
        {
            if (g == null)
            {
                Debug.LogError("[ERROR]Failed instantiation to null group!");
                return null;
            }

            if (itemCargoItems.ContainsKey(ic))
            {
                int count = 0;
                count = Random.Range(ic.numberOfItems.minimumCount, ic.numberOfItems.maximumCount + 1);

                if (count > 0)
                {
                    ItemBase item = InstantiateFromAsSingle(ic);
                    if (item == null)
                    {
                        Debug.LogError("[ERROR]Failed to instantiate item from IC: " + ic.dbName);
                        return null;
                    }
                    if (item.ID != item.attributes.owner.entityID)
                    {
                        Debug.LogError("Owner Mismatch on item [at 1]");
                    }
                    var resultList = new List<CountEntityBase>();
                    // Skill-less items are identical, so one spawned item becomes a stack of
                    // count; skilled items each get their own rolled skill and are added one at a
                    // time.
                    if (item.skill==null)
                    {
                        //always add single if no skill
                        var addedC = g.AddItem(item, count, true);
                        if (addedC.item.entityID != addedC.item.Get().attributes.owner.entityID)
                        {
                            Debug.LogError("Owner Mismatch on item [at 2]");
                        }
                        resultList = new List<CountEntityBase>() { addedC };
                    }
                    else
                    {
                        // The skill's delay multiplier comes from the item's blended resource
                        // type, so it must be set before the item is added.
                        item.skill.delayMultiplier = item.GetResourceType().delay;
                        var addedC = g.AddItem(item, 1, true);
                        resultList.Add(addedC);
                        if (addedC.item.entityID != addedC.item.Get().attributes.owner.entityID)
                        {
                            Debug.LogError("Owner Mismatch on item [at 3]");
                        }
                        //decrease count one for initial item
                        count--;
                        //this for skilled items ONLY
                        for (; count > 0; count--)
                        {
                            // Each extra item is spawned fresh so it gets its own template and
                            // skill pick; a failed spawn still uses up one of the count.
                            item = InstantiateFromAsSingle(ic);
                            if (item == null)
                            {
                                Debug.LogError("[ERROR]Failed to instantiate item from IC: " + ic.dbName);
                                continue;
                            }
                            if (item.ID != item.attributes.owner.entityID)
                            {
                                Debug.LogError("Owner Mismatch on item [at 4]");
                            }
                            addedC = g.AddItem(item, 1, true);

                            resultList.Add(addedC);
                            if (addedC.item.entityID != addedC.item.Get().attributes.owner.entityID)
                            {
                                Debug.LogError("Owner Mismatch on item [at 5]");
                            }
                        }
                    }
                    return resultList;
                }
            }
            return null;
        }


        /// <summary>
        /// Spawns without adding to a group and returns one stack with its count. With min 3 and
        /// max 0 the count is 3; with min and max both 0 it comes from the cargo's numberOfItems;
        /// with min 2 and max 5 it is 2 to 5 inclusive. A count of 0 returns null.
        /// </summary>
        public static CountEntityBase InstantaiteFrom(ItemCargo ic, float craftingQuality = 1, int min = 0, int max = 0)
        {

            if (itemCargoItems.ContainsKey(ic))
            {
                int count = 0;
                if (min > 0 && min >= max)
                    count = min;
                else if (max < 1)
                    count = Random.Range(ic.numberOfItems.minimumCount, ic.numberOfItems.maximumCount + 1);
                else
                    count = Random.Range(min, max+1);

                if (count > 0)
                {
                    ItemBase item = InstantiateFromAsSingle(ic);
                    if (item == null)
                    {
                        return null;
                    }
					if(item.skill != null)
						item.skill.delayMultiplier = item.GetResourceType().delay;

                    var ret = new CountEntityBase();
                    ret.item = item;
                    ret.count = count;
                    // Applies the cargo's trash and masterpiece percentages; items without a skill
                    // are left unchanged by ApplyMasterTrashByChance.
                    ret.GetItem().ApplyMasterTrashByChance(ic.trashChance, ic.masterChance);
                    return ret;
                }
            }
            return null;
        }

        /// <summary>
        /// Wraps the single-stack spawn as an event change for group g's owner; returns null when g
        /// is null or nothing was spawned.
        /// </summary>
        public static Thea2.Common.AdventureEventDataChange InstantaiteFromToGroup(ItemCargo ic, Group g, float craftingQuality = 1, int min = 0, int max = 0)
        {
            if (g != null)
            {
                CountEntityBase cItem = InstantaiteFrom(ic, craftingQuality, min, max);
                if (cItem != null)
                {
                    Thea2.Common.AdventureEventDataChange ret = new Thea2.Common.AdventureEventDataChange();
                    // Reference info is taken from the spawned item before it is handed to the
                    // group.
                    ret.GatherReferenceInfo(cItem.GetItem());
                    ret.count = cItem.count;
                    g.AddItem(cItem);
                    ret.playerID = g.ownerID;
                    return ret;
                }
            }
            return null;
        }

        /// <summary>
        /// The local list shadows the static library; only resource and building templates are
        /// crafted into it.
        /// </summary>
        public static List<ItemBase> InstantiateAllPerResources()
        {
            List<ItemBase> items = new List<ItemBase>();
            foreach (ItemBase i in ItemBase.items)
            {
                if (i is ItemResource || i is ItemCraftedBuilding)
                {
                    items.Add(i.Craft());
                    continue;
                }
                // Equipment with a skill pack only logs an error and is never added;
                // ItemCraftedResource templates fall through and are not added either.
                if (i is ItemCraftedEquipment)
                {
                    ItemCraftedEquipment ice = i as ItemCraftedEquipment;
                    if (ice.source.Get().skills == null) //no skills
                    {
                        continue;
                    }
                    if (SkillInstance.skillPacks.ContainsKey(ice.source.Get().skills))
                    {
                        List<Skill> skills = SkillInstance.skillPacks[ice.source.Get().skills];
                        Debug.LogError("[ERROR]Functionality turned off/obsolete!");
                    }
                }


            }
            return items;
        }

        /// <summary>
        /// Picks one template from the cargo's list and crafts it. Resource and crafted-resource
        /// templates need only rarity within resourceRarityRange; equipment and buildings also need
        /// a skill accepted by SpawnWithSkill. Returns null when no template fits or an exception
        /// is thrown.
        /// </summary>
        private static ItemBase InstantiateFromAsSingle(ItemCargo ic, float craftingQuality = 1)
        {
            try
            {
                if (itemCargoItems.ContainsKey(ic))
                {
                    var list = itemCargoItems[ic];
                    // The shuffle reorders the shared list stored in itemCargoItems, not a copy.
                    if (list.Count > 1)
                        ListUtils.Shuffle(list);
                    // Only logs library templates that already carry a trash or masterpiece tag;
                    // it does not filter them out.
                    for(int i = 0; i < list.Count; ++i)
                    {
                        var j = list[i];
                        if(j.attributes.GetBase(TAG.TRASH_QUALITY) > 0)
                        {
                            Debug.Log("Library item " + j.GetSource().dbName + " have trash tag");
                        }
                        else if(j.attributes.GetBase(TAG.MASTERPIECE_QUALITY) > 0)
                        {
                            Debug.Log("Library item " + j.GetSource().dbName + " have masterpiece tag");
                        }
                    }
                    // Starts at a random offset and wraps around, so every entry is tried once;
                    // with 4 entries and rand 2 the order is 2, 3, 0, 1.
                    int rand = Random.Range(0, list.Count);
                    for (int y = 0; y < list.Count; y++)
                    {
                        int i = ((y + rand) % list.Count);
                        ItemBase item = list[i];
                        if (item is ItemResource)
                        {
                            ItemResource ir = item as ItemResource;
                            if (ir.rarity >= ic.resourceRarityRange.minimumCount && ir.rarity <= ic.resourceRarityRange.maximumCount)
                            {
                                return item.Craft(craftingQuality);
                            }
                        }
                        else if (item is ItemCraftedResource)
                        {
                            ItemCraftedResource ic_r = item as ItemCraftedResource;
                            if (ic_r.rarity >= ic.resourceRarityRange.minimumCount && ic_r.rarity <= ic.resourceRarityRange.maximumCount)
                            {
                                return item.Craft(craftingQuality);
                            }
                        }
                        else if (item is ItemCraftedEquipment)
                        {
                            ItemCraftedEquipment iec = item as ItemCraftedEquipment;
                            if (iec.rarity >= ic.resourceRarityRange.minimumCount && iec.rarity <= ic.resourceRarityRange.maximumCount)
                            {
                                // Skill candidates and the two dominant essences come from the
                                // template's base attributes; see GetSkillDataForItem.
                                var skillData = GetSkillDataForItem(iec);
                                var skills = skillData.t0;
                                var e1 = skillData.t1;
                                var e2 = skillData.t2;
                                var essenceCount = skillData.t3;
                                // A rarity match with no skills moves on to the next template
                                // instead of failing the whole call.
                                if (skills.Count == 0)
                                {
                                    LogUtils.Log("InstantiateFromAsSingle", ic.dbName + " tried " + y + " of " + list.Count + " items, " + iec.source.dbName + ", Missing skill pack!");
                                    continue;
                                }

                                // The same wrap-around scan over skills; skills rarer than
                                // skillRarityRange.maximumCount are skipped, and the first skill
                                // that SpawnWithSkill accepts wins.
                                int rnd = Random.Range(0, skills.Count);
                                int minore = 0;
                                int r = 0;
                                for (int j = 0; j < skills.Count; ++j)
                                {
                                    int k = ((j + rnd) % skills.Count);
                                    var skill = skills[k];
                                    if (skill.rarity > ic.skillRarityRange.maximumCount)
                                    {
                                        ++minore;
                                        continue;
                                    }
                                    ItemCraftedEquipment newIce = SpawnWithSkill<ItemCraftedEquipment>(item, craftingQuality, skill, ic, e1, e2, essenceCount);
                                    if (newIce != null)
                                    {
                                        return newIce;
                                    }
                                    else
                                    {
                                        ++r;
                                    }
                                }
                            }
                        }
                        else if (item is ItemCraftedBuilding)
                        {
                            ItemCraftedBuilding iec = item as ItemCraftedBuilding;
                            if (iec.rarity >= ic.resourceRarityRange.minimumCount && iec.rarity <= ic.resourceRarityRange.maximumCount)
                            {
                                var skillData = GetSkillDataForItem(iec);
                                var skills = skillData.t0;
                                var e1 = skillData.t1;
                                var e2 = skillData.t2;
                                var essenceCount = skillData.t3;
                                if (iec.source.Get().skills != null && SkillInstance.skillPacks.ContainsKey(iec.source.Get().skills))
                                    skills.AddRange(SkillInstance.skillPacks[iec.source.Get().skills]);
                                if (skills.Count == 0)
                                {
                                    LogUtils.Log("InstantiateFromAsSingle", ic.dbName + " tried " + y + " of " + list.Count + " items, " + iec.source.dbName + ", Missing skill pack!");
                                    continue;
                                }

                                int rnd = Random.Range(0, skills.Count);
                                int minore = 0;
                                int r = 0;
                                for (int j = 0; j < skills.Count; ++j)
                                {
                                    int k = ((j + rnd) % skills.Count);
                                    var skill = skills[k];
                                    if (skill.rarity > ic.skillRarityRange.maximumCount)
                                    {
                                        ++minore;
                                        continue;
                                    }
                                    ItemCraftedBuilding newIce = SpawnWithSkill<ItemCraftedBuilding>(item, craftingQuality, skill, ic, e1, e2, essenceCount);
                                    if (newIce != null)
                                    {
                                        return newIce;
                                    }
                                    else
                                    {
                                        ++r;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch(System.Exception e)
            {
                // Any exception during a spawn is logged with the cargo name and ends in the null
                // return below.
                Debug.LogError("InstantiateFromAsSingle failed when spawning "+ic.dbName+" \n "+e.ToString());
            }
            return null;
        }

        /// <summary>
        /// Returns the skill candidates, the two strongest essence tags and the summed essence
        /// amount for a template. Essences are base attributes whose tag has the EssenceType tag
        /// type; they are sorted by amount descending, with ties broken by dbName. For amounts A 3,
        /// B 5 and C 3 the order is B, A, C, so e1 is B, e2 is A and the total is 11.
        /// </summary>
        public static Multitype<List<DBDef.Skill>, Tag, Tag, FInt> GetSkillDataForItem(ItemBase item)
        {
            FInt essenceCount = FInt.ZERO;
            var essenceCounts = new Dictionary<Tag, FInt>();
            foreach (var pair in item.attributes.baseAttributes.GetDict())
            {
                if (pair.Key.Get().tagTypes == null)
                    continue;
                if (System.Array.IndexOf(pair.Key.Get().tagTypes, ETagType.EssenceType) >= 0)
                {
                    essenceCounts[pair.Key.Get()] = pair.Value;
                    essenceCount += pair.Value;
                }
            }

            var keys = new List<Tag>(essenceCounts.Keys);
            keys.Sort((a, b) =>
            {
                FInt va = essenceCounts[a];
                FInt vb = essenceCounts[b];
                if (va > vb)
                {
                    return -1;
                }
                if (vb > va)
                {
                    return 1;
                }
                return a.dbName.CompareTo(b.dbName);
            });
            Tag e1 = null;
            Tag e2 = null;

            // No essences gives gray for both, and a single essence fills both slots, so
            // SpawnWithSkill always gets two non-null tags.
            if (keys.Count == 0)
            {
                e1 = (Tag)TAG.ESSENCE_GRAY;
                e2 = e1;
            }
            else
            if (keys.Count == 1)
            {
                e1 = keys[0];
                e2 = e1;
            }
            else
            {
                e1 = keys[0];
                e2 = keys[1];
            }

            List<Skill> skills = new List<Skill>();
            // Generated skills come first when the source has a generator; the braced block below
            // runs in either case and appends the equipment or building skill pack.
            if ((bool)Globals.CallFunction("HaveGenerator", item.GetSource()))
            {
                skills = Globals.CallFunction("GenerateSkills", item.GetSource() as ItemRecipe, e1, e2, (short)0) as List<Skill>;
            }
            {
                SkillPack sp = null;
                if (item is ItemCraftedEquipment)
                {
                    var c = item as ItemCraftedEquipment;
                    sp = c.source.Get().skills;
                }
                else if (item is ItemCraftedBuilding)
                {
                    var c = item as ItemCraftedBuilding;
                    sp = c.source.Get().skills;
                }

                if (sp != null && SkillInstance.skillPacks.ContainsKey(sp))
                {
                    skills.AddRange(SkillInstance.skillPacks[sp]);
                }
            }

            var result = new Multitype<List<DBDef.Skill>, Tag, Tag, FInt>(skills, e1, e2, essenceCount);
            return result;
        }

        /// <summary>
        /// Accepts skill only if every base essence is e1, e2 or gray and at least one is e1 or
        /// gray, then requires essenceCount / skill cost above 0.95. The ratio, clamped to 0..5,
        /// becomes the skill modifier: essence 12 for cost 10 gives 1.2, and essence 40 for cost 5
        /// gives 8, clamped to 5. Returns null otherwise.
        /// </summary>
        public static T SpawnWithSkill<T>(ItemBase item, float quality, Skill skill, ItemCargo ic, Tag e1, Tag e2, FInt essenceCount) where T : ItemBase
        {
            bool e1Matched = false;
            var costOfSkill = SkillInstance.GetCost(skill);
            // Any essence outside e1, e2 and gray rejects at once; an e2-only skill passes this
            // loop but fails the e1 check after it.
            foreach (var f in skill.baseEssence)
            {
                if (f.tag == e1 || f.tag == (Tag)TAG.ESSENCE_GRAY)
                    e1Matched = true;
                else if (f.tag != e2)
                    return null;
            }
            if (!e1Matched)
                return null;
            // The 0.95 threshold lets an item with slightly less essence than the skill cost still
            // qualify.
            var chance = essenceCount.ToFloat() / costOfSkill.ToFloat();
            if (chance > 0.95f)
            {
                var tmp = item.Craft(quality) as T;
                FInt mod = new FInt(Mathf.Clamp(chance, 0, 5));
                tmp.skill = SkillInstance.Instantiate(skill, mod);
                tmp.skill.delayMultiplier = tmp.GetResourceType().delay;
                return tmp;
            }
            return null;
        }

		/// <summary>
		/// Returns the shared template itself, so changes to it affect every later clone;
		/// SpawnItemForResource gives a copy.
		/// </summary>
		public static ItemResource GetItemForResource(Resource r)
		{
			if (r != null && ItemBase.resourceToItem.ContainsKey(r))
			{
				ItemResource essence = ItemBase.resourceToItem[r];
				return essence;
			}
			return null;
		}

		/// <summary>
		/// Clones the resource's template, passing register to Clone; returns null for a null or
		/// unknown resource.
		/// </summary>
		public static ItemResource SpawnItemForResource(Resource r, bool register=true)
		{
			if (r != null && ItemBase.resourceToItem.ContainsKey(r))
			{
				ItemResource essence = ItemBase.resourceToItem[r];
				if (essence != null)
				{
					var clone = essence.Clone<ItemResource>(register);
					return clone;
				}
			}
			return null;
		}

		/// <summary>
		/// Yields null when the crafted item is not a T.
		/// </summary>
		public T Craft<T>() where T : ItemBase
        {
            return Craft() as T;
        }

        /// <summary>
        /// Stacks only items of the same runtime type and superConnection with the same source (and
        /// the same resource for resource items), the same skill state and equal attributes. Two
        /// skills match on level and source skill only.
        /// </summary>
        public override bool IsStackableEqual(EntityInstance ei)
        {
            if (ei == null)
                return false;
            if (superConnection != ei.superConnection)
                return false;

            if (GetType() != ei.GetType())
                return false;
            ItemBase ib = ei as ItemBase;

            if (this is ItemResource && ei is ItemResource)
            {
                ItemResource thisResource = this as ItemResource;
                ItemResource otherResource = ei as ItemResource;

                if (thisResource.GetResource() != otherResource.GetResource() ||
                    thisResource.GetSource() != otherResource.GetSource())
                    return false;
            }
            else if (this is ItemCrafted && ei is ItemCrafted)
            {
                if (GetSource() != ib.GetSource())
                    return false;
            }
            else
            {
                // An unknown type is logged but still falls through to the skill and attribute
                // checks.
                Debug.LogError("[ERROR]Item is of unknown type for stackable comparison! " + GetType()); 
            }
            if (skill == null && ib.skill == null)
                return IsAttributeEqual(ei);
            else if (skill != null && ib.skill != null &&
                 skill.level == ib.skill.level && skill.source.Get() == ib.skill.source.Get())
              return IsAttributeEqual(ei);
            return false;
        }

        /// <summary>
        /// A positive library index returns that entry of items; template ID -5 with librarySource
        /// 0 gives index 5 and items[5]. Otherwise a negative ID returns this item, and anything
        /// else logs an error and returns null.
        /// </summary>
        public ItemBase GetLibrarySource()
        {
            if (GetLibraryIndex() > 0)
                return items[GetLibraryIndex()];
            else if(ID<0)
                return this;
            Debug.LogError("[ERROR]Library source incorrect! Item ID:"+ID+", library source: "+librarySource);
            return null;
        }

        public Resource GetResource()
        {
            if (this is ItemResource)
                return (this as ItemResource).resource;
            return null;
        }

        /// <summary>
        /// Zero librarySource falls back to the negated ID, so positive IDs with no source give a
        /// non-positive index.
        /// </summary>
        public int GetLibraryIndex()
        {
            if (librarySource == 0)
                return -ID;
            return librarySource;
        }

        public virtual int HandSlots()
        {
            return 0;
        }

        /// <summary>
        /// Trash percentage is 100·fail when skill is 0 or less, else 100·fail·(0.5 + min(0.5,
        /// 2.5/skill)) + 100/skill; masterpiece is 100·chanceToMster + skill/3. With fail 0.2,
        /// master 0.05 and skill 10: trash 100·0.2·0.75 + 10 = 25, masterpiece 5 + 3.33, truncated
        /// to 8. Both are clamped to 0..100.
        /// </summary>
        public static Multitype<int, int> GetCraftChancesForSkill(FInt craftingSkill, CountedResource cr1, CountedResource cr2)
        {
            var rt = GetResourceType(cr1, cr2);
            float chanceToFail = rt.chanceToFail;
            float cs = craftingSkill.ToFloat();
            float trash = 100f * chanceToFail;
            // Low skill raises trash: at skill 2 the factor is 1.0 and 100/2 adds 50, so fail 0.2
            // gives 70.
            if (cs > 0)
                trash = 100f * chanceToFail * (0.5f + Mathf.Min(0.5f, 2.5f / (cs))) + (100f / cs);
            float masterpiece = 100f * rt.chanceToMster + (cs / 3f);
            return new Multitype<int, int>(Mathf.Clamp((int)trash, 0 , 100), Mathf.Clamp((int)masterpiece, 0, 100));
        }
        /// <summary>
        /// Same formulas for this item's own resource type; only equipment and buildings get
        /// values. With apply set and a skill present it also rolls the outcome.
        /// </summary>
        public Multitype<int, int> GetCraftChancesForSkill(FInt craftingSkill, bool apply)
        {
            if (this is ItemCraftedEquipment || this is ItemCraftedBuilding)
            {
                var rt = GetResourceType();
                if (rt == null)
                    return new Multitype<int, int>();
                float chanceToFail = rt.chanceToFail;
                float cs = craftingSkill.ToFloat();
                float trash = 100f * chanceToFail;
                if (cs > 0)
                    trash = 100f * chanceToFail * (0.5f + Mathf.Min(0.5f, 2.5f / (cs))) + (100f / cs);
                float masterpiece = 100f * rt.chanceToMster + (cs / 3f);
                // Trash is rolled first; masterpiece is rolled only if trash missed, so its real
                // chance is (1 - trash/100)·(masterpiece/100).
                if (apply && skill!=null)
                {
                    if (Random.Range(0f, 100) < trash)
                    {
                        // Trash cuts the level to 0.7 divided by the essence multiplier, so level
                        // 2 with essence 1.4 becomes 1.0.
                        float level = 0.7f * skill.level.ToFloat() / rt.essence;
                        skill.level = new FInt(level);
                        skill.RecalculateSubskillAttributes();
                        attributes.AddToBase((Tag)TAG.TRASH_QUALITY, FInt.ONE, true);
                    }
                    else if (Random.Range(0f, 100) < masterpiece)
                    {
                        // Masterpiece raises the level by 20%, capped at 5, and sub-skill
                        // attributes are recalculated to match.
                        float level = 1.2f * skill.level.ToFloat();
                        skill.level = new FInt(Mathf.Min(level, 5));
                        skill.RecalculateSubskillAttributes();
                        attributes.AddToBase((Tag)TAG.MASTERPIECE_QUALITY, FInt.ONE, true);
                    }
                }
                return new Multitype<int, int>(Mathf.Clamp((int)trash, 0, 100), Mathf.Clamp((int)masterpiece, 0, 100));
            }
            return new Multitype<int, int>();
        }

        /// <summary>
        /// Same trash-then-masterpiece roll as above, using percentages supplied by the caller,
        /// e.g. a cargo's trashChance and masterChance.
        /// </summary>
        public void ApplyMasterTrashByChance(float trashChance, float masterChance)
        {
            if (skill == null)
            {
                return;
            }

            // The resource-type null check comes after the roll, so a missing type cancels the
            // effect without changing anything.
            if (Random.Range(0f, 100) < trashChance)
            {
                var rt = GetResourceType();
                if (rt == null)
                    return;
                float level = 0.7f * skill.level.ToFloat() / rt.essence;
                skill.level = new FInt(level);
                skill.RecalculateSubskillAttributes();
                attributes.AddToBase((Tag)TAG.TRASH_QUALITY, FInt.ONE, true);
            }
            else if (Random.Range(0f, 100) < masterChance)
            {
                var rt = GetResourceType();
                if (rt == null)
                    return;
                float level = 1.2f * skill.level.ToFloat();
                skill.level = new FInt(Mathf.Min(level, 5));
                skill.RecalculateSubskillAttributes();
                attributes.AddToBase((Tag)TAG.MASTERPIECE_QUALITY, FInt.ONE, true);
            }
        }

		/// <summary>
		/// Each multiplier falls back to 1 when no resource type is available.
		/// </summary>
		public float MultiplierCraftingCost()
		{
			var rt = GetResourceType();
			if (rt == null)
				return 1;
			return rt.craftingCost;
		}

		public float MultiplierValue()
        {
            var rt = GetResourceType();
            if (rt == null)
                return 1;
            return rt.resourceValue;
        }

        public float MultiplierEssence()
        {
            var rt = GetResourceType();
            if (rt == null)
                return 1;
            return rt.essence;
        }

        public float MultiplierWeight()
        {
            var rt = GetResourceType();
            if (rt == null)
                return 1;
            return rt.weight;
        }

        public float MultiplierDelay()
        {
            var rt = GetResourceType();
            if (rt == null)
                return 1;
            return rt.delay;
        }


        ///
        /// New Resource System
        /// 

        public DBDef.ResourceType GetResourceType()
        {
            // First call builds and caches the type: no recipe gives a neutral type with every
            // multiplier 1 and zero fail chance; one ingredient is paired with itself, which
            // blends to that ingredient's type.
            if (personalizedResourceType == null)
            {
                ResourceType rt;
                if (recipeIngreadients == null)
                {
                    rt = new DBDef.ResourceType();
                    rt.chanceToFail = 0f;
                    rt.craftingCost = 1f;
                    rt.delay = 1f;
                    rt.essence = 1f;
                    rt.resourceValue = 1f;
                    rt.weight = 1f;
                }
                else
                {
                    CountedResource cr1 = new CountedResource();
                    cr1.resourceName = recipeIngreadients[0];
                    cr1.resourceCount = recipeIngredientCount[0];
                    CountedResource cr2;
                    // Only the first two ingredients are used, and counts are read from the
                    // parallel array at the same index.
                    if (recipeIngreadients.Length == 2)
                    {
                        cr2 = new CountedResource();
                        cr2.resourceName = recipeIngreadients[1];
                        cr2.resourceCount = recipeIngredientCount[1];
                    }
                    else
                        cr2 = cr1;

                    rt = GetResourceType(cr1, cr2);
                }
                personalizedResourceType = rt;
            }
            return personalizedResourceType;
        }

        /// <summary>
        /// Blends two ingredients' resource types weighted by their counts, for every multiplier
        /// and the fail chance.
        /// </summary>
        public static DBDef.ResourceType GetResourceType(CountedResource cr1, CountedResource cr2)
        {
            var rt1 = GetRTFor(cr1.resourceName);
            var rt2 = GetRTFor(cr2.resourceName);
            DBDef.ResourceType rt = new DBDef.ResourceType();

            // factor is the second ingredient's share of the total; 3 of type A and 1 of type B
            // give 0.25, so each value is A + 0.25·(B − A), 75% A and 25% B.
            var factor = ((float)cr2.resourceCount) / (cr2.resourceCount + cr1.resourceCount);
            rt.chanceToFail = Mathf.Lerp(rt1.chanceToFail, rt2.chanceToFail, factor);
            rt.craftingCost = Mathf.Lerp(rt1.craftingCost, rt2.craftingCost, factor);
            rt.delay = Mathf.Lerp(rt1.delay, rt2.delay, factor);
            rt.essence = Mathf.Lerp(rt1.essence, rt2.essence, factor);
            rt.resourceValue = Mathf.Lerp(rt1.resourceValue, rt2.resourceValue, factor);
            rt.weight = Mathf.Lerp(rt1.weight, rt2.weight, factor);

            return rt;
        }

        /// <summary>
        /// Maps the resource's type enum to a named ResourceType database entry; any other value
        /// returns null.
        /// </summary>
        private static DBDef.ResourceType GetRTFor(Resource r)
        {
            if (r.resourceType == EResourceType.Normal)
                return Globals.GetInstanceFromDB<DBDef.ResourceType>("RESOURCE_TYPE-NORMAL");
            else if (r.resourceType == EResourceType.Improved)
                return Globals.GetInstanceFromDB<DBDef.ResourceType>("RESOURCE_TYPE-IMPROVED");
            else if (r.resourceType == EResourceType.Wild)
                return Globals.GetInstanceFromDB<DBDef.ResourceType>("RESOURCE_TYPE-WILD");

            return null;
        }
    }
}
