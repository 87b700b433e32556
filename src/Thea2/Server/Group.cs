/*
 * Holds a map group's state (member characters, stacked item entries, camp tasks, movement points
 * and ranks) and the server rules that change it during play. Items move between groups through
 * AddItem, TakeItem and Transfer, which keep each item's group reference and the items list in
 * step. The item and character mutators raise iteration and attributesDirty, so a later
 * EnsureAttributes reruns the group attribute script and CalculateWeightLimits. Static factories
 * build groups from database definitions, pick an encounter event by world difficulty, register
 * the group and, for hostile groups, grow it toward a power target. Per-turn methods refresh MP,
 * consume food and fuel, heal members and rebuild camp or settlement tasks through Sanitize.
 */
using System.Collections.Generic;
using System.Linq;
using PrinoVio;
using UnityEngine;

namespace Thea2.Server
{
    [ProtoBuf.ProtoContract]
    public class Group : Entity
    {
        /// <summary>
        /// Exclusive upper bound for the constructor's random starting countdown: integer
        /// Random.Range(0, 30) yields 0 to 29. Later resets in TryEnter use the difficulty
        /// setting's interruptDelay instead of this constant.
        /// </summary>
        private const int maxStepPointsUntilEvent = 30;

        /// <summary>
        /// maxMp, viewRadius, detectDangerRadius, detectability and iteration carry no ProtoMember
        /// attribute, so protobuf does not serialize them with the group. maxMp is the land MP
        /// ceiling read by GetCurentMaxMP, and viewRadius sizes the discovery area in SetPosition.
        /// </summary>
        public Common.FInt maxMp;
        public Common.FInt viewRadius;
        public Common.FInt detectDangerRadius;
        public Common.FInt detectability;
        /// <summary>
        /// Change counter raised by AddItem, SetItemCount, AddCharacter, RemoveItem, TakeCharacter
        /// and TakeItem. This class only ever increments it.
        /// </summary>
        public int iteration = 0;
        /// <summary>
        /// EnsureAttributes reruns the group attribute script and weight limits only while this is
        /// set. Item and character changes set it, and so does NewTurnRefresh. Nothing in this
        /// class clears it.
        /// </summary>
        public bool attributesDirty;

        [ProtoBuf.ProtoMember(1)]
        public int ownerID;
        [ProtoBuf.ProtoMember(2)]
        public bool abstractGroup;
        [ProtoBuf.ProtoMember(3)]
        public bool settlement;
        [ProtoBuf.ProtoMember(5)]
        public List<Multitype<int, Common.FInt>> groupTags;
        [ProtoBuf.ProtoMember(6)]
        public int mpLimits;
        [ProtoBuf.ProtoMember(7)]
        public int deathTurn;
        [ProtoBuf.ProtoMember(8)]
        public string sourceGroup;
        [ProtoBuf.ProtoMember(10)]
        public Vector3i position;
        [ProtoBuf.ProtoMember(11)]
        public string eventModuleName;
        [ProtoBuf.ProtoMember(12)]
        public int EventID;
        [ProtoBuf.ProtoMember(13)]
        public string settlementModel;
        [ProtoBuf.ProtoMember(14)]
        public bool camping;
        [ProtoBuf.ProtoMember(15)]
        public string groupName;
        [ProtoBuf.ProtoMember(25)]
        public int stepPointsUntilNextEvent;
        [ProtoBuf.ProtoMember(26)]
        public int parentSpawner;
        [ProtoBuf.ProtoMember(27)]
        public Common.NetForbiddenUsages forbidden;
        [ProtoBuf.ProtoMember(28)]
        public bool recivedFuel;
        [ProtoBuf.ProtoMember(29)]
        public Common.FInt mp;
        [ProtoBuf.ProtoMember(30)]
        public Common.FInt seaMaxMP;
        [ProtoBuf.ProtoMember(31)]
        public Common.FInt seaCarryLimit;
        [ProtoBuf.ProtoMember(32)]
        public Common.FInt gatheringRange;
        [ProtoBuf.ProtoMember(33)]
        public Common.FInt maxGatheringWorkersPerTask;
        [ProtoBuf.ProtoMember(34)]
        public Common.FInt maxCraftingWorkersPerTask;
        [ProtoBuf.ProtoMember(35)]
        public Common.FInt viewRangeBonus;
        [ProtoBuf.ProtoMember(36)]
        public Common.FInt maxResearchWorkersPerTask;
        [ProtoBuf.ProtoMember(37)]
        public Common.FInt maxRitualsWorkersPerTask;
        [ProtoBuf.ProtoMember(40)]
        public Common.FInt pRank;
        [ProtoBuf.ProtoMember(41)]
        public Common.FInt mRank;
        [ProtoBuf.ProtoMember(42)]
        public Common.FInt sRank;
        [ProtoBuf.ProtoMember(43)]
        public bool ruins;
        [ProtoBuf.ProtoMember(44)]
        public bool faction;
        [ProtoBuf.ProtoMember(45)]
        public bool quest;
        [ProtoBuf.ProtoMember(46)]
        public bool mainQuest;
        [ProtoBuf.ProtoMember(47)]
        public EntityReference<Faction> factionOwner;
        [ProtoBuf.ProtoMember(48)]
        public Common.FInt currentMp;
        [ProtoBuf.ProtoMember(49)]
        public int removalCounter;
        [ProtoBuf.ProtoMember(50)]
        public bool groupGrowApproved;
        [ProtoBuf.ProtoMember(51)]
        public int partynights = 0;

        [ProtoBuf.ProtoMember(20)]
        public List<EntityReference<Character>> characters = new List<EntityReference<Character>>();
        [ProtoBuf.ProtoMember(21)]
        public List<CountEntityBase> items = new List<CountEntityBase>();
        [ProtoBuf.ProtoMember(22)]
        public List<Common.GroupTask> tasks = new List<Common.GroupTask>();
        [ProtoBuf.ProtoMember(23)]
        public List<Vector3i> gatheringRangeArea = new List<Vector3i>();


        /// <summary>
        /// Sanitize sets these when it creates or destroys tasks. entityOutdated takes the result
        /// of each task's Destroy. This class never clears either flag.
        /// </summary>
        public bool tasksOutdated;
        public bool entityOutdated;
        /// <summary>
        /// Raised at the very start of Destroy, before any contained item or character is
        /// destroyed.
        /// </summary>
        public bool underDestruction;

        /// <summary>
        /// Cache filled by GetEvent.
        /// </summary>
        public Common.AdvEvent linkedEvent;

        /// <summary>
        /// Lowercase alias of EventID, so the factories and the serialized field read and write the
        /// same value.
        /// </summary>
        public int eventID { get { return EventID; } set { EventID = value; } }

        public Group()
        {
            // Gives each new group a random starting countdown of 0 to 29 steps before its first
            // interrupt-event attempt.
            stepPointsUntilNextEvent = Random.Range(0, maxStepPointsUntilEvent);
            // Starts dirty so the first EnsureAttributes call runs the attribute script.
            attributesDirty = true;
        }

        /// <summary>
        /// Adds the entry's full count of its item. The entry object passed in is not stored; the
        /// returned entry is whatever the main overload produced.
        /// </summary>
        public CountEntityBase AddItem(CountEntityBase ceb)
        {
            return AddItem(ceb.item, ceb.count);
        }

        /// <summary>
        /// Puts count units of eb into this group and returns the stack entry that now holds them.
        /// If eb belongs to another group, that group's TakeItem splits off the units first (as a
        /// clone when only part of its stack moves), and the split-off entity is added instead. If
        /// eb already belongs here, its existing entry is returned unchanged and count is ignored.
        /// Otherwise the item is unequipped and either merged into an equal stack or wrapped in a
        /// new entry.
        /// </summary>
        public CountEntityBase AddItem(EntityInstance eb, int count, bool stack = true)
        {
            if (eb != null && eb as ItemBase != null && (eb as ItemBase).librarySource == Common.LibrarySource.NEW)
                Debug.LogError("[ERROR]Group A");

            if (eb == null)
            {
                Debug.LogError("[ERROR]No item to move! ");
                return null;
            }
            if (count == 0)
            {
                Debug.LogError("[ERROR]Adding 0 items! ");
                return null;
            }

            if (eb.group != null && eb.group.Get() != this)
            {
                var entityGroup = eb.group.Get().TakeItem(eb, count);
                // Only a take that returned nothing aborts the add. A count mismatch is logged,
                // and the returned entity still proceeds.
                if (entityGroup == null || entityGroup.count != count)
                {
                    Debug.LogError("[ERROR]Moving between groups more items than exists! ");
                    if (entityGroup == null)
                        return null;
                }
                eb = entityGroup.item.Get();
            }
            else if (eb.group != null)
            {
                // Same-group call: the item already has a stack here, so returning that stack
                // avoids counting it twice. If no stack refers to it, an error is logged and the
                // item is added as new below.
                var existingEntry = items.Find(o => o.item.Get() == eb);
                if (existingEntry != null)
                    return existingEntry;
                else
                    Debug.LogError("item owned by the group is not present there !");
            }

            // Claims the item for this group before it is stacked or wrapped.
            eb.group = this;

            // Crafted equipment is unequipped before it becomes cargo.
            if (eb is ItemCraftedEquipment)
            {
                (eb as ItemCraftedEquipment).UnEquip(true, false);
            }
            CountEntityBase freshlyCreated = null;

            if (stack)
            {
                // With stack on, the first entry whose item is IsStackableEqual to eb absorbs the
                // units. With stack off a separate entry is always made; RestackForEquip and Split
                // use this to keep a single piece apart from equal items.
                freshlyCreated = items.Find(o => o.item.Get().IsStackableEqual(eb));
            }

            iteration++;
            attributesDirty = true;
            if (freshlyCreated != null)
            {
                // Merging: the existing entry grows by count and eb itself is destroyed, so
                // callers must use the returned entry afterwards, not eb. Example: a stack of 5
                // plus 3 equal units becomes one entry of 8.
                freshlyCreated.count += count;
                eb.Destroy();
                return freshlyCreated;
            }
            else
            {
                freshlyCreated = new CountEntityBase();
                eb.RegisterIfNeeded();
                freshlyCreated.item = eb;
                freshlyCreated.count = count;
                if (eb != null && eb as ItemBase != null && (eb as ItemBase).librarySource == Common.LibrarySource.NEW)
                    Debug.LogError("[ERROR]Group B");

                items.Add(freshlyCreated);
                // Consistency check: the entry's stored entityID must equal the item's ID, and
                // that ID must equal the owner reference in the item's attributes. A mismatch is
                // only logged.
                if (freshlyCreated.item.entityID != freshlyCreated.item.Get().ID || freshlyCreated.item.Get().ID != freshlyCreated.item.Get().attributes.owner.entityID)
                    Debug.LogError("Owner Mismatch on item [v2]");
                return freshlyCreated;
            }
        }

        /// <summary>
        /// Forces the stack equal to eb to hold exactly count units. With no such stack, one is
        /// created without merging and its count is overwritten. An existing stack set to 0 or less
        /// is removed through RemoveItem. Otherwise only the stored count is replaced, and no
        /// entity is created or destroyed. Example: with a stack of 7, count 3 leaves 3 and count 0
        /// removes the stack.
        /// </summary>
        public void SetItemCount(EntityInstance eb, int count)
        {
            // Replaces a null list before it is searched.
            if (items == null)
                items = new List<CountEntityBase>();
            var existingEntry = items.Find(o => o.item.Get().IsStackableEqual(eb));
            if (existingEntry == null)
            {
                existingEntry = AddItem(eb, count, false);
                existingEntry.count = count;
            }
            else
            {
                if (count <= 0)
                {
                    RemoveItem(existingEntry.item.Get(), existingEntry.count);
                }
                else
                {
                    existingEntry.count = count;
                }
            }

            iteration++;
            attributesDirty = true;
        }

        /// <summary>
        /// Adds a Character to this group, after first taking it out of any previous group without
        /// unequipping. Non-characters and characters already here are ignored. With
        /// transferEquipment, each worn piece follows as one unit: through Transfer from the
        /// piece's current group, or added directly when the piece has no group.
        /// </summary>
        public void AddCharacter(EntityInstance eb, bool transferEquipment = true)
        {
            if (eb == null || !(eb is Character))
                return;
            if (eb.group != null)
            {
                if (eb.group.Get() == this)
                    return;
                else
                    eb.group.Get().TakeCharacter(eb, false);
            }
            var c = eb as Character;
            if (characters == null)
                characters = new List<EntityReference<Character>>();

            characters.Add(c);
            c.RegisterIfNeeded();
            // The back-reference is set after the old group's TakeCharacter has run, so the
            // character sits in only one group's list.
            c.group = (EntityReference<Group>)this;
            if (transferEquipment && c.GetEquipment() != null)
            {
                for (int i = 0; i < c.GetEquipment().Count; i++)
                {
                    if (c.GetEquipment(i) == null)
                        continue;
                    if (c.GetEquipment(i).GetGroup() != null)
                        c.GetEquipment(i).GetGroup().Transfer(c.GetEquipment(i), 1, this);
                    else
                        AddItem(c.GetEquipment(i), 1);
                }
            }
            iteration++;
            attributesDirty = true;
        }

        /// <summary>
        /// Removes count units from the first stack equal to eb and returns the number removed. It
        /// removes everything when count equals the stack, and count when the stack is larger. It
        /// returns 0 when no stack matches or the stack is smaller, yet iteration and the dirty
        /// flag are still raised whenever a stack matched. Example: from a stack of 4, count 4
        /// drops the entry and destroys the entity passed in, while count 6 changes nothing and
        /// returns 0.
        /// </summary>
        public int RemoveItem(EntityInstance eb, int count)
        {
            var existingEntry = items.Find(val => val.item.Get().IsStackableEqual(eb));
            if (existingEntry == null)
                return 0;

            iteration++;
            attributesDirty = true;
            if (existingEntry.count == count)
            {
                items.Remove(existingEntry);
                eb.Destroy();
                return count;
            }
            else if (existingEntry.count > count)
            {
                existingEntry.count -= count;
                return count;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// With a target, moves eb there and returns true. A target equal to this group changes
        /// nothing but still returns true. With a null target, the entity is taken out of this
        /// group (characters with unequipping, items by count), the taken entry is not kept, and
        /// the method returns false.
        /// </summary>
        public bool Transfer(EntityInstance eb, int count, Group target)
        {
            if (eb is Character)
            {
                if (target != null)
                {
                    if (target != this)
                        target.AddCharacter(eb, true);
                    return true;
                }

                if (target != this)
                    TakeCharacter(eb, true);
            }
            else
            {
                if (target != null)
                {
                    if (target != this)
                        target.AddItem(eb, count);
                    return true;
                }
                TakeItem(eb, count);
            }
            return false;
        }

        /// <summary>
        /// Removes eb from characters by entity ID. With unequip set, it unequips each worn piece
        /// and passes restack on. It then removes the character as a worker from every task. The
        /// character's own group reference is left for the receiving group, such as AddCharacter,
        /// to overwrite. Non-characters return null.
        /// </summary>
        public Character TakeCharacter(EntityInstance eb, bool unequip, bool restack=true)
        {
            if (eb is Character)
            {
                if (characters == null)
                    return null;
                var ech = characters.Find(val => val.entityID == eb.ID);
                if (ech != null)
                {
                    characters.Remove(ech);
                    if (ech.Get().GetEquipment() != null && unequip)
                    {
                        for (int i = 0; i < ech.Get().GetEquipment().Count; i++)
                        {
                            if (ech.Get().GetEquipment(i) == null)
                                continue;
                            ech.Get().UnEquip(ech.Get().GetEquipment(i), restack);
                        }

                    }
                    if (tasks != null)
                        foreach (Common.GroupTask dp in tasks)
                            dp.RemoveWorker(ech.entityID);
                }
                iteration++;
                attributesDirty = true;
                // An emptied travelling group becomes a camp rather than being removed here.
                // SanitizeExistance is the method that destroys groups with no items and no
                // characters.
                if (characters.Count == 0 && !settlement && !camping)
                {
                    camping = true;
                }
                return (Character)ech;
            }
            return null;
        }

        /// <summary>
        /// Detaches count units from the first stack equal to eb and returns them as an entry whose
        /// item has had its group ownership cleared. An exact count removes and returns the stack
        /// entry itself. A smaller count shrinks the stack and returns a clone of eb carrying the
        /// taken units. No match, or more units than stocked, returns null and leaves the stack
        /// untouched. Example: from a stack of 10, taking 3 leaves 7 and returns an entry of 3.
        /// </summary>
        public CountEntityBase TakeItem(EntityInstance eb, int count)
        {
            if (eb is Character)
                Debug.LogError("[ERROR]Shouldn't transfer characters with this method!");
            if (items == null)
                return null;

            var ceb = items.Find(val => val.item.Get().IsStackableEqual(eb));
            if (ceb == null)
            {
                return null;
            }
            else
            {
                iteration++;
                attributesDirty = true;
                if (ceb.count == count)
                {
                    items.Remove(ceb);
                    ceb.item.Get().ClearGroupOwnership();
                    return ceb;
                }
                else if (ceb.count > count)
                {
                    ceb.count -= count;
                    CountEntityBase cc = new CountEntityBase();
                    cc.count = count;
                    cc.item = eb.Clone<EntityInstance>(false);
                    cc.item.Get().ClearGroupOwnership();
                    return cc;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Takes one piece of equipment off its wearer and out of its group, then adds it here with
        /// stacking off so it stays apart from equal items. The returned entry is the one taken
        /// from the old group, or a fresh wrapper with count 1 when eq had no group. The entry that
        /// holds the piece here is a separate one created by AddItem.
        /// </summary>
        public CountEntityBase RestackForEquip(ItemCraftedEquipment eq)
        {
            if (eq.GetOwner() != null)
                eq.GetOwner().UnEquip(eq, false);

            CountEntityBase ceb;
            if (eq.GetGroup() != null)
                ceb = eq.GetGroup().TakeItem(eq, 1);
            else
            {
                ceb = new CountEntityBase();
                ceb.item = eq;
                ceb.count = 1;
            }
            AddItem(ceb.item, 1, false);
            return ceb;
        }

        /// <summary>
        /// Peels one unit off a stack into its own entry and returns that entry. Characters are
        /// returned as they are, and a stack of one is returned whole. A larger stack loses one
        /// unit and a clone with count 1 is added with stacking off. Example: a stack of 5 becomes
        /// 4 plus a new entry of 1.
        /// </summary>
        public object Split(EntityInstance i)
        {
            if (i is Character)
                return i;

            CountEntityBase ceb = items.Find(o => o.item.Get().IsStackableEqual(i));
            if (ceb.count == 1)
                return ceb;
            ceb.count--;

            EntityInstance eb = ceb.GetItem().Clone<EntityInstance>(true);
            return AddItem(eb, 1, false);
        }

        /// <summary>
        /// Resolves the references into a new list. Returns null, not an empty list, when
        /// characters is null.
        /// </summary>
        public List<Character> GetCharactersAsList()
        {
            if (characters == null)
                return null;
            List<Character> cs = new List<Character>();
            characters.ForEach((o) => { cs.Add(o.Get()); });
            return cs;
        }

        /// <summary>
        /// Rolls each item stack separately for loss to a randomly chosen target and returns one
        /// change record per dropped stack. chances is a percentage: it is scaled by 0.01 and
        /// clamped to 0..1, and a stack drops when a uniform roll is at most 0.25 times that
        /// fraction. Example: chances 100 gives each stack a 25% drop chance, and chances 40 gives
        /// 10%. A null target list or zero chance returns an empty list.
        /// </summary>
        public List<Common.AdventureEventDataChange> CargoDropsTo(List<Group> targets, float chances)
        {
            if (targets == null)
                return new List<Common.AdventureEventDataChange>();
            float percentage = chances * 0.01f;
            if (percentage < 0-Mathf.Epsilon)
            {
                Debug.LogError("[ERROR]Chances for the drop lower than 0% ( " + chances + "%)");
            }
            percentage = Mathf.Clamp01(percentage);
            List<Common.AdventureEventDataChange> dropped = new List<Common.AdventureEventDataChange>();
            if (percentage == 0)
                return dropped;
            const float STACKABLE_DROP_CHANCE = 0.25f;
            if (items != null)
            {
                // Iterates a copy because TakeItem removes entries from items during the loop.
                List<CountEntityBase> cebs = new List<CountEntityBase>(items);
                foreach (CountEntityBase ceb in cebs)
                {
                    if (Random.Range(0f, 1f) > STACKABLE_DROP_CHANCE * percentage)
                        continue;
                    // A dropped stack moves whole: the clamp keeps the amount at the stack's own
                    // count.
                    int count = ceb.count;

                    count = Mathf.Clamp(count, 1, ceb.count);
                    // The units are taken through the item's own group, then registered, recorded
                    // and added. The record's count comes from the taken entry, and its playerID
                    // from the owner of the group that receives it.
                    CountEntityBase cebToMove = ceb.GetItem().GetGroup().TakeItem(ceb.GetItem(), count);
                    cebToMove.GetItem().RegisterIfNeeded();
                    Common.AdventureEventDataChange aedc = new Common.AdventureEventDataChange();
                    aedc.GatherReferenceInfo(cebToMove.GetItem());
                    aedc.count = cebToMove.count;
                    // Each dropped stack picks its own random target, so one call can spread cargo
                    // over several groups.
                    Group target = targets.GetRandom();
                    target.AddItem(cebToMove);
                    aedc.playerID = target.ownerID;
                    dropped.Add(aedc);
                }
            }
            return dropped;
        }

        /// <summary>
        /// Same per-stack rolls as the list overload, with every dropped stack going to this single
        /// target.
        /// </summary>
        public List<Common.AdventureEventDataChange> CargoDropsTo(Group target, float chances)
        {
            float percentage = chances * 0.01f;
            if (percentage < 0-Mathf.Epsilon)
            {
                Debug.LogError("[ERROR]Chances for the drop lower than 0% ( " + chances + "%)");
            }
            percentage = Mathf.Clamp01(percentage);
            List<Common.AdventureEventDataChange> dropped = new List<Common.AdventureEventDataChange>();
            if (percentage == 0)
                return dropped;
            const float STACKABLE_DROP_CHANCE = 0.25f;
            if (items != null)
            {
                List<CountEntityBase> cebs = new List<CountEntityBase>(items);
                foreach (CountEntityBase ceb in cebs)
                {
                    if (Random.Range(0f, 1f) > STACKABLE_DROP_CHANCE * percentage)
                        continue;
                    int count = ceb.count;
                    
                    count = Mathf.Clamp(count, 1, ceb.count);
                    CountEntityBase cebToMove = ceb.GetItem().GetGroup().TakeItem(ceb.GetItem(), count);
                    cebToMove.GetItem().RegisterIfNeeded();
                    Common.AdventureEventDataChange aedc = new Common.AdventureEventDataChange();
                    aedc.GatherReferenceInfo(cebToMove.GetItem());
                    aedc.count = cebToMove.count;
                    target.AddItem(cebToMove);
                    aedc.playerID = target.ownerID;
                    dropped.Add(aedc);
                }
            }
            return dropped;
        }

        /// <summary>
        /// Converts chances to a 0..1 fraction and lets each member's BodyDropTo decide what falls,
        /// with each member picking its own random target; all returned change records are
        /// collected. Chances of 0 or less, and of 400 or more, are logged, but the clamped
        /// fraction is still used. Unlike the cargo drops, there is no early return when the
        /// fraction is 0.
        /// </summary>
        public List<Common.AdventureEventDataChange> BodyDropsTo(List<Group> targets, float chances)
        {
            if (targets == null)
                return new List<Common.AdventureEventDataChange>();
            float percentage = chances * 0.01f;
            if (percentage <= 0)
            {
                Debug.LogError("[ERROR]Chances for the drop lower than 0% ( " + chances + "%)");
            }
            if (percentage >= 4)
            {
                Debug.LogError("[ERROR]Chances for the drop larger than than 500% (" + chances + "%)");
            }
            percentage = Mathf.Clamp01(percentage);
            List<Common.AdventureEventDataChange> dropped = new List<Common.AdventureEventDataChange>();
            if (characters != null)
            {
                foreach (var character in characters)
                {
                    Group target = targets.GetRandom();
                    dropped.AddRange(character.Get().BodyDropTo(target, percentage));
                }
            }
            return dropped;
        }

        /// <summary>
        /// Same as the list overload, with every member dropping into this single target.
        /// </summary>
        public List<Common.AdventureEventDataChange> BodyDropsTo(Group target, float chances)
        {
            float percentage = chances * 0.01f;
            if (percentage <= 0)
            {
                Debug.LogError("[ERROR]Chances for the drop lower than 0% ( " + chances + "%)");
            }
            if (percentage >= 4)
            {
                Debug.LogError("[ERROR]Chances for the drop larger than than 500% (" + chances + "%)");
            }
            percentage = Mathf.Clamp01(percentage);
            List<Common.AdventureEventDataChange> dropped = new List<Common.AdventureEventDataChange>();
            if (characters != null)
            {
                foreach (var character in characters)
                {
                    dropped.AddRange(character.Get().BodyDropTo(target, percentage));
                }
            }
            return dropped;
        }
        #region Registration
        /// <summary>
        /// A positive owner gets a forbidden-usage set if it has none. The group is registered with
        /// the game instance after the base registration.
        /// </summary>
        public override void Register()
        {
            base.Register();
            if (ownerID > 0)
            {
                if (forbidden == null)
                {
                    forbidden = Common.NetForbiddenUsages.Create();
                }
            }
            GameInstance.Get().RegisterGroup(this);
        }

        /// <summary>
        /// Reverse of Register: the game instance drops the group before the base unregisters it.
        /// </summary>
        public override void Unregister()
        {
            GameInstance.Get().UnregisterGroup(this);
            base.Unregister();
        }

        /// <summary>
        /// Destroys each non-null contained item and character, detaches the group from its owning
        /// faction, then destroys the base entity. For a non-abstract group the current
        /// visible-group list is then sent to all players. This happens for any owner other than
        /// -1, and for a -1 group only if EnemyGroupsNearPlayers still lists it.
        /// </summary>
        public override void Destroy()
        {
            underDestruction = true;
            if (items != null)
            {
                foreach (CountEntityBase c in items)
                {
                    if (c.GetItem() != null)
                        c.GetItem().Destroy();
                }
            }
            if (characters != null)
            {
                foreach (EntityReference<Character> c in characters)
                {
                    if (c.Get() != null)
                        c.Get().Destroy();
                }
            }
            if (factionOwner != null)
            {
                factionOwner.Get().RemoveGroup(this);
            }
            base.Destroy();
            if (!abstractGroup)
            {
                bool massUpdateNeeded = false;
                if (ownerID == -1)
                {
                    var enemIcity = GameInstance.Get().EnemyGroupsNearPlayers();
                    if (enemIcity.Contains(this))
                        massUpdateNeeded = true;
                }
                else
                {
                    massUpdateNeeded = true;
                }
                if (massUpdateNeeded)
                {
                    var groups = GameInstance.Get().GetVisibleGroups();
                    Common.NOVisibleMapGroups novm = new Common.NOVisibleMapGroups();
                    novm.AddGroups(groups);
                    Common.PhotonManager.SendToAllPlayers(novm);
                }
            }

        }
        #endregion Registration

        /// <summary>
        /// Lazy lookup. The first call that has a module name resolves the event from the adventure
        /// library and caches it. Without a module name it returns null and caches nothing.
        /// </summary>
        public Common.AdvEvent GetEvent()
        {
            if (linkedEvent == null)
            {
                if (eventModuleName == null)
                    return null;
                linkedEvent = Common.AdventureLibrary.GetEvent(eventModuleName, eventID);
            }
            return linkedEvent;
        }

        /// <summary>
        /// Unwraps each scaled entry into its group definition and hands the array to the plain
        /// overload.
        /// </summary>
        public static DBDef.Group SelectByDiff(Vector3i pos, DBDef.ScaledGroup[] spawnSources)
        {
            if (spawnSources == null || spawnSources.Length == 0) return null;
            var selection = new DBDef.Group[spawnSources.Length];
            for (int i = 0; i < spawnSources.Length; i++)
            {
                selection[i] = spawnSources[i].group;
            }
            return SelectByDiff(pos, selection);
        }

        /// <summary>
        /// Picks a random group definition suited to the difficulty at pos. Candidates with any
        /// challenge level above world difficulty plus one are dropped first, and none left means
        /// null. Among the rest, those with all three levels at most the local difficulty and at
        /// least one level within two below it are preferred. If none fits, the fallback below
        /// chooses by closeness instead.
        /// </summary>
        public static DBDef.Group SelectByDiff(Vector3i pos, DBDef.Group[] spawnSources)
        {
            if (spawnSources == null || spawnSources.Length == 0) return null;
            int diff = World.GetDifficulty(pos);
            int maxDiff = World.GetWorldDifficulty() + 1;
            var srcs = new List<DBDef.Group>(System.Array.FindAll<DBDef.Group>(spawnSources, o => { return o.challengeLvl.physical <= maxDiff && o.challengeLvl.mental <= maxDiff && o.challengeLvl.spirit <= maxDiff; }));
            if (srcs.Count == 0) return null;
            // Example with local difficulty 5: levels (3,4,5) qualify; (2,2,2) fails because no
            // level reaches 3; (6,1,1) fails because 6 exceeds 5.
            var srcByDiff = new List<DBDef.Group>(srcs.FindAll(o => { return o.challengeLvl.physical <= diff && o.challengeLvl.mental <= diff && o.challengeLvl.spirit <= diff && (o.challengeLvl.physical >= diff - 2 || o.challengeLvl.mental >= diff - 2 ||  o.challengeLvl.spirit >= diff - 2); }));
            if (srcByDiff.Count == 0)
            {
                // Fallback: the candidates whose highest level minus one lies closest to the local
                // difficulty are kept, ties included. Example with difficulty 5 and highest levels
                // 2, 9 and 8: the distances are |1-5|=4, |8-5|=3 and |7-5|=2, so the group with
                // highest level 8 wins.
                srcByDiff = new List<DBDef.Group>();
                srcByDiff.Add(srcs[0]);
                int maxValue = Mathf.Max(new int[] { srcByDiff[0].challengeLvl.physical, srcByDiff[0].challengeLvl.mental, srcByDiff[0].challengeLvl.spirit });
                int minDiff = Mathf.Abs((maxValue - 1) - diff);
                for (int i = 1; i < srcs.Count; i++)
                {
                    var grp = srcs[i];
                    int maxV = Mathf.Max(new int[] { grp.challengeLvl.physical, grp.challengeLvl.mental, grp.challengeLvl.spirit });
                    int difff = Mathf.Abs((maxV - 1) - diff);
                    if (difff == minDiff)
                        srcByDiff.Add(grp);
                    else if (difff < minDiff)
                    {
                        srcByDiff.Clear();
                        srcByDiff.Add(grp);
                        minDiff = difff;
                    }
                }
            }
            if (srcByDiff.Count == 0)
                return null;

            int queuePos = Random.Range(0, srcByDiff.Count);
            return srcByDiff[queuePos];
        }
 
        /// <summary>
        /// Looks up a database definition by name and dispatches on its type. Settlements get no
        /// difficulty increase, and groups use the group factory's defaults, including
        /// auto-scaling. Unknown types are logged and yield null.
        /// </summary>
        public static Group FactoryFromDBGroup(string gr, int owner, Vector3i pos, bool abstractGroup = false, bool useGroupEvent = true)
        {
            DBDef.DBClass dbc = Common.Globals.GetInstanceFromDB(gr);

            if (dbc is DBDef.Settlement)
            {
                return FactoryFromDBGroup(dbc as DBDef.Settlement, owner, pos, 0, abstractGroup, useGroupEvent);
            }
            else if (dbc is DBDef.Group)
            {
                return FactoryFromDBGroup(dbc as DBDef.Group, owner, pos, abstractGroup, useGroupEvent);
            }
            else
            {
                Debug.LogError("[ERROR]Unknown type for the factory: " + gr);
                return null;
            }
        }
        /// <summary>
        /// Same dispatch as above, except that diffIncrease is passed to the settlement factory;
        /// the group factory does not receive it.
        /// </summary>
        public static Group FactoryFromDBGroup(string gr, int owner, Vector3i pos, int diffIncrease, bool abstractGroup = false, bool useGroupEvent = true)
        {
            DBDef.DBClass dbc = Common.Globals.GetInstanceFromDB(gr);

            if (dbc is DBDef.Settlement)
            {
                return FactoryFromDBGroup(dbc as DBDef.Settlement, owner, pos, diffIncrease, abstractGroup, useGroupEvent);
            }
            else if (dbc is DBDef.Group)
            {
                return FactoryFromDBGroup(dbc as DBDef.Group, owner, pos, abstractGroup, useGroupEvent);
            }
            else
            {
                Debug.LogError("[ERROR]Unknown type for the factory: " + gr);
                return null;
            }
        }

        /// <summary>
        /// Builds a settlement at pos, or returns null when there are no terrain models. A hostile
        /// settlement with events enabled must get an encounter event, otherwise the factory
        /// returns null. The factory then sets the identity fields, picks a random terrain model
        /// and registers the group. Player settlements then get fresh forbidden usages and a task
        /// pass; other settlements with an event take their three ranks from it.
        /// </summary>
        public static Group FactoryFromDBGroup(DBDef.Settlement gr, int owner, Vector3i pos, int diffIncrease = 0, bool abstractGroup = false, bool useGroupEvent = true)
        {
            if (gr == null || gr.terrainModels == null || gr.terrainModels.Length == 0)
                return null;

            Group g = new Group();

            if (owner < 0 && useGroupEvent)
            {
                if (gr.eventsCollection.events == null || gr.eventsCollection.events.Length < 1)
                {
                    Debug.LogError("[ERROR]Group created is missing events which should be triggered when encountered, group: " + gr.dbName);
                }
                var ec = gr.eventsCollection;
                if (ec.events.Length > 0)
                {
                    int difficulty = World.GetDifficulty(pos) + diffIncrease;
                    // The accepted range runs from two below the raised difficulty up to the
                    // raised difficulty. Example: local difficulty 4 with diffIncrease 1 accepts
                    // events valid between 3 and 5.
                    int minDiff = difficulty - 2;
                    List<DBDef.EventReference> finalItemsList = new List<DBDef.EventReference>();
                    foreach (var item in ec.events)
                    {
                        var m = System.Array.Find(Common.AdventureLibrary.modules, o => { return o.name == item.moduleName; });

                        if (m == null)
                            continue;
                        // An eventID of 0 in a reference stands for the whole module: each allowed
                        // event in range becomes a candidate. A nonzero ID selects that one event
                        // if it is allowed and in range.
                        if (item.eventID == 0)
                        {
                            foreach (var e in m.events)
                            {
                                if (e.IsValidByDifficulty(minDiff, difficulty) && e.allowToUse)
                                {
                                    DBDef.EventReference dir = new DBDef.EventReference();
                                    dir.eventID = e.uniqueID;
                                    dir.moduleName = item.moduleName;
                                    finalItemsList.Add(dir);
                                }
                            }
                        }
                        else
                        {
                            var eb = System.Array.Find(m.events, o => { return o.uniqueID == item.eventID; });
                            if (eb.IsValidByDifficulty(minDiff, difficulty) && eb.allowToUse)
                                finalItemsList.Add(item);
                        }
                    }
                    if (finalItemsList.Count > 0)
                    {
                        // One candidate is drawn uniformly from all references that survived,
                        // across every module.
                        int queuePos = Random.Range(0, finalItemsList.Count);
                        g.eventModuleName = finalItemsList[queuePos].moduleName;
                        g.eventID = finalItemsList[queuePos].eventID;
                    }
                    else return null;
                }
                else return null;
            }

            g.ownerID = owner;
            g.settlement = true;
            g.abstractGroup = abstractGroup;

            g.position = pos;
            int queuePosB = Random.Range(0, gr.terrainModels.Length);
            g.settlementModel = gr.terrainModels[queuePosB];

            g.sourceGroup = gr.dbName;

            g.Register();
            // Register has already given positive owners a forbidden set; this replaces it with a
            // fresh one before Sanitize builds the camp tasks.
            if (g.ownerID > 0)
            {
                g.forbidden = Common.NetForbiddenUsages.Create();
                g.Sanitize(true, false);
            }
            else
            {
                // A new settlement has no characters, so every non-player settlement with a
                // resolvable event takes this path.
                if (g.characters == null || g.characters.Count == 0)
                {
                    if (g.GetEvent() != null)
                    {
                        var evento = g.GetEvent();
                        int chLv = evento.difficulty;
                        // An event difficulty of 0 falls back to the strongest rank of the
                        // opposing group found in the event's challenge nodes. When several
                        // challenge nodes resolve, the last one wins.
                        if (chLv == 0)
                        {
                            foreach (var n in evento.nodes)
                            {
                                if (n is Common.NodeChallenge)
                                {
                                    var nc = n as Common.NodeChallenge;
                                    if (nc.versusGroup != null)
                                    {
                                        var g2 = Common.Globals.GetInstanceFromDB<Group>(nc.versusGroup);
                                        if (g2 != null)
                                            chLv = Mathf.Max(new int[] { g2.pRank.ToInt(), g2.mRank.ToInt(),g2.sRank.ToInt()});
                                    }
                                }
                            }
                        }
                        // A difficulty-increase setting above 15 adds one rank. Example: event
                        // difficulty 3 with the setting at 20 gives all three ranks 4.
                        int incP = Common.NOGameDifficultySettings.GetInt("UI_CHALLENGE_DIFFICULTY_INCREASE");
                        int extraDiff = incP > 15 ? 1 : 0;
                        g.pRank = new Common.FInt(chLv + extraDiff);
                        g.mRank = new Common.FInt(chLv + extraDiff);
                        g.sRank = new Common.FInt(chLv + extraDiff);
                    }
                }
            }

            return g;
        }

        /// <summary>
        /// Creates a registered abstract group for owner, with no members, items or event.
        /// </summary>
        public static Group FactoryEmptyAbstract(int owner)
        {
            Group g = new Group();

            g.ownerID = owner;
            g.abstractGroup = true;

            g.Register();
            return g;
        }

        /// <summary>
        /// Builds a group from a group definition. Hostile, non-abstract groups with events enabled
        /// get a roaming encounter event, and the factory returns null when none fits. The group is
        /// then registered, named and placed, members are spawned from each member entry, and with
        /// applyAutoScale it grows toward the difficulty power target.
        /// </summary>
        public static Group FactoryFromDBGroup(DBDef.Group gr, int owner, Vector3i position, bool abstractGroup = false, bool useGroupEvent = true, bool applyAutoScale = true)
        {
            if (gr == null)
            {
                return null;
            }

            Group g = new Group();
            if (owner < 0 && !abstractGroup && useGroupEvent)
            {
                if (gr.eventRoaming.events == null || gr.eventRoaming.events.Length < 1)
                {
                    Debug.LogError("[ERROR]Group created is missing events which should be triggered when encountered, group: " + gr.dbName);
                }
                int difficulty = World.GetDifficulty(position);
                // The lower bound is half the local difficulty (integer division) minus one.
                // Example: difficulty 7 accepts events valid from 2 to 7, and difficulty 1 accepts
                // -1 to 1.
                int minDiff = -1 + ((int) difficulty / 2);
                List<DBDef.EventReference> finalItemsList = new List<DBDef.EventReference>();
                foreach (var item in gr.eventRoaming.events)
                {
                    var m = System.Array.Find(Common.AdventureLibrary.modules, o => { return o.name == item.moduleName; });

                    if (m == null)
                        continue;
                    if (item.eventID == 0)
                    {
                        foreach (var e in m.events)
                        {
                            if (e.IsValidByDifficulty(minDiff, difficulty) && e.allowToUse)
                            {
                                DBDef.EventReference dir = new DBDef.EventReference();
                                dir.eventID = e.uniqueID;
                                dir.moduleName = item.moduleName;
                                finalItemsList.Add(dir);
                            }
                        }
                    }
                    else
                    {
                        var eb = System.Array.Find(m.events, o => { return o.uniqueID == item.eventID; });
                        if (eb.IsValidByDifficulty(minDiff, difficulty) && eb.allowToUse)
                            finalItemsList.Add(item);
                    }
                }
                if (finalItemsList.Count > 0)
                {
                    int queuePos = Random.Range(0, finalItemsList.Count);
                    g.eventModuleName = finalItemsList[queuePos].moduleName;
                    g.eventID = finalItemsList[queuePos].eventID;
                }
                else return null;
            }

            g.ownerID = owner;
            g.abstractGroup = abstractGroup;
            g.sourceGroup = gr.dbName;

            // Registration happens before the name, position and members are set, so
            // Character.Instantiate receives an already registered group.
            g.Register();
            g.groupName = GameInstance.Get().GetNextPlayerGroupName(owner);
            g.position = position;

            if (gr.members == null)
            {
                Debug.LogError("[ERROR]Group name " + gr.dbName + " is missing members");
            }
            foreach (var member in gr.members)
            {
                // The member count is fixed when the minimum equals the maximum. Otherwise integer
                // Random.Range excludes the maximum. Example: a range of 2 to 4 gives 2 or 3
                // members.
                int membersCount = member.membersCount.minimumCount;
                if (member.membersCount.minimumCount != member.membersCount.maximumCount)
                {
                    membersCount = Random.Range(member.membersCount.minimumCount, member.membersCount.maximumCount);
                }
                for (; membersCount > 0; membersCount--)
                {
                    // Level defaults to 1 without a level range. With a range, the maximum is
                    // again excluded.
                    int level = 1;
                    if (member.membersLevelRange != null)
                    {
                        level = Random.Range(member.membersLevelRange.minimumCount, member.membersLevelRange.maximumCount);
                    }
                    DBDef.Subrace subrace = member.membersSubrace;
                    Character.Instantiate(g, subrace, level, true);
                }
            }
            if (applyAutoScale)
                g.GrowGroupToPower();
            Debug.Log("Group Final Power: " + g.groupName + " P:" + g.pRank.ToInt() + ", M:" + g.mRank.ToInt() + ", S:" + g.sRank.ToInt());
            return g;
        }

        /// <summary>
        /// Raises a hostile group's strength toward a target derived from its current top strength
        /// and the difficulty-increase setting, then stores the measured strengths as its three
        /// ranks. Player groups and groups without members return with nothing changed.
        /// </summary>
        public void GrowGroupToPower()
        {
            if (characters == null || characters.Count < 1 || ownerID > 0)
                return;

            int difficulty = World.GetDifficulty(position);
            Common.FInt curP = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypePhysical, characters);
            Common.FInt curM = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypeMental, characters);
            Common.FInt curS = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypeSpirit, characters);

            Common.FInt prevP = curP;
            Common.FInt prevM = curM;
            Common.FInt prevS = curS;

            float maxV1 = Mathf.Max(new float[] { curP.ToFloat(), curS.ToFloat(), curM.ToFloat() });
            int incP = Common.NOGameDifficultySettings.GetInt("UI_CHALLENGE_DIFFICULTY_INCREASE");
            float missing = (incP * 0.005f);
            // Target = top strength × (1 + setting × 0.005) + setting. Example: a top strength of
            // 40 with the setting at 10 gives 40 + 2 + 10 = 52. Growth then continues while all
            // three strengths stay below 52 × 0.95 = 49.4, and stops once any of them reaches it.
            float markVal = maxV1 + (maxV1 * missing + incP);
            int inverter = 0;
            Character addedComp = null;
            int added = 0;
            int safety = 12;
            while (!groupGrowApproved &&  curP < markVal * 0.95f && curM < markVal * 0.95f && curS < markVal * 0.95f)
            {
                int point = Random.Range(0, characters.Count);
                Character conv = characters[point].Get();
                Common.DBReference<DBDef.Subrace> subr = conv.subrace;
                // Steps rotate through a cycle of three via inverter. The first step of each cycle
                // copies a random member with the same subrace and level, and the next two level
                // up every member once. A one-member group only levels up. safety caps level-up
                // rounds at 12, while copying is bounded only by the stop condition.
                if (inverter > 0 || characters.Count == 1)
                {
                    if (safety == 0)
                        break;
                    foreach (var item in characters)
                    {
                        item.Get().AutoLevelUp();
                    }
                    safety--;
                }
                else
                {
                    addedComp = Character.Instantiate(this, (DBDef.Subrace)subr, conv.level, true);
                    added++;
                }
                inverter = ++inverter % 3;
                curP = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypePhysical, characters);
                curM = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypeMental, characters);
                curS = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypeSpirit, characters);
            }
            // Overshoot: if any strength exceeds 108% of the target, the most recently copied
            // member is removed and destroyed once, and the strengths are measured again.
            // Level-ups are not undone.
            if (curP > markVal * 1.08f || curM > markVal * 1.08f || curS > markVal * 1.08f)
            {
                if (addedComp != null)
                {
                    TakeCharacter(addedComp, false);
                    addedComp.Destroy();
                    curP = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypePhysical, characters);
                    curM = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypeMental, characters);
                    curS = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypeSpirit, characters);
                }
            }
            pRank = curP;
            mRank = curM;
            sRank = curS;
            groupGrowApproved = true;
            Debug.Log("Group Final Power: localDiff " + difficulty + position + " P:" + prevP.ToInt() + "->" + pRank.ToInt() + ", M:" + prevM.ToInt() + "->" + mRank.ToInt() + ", S:" + prevS.ToInt() + "->" + sRank.ToInt());
        }

        /// <summary>
        /// Assigns g an event from a collection. A single entry is taken directly. With several
        /// entries, one is drawn from those valid between 0 and the local difficulty, falling back
        /// to a draw from all entries when none qualify. The chosen module and event are then
        /// checked for existence and allowToUse, but any problem is only logged and the assignment
        /// stays.
        /// </summary>
        public static void AddEventFromCollection(Group g, DBDef.EventCollection ec)
        {
            if (ec.events == null || ec.events.Length < 1)
            {
                Debug.LogError("[ERROR]Group created is missing list of events ");
                return;
            }
            if (ec.events.Length > 1)
            {
                int difficulty = World.GetDifficulty(g.position);
                List<DBDef.EventReference> finalItemsList = new List<DBDef.EventReference>();
                foreach (var item in ec.events)
                {
                    var m = System.Array.Find(Common.AdventureLibrary.modules, o => { return o.name == item.moduleName; });

                    if (m == null)
                        continue;
                    var eb = System.Array.Find(m.events, o => { return o.uniqueID == item.eventID; });
                    if (eb.IsValidByDifficulty(0, difficulty))
                        finalItemsList.Add(item);
                }
                if (finalItemsList.Count > 0)
                {
                    int queuePos = Random.Range(0, finalItemsList.Count);
                    g.eventModuleName = finalItemsList[queuePos].moduleName;
                    g.eventID = finalItemsList[queuePos].eventID;
                }
                else
                {
                    int queuePos = Random.Range(0, ec.events.Length);
                    g.eventModuleName = ec.events[queuePos].moduleName;
                    g.eventID = ec.events[queuePos].eventID;
                }
            }
            else
            {
                g.eventModuleName = ec.events[0].moduleName;
                g.eventID = ec.events[0].eventID;
            }
            var module = System.Array.Find(Common.AdventureLibrary.modules, o => { return o.name == g.eventModuleName; });
            if (module == null)
            {
                Debug.LogError("[ERROR]Group created references module which does not exists. Module name: " + g.eventModuleName);
                return;
            }
            if (!module.allowToUse)
            {
                Debug.LogError("[ERROR]Group created references module which is not allowed to use! Module name: " + g.eventModuleName);
                return;
            }
            var evento = System.Array.Find(module.events, o => { return o.uniqueID == g.eventID; });
            if (evento == null)
            {
                Debug.LogError("[ERROR]Group created references event which does not exist. Module name: " + g.eventModuleName + " ->(ID: " + g.eventID + ")");
                return;
            }
            if (!evento.allowToUse)
            {
                Debug.LogError("[ERROR]Group created references event which is not allowed to use! Module name: " + g.eventModuleName + " ->(ID: " + g.eventID + ")" + evento.name);
                return;
            }
        }

        /// <summary>
        /// Returns the localized expedition label followed by the smallest number, counting from 1,
        /// that no player expedition already uses as its name. Example: with numbers 1 and 2 taken,
        /// it returns number 3.
        /// </summary>
        public static string GenerateName()
        {
            int i = 1;
            for (; ; )
            {
                string val = Thea2.General.Localization.Get("UI_EXPEDITION") + " " + i;
                var colid = GameInstance.Get().GetPlayerExpeditions().Find(o => { return o.groupName == val; });
                if (colid == null)
                    return val;
                i++;
            }
        }

        /// <summary>
        /// Model names used to draw the group. A settlement returns its settlement model. At sea
        /// with a non-null item list, it returns the icon of the first item tagged SHIP, or Raft
        /// when there is none. On land with no characters it returns GroundCargo. Otherwise it
        /// returns up to three member models, lowest levels first, since the copy is sorted in
        /// ascending level.
        /// </summary>
        public List<string> GetModels()
        {
            if (settlement)
            {
                List<string> h = new List<string>();
                h.Add(settlementModel);
                return h;
            }
            else
            {
                List<string> h = new List<string>();
                if (!World.IsLand(position) && items != null)
                {
                    DBDef.TAG tag = DBDef.TAG.SHIP;
                    var it = items.Find(o => { return o.GetItem().attributes.Contains(tag); });
                    string val = it == null ? "Raft" : it.GetItem().GetDescriptionInfo().iconName;
                    h.Add(val);
                    return h;
                }
                else if (characters == null || characters.Count < 1)
                {
                    h.Add("GroundCargo");
                }
                else
                {
                    List<EntityReference<Character>> sortedChars = new List<EntityReference<Character>>();
                    sortedChars = new List<EntityReference<Character>>(characters);
                    sortedChars.Sort((a,b) => { return a.Get().level.CompareTo(b.Get().level); });
                    for (int i = 0; i < 3; i++)
                    {
                        if (sortedChars.Count > i)
                        {
                            var str = sortedChars[i].Get().model;
                            if (str != null)
                            {
                                h.Add(str);
                            }
                            else
                            {
                                // An empty placeholder keeps one entry per chosen character even
                                // when its model name is missing.
                                h.Add(string.Empty);
                                Debug.LogError("[ERROR]Missing name for character model " + sortedChars[i].Get().subrace.dbName);
                            }
                        }
                    }
                }
                return h;
            }
        }

        /// <summary>
        /// Zero for a null member list; otherwise the top strength that GameplayUtils reports for
        /// the members.
        /// </summary>
        public Common.FInt GetGroupPower()
        {
            if (characters == null)
                return Common.FInt.ZERO;
            return GameplayUtils.GetTopGroupStrength(characters);
        }

        public int GetGroupSkullsPower()
        {
            return GameplayUtils.ConvertPowerToStar(GetGroupPower());
        }

        /// <summary>
        /// Resets mpLimits to 0 and currentMp to mp. For a travelling group with a non-negative
        /// owner, it then compares total cargo weight with carry capacity: the members' summed
        /// GROUP_CARRY_LIMIT on land, seaCarryLimit at sea. Zero capacity sets mpLimits to -1 and
        /// leaves MP whole. Hostile groups, camps and settlements keep the reset values.
        /// </summary>
        public void CalculateWeightLimits()
        {
            mpLimits = 0;
            currentMp = mp;
            if (ownerID < 0 || camping || settlement)
                return;
            Common.FInt providedWeight = Common.FInt.ZERO;

            Common.FInt carriedWeight = Common.FInt.ZERO;
            if (items != null)
            {
                foreach (CountEntityBase ceb in items)
                {
                    // An item with zero weight is recalculated before use, so a truly weightless
                    // item is recomputed on every call.
                    if (ceb.GetItem().weight == Common.FInt.ZERO)
                        ceb.GetItem().CalcualteWeight();
                    providedWeight += ceb.GetItem().weight * ceb.count;
                }
            }

            if (World.IsLand(position))
            {
                if (characters != null)
                {
                    DBDef.Tag t = DBDef.TAG.GROUP_CARRY_LIMIT;
                    foreach (EntityReference<Character> ec in characters)
                    {
                        carriedWeight += ec.Get().attributes.GetFinal(t);
                    }
                }
            }
            else
            {
                carriedWeight = seaCarryLimit;
            }

            if(carriedWeight == Common.FInt.ZERO)
            {
                mpLimits = -1;
            }
            else
            {
                float ratio = providedWeight.ToFloat() / carriedWeight.ToFloat();
                if (ratio > 1)
                {
                    // Over capacity the penalty is (ratio − 0.9) × 10, truncated. Example: cargo
                    // 150 against capacity 100 gives ratio 1.5 and a penalty of 6, so mp 10 leaves
                    // currentMp 4. A ratio of exactly 1 gives no penalty. At sea the penalty is
                    // capped at one below seaMaxMP, and currentMp never drops below 0.
                    mpLimits = (int)((ratio - 0.9f) * 10);
                    if(!World.IsLand(position))
                        mpLimits = Mathf.Min(mpLimits, seaMaxMP.ToInt() - 1);

                    currentMp = new Common.FInt(Mathf.Max(0,mp.ToInt() - mpLimits));
                }
            }
        }

        /// <summary>
        /// Builds the client-side view of the group: one entry per member character and, unless
        /// limitToCharacters is set, one per item stack, flagged with whether the owner is above
        /// zero. The list is marked dirty before it is returned.
        /// </summary>
        public Common.ClientEntityList GetClientEntityList(bool limitToCharacters = false)
        {
            Common.ClientEntityList cel = new Common.ClientEntityList();
            cel.entities = new List<Common.ClientEntity>();
            foreach (EntityReference<Character> ec in characters)
            {
                Common.ClientEntity cec = new Common.ClientEntityCharacter((Character)ec);
                cel.GetEntities().Add(cec);
            }
            if (!limitToCharacters)
            {
                foreach (CountEntityBase ceb in items)
                {
                    Common.ClientEntity cec = new Common.ClientEntityItem(ceb, true, ownerID > 0);
                    cel.GetEntities().Add(cec);
                }
            }
            cel.MakeListDirty();
            return cel;
        }

        /// <summary>
        /// Maximum MP for the current terrain, lowered by a positive weight penalty when
        /// includeLimits is set and never below 0. The -1 marker for zero capacity is ignored.
        /// </summary>
        public int GetCurentMaxMP(bool includeLimits = true)
        {
            int val;
            if (World.IsLand(position))
            {
                val = maxMp.ToInt();
            }
            else
            {
                val = seaMaxMP.ToInt();
            }
            if (includeLimits && mpLimits > 0)
            {
                val = Mathf.Max(0, val - mpLimits);
            }
            return val;
        }
        /// <summary>
        /// Moves the group. For a positive owner it also marks every hex within view radius plus
        /// the cell's view bonus (at least 1) as discovered in the current client fog of war.
        /// </summary>
        public void SetPosition(Vector3i pos)
        {
            position = pos;
            if (ownerID > 0)
            {
                int extra = DataCell.GetViewBonusAt(pos);
                HashSet<Vector3i> points = Common.GroupUtils.GetVisibilityArea(pos, Mathf.Max(1, viewRadius.ToInt() + extra));
                if (points != null && points.Count > 0)
                {
                    Common.ClientFoW cFOW = GameInstance.Get().GetCurentClientFoW();
                    cFOW.MarkPositionsAsDiscovered(points);
                }
            }
        }

        /// <summary>
        /// Walks path one hex at a time through TryEnter until a step is impassable, unaffordable
        /// or stopped by an encounter. It then applies MP costs to members and broadcasts the move
        /// when anything moved.
        /// </summary>
        public void TravelPath(List<Vector3i> path)
        {
            if (path == null || path.Count < 1)
                return;

            List<Vector3i> moved = new List<Vector3i>();
            // When the path starts at the current hex, that hex becomes the first recorded point.
            // Path entries equal to the current position are skipped in the loop.
            if (path[0] == position && path.Count>1)
                moved.Add(position);

            SPlayer player = GameInstance.Get().GetPlayer(ownerID);
            int totalMp = 0;
            for (int i = 0; i < path.Count; i++)
            {
                if (path[i] == position) continue;
                bool allowed;
                int cost = TryEnter(path[i], out allowed);
                if (cost == 0)
                    break;
                // A step stopped by an encounter still counts its cost, because TryEnter has
                // already charged it. A cost of 0 means nothing was charged and walking ends.
                totalMp += cost;
                if (!allowed)
                    break;
                moved.Add(path[i]);
                SetPosition(path[i]);
            }
            // The whole path's cost goes to the player's seaMovementTotal, and only when the final
            // hex is water.
            if (player != null && !World.IsLand(position))
                player.seaMovementTotal += totalMp;
            if (ownerID >= 0)
            {
                if (World.IsLand(position) && characters != null)
                {
                    // On land, each member's MP drops by the total path cost. The group's own mp
                    // was already reduced step by step in TryEnter.
                    foreach (EntityReference<Character> ec in characters)
                    {
                        Common.FInt newMp = ec.Get().GetCurentMP() - totalMp;
                        ec.Get().SetCurentMP(newMp.ToInt());
                    }
                }
            }
            else
            {
                // A hostile group at distance 20 or more from every player group returns here, so
                // its move is never broadcast.
                var lst = GameInstance.Get().GetPlayerGroups();
                var grp = lst.Find(o => { return HexCoordinates.HexDistance(o.position, position) < 20; });
                if (grp == null)
                    return;
            }
            // A broadcast needs at least two recorded points. The remaining MP is sent as a signed
            // byte, and fog of war is sent first for non-hostile groups.
            if (moved.Count > 1)
            {
                if (ownerID >= 0)
                    ServerManager.TrySendClientFoW();
                Common.PhotonManager.SendToAllPlayers(new Common.NOMove() { group = ID, path = moved, newMPCount = (sbyte)currentMp.ToInt() });
            }
        }

        /// <summary>
        /// Charges the cost of one step into position and reports through allowedToMove whether the
        /// group may stand there. It returns 0 when the hex is impassable or currentMp is short.
        /// Otherwise it returns the cost, already subtracted from mp and currentMp, including when
        /// an encounter halts the move.
        /// </summary>
        public int TryEnter(Vector3i position, out bool allowedToMove)
        {
            // The parameter shadows the field: this.position is the hex being left, and position
            // is the hex being entered.
            int cost = SearcherData.GetMovementCost(this.position, position);
            if (cost == 0)
            {
                Debug.Log(groupName + "Cannot enter! " + position);
                allowedToMove = false;
                return 0;
            }
            if (currentMp >= cost)
            {
                mp -= cost;
                currentMp -= cost;
                // Hostile mover: a player group with characters on the target hex triggers an
                // encounter, with the player group as the first party, and halts the move. Player
                // groups there without characters are collected and destroyed after the scan.
                if (ownerID < 0)
                {
                    List<Group> otherGroups = null;
                    foreach (Group g in GameInstance.Get().GetPlayerGroups())
                    {
                        if (g.position == position)
                        {
                            if (g.characters != null && g.characters.Count > 0)
                            {
                                AdventureManager.QueueTriggerEvent(g, this);
                                allowedToMove = false;
                                return cost;
                            }
                            else
                            {
                                if (otherGroups == null)
                                    otherGroups = new List<Group>();
                                otherGroups.Add(g);
                            }
                        }
                    }
                    if (otherGroups != null)
                        otherGroups.ForEach(o => { o.Destroy(); });
                }
                else
                {
                    // Non-hostile mover: any enemy group on the target hex triggers an encounter,
                    // with this group first, and halts the move. Otherwise the step counts down
                    // toward the next interrupt event.
                    foreach (Group g in GameInstance.Get().EnemyGroupsNearPlayers())
                    {
                        if (g.position == position)
                        {
                            AdventureManager.QueueTriggerEvent(this, g);
                            allowedToMove = false;
                            return cost;
                        }
                    }
                    stepPointsUntilNextEvent--;
                    // Below zero, the countdown is re-rolled from 0 up to interruptDelay
                    // (exclusive), and a random interrupt event valid from half the local
                    // difficulty up to the full difficulty is triggered. Example: difficulty 6
                    // gives the range 3 to 6. A successfully triggered event is registered with
                    // the event filter.
                    if (stepPointsUntilNextEvent < 0)
                    {
                        stepPointsUntilNextEvent = Random.Range(0, Common.NOGameDifficultySettings.current.interruptDelay);
                        var events = GameInstance.GetFilteredEvents(Common.AdventureLibrary.EventType.Interrupt);
                        if (events != null && events.Count() > 0)
                        {
                            int maxDiff = World.GetDifficulty(position);
                            int minDiff = maxDiff / 2;
                            events = events.Where(o => { return o.IsValidByDifficulty(minDiff, maxDiff); });
                            Debug.Log("[EVENTS] Group " + groupName + " tried to trigger event among " + events.Count() + " options of " + events.Count() + " total with difficulty range from "+minDiff+" to "+maxDiff);
                            if (events.Count() > 0)
                            {
                                AdventureManager am = AdventureManager.TriggerEvent(events.ToList(), this, null, -1);
                                if (am != null)
                                    GameInstance.RegisterFilteredEvent(am.data.GetEvent());
                            }
                            else
                            {
                                Debug.LogError("[EVENTS] Group cannot trigger any event! " + groupName + " tried to trigger event among " + events.Count() + " options of " + Common.AdventureLibrary.listOfEvents[Common.AdventureLibrary.EventType.Interrupt].Count + " total");
                            }
                        }
                    }
                }
                allowedToMove = true;
                return cost;
            }
            else
            {
                if (ownerID > 0)
                    Debug.Log("Not enough MP to move");
                allowedToMove = false;
                return 0;
            }
        }

        /// <summary>
        /// Switching to camping lets Sanitize build the gathering and research tasks. The
        /// visible-group broadcast carries this group's ID in openGatheringForGroup.
        /// </summary>
        public void SetupCamp()
        {
            if (settlement || camping)
                return;
            camping = true;
            Sanitize(true, false);
            var groups = GameInstance.Get().GetVisibleGroups();
            Common.NOVisibleMapGroups novm = new Common.NOVisibleMapGroups();
            novm.openGatheringForGroup = ID;
            novm.AddGroups(groups);
            Common.PhotonManager.SendToAllPlayers(novm);
        }

        /// <summary>
        /// Leaving camp makes Sanitize destroy every task, since tasks survive only in camps and
        /// settlements. The visible groups are then sent again without a gathering target.
        /// </summary>
        public void BreakpCamp()
        {
            if (settlement || !camping)
                return;
            camping = false;
            Sanitize(true, false);
            var groups = GameInstance.Get().GetVisibleGroups();
            Common.NOVisibleMapGroups novm = new Common.NOVisibleMapGroups();
            novm.AddGroups(groups);
            Common.PhotonManager.SendToAllPlayers(novm);
        }

        /// <summary>
        /// Advances every task that has workers. Tasks with no workers are reported as unassigned
        /// in the turn summary, except gathering and research tasks. Afterwards attributes are
        /// refreshed and tasks are sanitized with worker reassignment on.
        /// </summary>
        public void AdvanceAllTasks()
        {
            if (tasks != null)
            {
                // A task's work can change the list (a found artifact adds the exploring task).
                foreach (var task in new List<Common.GroupTask>(tasks))
                {
                    if (task.workers != null && task.workers.Count > 0)
                        task.AdvanceWork();
                    else if(!(task is Common.GatheringTask) && !(task is Common.ResearchTask))
                        Common.ClientTurnSummaryData.RegisterTaskUnasignedEvent(this, task);
                }
                EnsureAttributes();
                Sanitize(true, false, true);
            }
        }

        /// <summary>
        /// Unequips from each member any worn piece whose group is not this one, passing restack as
        /// true.
        /// </summary>
        public void SanitizeCharacters()
        {
            if (characters != null)
            {
                foreach (EntityReference<Character> ec in characters)
                {
                    for (int i = 0; i < ec.Get().GetEquipment().Count; i++)
                    {
                        if (ec.Get().GetEquipment(i) == null)
                            continue;
                        if (ec.Get().GetEquipment(i).GetGroup() != this)
                        {
                            ec.Get().UnEquip(ec.Get().GetEquipment(i), true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With cleanTasks, reconciles tasks with the group's state. It refreshes the gathering
        /// area and task owners, and a travelling group loses every task. Camps and settlements get
        /// gathering tasks matched to reachable resources and, for player groups, artifact research
        /// tasks plus one generic research task. Finished crafting tasks are destroyed, worker caps
        /// are re-applied and workers who are no longer members are dropped. cleanGroupEffects also
        /// runs EnsureAttributes.
        /// </summary>
        public void Sanitize(bool cleanTasks, bool cleanGroupEffects = false, bool reassignWorkers = false)
        {
            if (cleanTasks && tasks != null)
            {
                UpdateGatheringRangeArea();
                foreach (var t in tasks)
                {
                    t.groupOwner = ID;
                }
                if (!camping && !settlement)
                {
                    if (tasks != null)
                    {
                        var lst = new List<Common.GroupTask>(tasks);
                        foreach (var t in lst)
                        {
                            // t.Destroy() comes first in the OR, so each task is destroyed even
                            // after an earlier one already set entityOutdated.
                            entityOutdated = t.Destroy() || entityOutdated;
                            tasksOutdated = true;
                        }
                    }
                }
                else
                {
                    List<Common.GroupTask> tasksToRemove = null;
                    // Resources are listed once per area hex that holds them. Each existing
                    // gathering task strikes out one matching entry, and a task with no match is
                    // marked for removal. Every entry left over gets a new gathering task.
                    var resources = new List<DBDef.Resource>();
                    foreach (var grv in gatheringRangeArea)
                    {
                        var cell = World.GetInstance().GetHexAt(grv);
                        if (cell != null && cell.resource != null)
                            resources.Add(cell.resource);
                    }
                    if (ownerID > 0)
                    {
                        var player = GameInstance.Get().GetPlayer(ownerID);
                        // Player groups keep only resources with no research cost, or whose dbName
                        // the player has unlocked. A null unlocked list leaves every resource in.
                        if (player.unlockedResources != null)
                            resources = resources.FindAll(o => { return o.researchCost <= 0 || player.unlockedResources.Contains(o.dbName); });
                    }
                    if (tasks != null)
                    {
                        foreach (var t in tasks)
                        {
                            if (t is Common.GatheringTask)
                            {
                                if (resources.Contains((t as Common.GatheringTask).GetResource()))
                                    resources.Remove((t as Common.GatheringTask).GetResource());
                                else
                                {
                                    if (tasksToRemove == null)
                                        tasksToRemove = new List<Common.GroupTask>();
                                    tasksToRemove.Add(t);
                                }
                            }
                        }
                    }
                    foreach (var r in resources)
                    {
                        Common.GatheringTask ngt = new Common.GatheringTask();
                        ngt.SetResource(r);
                        ngt.CollectInfo(this);
                        tasks.Add(ngt);
                        tasksOutdated = true;
                    }
                    if (tasksToRemove != null && tasks != null && tasks.Count > 0)
                        foreach (var t in tasksToRemove)
                        {
                            t.Destroy();
                            tasksOutdated = true;
                        }

                    if (ownerID > 0)
                    {
                        Common.ResearchTask researchTask = null;
                        var ra = GameInstance.Get().GetResearchArtifacts();
                        if (ra != null && ra.artifacts != null)
                        {
                            // Counts found terrain and found creature artifacts, and each count
                            // sizes its own research task. A task is created when its count is
                            // positive and destroyed when the count is 0, with its workers moved
                            // elsewhere first when reassignWorkers is set.
                            int remResPrev = ra.artifacts.FindAll(o => { return o is Common.ResearchArtifactsTerrain && o.status == Common.ResearchArtifactsBase.Status.Found; }).Count;
                            int remResInh = ra.artifacts.FindAll(o => { return o is Common.ResearchArtifactsCreatures && o.status == Common.ResearchArtifactsBase.Status.Found; }).Count;
                            researchTask = tasks.Find(o => { return o is Common.ResearchTask && (o as Common.ResearchTask).type == Common.ResearchTask.RType.Terrain; }) as Common.ResearchTask;
                            if (researchTask == null && remResPrev > 0)
                            {
                                researchTask = new Common.ResearchTask();
                                researchTask.type = Common.ResearchTask.RType.Terrain;
                                researchTask.CollectInfo(this);
                                researchTask.researchTaskCount = remResPrev;
                                researchTask.remainingCount = remResPrev;
                                tasks.Add(researchTask);
                                tasksOutdated = true;
                            }
                            else if (researchTask != null && remResPrev == 0)
                            {
                                if (reassignWorkers)
                                    researchTask.MoveWorkersSomewhere();
                                researchTask.Destroy();
                            }
                            // Existing tasks are reset to the current count on every call, so
                            // researchTaskCount and remainingCount both follow the number of found
                            // artifacts.
                            if (remResPrev > 0)
                            {
                                researchTask.researchTaskCount = remResPrev;
                                researchTask.remainingCount = remResPrev;
                            }
                            researchTask = tasks.Find(o => { return o is Common.ResearchTask && (o as Common.ResearchTask).type == Common.ResearchTask.RType.Creature; }) as Common.ResearchTask;
                            if (researchTask == null && remResInh > 0)
                            {
                                researchTask = new Common.ResearchTask();
                                researchTask.type = Common.ResearchTask.RType.Creature;
                                researchTask.CollectInfo(this);
                                researchTask.researchTaskCount = remResInh;
                                researchTask.remainingCount = remResInh;
                                tasks.Add(researchTask);
                                tasksOutdated = true;
                            }
                            else if (researchTask != null && remResInh == 0)
                            {
                                if (reassignWorkers)
                                    researchTask.MoveWorkersSomewhere();
                                researchTask.Destroy();
                            }
                            if (remResInh > 0)
                            {
                                researchTask.researchTaskCount = remResInh;
                                researchTask.remainingCount = remResInh;
                            }
                        }

                        // The generic research task is added whenever a player camp or settlement
                        // lacks one, and is created with remainingCount -1 rather than an artifact
                        // count.
                        researchTask = tasks.Find(o => { return o is Common.ResearchTask && (o as Common.ResearchTask).type == Common.ResearchTask.RType.Generic; }) as Common.ResearchTask;
                        if (researchTask == null)
                        {
                            researchTask = new Common.ResearchTask();
                            researchTask.type = Common.ResearchTask.RType.Generic;
                            researchTask.CollectInfo(this);
                            researchTask.remainingCount = -1;
                            tasks.Add(researchTask);
                            tasksOutdated = true;
                        }
                    }
                }
                if (tasks != null && tasks.Count > 0)
                {
                    List<Common.GroupTask> toDestroy = new List<Common.GroupTask>();
                    foreach(var t in tasks)
                    {
                        // A crafting task whose remainingCount reached 0 is destroyed, with its
                        // workers moved elsewhere first when reassignWorkers is set.
                        if(t is Common.CraftingTask && t.remainingCount == 0)
                        {
                            toDestroy.Add(t);
                        }
                    }
                    foreach (var t in toDestroy)
                    {
                        if (reassignWorkers)
                            t.MoveWorkersSomewhere();
                        t.Destroy();
                        tasksOutdated = true;
                    }
                }

                if (tasks != null)
                {
                    foreach(var t in tasks)
                    {
                        if(t is Common.RitualsTask)
                        {
                            t.ChangeMaxWorkersNumber(maxRitualsWorkersPerTask.ToInt());

                        }
                        else if (t is Common.CraftingTask)
                        {
                            t.ChangeMaxWorkersNumber(maxCraftingWorkersPerTask.ToInt());
                        }
                        else if (t is Common.GatheringTask)
                        {
                            t.ChangeMaxWorkersNumber(maxGatheringWorkersPerTask.ToInt());
                        }
                        else if (t is Common.ResearchTask)
                        {
                            t.ChangeMaxWorkersNumber(maxResearchWorkersPerTask.ToInt());
                        }
                    }
                }

                // Workers are entity IDs. Any ID that matches no current member's entityID is
                // removed from its task, and rem is cleared per task so IDs do not carry over to
                // the next one.
                List<int> rem = new List<int>();
                foreach(var t in tasks)
                {
                    if(t.workers != null && t.workers.Count>0)
                    {
                        foreach(var w in t.workers)
                        {
                            if (characters == null || characters.FindIndex(o => { return o.entityID == w; }) < 0)
                                rem.Add(w);
                        }
                        if(rem.Count > 0)
                        {
                            t.workers.RemoveAll(o => { return rem.Contains(o); });
                            rem.Clear();
                            tasksOutdated = true;
                        }
                    }
                }
            }
            if (cleanGroupEffects)
            {
                EnsureAttributes();
            }
        }

        /// <summary>
        /// Travelling groups, and camps with no members, get an empty area. Otherwise the area is
        /// every hex within gatheringRange of position, minus hexes found in the stored area of any
        /// other player camp or settlement close enough to overlap. Shared hexes therefore stay
        /// with whichever group's stored area already holds them.
        /// </summary>
        public void UpdateGatheringRangeArea()
        {
            if (!settlement && !camping)
            {
                if (gatheringRangeArea != null)
                    gatheringRangeArea.Clear();
                else
                    gatheringRangeArea = new List<Vector3i>();
                return;
            }

            if (!settlement)
            {
                if(characters == null || characters.Count < 1)
                {
                    if (gatheringRangeArea != null)
                        gatheringRangeArea.Clear();
                    else
                        gatheringRangeArea = new List<Vector3i>();
                    return;
                }
            }
            SPlayer owner = GameInstance.Get().GetPlayer(ownerID);
            if (camping && owner != null && owner.attributes.Contains(DBDef.TAG.CAMP_GATHERING_RANGE))
            {
                // The override is written into gatheringRange itself, so it also feeds the overlap
                // test other groups run against this one.
                gatheringRange = (Common.FInt)2; //hack for gatherers camp bonus
            }
            gatheringRangeArea = HexNeighbors.GetRange(position, gatheringRange.ToInt());
            var pg = GameInstance.Get().GetPlayerGroups();
            if (pg != null)
            {
                foreach (var group in pg)
                {
                    if (group == this)
                        continue;
                    if (!group.settlement && !group.camping)
                        continue;
                    if (!group.settlement)
                    {
                        if (group.characters == null || group.characters.Count < 1)
                            continue;
                    }
                    if (group.gatheringRangeArea == null)
                        continue;

                    int distance = HexCoordinates.HexDistance(group.position, position);
                    // Two groups overlap when their distance is at most the sum of their ranges.
                    // Example: ranges 2 and 2 with centres 5 apart are skipped, while centres 4
                    // apart make the other area subtract.
                    if (group.gatheringRange + gatheringRange < distance)
                        continue;

                    gatheringRangeArea = gatheringRangeArea.FindAll(o => { return !group.gatheringRangeArea.Contains(o); });
                }
            }
        }

        /// <summary>
        /// Returns false after telling all players to remove the group and destroying it, when the
        /// group has neither items nor characters. Otherwise returns true.
        /// </summary>
        public bool SanitizeExistance()
        {
            if (items == null || items.Count < 1)
            {
                if (characters == null || characters.Count < 1)
                {
                    Common.NOGroupDetails nod = new Common.NOGroupDetails();
                    nod.RemoveGroup(this);
                    Common.PhotonManager.SendToAllPlayers(nod);
                    Destroy();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Per-turn refresh. Each member's MP is refreshed, and attributes are marked dirty when
        /// any refresh reports a change, or always for a positive owner with a member list.
        /// Attributes are then reapplied, sea MP is reset and weight limits are recomputed for
        /// player groups. The final CalculateWeightLimits runs after the sea reset, so it copies
        /// the new mp into currentMp.
        /// </summary>
        public void NewTurnRefresh()
        {
            if (characters != null)
            {
                foreach (EntityReference<Character> c in characters)
                {
                    if (c.Get().RefreshMP())
                        attributesDirty = true;
                }
                if (ownerID > 0)
                    attributesDirty = true;
            }
            EnsureAttributes();
            if (!World.IsLand(position))
            {
                // WIND weather adds 2 sea MP. Example: seaMaxMP 5 gives mp 7.
                if (GameInstance.Get().gameData.GetWeather() == DBDef.TAG.WIND)
                    mp = seaMaxMP + 2;
                else
                    mp = seaMaxMP;
            }
            if (ownerID > 0)
                CalculateWeightLimits();
        }

        /// <summary>
        /// Runs the UpdateGroupAttributes script and the weight limits only while attributesDirty
        /// is set. It then asks every member for its final attribute dictionary regardless of the
        /// flag.
        /// </summary>
        public void EnsureAttributes()
        {
            if (attributesDirty)
            {
                Common.Globals.CallFunction("UpdateGroupAttributes", this, GameInstance.Get());
                CalculateWeightLimits();
            }
            if (characters != null && characters.Count > 0)
                foreach (var c in characters)
                    c.Get().attributes.GetFinalDictionary(false);
        }

        /// <summary>
        /// Moves each member's base morale toward a cap of foodQuality × 10, at most 100. With no
        /// food quality, morale falls by 5. Five or more above the cap it falls by 5. At the cap or
        /// under 5 above it, morale snaps to the cap. Below the cap it rises by foodQuality. The
        /// result is clamped to 0..100. Example: foodQuality 4 and morale 50 give a cap of 40, and
        /// 45 ≥ 40, so morale becomes 45.
        /// </summary>
        public void UpdateQoL()
        {
            if (characters == null)
            {
                return;
            }
            DBDef.Tag moraleTag = DBDef.TAG.MORALE;
            foreach (EntityReference<Character> ec in characters)
            {
                Common.FInt curMorale = ec.Get().attributes.GetBase(moraleTag);
                int maxMorale = Mathf.Min(ec.Get().foodQuality * 10, 100);
                if (ec.Get().foodQuality == 0)
                {
                    curMorale -= 5;
                }
                else if (curMorale - 5 >= maxMorale)
                {
                    curMorale -= 5;
                }
                else if (curMorale >= maxMorale)
                {
                    curMorale = new Common.FInt(maxMorale);
                }
                else
                {
                    curMorale += ec.Get().foodQuality;
                }
                int morVal = Mathf.Clamp(curMorale.ToInt(), 0, 100);
                ec.Get().attributes.SetBaseTo(moraleTag, Common.FInt.ONE * morVal);
            }
        }

        /// <summary>
        /// Feeds each member one unit of the allowed FOOD items, starting from a random member and
        /// wrapping round. A member who finds no food left loses 20% of max physical health,
        /// rounded up, and has foodQuality and noMeatMeals reset to 0. A fed member's quality comes
        /// from the number of food stacks found at the start. noMeatMeals resets to 0 if any meat
        /// stack was present and otherwise counts up.
        /// </summary>
        public void ConsumeFood()
        {
            int chCount = characters != null ? characters.Count : 0;
            if (chCount > 0 && items != null)
            {
                List<CountEntityBase> foodItems = items.FindAll(o => { return GetForbidden().IsAllowedFood(o.GetItem()) && o.GetItem().attributes.Contains(DBDef.TAG.FOOD); });
                bool containsMeat = foodItems.Find(o => o.GetItem().attributes.Contains(DBDef.TAG.MEAT)) != null;
                // Night turns extend the partynights streak only while a GoblinWine icon item is
                // among the allowed food.
                if (GameInstance.Get().sharedAttributes.GetBase(DBDef.TAG.NIGHT) > 0)
                {
                    var beer = foodItems.Find(o => o.GetItem().GetDescriptionInfo().iconName == "GoblinWine");
                    if(beer!=null)
                        partynights ++;
                    else
                        partynights = 0;
                }
                else
                {
                    partynights =  0 ;
                }
                int rp = Random.Range(0, chCount);
                int foodCount = foodItems.Count();
                for (int i = 0; i < chCount; i++)
                {
                    // Example: 4 members and a roll of 2 are fed in the order 2, 3, 0, 1, so which
                    // members go hungry depends on the roll.
                    int chp = (rp + i) % chCount;
                    if (foodItems.Count == 0)
                    {
                        Common.FInt maxhealth = characters[chp].Get().attributes.GetFinal(DBDef.TAG.MAX_HEALTH_PHYSICAL);
                        // Example: max physical health 23 gives 23 × 0.2 = 4.6, rounded up to 5
                        // health lost.
                        int reduction = -Mathf.CeilToInt(maxhealth.ToFloat() * 0.2f);
                        characters[chp].Get().attributes.AddToBase(DBDef.TAG.HEALTH_PHYSICAL, new Common.FInt(reduction));
                        characters[chp].Get().foodQuality = 0;
                        characters[chp].Get().noMeatMeals = 0;
                    }
                    else
                    {
                        int posR = Random.Range(0, foodItems.Count);
                        // A stack with more than one unit loses one in place. The last unit goes
                        // through RemoveItem, and the stack leaves the local list so it cannot be
                        // picked again.
                        if (foodItems[posR].count > 1)
                        {
                            foodItems[posR].count--;
                        }
                        else
                        {
                            RemoveItem(foodItems[posR].GetItem(), 1);
                            foodItems.RemoveAt(posR);
                        }
                        SPlayer player = GameInstance.Get().GetPlayer(ownerID);
                        if (player.attributes.Contains(DBDef.TAG.MORALE_FOOD_BONUS))
                            characters[chp].Get().foodQuality = foodCount + foodCount / 2;
                        else
                            characters[chp].Get().foodQuality = foodCount;
                        if (containsMeat)
                            characters[chp].Get().noMeatMeals = 0;
                        else
                            characters[chp].Get().noMeatMeals++;
                    }
                }
            }
        }

        /// <summary>
        /// Camps and settlements burn allowed FUEL items, lowest rarity first, and record in
        /// recivedFuel whether they had enough. Outside winter, or with seasons off, one unit is
        /// used. In winter two units are needed, and a lone single unit counts as no fuel and is
        /// kept. Travelling groups and groups with no fuel get false, while a null item list leaves
        /// the flag as it was.
        /// </summary>
        public void ConsumeFuel()
        {
            if (items != null)
            {
                if (camping || settlement)
                {
                    var fuelItems = items.FindAll(o => { return GetForbidden().IsAllowedFuel(o.GetItem()) && o.GetItem().attributes.Contains(DBDef.TAG.FUEL); });
                    if (fuelItems.Count > 0)
                    {
                        fuelItems.Sort((a,b)=> { return a.GetItem().rarity.CompareTo(b.GetItem().rarity); });
                        fuelItems = new List<CountEntityBase>(fuelItems);
                        int fi = 0;
                        DBDef.Tag season = GameplayUtils.CalculateSeasonServer();
                        if (season != DBDef.TAG.WINTER || Common.NOGameDifficultySettings.GetInt("UI_SEASONS") == 0)
                        {
                            if (fuelItems[fi].count > 1)
                                fuelItems[fi].count--;
                            else
                            {
                                RemoveItem(fuelItems[fi].GetItem(), 1);
                            }
                            recivedFuel = true;
                        }
                        else if (fuelItems.Count < 2 && fuelItems[fi].count < 2)
                        {
                            recivedFuel = false;
                        }
                        else
                        {
                            // Winter draws two units across stacks in rarity order, removing
                            // exhausted stacks. Example: stacks of 1 and 5 lose the first stack
                            // entirely, then one unit from the second, which leaves 4.
                            for (int val = 2; val > 0 && fi < fuelItems.Count; fi++)
                            {
                                if (fuelItems[fi].count > val)
                                {
                                    fuelItems[fi].count -= val;
                                    val = 0;
                                }
                                else
                                {
                                    int localVal = fuelItems[fi].count;
                                    RemoveItem(fuelItems[fi].GetItem(), localVal);
                                    val -= localVal;
                                }
                            }
                            recivedFuel = true;
                        }
                    }
                    else
                        recivedFuel = false;
                }
                else
                    recivedFuel = false;
            }
        }

        /// <summary>
        /// Per-turn recovery for each member, with regeneration doubled in spring through mult. In
        /// winter with seasons on, recovery happens only if fuel was received; without fuel, health
        /// and morale are written back unchanged.
        /// </summary>
        public void HealAndRegenerate()
        {
            int chCount = characters != null ? characters.Count : 0;
            int currTurn = Client.FSMCoreGame.GetTurnData().turnNumber;
            DBDef.Tag season = GameplayUtils.CalculateSeason(currTurn);
            int mult = season == DBDef.TAG.SPRING ? 2 : 1;
            bool isWinterWithFuel = Common.NOGameDifficultySettings.GetInt("UI_SEASONS") == 1 && season == DBDef.TAG.WINTER;
            if (chCount > 0)
            {
                foreach (EntityReference<Character> ec in characters)
                {
                    Common.FInt hr_p = ec.Get().attributes.GetFinal(DBDef.TAG.HEALTH_PHYSICAL_REGENERATION);
                    Common.FInt hr_m = ec.Get().attributes.GetFinal(DBDef.TAG.HEALTH_MENTAL_REGENERATION);
                    Common.FInt hr_s = ec.Get().attributes.GetFinal(DBDef.TAG.HEALTH_SPIRIT_REGENERATION);
                    int curHPr = ec.Get().attributes.GetBase(DBDef.TAG.HEALTH_PHYSICAL).ToInt();
                    int curHMr = ec.Get().attributes.GetBase(DBDef.TAG.HEALTH_MENTAL).ToInt();
                    int curHSr = ec.Get().attributes.GetBase(DBDef.TAG.HEALTH_SPIRIT).ToInt();
                    int curMRr = ec.Get().attributes.GetBase(DBDef.TAG.MORALE).ToInt();
                    int newMorale = curMRr;
                    int maxHR;
                    if (!isWinterWithFuel || (recivedFuel))
                    {
                        maxHR = ec.Get().GetPhysicalHealthMAX();
                        if (curHPr > maxHR)
                        {
                            ec.Get().attributes.SetBaseTo(DBDef.TAG.HEALTH_PHYSICAL, maxHR);
                        }
                        else if (ec.Get().foodQuality > 0 && maxHR > curHPr)
                        {
                            if (recivedFuel)
                                curHPr += Mathf.Max(1, mult * (int)(maxHR * 0.15f + 1));
                            else
                                curHPr += Mathf.Max(1, mult * (int)(maxHR * 0.05f));
                            curHPr += mult * hr_p.ToInt();

                            if (curHPr > maxHR)
                                curHPr = maxHR;
                        }
                    }
                    if (!isWinterWithFuel || (recivedFuel))
                    {
                        maxHR = ec.Get().GetMentalHealthMAX();
                        // Mental health first gains regeneration × mult, then converts morale into
                        // recovery. The amount is limited to a fifth of max (rounded up), half the
                        // morale and what is still missing, and each point costs 2 morale.
                        // Example: max 20, current 10 after regeneration and morale 30 give
                        // min(15, 4, 10) = 4, so health becomes 14 and morale 22.
                        curHMr += mult * hr_m.ToInt();
                        int misingMentalHealth = Mathf.CeilToInt(maxHR / 5.0f);
                        int recreationNeed = curMRr / 2;
                        int recreated = Mathf.Min(recreationNeed, misingMentalHealth);
                        int missingCompleat = maxHR - curHMr;
                        recreated = Mathf.Min(recreated, missingCompleat);
                        if (recreated > 0)
                        {
                            curHMr += mult * recreated;
                            newMorale = curMRr - recreated * 2;
                        }
                        newMorale = Mathf.Clamp(newMorale, 0, 100);
                    }
                    if (!isWinterWithFuel || (recivedFuel))
                    {
                        maxHR = ec.Get().GetSpiritHealthMAX();
                        // Spirit health gains regeneration × mult plus 1, capped at max. Below 30%
                        // of max it costs physical health: from 0 up to 25% of max physical as
                        // spirit falls from 30% to 0, then a further 20% per 25% below zero.
                        // Example: spirit 3 of 20 is 15%, giving 12.5%, which is 13 damage on a
                        // max physical of 100.
                        curHSr += mult * hr_s.ToInt() + 1;
                        if (curHSr >= maxHR)
                        {
                            curHSr = maxHR;
                        }
                        ec.Get().attributes.SetBaseTo(DBDef.TAG.HEALTH_SPIRIT, Common.FInt.ONE * curHSr);
                        float val = (float)curHSr / maxHR;
                        if (val < 0.30f)
                        {
                            float reductionVal;
                            if (val >= 0)
                            {
                                reductionVal = 0.25f * (0.3f - val) / 0.3f;
                            }
                            else
                            {
                                reductionVal = 0.25f + 0.20f * (-val / 0.25f);
                            }
                            int damageVal = Mathf.CeilToInt(ec.Get().GetPhysicalHealthMAX() * reductionVal);
                            curHPr -= damageVal;
                        }
                    }
                    // All four values are written back at the end, so the spirit value set just
                    // above is written again unchanged.
                    ec.Get().attributes.SetBaseTo(DBDef.TAG.MORALE, Common.FInt.ONE * newMorale);
                    ec.Get().attributes.SetBaseTo(DBDef.TAG.HEALTH_PHYSICAL, curHPr);
                    ec.Get().attributes.SetBaseTo(DBDef.TAG.HEALTH_MENTAL, curHMr);
                    ec.Get().attributes.SetBaseTo(DBDef.TAG.HEALTH_SPIRIT, curHSr);
                }
            }
        }

        public void UpdateQoLMembers()
        {
            if (characters != null)
            {
                foreach (EntityReference<Character> ec in characters)
                {
                    ec.Get().UpdateQoLSkill();
                }
            }
        }

        /// <summary>
        /// Creates the set on first use for any owner, whereas Register only creates one for
        /// positive owners.
        /// </summary>
        public Common.NetForbiddenUsages GetForbidden()
        {
            if (forbidden == null)
                forbidden = Common.NetForbiddenUsages.Create();
            return forbidden;
        }
    }
}
