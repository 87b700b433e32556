/*
 * Keeps client-side session state in a single component reached through the static Get(): a
 * bitmask of busy reasons, the formations currently animating, a buffered turn summary, the last
 * unlock lists, and the temporary group and negative item IDs used while trading. Start registers
 * the event-system listeners and creates the message processor, so Get() and HandleMessage only
 * work once Start has run, and OnDestroy removes those listeners. Trade moves go through
 * TransferItem, which splits, merges or moves stacks between two groups and records each clone
 * against the item it first came from. SetTurnSummary fills the turn summary, and GetTurnSummary
 * filters and merges it again on every read.
 */
namespace Thea2.Common {
using System;
using System.Collections;
using System.Collections.Generic;
using Thea2.Client;
using PrinoVio;
using UnityEngine;

public class ClientManager : MonoBehaviour {

    /// <summary>
    /// Each reason is a distinct power of two, so reasons combine in busyFlags; for example
    /// ScreenOpen together with Ping gives 1 | 32 = 33.
    /// </summary>
    public enum EBusy {
        ScreenOpen = 1,
        EndingTurn = 2,
        EnemyTurn = 4,
        InvitationWaiting = 8,
        CoopTrade = 16,
        Ping = 32,

        MAX = 33
    }


    /// <summary>
    /// Set in Start and cleared by DestroyClient; most static members dereference it through Get(),
    /// so they need Start to have run.
    /// </summary>
    private static ClientManager instance;

    /// <summary>
    /// Client manager keeps number of items and characters created locally
    /// session wide, so become almost global.
    /// This ID (fake) is used in order to identify temporal/virtual group
    /// used to hold items and characters on exchanging process.
    /// </summary>
    public const int temporalGroupID = 2147483646;
    /// <summary>
    /// Replaced on each ProduceVirtualClientGroup call and dropped by ClearVirtualClientGroup.
    /// </summary>
    private ClientGroup temporalGroup = null;

    public NOUnlocks lastUnlocks;
    private Thea2.Client.ClientMessageProcessor clientMessageProcessor = null;

    // If set, can't do anything but wait (at start of adventure or closing,
    // loading, remote server connection)
    private int busyFlags = 0;
    /// <summary>
    /// Counts down from -1; the IDs handed out are negative, so they stay apart from positive IDs.
    /// </summary>
    private int temporalItemID = -1;

    /// <summary>
    /// Maps each stack cloned by a partial MoveItem to the item it first came from, not to its
    /// direct parent; exposed through GetDictionaryForOriginals.
    /// </summary>
    private Dictionary<ClientEntityItem, ClientEntityItem> cloneToOriginal
                = new Dictionary<ClientEntityItem, ClientEntityItem>();

    /// <summary>
    /// Database names of unlocked resources, rebuilt wholesale by RecordUnlocks and read by
    /// Unlocked.
    /// </summary>
    private HashSet<string> unlocksStorage = new HashSet<string>();

    /// <summary>
    /// Incomming turns buffer, used to delay turn summary
    /// </summary>
    private List<ClientTurnSummaryData> newTurnSummaryData
                = new List<ClientTurnSummaryData>();

    /// <summary>
    /// FormationMoving adds without checking, so the same formation can appear more than once.
    /// </summary>
    private List<Formation> animatedFormations = new List<Formation>();



    /// <summary>
    /// Until this runs, Get() returns null and HandleMessage refuses messages because the processor
    /// does not exist yet.
    /// </summary>
    protected void Start() {
        instance = this;

        MHEventSystem.RegisterListener(EventNames.UIScreenOpen, ScreenOpened, this);
        MHEventSystem.RegisterListener(EventNames.UIScreenClose, ScreenClosed, this);

        MHEventSystem.RegisterListener(EventNames.FormationMoving, this.FormationMoving, this);
        MHEventSystem.RegisterListener(EventNames.FormationStopMoving, this.FormationStopMoving, this);

        clientMessageProcessor = new ClientMessageProcessor();
    }


    /// <summary>
    /// Returns the processor's answer, or false with an error log when a message arrives before
    /// Start.
    /// </summary>
    public bool HandleMessage(NetworkBase ns) {
        if(clientMessageProcessor != null) {
            return clientMessageProcessor.HandleMessages(ns);
        }
        else {
            Debug.LogError("[ERROR]Received message when ClientMessageProcessor is NULL!");
            return false;
        }
    }



    #region Group moving - animation support

    /// <summary>
    /// List.Remove drops only the first occurrence, so a formation added twice stays listed until
    /// it stops twice.
    /// </summary>
    private void FormationStopMoving(object sender, object e) {
        if(sender is Formation) {
            if(animatedFormations.Contains(sender as Formation)) {
                animatedFormations.Remove(sender as Formation);
            }
        }
    }


    private void FormationMoving(object sender, object e) {
        if(sender is Formation) {
            animatedFormations.Add(sender as Formation);
        }
    }


    /// <summary>
    /// Checks only the head of the list: a null first entry is dropped and the count is checked
    /// again. One call removes at most one stale entry, and a null further down still makes this
    /// return true.
    /// </summary>
    public static bool GroupsMoving() {
        if(Get().animatedFormations.Count > 0) {
            Formation formation = Get().animatedFormations[0];
            if(formation == null) {
                Get().animatedFormations.RemoveAt(0);
            }

            return Get().animatedFormations.Count > 0;
        }

        return false;
    }

    #endregion


    private void OnDestroy() {
        MHEventSystem.UnRegisterListenersLinkedToObject(this);
    }


    /// <summary>
    /// Clears ScreenOpen only when the closed layer lies from Standard up to but not including MAX
    /// and no blocking screen is left, so closing one of two stacked screens keeps the player busy.
    /// </summary>
    private void ScreenClosed(object sender, object e) {
        Client.UIManager.Layer layer = (Client.UIManager.Layer)e;

        for(int i = ((int)Client.UIManager.Layer.Standard); i < (int)Client.UIManager.Layer.MAX; i++) {
            Client.UIManager.Layer iLayer = (Client.UIManager.Layer)i;

            if(iLayer == layer) {
                if(!Client.UIManager.AnyBlocksingScreen()) {
                    SetBusyFlag(EBusy.ScreenOpen, false);
                }

                break;
            }
        }


        // If busy caused by screens is false again, we can start game
        if(!BusyByFlag(EBusy.ScreenOpen) && Client.FSMCoreGame.Get() != null) {
            // Reached after every close, including layers outside that range, whenever screens no
            // longer hold the player and the core game state machine exists.
            Client.FSMCoreGame.TryToOpenAdventure();
        }
    }

    /// <summary>
    /// Only layers from Standard up to but not including MAX mark the player busy; other layers are
    /// ignored.
    /// </summary>
    private void ScreenOpened(object sender, object e) {
        Client.UIManager.Layer layer = (Client.UIManager.Layer)e;

        for(int i = ((int)Client.UIManager.Layer.Standard); i < (int)Client.UIManager.Layer.MAX; i++) {
            Client.UIManager.Layer iLayer = (Client.UIManager.Layer)i;

            if(iLayer == layer) {
                SetBusyFlag(EBusy.ScreenOpen, true);
                break;
            }
        }
    }


    /// <summary>
    /// Tells whether something is stopping player from doing anything
    /// </summary>
    /// <returns></returns>
    public static bool Busy() {
        return (Get().busyFlags > 0);
    }

    public static int BusyFlags() {
        return Get().busyFlags;
    }

    public static bool BusyByFlag(EBusy flag) {
        // Tests one bit: with busyFlags 33, BusyByFlag(Ping) gives 33 & 32 = 32, true, and
        // BusyByFlag(EndingTurn) gives 33 & 2 = 0, false.
        return (Get().busyFlags & (int)flag) > 0;
    }

    /// <summary>
    /// Does nothing when no instance exists. Only the given bit changes, and the event fires with
    /// the flag and its new state even if the bit already had that value.
    /// </summary>
    public static void SetBusyFlag(EBusy flag, bool on) {
        if(Get() == null) {
            return;
        }

        if(on) {
            Get().busyFlags |= (int)flag;
        }
        else {
            Get().busyFlags &= ~(int)flag;
        }

        MHEventSystem.TriggerEvent<EBusy>(flag, on);
    }

    /// <summary>
    /// Waits for ping result, preventing player from acting
    /// until ping ends.
    /// </summary>
    public static void SetBusyPing() {
        // Runs the wait as a coroutine on this component, so the wait ends if the component is
        // destroyed.
        Get().StartCoroutine(WaitForPing());
    }

    /// <summary>
    /// The Ping bit stays set until a reply whose pingID matches this request arrives; with no
    /// reply the loop keeps yielding every frame.
    /// </summary>
    public static IEnumerator WaitForPing() {
        SetBusyFlag(EBusy.Ping, true);
        NOCSPing p = new NOCSPing();
        p.Initialize();

        bool pingReleased = false;
        object listenerOwner = new object();

        // Registered before the request is sent and tied to a private owner object, so the later
        // unregister removes only this listener.
        MHEventSystem.RegisterListener<NOPing>((sender, owner) => {
            var pingAnwser = sender as NOPing;
            if(p != null & pingAnwser != null && p.pingID == pingAnwser.pingID) {
                pingReleased = true;
            }
        }, listenerOwner);

        PhotonManager.SendToServer(p);

        while(!pingReleased) {
            yield return null;
        }

        MHEventSystem.UnRegisterListenersLinkedToObject(listenerOwner);

        SetBusyFlag(EBusy.Ping, false);
    }


    public static ClientManager Get() {
        return instance;
    }


    /// <summary>
    /// Id used for new item created in the game session.
    /// Items were not saved to DB at that moment so they
    /// need unique ID until they are saved.
    /// </summary>
    /// <returns></returns>
    public int GetTemporatItemID() {
        // Decrements first, so after a reset to -1 the first ID returned is -2, then -3.
        temporalItemID--;
        return temporalItemID;
    }


    /// <summary>
    /// Temporal group used as destination/source for trade.
    /// If empty group is selected as trade source, then we
    /// can consider this a great space where all can be created.
    /// </summary>
    /// <param name="pos"></param>
    /// <returns></returns>
    public ClientGroup ProduceVirtualClientGroup(Vector3i pos) {
        // Builds a fake group owned by the local player with the fixed temporalGroupID, replacing
        // any earlier temporary group.
        temporalGroup = ClientGroup.FactoryFake(General.RootNetworkManager.GetMyPlayerID(), temporalGroupID, pos);

        int i = 1;
        string name = null;
        bool exists = false;
        string uiGroupName = General.Localization.Get("UI_EXPEDITION", true, null) + " ";

        Dictionary<int, ClientGroupData> groups = ClientGroupData.GetAll();
        // Picks the first unused number: if groups named with the localized prefix and 1 and 2
        // already exist, i reaches 3. Each candidate rescans all groups.
        while(true) {
            exists = false;
            name = uiGroupName + i;

            foreach(var entry in groups) {
                if(entry.Value.Get().Name == name) {
                    exists = true;
                    break;
                }
            }

            if(exists) {
                i++;
            }
            else {
                break;
            }
        }

        temporalGroup.Name = new NetString(name);

        return temporalGroup;
    }

    /// <summary>
    /// After closing window, items not owned by any player should be
    /// removing anyone holds reference, so trashed.
    /// </summary>
    public void ClearVirtualClientGroup() {
        // With no temporary group it only logs, and the counter is kept; otherwise item IDs
        // restart so the next one is -2 again.
        if(temporalGroup == null) {
            Debug.LogError("[ERROR]Temporal group CAN NOT be cleared up");
            return;
        }

        temporalItemID = -1;
        temporalGroup = null;
    }


    /// <summary>
    /// Cross transfer of items between groups as in exchange screen
    /// </summary>
    /// <param name="item"></param>
    /// <param name="count"></param>
    /// <param name="source"></param>
    /// <param name="target"></param>
    /// <returns></returns>
    public int TransferItem(ClientEntity item, int count, ClientGroupData source, ClientGroupData target) {

        // Returns 0 for null arguments or an unknown entity type; otherwise passes on the ID
        // chosen by MoveCharacter or MoveItem.
        if(item == null) {
            Debug.LogError("[ERROR]Moving NULL item!");
            return 0;
        }
        else if(source == null) {
            Debug.LogError("[ERROR]Moving item FROM NULL group!");
            return 0;
        }
        else if(target == null) {
            Debug.LogError("[ERROR]Moving item TO NULL group!");
            return 0;
        }


        if(item is ClientEntityCharacter) {
            return MoveCharacter(item as ClientEntityCharacter, source, target);
        }
        else if(item is ClientEntityItem) {
            return MoveItem(item as ClientEntityItem, count, source, target, true);
        }
        else {
            Debug.LogError("[ERROR]Unknown type!");
        }

        return 0;
    }

    /// <summary>
    /// Moves the character, then moves each socketed item found in the source one unit at a time
    /// with unequip false, so Owner and the socket entries are kept and the equipment follows its
    /// wearer. Socket IDs missing from the source are skipped.
    /// </summary>
    private int MoveCharacter(ClientEntityCharacter c, ClientGroupData source, ClientGroupData target) {
        source.Entities.Remove(c);
        target.Entities.Add(c);
        c.GroupOwner = target.GetID();

        if(!NetType.IsNullOrEmpty(c.ItemsInSockets)) {
            foreach(var id in c.ItemsInSockets.value) {
                var item = source.Entities.Find((o) => { return o.Id == id; }) as ClientEntityItem;
                if(item != null) {
                    MoveItem(item, 1, source, target, false);
                }
            }
        }

        return c.Id;
    }


    /// <summary>
    /// Requests larger than the stack fail with 0. For a stack of 5, moving 2 leaves 3 in the
    /// source and puts 2 onto a Similar target stack or into a new clone. Moving 5 moves the item
    /// itself or folds it into a Similar target stack. Merges return the target stack's ID, and a
    /// whole move returns the item's ID.
    /// </summary>
    private int MoveItem(ClientEntityItem item, int count, ClientGroupData source, ClientGroupData target, bool unequip) {
        if(item.Count < count) {
            Debug.LogError("[ERROR]Missing item count requested!");
            return 0;
        }

        // If equipped
        if(item.Owner > 0 && unequip) {
            if(item.Count != count) {
                Debug.LogError("[ERROR]Unequip when count is different than owned items is unsupported!");
            }

            ClientEntityCharacter character = source.Entities.Find((o) => { return o.Id == item.Owner; }) as ClientEntityCharacter;

            item.Owner = 0;


            for(int i = 0; i < character.ItemsInSockets.value.Count; i++) {
                if(character.ItemsInSockets.value[i] == item.Id) {
                    character.ItemsInSockets.value[i] = 0;
                }
            }
        }


        if(item.Count > count) {
            if(target.Entities != null) {
                ClientEntityItem sameItem = target.Entities.Find((o) => { return o.Similar(item); }) as ClientEntityItem;
                if(sameItem != null) {
                    sameItem.Count += count;
                    item.Count -= count;

                    return sameItem.Id;
                }
            }

            // The clone is linked to the root item: if A was split into B and B into C, C is
            // stored against B's original, so both B and C map to A.
            ClientEntityItem newItem = item.Clone2<ClientEntityItem>();

            cloneToOriginal[newItem] = GetOriginalItem(item);
            newItem.Count = count;

            item.Count -= count;

            target.Entities.Add(newItem);

            newItem.GroupOwner = target.GetID();
        }
        else if(item.Count == count) {
            if(target.Entities != null) {
                // If same already exists
                ClientEntityItem sameItem = target.Entities.Find((o) => { return o.Similar(item); }) as ClientEntityItem;
                if(sameItem != null) {
                    sameItem.Count += count;

                    // The source item is dropped, and its units now live in the existing target
                    // stack.
                    source.Entities.Remove(item);
                    return sameItem.Id;
                }
            }

            target.Entities.Add(item);
            source.Entities.Remove(item);

            item.GroupOwner = target.GetID();

            return item.Id;
        }
        else {
            Debug.LogError("[ERROR]Item transfer of more items than contained! " + item.Count + " vs " + count);
        }

        return 0;
    }

    /// <summary>
    /// Follows the map until it reaches an item that is not a key, so it returns the root original;
    /// an item that was never cloned returns itself.
    /// </summary>
    private ClientEntityItem GetOriginalItem(ClientEntityItem source) {
        if(cloneToOriginal.ContainsKey(source)) {
            return GetOriginalItem(cloneToOriginal[source]);
        }

        return source;
    }

    public static Dictionary<ClientEntityItem, ClientEntityItem> GetDictionaryForOriginals() {
        return Get().cloneToOriginal;
    }


    /// <summary>
    /// Clears the static reference at once, so Get() returns null straight away; OnDestroy
    /// unregisters the listeners when Unity destroys the component.
    /// </summary>
    public static void DestroyClient() {
        if(instance != null) {
            Destroy(instance);
            instance = null;
        }
    }



    /// <summary>
    /// Returns data to show - Merges "packs", removes groups not present, ....
    /// </summary>
    /// <returns></returns>
    public static List<ClientTurnSummaryData> GetTurnSummary() {
        // Builds a new list on each call. Level-up entries may be re-pointed to the group that now
        // holds the character, which changes groupID on the buffered entry itself.
        // AdvancementPoint and VPUpdate entries pass through unchanged. Other entries are dropped
        // when their group is gone, or is not a settlement and has no characters, or, for
        // task-completion types, is neither a settlement nor camping.
        List<ClientTurnSummaryData> toReturn = new List<ClientTurnSummaryData>();

        if(Get().newTurnSummaryData != null) {
            foreach(var entry in Get().newTurnSummaryData) {
                // Missing group - level messages goes to another group,
                // event only exists here as a way to show it in that
                // other group and animate progress bar
                if(entry.tsType == ClientTurnSummaryData.TSType.CharacterLevelUp) {

                    ClientGroupData cgd = ClientGroupData.GetFor(entry.groupID);

                    // relatedValue is matched against entity IDs. If the recorded group no longer
                    // holds that entity, the local player's groups are searched, and the entry is
                    // skipped when none of them has it.
                    if(cgd == null || cgd.Entities == null || cgd.Entities.Find((o) => { return o.Id == entry.relatedValue; }) == null) {
                        List<ClientGroupData> groups = ClientGroupData.GetPlayerGroups(
                            General.RootNetworkManager.GetMyPlayerID(), false, true);

                        ClientGroupData cgdp = groups.Find((o) => { return o.GetEntity(entry.relatedValue) != null; });

                        if(cgdp != null) {
                            entry.groupID = cgdp.GetID();
                        }
                        else {
                            continue;
                        }
                    }

                    toReturn.Add(entry);
                }
                else if(entry.tsType == ClientTurnSummaryData.TSType.AdvancementPoint || entry.tsType == ClientTurnSummaryData.TSType.VPUpdate) {
                    toReturn.Add(entry);
                }
                else {

                    ClientGroupData groupData = ClientGroupData.GetFor(entry.groupID);
                    if(groupData == null) {
                        continue;
                    }
                    else if(!groupData.Get().Settlement && groupData.GetCharacterCount() < 1) {
                        continue;
                    }
                    else if(entry.tsType == ClientTurnSummaryData.TSType.BuildingComplete ||
                            entry.tsType == ClientTurnSummaryData.TSType.GatheringComplete ||
                            entry.tsType == ClientTurnSummaryData.TSType.ItemComplete ||
                            entry.tsType == ClientTurnSummaryData.TSType.RitualComplete ||
                            entry.tsType == ClientTurnSummaryData.TSType.UnassignedTask ||
                            entry.tsType == ClientTurnSummaryData.TSType.BuildToClose ||
                            entry.tsType == ClientTurnSummaryData.TSType.ResearchTaskComplete
                            ) {
                        if(!groupData.Get().Settlement && !groupData.Get().Camping) {
                            continue;
                        }
                    }


                    // Find duplicate
                    ClientTurnSummaryData duplicateData = toReturn.Find((o) => { 
                        return o.tsType == entry.tsType
                               && o.dbRef == entry.dbRef
                               && o.descriptionInfoID == entry.descriptionInfoID
                               && o.groupID == entry.groupID;
                    });

                    if(duplicateData == null) {
                        // Add
                        ClientTurnSummaryData newEntry = ProtoBuf.Serializer.DeepClone(entry);
                        toReturn.Add(newEntry);
                    }
                    else {
                        // Merge extra data
                        if(duplicateData.taskRef != null) {
                            // Two entries with the same keys and pack sizes 1 and 2 come out as
                            // one entry of size 3.
                            duplicateData.taskRef.packSize += entry.taskRef.packSize;
                        }
                    }
                }
            }
        }
        return toReturn;
    }


    public static void ClearTurnSummary() {
        // With the buffer null, GetTurnSummary returns an empty list and RemoveTurnSummaryData
        // does nothing until SetTurnSummary runs.
        Get().newTurnSummaryData = null;
    }

    public static void RemoveTurnSummaryData(ClientTurnSummaryData data) {
        if(Get().newTurnSummaryData == null) {
            return;
        }

        // Removes only the first entry that is Similar to the given one.
        var found = Get().newTurnSummaryData.Find((k) => k.Similar(data));

        if(found != null) {
            Get().newTurnSummaryData.Remove(found);
        }
    }

    public static void SetTurnSummary(List<ClientTurnSummaryData> data) {
        // Copies the list so later changes to the caller's list do not reach the buffer, then
        // tells listeners that the summary changed.
        Get().newTurnSummaryData = new List<ClientTurnSummaryData>(data);

        MHEventSystem.TriggerEvent(EventNames.TurnSummaryUpdate, null, null);
    }


    /// <summary>
    /// The stored set is replaced by the new list in either branch. World markers are refreshed
    /// only when the count differs from the stored set or nothing is stored, so a same-size list
    /// with other names does not refresh them. lastUnlocks is kept unless the new message carries
    /// recipes.
    /// </summary>
    public static void RecordUnlocks(NOUnlocks newUnlocks) {
        List<string> toAdd = newUnlocks.unlocks;
        if(toAdd != null) {
            // Check count
            if(toAdd != null && (Get().unlocksStorage == null || toAdd.Count != Get().unlocksStorage.Count)) {
                // New unlocked resource.................. Add
                Get().unlocksStorage = new HashSet<string>(toAdd);

                // Update world marker
                WorldUIMarkerManager.Get().UpdateResources();
            }
            else {
                // Same count and got other info.......... Map data
                Get().unlocksStorage = new HashSet<string>(toAdd);
            }
        }

        // If recipes to update
        if(newUnlocks.unlockedRecipes != null) {
            Get().lastUnlocks = newUnlocks;
        }
    }


    /// <summary>
    /// Null gives false. A researchCost of zero or below counts as unlocked without a lookup;
    /// otherwise the resource's dbName must be in the stored set.
    /// </summary>
    public static bool Unlocked(DBDef.Resource res) {
        if(res == null) {
            return false;
        }

        // Shortcut
        if(res.researchCost <= 0) {
            return true;
        }

        return Get().unlocksStorage.Contains(res.dbName);
    }

    /// <summary>
    /// Returns recipe provided by server togheter with recipe parameter,
    /// This is used in cases when recipe can not be used on client. i.e. Boss has 
    /// DB Recipe defenition but spawns it. Thus only Leader can know what recipe is
    /// going to spawn and so.
    /// </summary>
    /// <param name="recipeRef"></param>
    /// <returns></returns>
    public static CraftingRecipe GetClientRecipe(DBDef.DBClass recipeRef) {
        // Returns the first cached recipe whose recipeSource equals the reference's dbName, or
        // null when the reference is null, nothing is cached or no recipe matches.
        if(recipeRef == null) {
            return null;
        }

        // Get From NOUnlocks cached instance
        if(Get().lastUnlocks != null && Get().lastUnlocks.unlockedRecipes != null) {
            CraftingRecipe val = Get().lastUnlocks.unlockedRecipes.Find(
                (CraftingRecipe o) => { return o.recipeSource == recipeRef.dbName; }
            );
            if(val != null) {
                return val;
            }
        }

        return null;
    }
}
}
