/*
 * Defines group work tasks: a shared base that records which characters work on a task and how far
 * it has progressed, plus item crafting, research and resource crafting tasks built on it.
 * CollectInfo gives a task its ID, owning group and an empty worker list, and the subclasses then
 * fill in cost, pack size and count. On each advance, productivity is the sum of each worker's
 * efficiency (an attribute of the character times a per-type multiplier). It is halved when the
 * group lacks fuel and is added to progress against requiredWork. Workers can be shifted to
 * sibling tasks returned by GetTaskInGroup, and task IDs come from one static counter.
 */
using ProtoBuf;
using System;
using System.Linq;
using System.Collections.Generic;
using PrinoVio;
using UnityEngine;

using Asset = DBDef;

namespace Thea2.Common
{
    /// <summary>
    /// The ProtoInclude tags let protobuf serialize a GroupTask reference as its concrete subclass,
    /// so the tag numbers must stay stable once data has been saved or sent.
    /// </summary>
    [ProtoContract]
    [ProtoInclude(100, typeof(GatheringTask))]
    [ProtoInclude(101, typeof(CraftingTask))]
    [ProtoInclude(102, typeof(ResearchTask))]
    public abstract class GroupTask : ICraftingRecipeBase
    {
        /// <summary>
        /// Set by CollectInfo to the hash of a "S" or "C" prefix plus the next counter value, so
        /// tasks made on the master and on a client draw from separate key spaces.
        /// </summary>
        [ProtoMember(1)] public int ID;
        [ProtoMember(2)] public int groupOwner;
        [ProtoMember(3)] public List<int> workers;//numarul de id-uri de caractere
        [ProtoMember(4)] public int progress; //cata aducere inca trebe sa faca pentru completarea pachetului
        [ProtoMember(5)] public int requiredWork; //cata aducere e necesara pentru completarea unui pachet
        [ProtoMember(6)] public int remainingCount; //cate pachete are de facut
        [ProtoMember(7)] public int packSize; //cate are pachetul
        /// <summary>
        /// Attribute read from each worker's character to compute its efficiency; ResearchTask sets
        /// it to RESEARCH in its constructor.
        /// </summary>
        [ProtoMember(8)] public DBDef.TAG relatedAttribute;
        /// <summary>
        /// Upper bound on workers, used by GetFreeWorkerSlots and enforced by
        /// ChangeMaxWorkersNumber.
        /// </summary>
        [ProtoMember(9)] public int maxWorkers;

        /// <summary>
        /// Has no ProtoMember, so it is null after deserialization and on client-built tasks;
        /// GetGroupOwner reloads it from groupOwner on demand.
        /// </summary>
        private Thea2.Server.Group ownerReference;

        /// <summary>
        /// Static counter shared by every task in the process; each CollectInfo call increments it
        /// before building an ID.
        /// </summary>
        public static int minTaskID = 0;

        public abstract float GetWorkMultiplier();

        public abstract void AdvanceWork();
        public abstract Texture2D GetIcon();
        public abstract string GetName();
        public abstract List<GroupTask> GetTaskInGroup();

        /// <summary>
        /// Gathering, rituals and research tasks always get 1.0. Every other type, such as the
        /// crafting tasks, gets 1.25 when the client-computed season is autumn and 1.0 otherwise.
        /// </summary>
        public static float GetWorkMultiplier<T>() where T : GroupTask
        {
            Type t = typeof(T);
            if (t == typeof(GatheringTask)) return 1.0f;
            if (t == typeof(RitualsTask)) return 1.0f;
            if (t == typeof(ResearchTask)) return 1.0f;
            if (GameplayUtils.CalculateSeasonClient() == DBDef.TAG.AUTUMN)
                return 1.25f;
            return 1.0f;
        }
        /// <summary>
        /// Maps a tag to a task type and reuses the generic overload; any tag other than gathering,
        /// rituals or research is treated as crafting.
        /// </summary>
        public static float GetWorkMultiplier(DBDef.Tag tag)
        {
            if (tag == DBDef.TAG.GATHERING) return GetWorkMultiplier<GatheringTask>();
            if (tag == DBDef.TAG.RITUALS) return GetWorkMultiplier<RitualsTask>();
            if (tag == DBDef.TAG.RESEARCH) return GetWorkMultiplier<ResearchTask>();
            return GetWorkMultiplier<CraftingTask>();
        }
        /// <summary>
        /// Same type test as GetWorkMultiplier&lt;T&gt;, with crafting as the fallback for every
        /// unlisted type.
        /// </summary>
        public static DBDef.TAG GetRelevantAttribute<T>() where T : GroupTask
        {
            Type t = typeof(T);
            if (t == typeof(GatheringTask)) return DBDef.TAG.GATHERING;
            if (t == typeof(RitualsTask)) return DBDef.TAG.RITUALS;
            if (t == typeof(ResearchTask)) return DBDef.TAG.RESEARCH;
            return DBDef.TAG.CRAFTING;
        }

        /// <summary>
        /// Efficiency is the character's related attribute times the multiplier, converted with
        /// ToIntX10; a null character contributes 0.
        /// </summary>
        public int GetWorkerEfficiency(ClientEntityCharacter ce)
        {
            if (ce == null) return 0;
            DBDef.TAG relAttr = relatedAttribute;
            FInt res = ce.GetAttribute((DBDef.TAG)relAttr);
            return (res * GetWorkMultiplier()).ToIntX10();
        }
        /// <summary>
        /// Static form that picks the attribute and multiplier from the type argument rather than
        /// from an instance.
        /// </summary>
        public static int GetWorkerEfficiency<T>(ClientEntityCharacter ce) where T : GroupTask
        {
            if (ce == null) return 0;
            DBDef.TAG relAttr = GetRelevantAttribute<T>();
            FInt res = ce.GetAttribute((DBDef.TAG)relAttr);
            return (res * GetWorkMultiplier<T>()).ToIntX10();
        }
        public static int GetWorkerEfficiency(GroupTask t, ClientEntityCharacter ce)
        {
            if (ce == null) return 0;
            DBDef.TAG relAttr = t.relatedAttribute;
            FInt res = ce.GetAttribute((DBDef.TAG)relAttr);
            return (res * t.GetWorkMultiplier()).ToIntX10();
        }
        /// <summary>
        /// Uses the given tag both as the attribute to read and to choose the multiplier through
        /// GetWorkMultiplier(tag).
        /// </summary>
        public static int GetWorkerEfficiency(DBDef.Tag t, ClientEntityCharacter ce)
        {
            if (ce == null) return 0;
            FInt res = ce.GetAttribute(t);
            return (res * GetWorkMultiplier(t)).ToIntX10();
        }

        /// <summary>
        /// Server-side form that reads the final attribute value from the character's attribute set
        /// instead of a client entity.
        /// </summary>
        public int GetWorkerEfficiency(Thea2.Server.Character ce)
        {
            if (ce == null) return 0;
            DBDef.TAG relAttr = relatedAttribute;
            FInt res = ce.attributes.GetFinal(relAttr);
            return (res * GetWorkMultiplier()).ToIntX10();
        }
        public static int GetWorkerEfficiency<T>(Thea2.Server.Character ce) where T : GroupTask
        {
            if (ce == null) return 0;
            DBDef.TAG relAttr = GetRelevantAttribute<T>();
            FInt res = ce.attributes.GetFinal(relAttr);
            return (res * GetWorkMultiplier<T>()).ToIntX10();
        }

        /// <summary>
        /// Increments the shared counter before hashing, so two calls never reuse a counter value
        /// within one process. Keeps g as the cached owner and resets workers to an empty list.
        /// </summary>
        public virtual void CollectInfo(Thea2.Server.Group g)
        {
            if (Thea2.General.RootNetworkManager.IsMaster())
                ID = ("S" + (++minTaskID)).GetHashCode();
            else
                ID = ("C" + (++minTaskID)).GetHashCode();
            this.ownerReference = g;
            groupOwner = g.ID;
            workers = new List<int>();
        }
        /// <summary>
        /// Client-side variant that stores only the group ID; ownerReference stays unset, so
        /// GetGroupOwner later resolves it through EntityManager.
        /// </summary>
        public virtual void CollectInfo(Thea2.Common.ClientGroup g)
        {
            if (Thea2.General.RootNetworkManager.IsMaster())
                ID = ("S" + (++minTaskID)).GetHashCode();
            else
                ID = ("C" + (++minTaskID)).GetHashCode();
            groupOwner = g.GroupID;
            workers = new List<int>();
        }

        /// <summary>
        /// Caches the first successful lookup; if the lookup returns null, the next call tries
        /// again.
        /// </summary>
        public Thea2.Server.Group GetGroupOwner()
        {
            if (this.ownerReference == null)
                this.ownerReference = Thea2.Server.EntityManager.Get(groupOwner, true) as Thea2.Server.Group;
            return this.ownerReference;
        }

        /// <summary>
        /// Two tasks are similar when both are non-null and have exactly the same runtime type;
        /// subclasses can narrow this further.
        /// </summary>
        public virtual bool Similar(GroupTask gt)
        {
            if (gt != null && gt.GetType() == this.GetType()) return true;
            return false;
        }

        public bool IsWorking(int characterID)
        {
            if (workers == null) return false;

            foreach (var item in workers)
            {
                if (item == characterID)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Drops workers whose character no longer exists or now belongs to another group. The IDs
        /// are collected first because the list cannot be changed while it is being enumerated.
        /// </summary>
        public virtual void Sanitize()
        {
            if (workers != null)
            {
                List<int> removeInd = null;
                foreach (var item in workers)
                {
                    Thea2.Server.Character ch = Thea2.Server.EntityManager.Get(item, true) as Thea2.Server.Character;
                    if (ch == null)
                    {
                        if (removeInd == null) removeInd = new List<int>();
                        removeInd.Add(item);
                    }
                    else if (ch.GetGroup().ID != groupOwner)
                    {
                        if (removeInd == null) removeInd = new List<int>();
                        removeInd.Add(item);
                    }
                }

                if (removeInd != null)
                {
                    // Except is a set operation, so when anything is removed any duplicate IDs in
                    // the remaining workers also collapse to one entry.
                    workers = workers.Except(removeInd).ToList();
                }
            }
        }

        /// <summary>
        /// Unlinks the task from its owner's task list and reports false; the owner must be
        /// resolvable through GetGroupOwner.
        /// </summary>
        public virtual bool Destroy()
        {
            GetGroupOwner().tasks.Remove(this);
            return false;
        }

        public virtual DBDef.DescriptionInfo GetDescriptionInfo()
        {
            return null;
        }
        /// <summary>
        /// List.Remove deletes only the first occurrence, so an ID added twice by AddWorker needs
        /// two calls to clear.
        /// </summary>
        public void RemoveWorker(int characterID)
        {
            if (workers == null) return;
            if (workers.Contains(characterID))
                workers.Remove(characterID);
        }
        public void RemoveWorkerAt(int idx)
        {
            if (workers == null) return;
            if (workers.Count > idx)
                workers.RemoveAt(idx);
        }
        /// <summary>
        /// Adds no check against maxWorkers or duplicates; callers such as MoveWorkersSomewhere
        /// check GetFreeWorkerSlots first.
        /// </summary>
        public void AddWorker(int characterID)
        {
            if (workers == null) workers = new List<int>();
            workers.Add(characterID);
        }

        /// <summary>
        /// Returns how many productivity steps are left, rounded up, or 0 when there are no workers
        /// or no work. For example, requiredWork 100, remainingCount 3, progress 40 and
        /// productivity 60 give work 260, and 260 % 60 is not 0, so the result is 1 + 4 = 5.
        /// </summary>
        public int ExpectedTimeToEnd(ClientGroupData g, int count = -1)
        {
            int prod = GetWorkersProductivity(g);
            if (prod == 0) return 0;
            int work;
            if (count == -1)
            {
                work = requiredWork * remainingCount - progress;
            }
            else
            {
                work = requiredWork * count - progress;
            }
            // A zero or negative remainingCount (research uses -1 for unlimited) overrides both
            // branches above and counts only the rest of the current pack.
            if (remainingCount <= 0)
            {
                work = requiredWork - progress;
            }
            if (work == 0) return 0;
            if (work <= prod) return 1;
            if (work % prod == 0) return work / prod;
            return 1 + work / prod;
        }

        /// <summary>
        /// Shrinks the worker list from its end until it fits the new cap, so the most recently
        /// added workers are released first.
        /// </summary>
        public void ChangeMaxWorkersNumber(int count)
        {
            maxWorkers = count;
            if (this.workers == null) return;
            while (this.workers.Count > this.maxWorkers)
            {
                RemoveWorkerAt(this.workers.Count - 1);
            }
        }

        /// <summary>
        /// Copies only the worker IDs (into a new list) and remainingCount from v; progress, cost
        /// and every other field are left as they are.
        /// </summary>
        public void ReadFrom(GroupTask v)
        {
            if (v.workers != null)
                this.workers = new List<int>(v.workers);
            else
                this.workers = new List<int>();
            remainingCount = v.remainingCount;
        }

        /// <summary>
        /// Client estimate used by ExpectedTimeToEnd. Summing stops at the first worker ID that is
        /// not found among the group's entities, so the workers after it are not counted.
        /// </summary>
        public virtual int GetWorkersProductivity(ClientGroupData g)
        {
            int prod = 0;
            if (workers == null)
            {
                return 0;
            }
            foreach (int id in workers)
            {
                ClientEntityCharacter c = g.Entities.Find(o => o.Id == id) as ClientEntityCharacter;
                if (c == null)
                {
                    Debug.LogError("[ERROR]Character non existing!");
                    break;
                }
                prod += GetWorkerEfficiency(c);
            }
            // Integer halving when the group has no valid fuel count for the season; for example,
            // a total of 35 becomes 17.
            if (!g.ValidFuelCountForSeason()) prod /= 2;
            return prod;
        }
        /// <summary>
        /// Server-side productivity; summing stops at the first character that is missing or
        /// belongs to another group. Without fuel received, the total is halved with integer
        /// division.
        /// </summary>
        public virtual int GetWorkersProductivity(Thea2.Server.Group g)
        {
            int prod = 0;
            foreach (int id in workers)
            {
                Thea2.Server.Character c = Thea2.Server.EntityManager.Get(id, true) as Thea2.Server.Character;
                if (c == null)
                {
                    Debug.LogError("[ERROR]Character non existing!");
                    break;
                }
                if (c.GetGroup().ID != g.ID)
                {
                    Debug.LogError("[ERROR]Character in different group!");
                    break;
                }
                prod += GetWorkerEfficiency(c);
            }
            if (!g.recivedFuel) prod /= 2;
            return prod;
        }
        
        /// <summary>
        /// Returns the highest single worker efficiency, starting from zero. It uses the same early
        /// stop as the server productivity loop.
        /// </summary>
        public FInt GetBestSkill(Thea2.Server.Group g)
        {
            FInt best = FInt.ZERO;
            foreach (int id in workers)
            {
                Thea2.Server.Character c = Thea2.Server.EntityManager.Get(id, true) as Thea2.Server.Character;
                if (c == null)
                {
                    Debug.LogError("[ERROR]Character non existing!");
                    break;
                }
                if (c.GetGroup().ID != g.ID)
                {
                    Debug.LogError("[ERROR]Character in different group!");
                    break;
                }
                best = FInt.Max(best, (float)GetWorkerEfficiency(c));
            }
            return best;
        }

        /// <summary>
        /// Hands this task's workers to sibling tasks in circular order, starting just after this
        /// task and never revisiting it. For example, with siblings [A,B,C] and this = B, it tries
        /// C and then A. Workers are taken from the front of the list while the target has free
        /// slots and CanWork allows it.
        /// </summary>
        public virtual void MoveWorkersSomewhere()
        {
            if (workers == null || workers.Count < 1) return;
            List<GroupTask> tasks = GetTaskInGroup();
            if (tasks == null) return;
            int idx = tasks.IndexOf(this);
            if (idx == -1) return;

            for (int i = 1; i < tasks.Count; ++i)
            {
                var t = tasks[(i + idx) % tasks.Count];
                if (t.GetFreeWorkerSlots() > 0 && t.CanWork())
                {
                    while (workers != null && workers.Count > 0 && t.GetFreeWorkerSlots() > 0)
                    {
                        int cChar = workers[0];
                        this.RemoveWorker(cChar);
                        t.AddWorker(cChar);
                    }
                }
            }
        }

        /// <summary>
        /// Can be negative when the list already holds more workers than maxWorkers;
        /// MoveWorkersSomewhere only treats a value above 0 as room.
        /// </summary>
        public int GetFreeWorkerSlots()
        {
            if (workers == null)
                return maxWorkers;
            return maxWorkers - workers.Count;
        }

        /// <summary>
        /// Hook that lets subclasses stop work; ResearchTask overrides it to depend on available
        /// research artifacts.
        /// </summary>
        protected virtual bool CanWork()
        {
            return true;
        }
        protected virtual bool CanStartNewWork()
        {
            return true;
        }
    }

    /// <summary>
    /// Crafts a single item matched from the recipe catalogue; it shares workers with item and
    /// building crafting tasks.
    /// </summary>
    [ProtoContract]
    public class ItemCraftingTask : CraftingTask
    {
        public ItemCraftingTask() : base()
        {
        }

        /// <summary>
        /// Lets the base populate first, then looks for exactly one crafted item whose source, two
        /// ingredient names and two ingredient counts match. With zero or several matches it logs
        /// and returns, leaving the base values untouched. Otherwise it takes the item's library
        /// index and crafting cost, uses the recipe's item amount as the pack size, and sets one
        /// pack to make.
        /// </summary>
        public override void Populate(DBDef.CountedResource material1, DBDef.CountedResource material2)
        {
            base.Populate(material1, material2);
            if (material1 == null || material2 == null) return;
            var lst = Thea2.Server.ItemBase.items.Where(o => o.GetSource() == source.Get() && (o as Thea2.Server.ItemCrafted).recipeIngredientCount[0] == material1.resourceCount && (o as Thea2.Server.ItemCrafted).recipeIngredientCount[1] == material2.resourceCount && (o as Thea2.Server.ItemCrafted).recipeIngreadients[0].Get() == material1.resourceName && (o as Thea2.Server.ItemCrafted).recipeIngreadients[1].Get() == material2.resourceName).ToList();
            if (lst.Count != 1)
            {
                Debug.LogError("[ERROR]Number of options in recipe is different than 1: " + lst.Count);
                return;
            }
            Thea2.Server.ItemCrafted ic = lst[0] as Thea2.Server.ItemCrafted;
            this.itemLibraryIndex = ic.GetLibraryIndex();
            packSize = (source.Get() as DBDef.ItemRecipe).itemsAmount;
            
            this.requiredWork = ic.GetCraftingCost();
            this.remainingCount = 1;
        }

        public void SetSkill(DBDef.Skill skill)
        {
            this.skill = skill;
        }

        /// <summary>
        /// Goes to the crafting fallback of the generic multiplier, so it is 1.25 in autumn.
        /// </summary>
        public override float GetWorkMultiplier()
        {
            return GetWorkMultiplier<ItemCraftingTask>();
        }

        /// <summary>
        /// Returns null when the owner group or its task list is missing; MoveWorkersSomewhere then
        /// does nothing.
        /// </summary>
        public override List<GroupTask> GetTaskInGroup()
        {
            Thea2.Server.Group o = Thea2.Server.EntityManager.Get<Thea2.Server.Group>(groupOwner, true);
            if (o == null || o.tasks == null) return null;
            return o.tasks.FindAll(u => u is ItemCraftingTask || u is BuildingCraftingTask);
        }
    }

    [ProtoContract]
    public class ResearchTask : GroupTask
    {
        /// <summary>
        /// MAX has no research entry, so GetResearch returns null for it.
        /// </summary>
        public enum RType { Generic, Terrain, Creature, MAX };
        [ProtoMember(1)] public int researchTaskCount;

        [ProtoMember(2)] public RType type;

        /// <summary>
        /// Productivity is computed before the CanWork check. When no work is possible, workers are
        /// moved away and remainingCount is set to 0, which ends the advance. Each full
        /// requiredWork consumed completes one unit. remainingCount never goes below -1, so an
        /// unlimited task at -1 stays at -1 (Max(-1, -2) = -1), while 1 drops to 0.
        /// </summary>
        public override void AdvanceWork()
        {
            if (workers != null && workers.Count > 0)
            {
                Thea2.Server.Group owner = Thea2.Server.EntityManager.Get(groupOwner, true) as Thea2.Server.Group;
                int prod = GetWorkersProductivity(owner);
                if (!CanWork())
                {
                    MoveWorkersSomewhere();
                    remainingCount = 0;
                }
                if (remainingCount == 0) return;
                progress += prod;
                while (progress >= requiredWork)
                {
                    progress -= requiredWork;
                    remainingCount = Mathf.Max(-1, remainingCount - 1);
                    WorkDone();
                    // When the artifact source runs out after a unit, progress and the count are
                    // zeroed.
                    if (!CanWork())
                    {
                        progress = 0;
                        remainingCount = 0;
                    }
                    // Generic research pays research points only to the owner's player. Terrain
                    // and creature research pay every player, and a request is sent for each paid
                    // player's ID.
                    if (type == RType.Generic)
                    {
                        Thea2.Server.SPlayer pl = Thea2.Server.GameInstance.Get().GetPlayer(GetGroupOwner().ownerID);
                        pl.researchProgress += GetResearch().rpOnCompletion;
                        NOCSGetUnlocks.SelfRequest(pl.ID);
                    }
                    else
                    {
                        foreach (var pl in Thea2.Server.GameInstance.Get().GetPlayers())
                        {
                            pl.researchProgress += GetResearch().rpOnCompletion;
                            NOCSGetUnlocks.SelfRequest(pl.ID);
                        }
                    }
                    ClientTurnSummaryData.RegisterResearchTaskEvent(owner, this);
                }
            }
        }

        /// <summary>
        /// Generic research needs no artifact. Otherwise it marks one artifact researched, passing
        /// false for creature research and true for terrain.
        /// </summary>
        private bool WorkDone()
        {
            if (type == RType.Generic)
                return true;

            var resMgr = Thea2.Server.GameInstance.Get().GetResearchArtifacts();
            if (resMgr == null)
                return false;

            else if (this.type == RType.Creature)
                return resMgr.ArtifactResearched(false);
            else
                return resMgr.ArtifactResearched(true);

        }

        /// <summary>
        /// Generic research can always run. Other types need the artifact manager to exist and to
        /// report that research is possible for the matching kind.
        /// </summary>
        protected override bool CanWork()
        {
            if (type == RType.Generic)
                return true;

            var resMgr = Thea2.Server.GameInstance.Get().GetResearchArtifacts();
            if (resMgr == null)
                return false;

            else if (this.type == RType.Creature)
                return resMgr.PossibleResearch(false);
            else
                return resMgr.PossibleResearch(true);
        }

        public ResearchTask() : base()
        {
            relatedAttribute = DBDef.TAG.RESEARCH;
        }

        /// <summary>
        /// Takes the description from the research entry for this type; it is null for MAX.
        /// </summary>
        public override DBDef.DescriptionInfo GetDescriptionInfo()
        {
            var res = GetResearch();
            if (res != null)
                return res.descriptionInfo;
            return null;
        }
        public DBDef.Research GetResearch()
        {
            switch (this.type)
            {
                case RType.Terrain: return DBDef.RESEARCH.TERRAIN;
                case RType.Creature: return DBDef.RESEARCH.CREATURE;
                case RType.Generic: return DBDef.RESEARCH.GENERIC;
            }
            return null;
        }

        /// <summary>
        /// Needs a non-null description, so the type must be one that GetResearch resolves.
        /// </summary>
        public override Texture2D GetIcon()
        {
            return AssetManager.GetTexture(this.GetDescriptionInfo().iconName);
        }

        public override string GetName()
        {
            return Thea2.General.Localization.Get(this.GetDescriptionInfo().name);
        }

        /// <summary>
        /// Research tasks run without limit (remainingCount -1), cost the research entry's
        /// production cost per unit, and take their worker cap from the group. packSize defaults to
        /// 1 only when it is still 0.
        /// </summary>
        public override void CollectInfo(Thea2.Server.Group g)
        {
            base.CollectInfo(g);
            if (packSize == 0)
                packSize = 1;
            this.maxWorkers = g.maxResearchWorkersPerTask.ToInt();
            this.requiredWork = this.GetResearch().productionCost;
            this.remainingCount = -1;
        }
        public override void CollectInfo(Thea2.Common.ClientGroup g)
        {
            base.CollectInfo(g);
            if (packSize == 0)
                packSize = 1;
            this.maxWorkers = g.maxResearchWorkersPerTask.ToInt();
            this.requiredWork = this.GetResearch().productionCost;
            this.remainingCount = -1;
        }

        /// <summary>
        /// The base already requires the same runtime type, and the type field is not compared, so
        /// any two research tasks count as similar.
        /// </summary>
        public override bool Similar(GroupTask gt)
        {
            if (!base.Similar(gt)) return false;
            ResearchTask t = gt as ResearchTask;
            if (t == null) return false;
            return true;
        }

        public override float GetWorkMultiplier()
        {
            return GetWorkMultiplier<ResearchTask>();
        }

        /// <summary>
        /// Research tasks share workers only with other research tasks.
        /// </summary>
        public override List<GroupTask> GetTaskInGroup()
        {
            Thea2.Server.Group o = Thea2.Server.EntityManager.Get<Thea2.Server.Group>(groupOwner, true);
            if (o == null || o.tasks == null) return null;
            return o.tasks.FindAll(u => u is ResearchTask);
        }
    }

    /// <summary>
    /// One recipe option: up to two input resources with counts, plus a coal cost per craft.
    /// </summary>
    [ProtoContract]
    public class ResourceRequirements
    {
        [ProtoMember(2)] public DBReference<DBDef.Resource> component1;
        [ProtoMember(3)] public DBReference<DBDef.Resource> component2;
        [ProtoMember(4)] public int component1Count;
        [ProtoMember(5)] public int component2Count;
        [ProtoMember(6)] public int coalUse;

        public DBDef.Resource GetMaterial1()
        {
            return this.component1;
        }
        public int GetMaterial1Count()
        {
            return this.component1Count;
        }
        public DBDef.Resource GetMaterial2()
        {
            return this.component2;
        }
        public int GetMaterial2Count()
        {
            return this.component2Count;
        }

        /// <summary>
        /// Returns how many crafts the stock covers: the minimum of material1 / count1, coal /
        /// coalUse and, if present, material2 / count2. For example, material1 12 with count1 5
        /// gives 2, coal 3 with coalUse 1 gives 3, and material2 7 with count2 5 gives 1, so the
        /// result is 1. If material1 is absent, ret stays at MaxValue and 0 is returned.
        /// </summary>
        public int PossibleCraftCount(List<DBDef.CountedResource> resources)
        {
            if (resources == null || resources.Count == 0) return 0;

            int coalCount = int.MaxValue;
            // With no coal cost, coal does not limit the result because coalCount stays at
            // int.MaxValue.
            if (coalUse > 0)
            {
                coalCount = 0;
                DBDef.Resource coal = "RES-COAL";
                foreach (DBDef.CountedResource item in resources)
                {
                    if (item.resourceName == coal)
                    {
                        coalCount = item.resourceCount;
                        break;
                    }
                }
                coalCount /= coalUse;
            }

            int ret = int.MaxValue;
            foreach (DBDef.CountedResource item in resources)
            {
                if (GetMaterial1() == item.resourceName)
                {
                    ret = Mathf.Min(item.resourceCount / GetMaterial1Count(), coalCount);
                    if (GetMaterial2() != null)
                    {
                        int item2Count = 0;
                        foreach (DBDef.CountedResource item2 in resources)
                        {
                            if (GetMaterial2() == item2.resourceName)
                            {
                                item2Count = item2.resourceCount;
                            }
                        }
                        ret = Mathf.Min(item2Count / GetMaterial2Count(), ret);
                    }
                }
            }
            if (ret < int.MaxValue) return ret;
            return 0;
        }

        /// <summary>
        /// Lists each component with its count, plus a coal entry when coalUse is positive;
        /// payment, refund and the availability check all rely on this list.
        /// </summary>
        public List<Multitype<DBDef.Resource, int>> GetRequiredResources()
        {
            List<Multitype<DBDef.Resource, int>> lst = new List<Multitype<Asset.Resource, int>>();
            if (component1 != null)
                lst.Add(new Multitype<Asset.Resource, int>(component1, component1Count));
            if (component2 != null)
                lst.Add(new Multitype<Asset.Resource, int>(component2, component2Count));
            if (coalUse > 0)
                lst.Add(new Multitype<Asset.Resource, int>("RES-COAL", coalUse));

            return lst;
        }
    }

    /// <summary>
    /// Crafts a resource from its parent resources; it shares workers with resource and cooking
    /// tasks.
    /// </summary>
    [ProtoContract]
    public class ResourceCraftingTask : CraftingTask
    {
        [ProtoMember(1)] public DBReference<DBDef.Resource> craftedResource;
        [ProtoMember(2)] public ResourceRequirements requirements;

        public ResourceCraftingTask() : base()
        {
        }

        /// <summary>
        /// Builds recipe options from the resource's parents, each costing 1 coal. With exactly two
        /// parents it produces one combined option needing 5 of each. With any other count, each
        /// parent becomes a single-input option needing 8 when the resource is one step from its
        /// root and 10 otherwise.
        /// </summary>
        public static List<ResourceRequirements> GetCraftingOptions(DBDef.Resource r)
        {
#pragma warning disable CS0618 // Type or member is obsolete
            List<DBDef.Resource> options = new List<DBDef.Resource>(r.parents);
#pragma warning restore CS0618 // Type or member is obsolete
            List<ResourceRequirements> ret = new List<ResourceRequirements>();
            if (options != null && options.Count > 0)
            {
                if (options.Count != 2)
                {
                    foreach (var option in options)
                    {
                        ResourceRequirements req = new ResourceRequirements();
                        req.coalUse = 1;
                        req.component1 = (DBReference<DBDef.Resource>)option;
                        int distanceToRoot = DBTypeUtils<DBDef.Resource>.StepsToRoot(r);
                        if (distanceToRoot == 1)
                        {
                            req.component1Count = 8;
                        }
                        else
                        {
                            req.component1Count = 10;
                        }
                        ret.Add(req);
                    }
                }
                else
                {
                    foreach (DBDef.Resource res in options)
                    {
                        foreach (DBDef.Resource res2 in options)
                        {
                            if (res != res2)
                            {
                                // The reversed-pair check keeps only one ordering: for parents
                                // [P,Q], (P,Q) is added and (Q,P) is skipped.
                                if (ret.Find(o => o.component1.Get() == res2 && o.component2.Get() == res) == null)
                                {
                                    var req = new ResourceRequirements();
                                    req.coalUse = 1;
                                    req.component1 = (DBReference<DBDef.Resource>)res;
                                    req.component2 = (DBReference<DBDef.Resource>)res2;
                                    req.component1Count = 5;
                                    req.component2Count = 5;
                                    ret.Add(req);
                                }
                            }
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Sets up one pack. The cost is 100 per step from the resource to its root; for example, 2
        /// steps give 200.
        /// </summary>
        public void Populate(DBDef.Resource targetRes, ResourceRequirements res)
        {
            this.remainingCount = 1;
            this.requirements = res;
            this.craftedResource = targetRes;
            packSize = GetPackSizeClient(res);
            this.requiredWork = DBTypeUtils<DBDef.Resource>.StepsToRoot(targetRes) * 100;
            this.itemLibraryIndex = Thea2.Server.ItemBase.resourceToItem[targetRes].GetLibraryIndex();
        }

        /// <summary>
        /// Pack size is 2 only when every component of the chosen requirements is unlocked on the
        /// client, otherwise 1. It also writes the result into packSize.
        /// </summary>
        public int GetPackSizeClient(ResourceRequirements req = null)
        {
            if (req == null) req = this.requirements;
            if (req != null &&
                ClientManager.Unlocked(req.component1))
            {
                if (req.component2 == null ||
                    ClientManager.Unlocked(req.component2))
                {
                    packSize = 2;
                }
                else packSize = 1;
            }
            else packSize = 1;
            return packSize;
        }
        /// <summary>
        /// Server counterpart that checks the owning player's unlocked resource names instead of
        /// client state.
        /// </summary>
        public int GetPackSizeServer()
        {
            Thea2.Server.SPlayer pl = Thea2.Server.GameInstance.Get().GetPlayer(GetGroupOwner().ownerID);
            if (this.requirements != null &&
                pl.unlockedResources.Contains(this.requirements.component1.dbName))
            {
                if (this.requirements.component2 == null ||
                    pl.unlockedResources.Contains(this.requirements.component2.dbName))
                {
                    packSize = 2;
                }
                else packSize = 1;
            }
            else packSize = 1;
            return packSize;
        }

        public override DBDef.Resource GetMaterial1()
        {
            if (this.requirements == null) return null;
            return this.requirements.component1;
        }
        public override int GetMaterial1Count()
        {
            return this.requirements.component1Count;
        }
        public override DBDef.Resource GetMaterial2()
        {
            if (this.requirements == null) return null;
            return this.requirements.component2;
        }
        public override int GetMaterial2Count()
        {
            return this.requirements.component2Count;
        }
        public override float GetWorkMultiplier()
        {
            return GetWorkMultiplier<ResourceCraftingTask>();
        }

        /// <summary>
        /// With a chosen recipe only that one is checked; otherwise any option from
        /// GetCraftingOptions that can be crafted at least once is enough.
        /// </summary>
        public bool CanCraftRecipe(List<DBDef.CountedResource> resources)
        {
            if (resources == null) return false;
            if (requirements != null)
            {
                return requirements.PossibleCraftCount(resources) > 0;
            }
            else
            {
                List<ResourceRequirements> options = GetCraftingOptions(this.craftedResource);
                foreach (var o in options)
                {
                    if (o.PossibleCraftCount(resources) > 0)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Every required resource, coal included, must be present in the owner's item stacks with
        /// at least the needed count; without chosen requirements no work can start.
        /// </summary>
        protected override bool CanStartNewWork()
        {
            Thea2.Server.Group owner = Thea2.Server.EntityManager.Get(groupOwner, true) as Thea2.Server.Group;
            if (requirements == null) return false;

            List<Multitype<DBDef.Resource, int>> lst = requirements.GetRequiredResources();

            foreach (var item in lst)
            {
                Thea2.Server.CountEntityBase ce = owner.items.Find(o => o.GetItem() is Thea2.Server.ItemResource && (o.GetItem() as Thea2.Server.ItemResource).resource.Get() == item.t0);
                if (ce == null || ce.count < item.t1) return false;
            }
            return true;
        }

        /// <summary>
        /// Removes each required amount from the owner's matching stack. It does not check whether
        /// a stack is missing, so call it only after CanStartNewWork has returned true.
        /// </summary>
        protected override void PayForNextCraft()
        {
            Thea2.Server.Group owner = Thea2.Server.EntityManager.Get(groupOwner, true) as Thea2.Server.Group;
            List<Multitype<DBDef.Resource, int>> lst = requirements.GetRequiredResources();

            foreach (var item in lst)
            {
                var it = owner.items.Find(o => o.GetItem() is Thea2.Server.ItemResource && (o.GetItem() as Thea2.Server.ItemResource).resource.Get() == item.t0);

                owner.TakeItem(it.GetItem(), item.t1);
            }
        }
        public override List<GroupTask> GetTaskInGroup()
        {
            Thea2.Server.Group o = Thea2.Server.EntityManager.Get<Thea2.Server.Group>(groupOwner, true);
            if (o == null || o.tasks == null) return null;
            return o.tasks.FindAll(u => u is ResourceCraftingTask || u is CookingCraftingTask);
        }

        /// <summary>
        /// Gives back one full set of required resources, coal included, when progress is above 0;
        /// a task with no progress refunds nothing.
        /// </summary>
        public void CustomDestroy()
        {
            if (this.progress > 0)
            {//refund resources
                Thea2.Server.Group owner = Thea2.Server.EntityManager.Get(groupOwner, true) as Thea2.Server.Group;
                if (requirements != null)
                {
                    foreach (var item in requirements.GetRequiredResources())
                    {
                        var res = Server.ItemBase.SpawnItemForResource(item.t0);
                        owner.AddItem(res, item.t1, true);
                    }
                }
            }
        }
    }
}
