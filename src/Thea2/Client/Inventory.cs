/*
 * Runs a two-pane inventory screen where the player moves characters and items between their own
 * groups on one map tile. Nothing is sent until the screen closes. On open, each owned group at
 * the tile is deep-cloned into a shared entity table. Each group's contents become a list of
 * entity ids with one entry per unit, and a key table groups interchangeable units into stacks.
 * Drags, shift-clicks, the quantity panel, the food-balancing popup and recycling only move ids
 * between these lists, then the grids and supply panels are rebuilt from them. On close, each
 * group's gains against the opening snapshot and the recycled items go out as one bulk order, and
 * the screen waits for a ping only if something was sent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Thea2.Common;
using Thea2.General;
using Thea2.Server;
using DBDef;
using ProtoBuf;
using PrinoVio;
using UnityEngine.UI;
using TMPro;

namespace Thea2.Client
{
    public class Inventory : ScreenBase
    {
        //fake list of character entites. We need those to know if an item can be filtered through and which type of filter to use
        List<ClientEntityCharacter> characterList = new List<ClientEntityCharacter>();
        //data is loaded versions, later it gets destroyed if changes were discarded
        Dictionary<int, ClientEntity> entityAtlass = new Dictionary<int, ClientEntity>();
        /// <summary>
        /// Per group, the draft contents as a flat list of entity ids with one entry per unit, so a
        /// stack of 5 arrows with id 31 appears as 31 five times. Every move on this screen edits
        /// these lists and nothing else until FinalizeSubmits builds the order.
        /// </summary>
        Dictionary<ClientGroupData, List<int>> entityReferences = new Dictionary<ClientGroupData, List<int>>();
        /// <summary>
        /// Snapshot of entityReferences taken in Prepare and not edited afterwards. FinalizeSubmits
        /// compares each group's unit counts against it to find what each group gained.
        /// </summary>
        Dictionary<ClientGroupData, List<int>> sourceEntityReferences = new Dictionary<ClientGroupData, List<int>>();
        /// <summary>
        /// Stack key for each cloned entity, built by CreateFastCompare. Units with equal keys are
        /// treated as interchangeable: they are drawn as one tile and moved by count. The key must
        /// be rebuilt whenever an entity's owner changes.
        /// </summary>
        Dictionary<ClientEntity, MHHash> fastCompare = new Dictionary<ClientEntity, MHHash>();
        List<int> unequippedItems = new List<int>();
        

        // Left side container of items
        public GameObject leftInventory;
        // Right side container of item
        public GameObject rightInventory;
        public GridItemManager leftGroupGrid;
        public GridItemManager rightGroupGrid;
        public GameObject leftGroupInfo;
        public GameObject rightGroupInfo;

        /// <summary>
        /// Prefab handed to RecycleOutcomePopup.Show to display the materials a recycle produced.
        /// </summary>
        public GameObject p_recyclePopup;
        public GameObject foodTransfer;
        public GameObject foodTransferArrowLeft;
        public GameObject foodTransferArrowRight;

        //filters
        public Toggle showEquipped;
        public Toggle all;
        public Toggle characters;
        public Toggle equipment;
        public Toggle resources;
        public Toggle food;
        public Toggle recycle;
        public Toggle transferRaw;      //transfer only raw resoruce
        public Toggle transferCooked;   //transfer only refined resource
        /// <summary>
        /// Drop-downs whose options are the entries of the filter and sort script packs. Their
        /// selected index picks the script that FilterItems runs.
        /// </summary>
        public DropDownFilters filters;
        public DropDownFilters sorting;
        

        //all buttons just to be saferly smart here
        public Button btLeftGroupName;
        public Button btRightGroupName;
        public Button btTransferFoodDays;
        public Button btTransferFoodPercent;
        public Button btFoodVarietiesPlus;
        public Button btFoodVarietiesMinus;
        public Button btFoodDaysPlus;
        public Button btFoodDaysMinus;
        public Button btFoodPercentPlus;
        public Button btFoodPercentMinus;
        public Button btCloseFoodTransfer;
        public Button btTransferAllLeft;
        public Button btTransferAllRight;
        public Button btTransferFoodLeft;
        public Button btTransferFoodRight;
        //foodtransfer text
        public TextMeshProUGUI varietiesText;
        public TextMeshProUGUI daysText;
        public TextMeshProUGUI percentText;
        public TextMeshProUGUI leftGroupName;
        public TextMeshProUGUI rightGroupName;
        public TextMeshProUGUI foodTransferHeading;

        //selected groups to be displayed
        List<ClientGroupData> localGroups;
        /// <summary>
        /// Group id shown in the left pane; displayGroupB holds the right pane's id. A value of -1
        /// means the pane has no group and its grid is drawn empty.
        /// </summary>
        int displayGroupA;
        int displayGroupB;
        ScriptPack filtersPack;
        ScriptPack sortingPack;

        /// <summary>
        /// Running quantity-panel coroutine, kept so CloseTransfer can stop it before another panel
        /// starts.
        /// </summary>
        Coroutine transfer;
        /// <summary>
        /// Quantity panel value: how many units of the chosen stack the right group should hold
        /// after the transfer, with the left group getting the rest. The +1/+10 buttons change it
        /// freely, and UpdateTransfer clamps it to 0..total.
        /// </summary>
        int transferValue;
        /// <summary>
        /// Set by the confirm button and consumed by the UpdateTransfer loop on its next frame.
        /// </summary>
        bool acceptTransfer;
        /// <summary>
        /// Outstanding ping request. Ping clears it when a reply with the same ping id arrives.
        /// </summary>
        NOCSPing pingData;

        //list of item to account for recycling
        //updated once Accept changes or Leave are clicked. The order is clicked, clear the memory?
        //list of things to recycle
        List<Multitype<int, int>> itemsRecycled = new List<Multitype<int, int>>();

        //List of every object that was moved to second group, ergo any remaining item/buildign global not available to owner should in theory be removed
        HashSet<int> modifiedItemIndex = new HashSet<int>();

        /// <summary>
        /// Map position of the group that was selected when the screen opened. It is sent with the
        /// bulk order in FinalizeSubmits.
        /// </summary>
        Vector3i pos;

        // Use this for initialization
        public override IEnumerator PreStart()
        {
            yield return base.PreStart();

            // Group data must be loaded before the selected group and the groups at its position
            // are read below.
            yield return NavBar.Get().EnsureGroupData();

            // Registers the static ItemDisplay as the tile renderer for both grids, with
            // UpdateScreen passed as the refresh callback.
            leftGroupGrid.CustomDynamicItem(ItemDisplay, UpdateScreen);
            rightGroupGrid.CustomDynamicItem(ItemDisplay, UpdateScreen);

            ClientGroupData cg = GroupSelectionManager.Get().GetSelectedGroup();
            pos = cg.GetPos();

            // Creates a virtual group at the same position. If it is among the local groups,
            // FinalizeSubmits sends its name with the order, and PreClose later calls
            // ClearVirtual.
            ClientGroupData cgVirtual = ClientGroupData.ProduceVirtual(pos);


            Dictionary<ClientGroup, int> groupsToMinIter = new Dictionary<ClientGroup, int>();




            List<ClientGroupData> cgTemp = ClientGroupData.FindByLocation(cg.GetPos());
            // Only groups owned by the local player at this tile take part. Every group lookup by
            // id on this screen searches this list.
            localGroups = cgTemp.FindAll(o => o.group.OwnerID == RootNetworkManager.GetMyPlayerID());


            // Prepare must run before any UpdateScreen, which reads entityReferences, entityAtlass
            // and fastCompare for both displayed groups.
            Prepare();

            // The script packs must be loaded before the first redraw, because FilterItems indexes
            // them by the drop-down selection.
            AddFiltersAndSorts();
            // Shows the selected group on the left. The value -2 asks UpdateScreen(int,int) to
            // choose the right-hand group itself.
            UpdateScreen(cg.GetID(), -2);

            // Each drop area is told which grid it belongs to, so DropEvent can resolve the
            // sending and receiving groups from the grids.
            leftInventory.GetComponent<DragDropItem>().manager = leftGroupGrid;
            rightInventory.GetComponent<DragDropItem>().manager = rightGroupGrid;


            // Hooks the transfer-all and food buttons. Their handlers read displayGroupA and
            // displayGroupB at click time, so they follow later group switches.
            PrepareTransferButtons();


            // The food popup starts hidden. OpenFoodTransferPopup shows it and hides it again when
            // its loop ends.
            foodTransfer.SetActive(false);
        }
        public override void OnStart()
        {
            base.OnStart();

            // Listeners are registered with this screen as owner. DropEvent handles drags between
            // grids, the roll-over pair drives tooltips, and ItemClick handles recycling and
            // shift-click moves.
            MHEventSystem.RegisterListener(EventNames.DragDropEvent, DropEvent, this);
            MHEventSystem.RegisterListener(EventNames.ItemRollOver, ItemRollOver, this);
            MHEventSystem.RegisterListener(EventNames.ItemRollOut, ItemRollOut, this);
            MHEventSystem.RegisterListener(EventNames.ItemClick, ItemClick, this);
        }

        /// <summary>
        /// Called by navbar just before opening a EXISTING screen
        /// </summary>
        public override IEnumerator PreClose()
        {
            // Resets the cursor because the recycle toggle may have switched it to the recycle
            // cursor.
            CursorsLibrary.SetMode(CursorsLibrary.Mode.Default);

            yield return base.PreClose();


            // Runs before ClearVirtual, so the virtual group's name can still be read into the
            // order.
            bool reqWait = FinalizeSubmits();

          ClientGroupData.ClearVirtual();

            // The screen waits for a server ping only when an order was sent, so it closes at once
            // when the draft held no changes.
            if(reqWait)
            {
                yield return ClientManager.WaitForPing();
            }

            

        }

        void Ping(object sender, object owner)
        {
            // A ping clears the pending request only when its id matches pingData. Any other ping
            // is ignored.
            NOPing ping = sender as NOPing;
            if(pingData != null && ping != null && pingData.pingID == ping.pingID)
            {
                pingData = null;
            }
        }

        /// <summary>
        /// After we prepared comparators and cost computations
        /// </summary>
        void PrepareTransferButtons()
        {
            // Moves every unit of the right group to the left one in a single step by appending
            // its whole id list. This does not go through MoveEntity, so owner tags and socket
            // lists stay as they are.
            btTransferAllLeft.onClick.AddListener(delegate
            {
                ClientGroupData from = null;
                ClientGroupData to = null;

                from = localGroups.Find(o => o.GetID() == displayGroupB);
                to = localGroups.Find(o => o.GetID() == displayGroupA);
                // Either pane can be empty (-1), and then there is nothing to move into or out of.
                if (from == null || to == null)
                {
                    return;
                }


                entityReferences[to].AddRange(entityReferences[from]);
                entityReferences[from].Clear();

                UpdateScreen();
            });
            // Mirror of the handler above: moves everything from the left group to the right one.
            btTransferAllRight.onClick.AddListener(delegate
            {
                ClientGroupData from = null;
                ClientGroupData to = null;

                from = localGroups.Find(o => o.GetID() == displayGroupA);
                to = localGroups.Find(o => o.GetID() == displayGroupB);
                if (from == null || to == null)
                {
                    return;
                }


                entityReferences[to].AddRange(entityReferences[from]);
                entityReferences[from].Clear();

                UpdateScreen();
            });
            // Both food buttons open the balancing popup. The argument is true when food flows
            // from left to right, so this left-arrow button passes false.
            btTransferFoodLeft.onClick.AddListener(delegate
            {

                StartCoroutine(OpenFoodTransferPopup(false));
            });
            btTransferFoodRight.onClick.AddListener(delegate
            {
                StartCoroutine(OpenFoodTransferPopup(true));
            });
        }
        void Prepare()
        {
            // Entities carrying the building tag are never cloned into the tables. They are not
            // shown, cannot be moved, and are not part of the submitted transfers.
            Tag tagTransferForbidden = TAG.BUILDING;
            foreach (ClientGroupData cg in localGroups)
            {
                // Every local group gets both lists, even an empty one, so later dictionary
                // lookups by group find an entry.
                entityReferences[cg] = new List<int>();
                sourceEntityReferences[cg] = new List<int>();
                if (cg.Entities == null)
                {
                    continue;
                }
                // Works on a deep copy, so edits made on this screen, such as MoveEntity clearing
                // owners and sockets, change only the cloned entities and not the group's own
                // list.
                List<ClientEntity> l = ProtoBuf.Serializer.DeepClone<List<ClientEntity>>(cg.Entities);
                foreach (ClientEntity ce in l)
                {
                    if (ce.GetAttribute(tagTransferForbidden) > 0)
                    {
                        continue; //buildings are not moveable
                    }
                    entityAtlass[ce.Id] = ce;
                    if(ce is ClientEntityCharacter)
                    {
                        this.characterList.Add(ce as ClientEntityCharacter);
                    }
                    CreateFastCompare(ce);
                    // Expands a stack into one id per unit in both the draft and the snapshot: a
                    // stack of 3 food with id 12 yields 12, 12, 12.
                    for (int i = 0; i < ce.GetCount(); i++)
                    {

                        entityReferences[cg].Add(ce.Id);
                        sourceEntityReferences[cg].Add(ce.Id);
                    }
                }
            }
        }

        void CreateFastCompare(ClientEntity ce, bool checkEquip = true)
        {
            // Starts from the entity's own content hash.
            MHHash h = ce.Get_MHHash();
            if (ce is ClientEntityItem)
            {
                ClientEntityItem cei = ce as ClientEntityItem;
                // Equipped items get their owner's id added to the key. A sword worn by character
                // 40 and an identical loose sword therefore get different keys, and are shown and
                // moved as separate stacks.
                if (cei.Owner > 0)
                {
                    h += cei.Owner;
                }
            }

            // Overwrites any earlier key. MoveEntity relies on this to refresh an item after its
            // owner is cleared.
            fastCompare[ce] = h;
        }


        /// <summary>
        /// Takes diffrence between items in source and target and takes it from source and puts it in target+
        /// </summary>
        /// <param name="current"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        void TransferOfItems(ClientGroupData from, ClientGroupData to, MHDictList<MHHash, int> curent, MHDictList<MHHash, int> target)
        {
            // curent holds the destination's current units per stack key, and target holds the
            // amounts it should end with. tr1 collects what must leave the destination, and tr2
            // collects what must enter it.
            MHDictList<MHHash, int> tr1 = new MHDictList<MHHash, int>();
            MHDictList<MHHash, int> tr2 = new MHDictList<MHHash, int>();

            // Null inputs are treated as empty lists.
            var currentItems = curent != null && curent.list != null ? curent.list : new List<MHDictListField<MHHash, int>>();
            var targetItems = target != null && target.list != null ? target.list : new List<MHDictListField<MHHash, int>>();

            //first re-route source overage to the targeta
            foreach (MHDictListField<MHHash, int> field in currentItems)
            {
                int newValue = field.value;
                foreach (MHDictListField<MHHash, int> fieldTarget in targetItems)
                {
                    if (fieldTarget.key == field.key)
                    {
                        newValue -= fieldTarget.value;

                    }
                }
                // Positive means the destination holds more than wanted. A key missing from target
                // keeps its full count, so all of those units are sent back. Example: destination
                // has 5 bread and the target is 3, so 2 bread go into tr1.
                if (newValue > 0)
                {
                    tr1.Add(field.key, newValue);
                }
            }

            //then reroute overage in target in reverse
            foreach (MHDictListField<MHHash, int> field in targetItems)
            {

                int newValue = field.value;
                foreach (MHDictListField<MHHash, int> fieldTarget in currentItems)
                {
                    if (fieldTarget.key == field.key)
                    {
                        newValue -= fieldTarget.value;

                    }
                }
                // Positive means the destination is short. Example: target 4 fish, destination
                // holds 1, so 3 fish go into tr2.
                if (newValue > 0)
                {
                    tr2.Add(field.key, newValue);
                }
            }

            //finally load them into inventories here
                foreach (MHDictListField<MHHash, int> field in tr1.GetList(true))
                {
                    //foreach item based on required transfer
                    int currentAmount = field.value;
                    // Iterates over a copy because the live list is edited inside the loop.
                    List<int> current = new List<int>(entityReferences[to]);
                    for (int i = 0; i < current.Count; i++)
                    {
                        int ceID = current[i];

                        MHHash ce = fastCompare[entityAtlass[ceID]];
                        // Each match moves one unit from the destination back to the source,
                        // stopping once the surplus for this key is used up. If fewer matching
                        // units exist, the remainder is simply not moved.
                        if (ce == field.key)
                        {
                            currentAmount--;
                            entityReferences[to].Remove(ceID);
                            entityReferences[from].Add(ceID);
                            if (currentAmount == 0)
                            {
                                break;
                            }
                        }
                    }
                }
                foreach (MHDictListField<MHHash, int> field in tr2.GetList(true))
                {
                    //foreach item based on required transfer
                    int currentAmount = field.value;
                    // The same pass in the other direction: units are taken from the source list
                    // until the shortfall for the key is covered or the source has no more of
                    // them.
                    List<int> current = new List<int>(entityReferences[from]);
                    for (int i = 0; i < current.Count; i++)
                    {
                        int ceID = current[i];

                        MHHash ce = fastCompare[entityAtlass[ceID]];
                        if (ce == field.key)
                        {
                            currentAmount--;
                            entityReferences[from].Remove(ceID);
                            entityReferences[to].Add(ceID);
                            if (currentAmount == 0)
                            {
                                break;
                            }
                        }
                    }
                }
        }

        IEnumerator OpenFoodTransferPopup(bool toRight)
        {

            // Shows the popup. The rest of the method runs as a coroutine until stopPopup is set.
            foodTransfer.SetActive(true);
            ClientGroupData left = localGroups.Find(o => o.GetID() == displayGroupA);
            ClientGroupData right = localGroups.Find(o => o.GetID() == displayGroupB);


            // Only the arrow matching the flow direction is shown.
            GameObjectUtils.FindByName(this.gameObject, "ArrowLeft").SetActive(toRight == false);
            GameObjectUtils.FindByName(this.gameObject, "ArrowRight").SetActive(toRight == true);


            // from is the giving side and to is the receiving side. These are the live draft
            // lists, but the tallies below are taken once, when the popup opens.
            List<int> from = entityReferences[toRight ? left : right];
            List<int> to = entityReferences[toRight ? right : left];

            int characterCount = 0;
            int fromCharacterCount = 0;
            int fromFoodCount = 0;
            int toFoodCount = 0;
            int maxVariety = 0;
            MHDictList<MHHash, int> fromFoodOptions = new MHDictList<MHHash, int>();
            MHDictList<MHHash, int> toFoodOptions = new MHDictList<MHHash, int>();
            MHDictList<MHHash, int> totalFoodOptions = new MHDictList<MHHash, int>();
            // Tallies the receiving side. Its characters set how many mouths the days target
            // feeds, and its food per stack key goes into toFoodOptions and into the combined
            // totalFoodOptions.
            foreach (int entity in to)
            {
                if (entityAtlass[entity] is ClientEntityCharacter)
                {
                    characterCount++;
                    continue;
                }
                // Entities that are neither characters nor items are skipped.
                if (!(entityAtlass[entity] is ClientEntityItem))
                {
                    continue;
                }
                ClientEntityItem cei = entityAtlass[entity] as ClientEntityItem;
                if (!cei.IsFood())
                {
                    continue;
                }
                toFoodCount++;
                MHHash mh = fastCompare[cei];
                // maxVariety counts distinct food keys across both sides; on the receiving side
                // each new key adds one.
                if(!toFoodOptions.ContainsKey(mh))
                {
                    maxVariety++;
                }
                if (toFoodOptions.ContainsKey(mh))
                {
                    toFoodOptions[mh] ++;
                }
                else
                {
                    toFoodOptions.Add(mh, 1);
                }

                if (totalFoodOptions.ContainsKey(mh))
                {
                    totalFoodOptions[mh]++;
                }
                else
                {
                    totalFoodOptions.Add(mh, 1);
                }
            }
            // Same tally for the giving side, with its characters counted separately in
            // fromCharacterCount.
            foreach (int entity in from)
            {
                if (entityAtlass[entity] is ClientEntityCharacter)
                {
                    fromCharacterCount++;
                    continue;
                }
                if (!(entityAtlass[entity] is ClientEntityItem))
                {
                    continue;
                }
                ClientEntityItem cei = entityAtlass[entity] as ClientEntityItem;
                if (!cei.IsFood())
                {
                    continue;
                }
                fromFoodCount++;
                MHHash mh = fastCompare[cei];
                // A key adds to maxVariety only if neither side has counted it yet, so maxVariety
                // ends as the number of distinct food keys overall.
                if (!toFoodOptions.ContainsKey(mh) && !fromFoodOptions.ContainsKey(mh))
                {
                    maxVariety++;
                }
                if (fromFoodOptions.ContainsKey(mh))
                {
                    fromFoodOptions[mh]++;
                }
                else
                {
                    fromFoodOptions.Add(mh, 1);
                }

                if (totalFoodOptions.ContainsKey(mh))
                {
                    totalFoodOptions[mh] ++;
                }
                else
                {
                    totalFoodOptions.Add(mh, 1);
                }
            }
            int totalFoodCount = toFoodCount + fromFoodCount;

            //set "starting value" status
            //what it does is it kind of fills your target destination at calculate values as the destination is "empty"
            int targetVariety = Mathf.Min(10, totalFoodOptions.Count);
            // Starting values are up to 10 kinds, and days as if all food sat on the receiving
            // side, capped at 10. With 3 receiving characters and 20 food units in total this
            // gives min(10, 20/3) = 6 days. With no receiving characters, the total unit count is
            // used instead.
            int targetDays = Mathf.Min(10, characterCount > 0 ? totalFoodCount / characterCount : totalFoodCount);
            // The percent mode starts at half of every stack.
            int targetPercentage = 50;


            bool refresh = true;
            bool stopPopup = false;

            // Listeners are cleared first because each opening adds new closures over this call's
            // locals. Old closures would otherwise still fire on stale tallies.
            btCloseFoodTransfer.onClick.RemoveAllListeners();
            btTransferFoodDays.onClick.RemoveAllListeners();
            btTransferFoodPercent.onClick.RemoveAllListeners();
            btFoodVarietiesPlus.onClick.RemoveAllListeners();
            btFoodVarietiesMinus.onClick.RemoveAllListeners();
            btFoodDaysPlus.onClick.RemoveAllListeners();
            btFoodDaysMinus.onClick.RemoveAllListeners();
            btFoodPercentPlus.onClick.RemoveAllListeners();
            btFoodPercentMinus.onClick.RemoveAllListeners();


            // Closing only sets the flag. The loop below sees it on the next frame and hides the
            // popup.
            btCloseFoodTransfer.onClick.AddListener(delegate
            {
                stopPopup = true;
            });
            // Days mode: computes per stack key how much the receiving side should end with, so it
            // holds targetDays food per receiving character spread over targetVariety kinds. It
            // does nothing when the receiving side has no characters.
            btTransferFoodDays.onClick.AddListener(delegate
            {
                if (characterCount == 0)
                {
                    return;
                }
                MHDictList<MHHash, int> target = new MHDictList<MHHash, int>();
                int actual = 0;
                float ratio = (float)(characterCount / (characterCount + fromCharacterCount));

                // Sorting by count, largest first, makes the most plentiful kinds the first ones
                // picked.
                fromFoodOptions.SortByValue((a, b) => -a.CompareTo(b));
                toFoodOptions.SortByValue((a, b) => -a.CompareTo(b));
                totalFoodOptions.SortByValue((a, b) => -a.CompareTo(b));

                // Example: 4 days for 3 characters needs 12 units. With 5 kinds, baseAmount is
                // ceil(12 / 5) = 3.
                int targetAmount = targetDays * characterCount;

                //if there is not enough play on this
                int baseAmount = Mathf.CeilToInt((float)targetAmount / (float)targetVariety);

                if (baseAmount < 1)
                {
                    baseAmount = 1;
                }

                int totalamount = 0;
                // Takes the first targetVariety kinds, each capped at baseAmount or at the units
                // that exist of it. With sorted stacks of 8, 6, 5, 4, 2 and a base of 3, this
                // gives 3+3+3+3+2 = 14.
                for (int i = 0; i < totalFoodOptions.Count; i++)
                {
                    MHDictListField<MHHash, int> field = totalFoodOptions[i];

                    int value = Mathf.Min(field.value, baseAmount);
                    totalamount += value;
                    target.Add(field.key, value);
                    if (target.Count == targetVariety)
                    {
                        break;
                    }
                }

                // Too much: walking back from the last chosen kind, one unit is removed per kind
                // until the total matches, so 14 becomes 13 and then 12. Each kind loses at most
                // one unit here, and nothing is trimmed when baseAmount is 1.
                if (totalamount >= targetAmount)
                {
                    if (baseAmount > 1 && totalamount != targetAmount)
                    {

                        for (int i = target.Count - 1; i >= 0; i--)
                        {
                            MHDictListField<MHHash, int> field = target[i];

                            target[field.key]--;
                            totalamount--;

                            if (totalamount == targetAmount)
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {

                    //initially we use base amount (amount per food * target food days * target characters to amount of food) / variety
                    //then we try to increse this value by one everytime, while checking the swap condition each time
                    //increasing this value should increase size of target
                    int baseIncrese = 1;

                    // Too little: the per-kind cap rises by one on each pass, and every chosen
                    // kind is topped up to the new cap or to its stock. This stops when the total
                    // is reached or when a pass adds nothing because every chosen kind is
                    // exhausted.
                    while (totalamount < targetAmount)
                    {
                        bool chk = false;
                        for (int i = 0; i < totalFoodOptions.Count && i < targetVariety; i++)
                        {
                            MHDictListField<MHHash, int> field = totalFoodOptions[i];

                            int currentAmount = target[field.key];
                            int newValue = Mathf.Min(field.value, baseAmount + baseIncrese);
                            if (newValue > currentAmount)
                            {
                                chk = true;
                                totalamount += (newValue - currentAmount);
                                target.Add(field.key, newValue);
                            }
                        }
                        if (!chk)
                        {
                        //if we didn't make any progress on increses this means we cannot increse anymore
                        //which means we can break the loop
                        break;
                        }
                        baseIncrese++;
                    }
                }
                // The receiving side's current food per key and the computed target go to
                // TransferOfItems, which moves surplus back and shortfall in. The popup then
                // closes and the grids redraw.
                TransferOfItems(toRight ? left : right, toRight ? right : left, toFoodOptions, target);

                stopPopup = true;

                UpdateScreen();
            });
            // Percent mode: each kind of food across both sides is split so the receiving side
            // ends with round(total × percent). For example, 7 bread at 50% is 3.5, which rounds
            // to 4. Kinds that round to 0 are left out of the target, so TransferOfItems moves all
            // of them to the giving side.
            btTransferFoodPercent.onClick.AddListener(delegate
            {
                MHDictList<MHHash, int> target = new MHDictList<MHHash, int>();
                int totalamount = 0;

                float ratio = targetPercentage / 100.0f;

                for (int i = 0; i < totalFoodOptions.Count; i++)
                {
                    MHDictListField<MHHash, int> field = totalFoodOptions[i];

                    int value = Mathf.RoundToInt(field.value * ratio);
                    if (value > 0)
                    {
                        totalamount += value;
                        target.Add(field.key, value);
                    }
                }

                TransferOfItems(toRight ? left : right, toRight ? right : left, toFoodOptions, target);
                stopPopup = true;

                UpdateScreen();
            });
            // The plus and minus buttons only change a value and request a refresh. Clamping to
            // the valid range happens in the loop below.
            btFoodVarietiesPlus.onClick.AddListener(delegate
            {
                targetVariety++;
                refresh = true;
            });
            btFoodVarietiesMinus.onClick.AddListener(delegate
            {
                targetVariety--;
                refresh = true;
            });
            // Days step by 1 up to 10 and by 5 above it: 9 → 10 → 15 → 20.
            btFoodDaysPlus.onClick.AddListener(delegate
            {
                if(targetDays < 10)
                    targetDays++;
                else
                targetDays+=5;
                refresh = true;
            });
            // Going down mirrors this: 20 → 15 → 10. Any value from 11 to 15 snaps to 10, and 10
            // or less steps down by 1.
            btFoodDaysMinus.onClick.AddListener(delegate
            {
                if (targetDays <= 10)
                    targetDays--;
                else if (targetDays <= 15)
                    targetDays = 10;
                else
                    targetDays-=5;
                refresh = true;
            });
            btFoodPercentPlus.onClick.AddListener(delegate
            {
                targetPercentage+=10;
                refresh = true;
            });
            btFoodPercentMinus.onClick.AddListener(delegate
            {
                targetPercentage-=10;
                refresh = true;
            });

            // Polls once per frame. Values are clamped and the labels and button states redrawn
            // only after a button sets refresh, and once at the start.
            while (stopPopup == false)
            {
                if (refresh)
                {
                    // Prevents division by zero when the receiving side has no characters; days
                    // then count plain food units.
                    int valueCharacter = characterCount > 0 ? characterCount : 1;
                    // Days are capped by all food on both sides: 20 units for 3 characters allow
                    // at most 6 days.
                    int maxTargetDays = totalFoodCount / valueCharacter;
                    targetDays = Mathf.Clamp(targetDays, 1, maxTargetDays);

                    int min = 0;
                    int totalCal = 0;
                    // min is the fewest kinds, in current list order, whose combined units cover
                    // days × characters. With stacks 8, 6, 5 and a need of 12, two kinds suffice,
                    // so variety cannot drop below 2.
                    for (int i = 0; i < totalFoodOptions.Count; i++)
                    {
                        totalCal += totalFoodOptions[i].value;
                        min = i + 1;
                        if (totalCal >= (targetDays * valueCharacter))
                        {
                            break;
                        }
                    }
                    // Variety stays between that minimum and the number of distinct kinds.
                    targetVariety = Mathf.Clamp(targetVariety, min, maxVariety);
                    targetPercentage = Mathf.Clamp(targetPercentage, 0, 100);

                    // The days transfer needs receiving characters and positive days and variety.
                    // The percent transfer needs a positive percentage.
                    btTransferFoodDays.interactable = (characterCount > 0 && targetVariety > 0 && targetDays > 0);
                    btTransferFoodPercent.interactable = targetPercentage > 0;

                    varietiesText.text = targetVariety.ToString();
                    daysText.text = targetDays.ToString();
                    percentText.text = targetPercentage.ToString();

                    // Each step button is disabled at the edge of its range.
                    btFoodVarietiesPlus.interactable = targetVariety < maxVariety;
                    btFoodVarietiesMinus.interactable = targetVariety > min;
                    btFoodDaysPlus.interactable = targetDays < maxTargetDays;
                    btFoodDaysMinus.interactable = targetDays > 1;
                    btFoodPercentPlus.interactable = targetPercentage < 100;
                    btFoodPercentMinus.interactable = targetPercentage > 0;
                    refresh = false;
                }
                yield return null;
            }
            // Reached after a transfer or a close click: the popup is hidden and the coroutine
            // ends.
            foodTransfer.SetActive(false);
        }

        public override void UpdateState()
        {
            base.UpdateState();
            // A right mouse click leaves recycle mode by unchecking the toggle.
            if (Input.GetMouseButtonDown(1) && recycle.isOn)
            {
                recycle.isOn = false;
            }
        }
        /// <summary>
        /// Attempts to submit changes
        /// </summary>
        /// <returns>True if submission required a server request</returns>
        bool FinalizeSubmits()
        {
            //populate list of data to send
            List<Multitype<int, int, int>> transfers = new List<Multitype<int, int, int>>(); //int3: group ID, item ID, delta

            // For every group and every cloned entity, compares the units the group holds now with
            // the opening snapshot, and records gains only. For example, group 5 starting with 3
            // units of id 12 and ending with 5 yields (5, 12, 2); losses get no entries of their
            // own.
            foreach (ClientGroupData cg in localGroups)
            {
                foreach (KeyValuePair<int, ClientEntity> kvp in entityAtlass)
                {
                    int initialCount = sourceEntityReferences[cg].FindAll(o => o == kvp.Key).Count;
                    int afterTransfer = entityReferences[cg].FindAll(o => o == kvp.Key).Count;
                    if (initialCount < afterTransfer)
                    {
                        transfers.Add(new Multitype<int, int, int>(cg.GetID(), kvp.Value.Id, (afterTransfer - initialCount)));
                    }
                }
            }
            // An order goes out when anything was gained or recycled. A draft with no changes
            // sends nothing and returns false, so PreClose does not wait.
            if (transfers.Count > 0 || itemsRecycled.Count > 0)
            {
                NOCSTransferItemsBulk order = new NOCSTransferItemsBulk();
                order.transferData = transfers;
                order.dismantleData = itemsRecycled;

                order.pos = this.pos;
                // When one of the local groups is virtual, its current name, which may have been
                // set through the rename popup, is sent along.
                ClientGroupData temp = localGroups.Find(o => o.virtualGroup == true);
                if (temp != null)
                {
                    order.groupName = (string)temp.Get().Name;
                }

                PhotonManager.SendToServer(order);
                return true;
            }
            return false;
        }

        public bool MainGroupCleared()
        {
            // Reports whether the main group would be left without characters. It returns false if
            // the group is a settlement or still lists a character in the draft, and true
            // otherwise, including when the main group id is not above 0.
            int mainGroupId = NavBar.MainGroupID();
            if (mainGroupId > 0)
            {
                ClientGroupData mainGroup = ClientGroupData.GetFor(mainGroupId);
                if (mainGroup.Get().Settlement)
                    return false;

                if (entityReferences.ContainsKey(mainGroup) && entityReferences[mainGroup] != null && entityReferences[mainGroup].Count > 0)
                    foreach (int i in entityReferences[mainGroup])
                        if (entityAtlass[i] is ClientEntityCharacter)
                            return false;
            }

            return true;
        }


        protected override bool ButtonClick(Selectable s)
        {
            // Base handling wins: a true result means the click is already consumed.
            if (base.ButtonClick(s))
            {
                return true;
            }
            // A category toggle only triggers a redraw; FilterItems reads the toggles' state
            // itself.
            if (s == showEquipped || s == all || s == characters || s == equipment || s == resources || s == food)
            {
                OnFiltersChanged(null);
                return true;
            }
            // The recycle toggle switches the cursor. While it is on, ItemClick dismantles clicked
            // items instead of moving them.
            if (s == recycle)
            {
                if (recycle.isOn)
                {
                    CursorsLibrary.SetMode(CursorsLibrary.Mode.RecycleCursor);
                }
                else
                {
                    CursorsLibrary.SetMode(CursorsLibrary.Mode.Default);
                }
            }
            else
            if (s == btLeftGroupName)
            {
                // Renames the left group. A virtual group only changes its name locally, and that
                // name goes out with the bulk order on close. A real group sends an info update at
                // once, but only when the new name is non-empty and different from the current
                // one.
                ClientGroupData cg = localGroups.Find(o => o.GetID() == displayGroupA);
                PopupRename.OpenPopup((string)cg.Get().Name, delegate (object n)
                {
                    string newName = n as string;
                    if (cg.virtualGroup)
                    {
                        cg.Get().Name = new NetString(newName);
                        UpdateScreen();
                    }
                    else if (!string.IsNullOrEmpty(newName) && newName != (string)cg.Get().Name)
                    {
                        NOCSUpdateEntityInfo order = new NOCSUpdateEntityInfo();
                        order.entityID = cg.GetID();
                        order.nameChange = newName;
                        cg.Get().Name = new NetString(newName);
                        PhotonManager.SendToServer(order);
                        UpdateScreen();
                        //Dirty, could need a more sophisticated update
                        //Needed because if the group is a registered location, then minimarker will have new name after rename
                        if (cg.Get().Settlement)
                            WorldUIMarkerManager.Get().UpdateMarker(cg.Get());
                    }
                }, null, this);
            }
            else
            if (s == btRightGroupName)
            {
                // Same rename flow for the right group.
                ClientGroupData cg = localGroups.Find(o => o.GetID() == displayGroupB);
                PopupRename.OpenPopup((string)cg.Get().Name, delegate (object n)
                {
                    string newName = n as string;
                    if (cg.virtualGroup)
                    {
                        cg.Get().Name = new NetString(newName);
                        UpdateScreen();
                    }
                    else if (!string.IsNullOrEmpty(newName) && newName != (string)cg.Get().Name)
                    {
                        NOCSUpdateEntityInfo order = new NOCSUpdateEntityInfo();
                        order.entityID = cg.GetID();
                        order.nameChange = newName;
                        cg.Get().Name = new NetString(newName);
                        PhotonManager.SendToServer(order);
                        UpdateScreen();
                        //Dirty, could need a more sophisticated update
                        //Needed because if the group is a registered location, then minimarker will have new name after rename
                        if (cg.Get().Settlement)
                            WorldUIMarkerManager.Get().UpdateMarker(cg.Get());
                    }
                }, null, this);
            }


            // Buttons are also matched by object name. This switch is reached by every click not
            // consumed by the base class or the category toggles, and those clicks all return
            // false.
            switch (s.name)
            {
                case "ButtonClose":
                    NavBar.Close();
                    break;
                case "ButtonPrevGroup":
                    // The same button names exist on both panes; an ancestor named InventoryLeft
                    // tells which pane was clicked.
                    if (GameObjectUtils.FindByNameParent(s.gameObject, "InventoryLeft") != null)
                    {
                        PrevGroup(true);
                    }
                    else
                    {
                        PrevGroup(false);
                    }
                    break;
                case "ButtonNextGroup":
                    if (GameObjectUtils.FindByNameParent(s.gameObject, "InventoryLeft") != null)
                    {
                        NextGroup(true);
                    }
                    else
                    {
                        NextGroup(false);
                    }
                    break;
                // These steps change how many units the right group will hold. UpdateTransfer
                // clamps the value and redraws on its next frame.
                case "Button10Left":
                    {
                        transferValue -= 10;
                    }
                    break;
                case "Button1Left":
                    {
                        transferValue -= 1;
                    }
                    break;
                case "Button1Right":
                    {
                        transferValue += 1;
                    }
                    break;
                case "Button10Right":
                    {
                        transferValue += 10;
                    }
                    break;
                case "ButtonCancelTransfer":
                    {
                        CloseTransfer();
                    }
                    break;
                // Confirm only raises the flag; the transfer itself runs inside UpdateTransfer.
                case "ButtonConfirmTransfer":
                    {
                        acceptTransfer = true;
                    }
                    break;
            }
            return false;
        }

        void PrevGroup(bool left)
        {
            int thisGroup;
            int otherGroup;
            if (left)
            {
                thisGroup = displayGroupA;
                otherGroup = displayGroupB;
            }
            else
            {
                thisGroup = displayGroupB;
                otherGroup = displayGroupA;
            }

            // With fewer than three groups there is nothing to switch to, since the other pane
            // already shows the second group.
            if (localGroups.Count < 3)
            {
                return;
            }

            // A pane showing no group starts past the end of the list, so the step back lands on
            // the last group.
            int index = FindGroupListIndex(thisGroup);

            if (index < 0 && localGroups.Count > 0)
            {
                index = localGroups.Count;
            }

            index--;

            if (index < 0)
            {
                index = localGroups.Count - 1;
            }
            // Skips the group shown in the other pane, and wraps again if that goes below zero.
            // Example: with groups [A, B, C], left on A and right on C, the step from A wraps to
            // C, which is taken, so the left pane moves to B.
            if (localGroups[index].GetID() == otherGroup)
            {
                index--;
            }
            if (index < 0)
            {
                index = localGroups.Count - 1;
            }

            int retIndex = localGroups[index].GetID();
            if (left)
            {
                displayGroupA = retIndex;
            }
            else
            {
                displayGroupB = retIndex;
            }
            UpdateScreen();
        }

        void NextGroup(bool left)
        {
            int thisGroup;
            int otherGroup;
            if (left)
            {
                thisGroup = displayGroupA;
                otherGroup = displayGroupB;
            }
            else
            {
                thisGroup = displayGroupB;
                otherGroup = displayGroupA;
            }

            // Same three-group minimum as PrevGroup.
            if (localGroups.Count < 3)
            {
                return;
            }

            // FindGroupListIndex returns -1 for an empty pane, so the step forward lands on the
            // first group.
            int index = FindGroupListIndex(thisGroup);

            index++;

            if (index == localGroups.Count)
            {
                index = 0;
            }
            // Example: with groups [A, B, C], left on A and right on B, the step lands on B, which
            // is taken, so the left pane moves to C.
            if (localGroups[index].GetID() == otherGroup)
            {
                index++;
            }
            if (index == localGroups.Count)
            {
                index = 0;
            }

            int retIndex = localGroups[index].GetID();
            if (left)
            {
                displayGroupA = retIndex;
            }
            else
            {
                displayGroupB = retIndex;
            }
            UpdateScreen();
        }

        int FindGroupListIndex(int groupID)
        {
            // Negative ids mean an empty pane and are never searched for.
            if (groupID < 0)
            {
                return -1;
            }
            for (int i = 0; i < localGroups.Count; i++)
            {
                ClientGroupData cg = localGroups[i];
                if (cg.GetID() == groupID)
                {
                    return i;
                }
            }
            return -1;
        }


        void AddFiltersAndSorts()
        {
            // Option names are taken from the pack entries in order, so a selected index maps
            // straight back to the script FilterItems calls.
            filtersPack = DBHelpers.GetDBInstance<ScriptPack>(SCRIPT_PACK.INV_FILTERS);
            List<string> values = new List<string>();
            foreach (ScriptInfo field in filtersPack.script)
            {
                values.Add(field.nameString);
            }
            filters.SetOptions(values, true);
            filters.SelectOption(0, true);
            // Both drop-downs start on their first option and redraw the screen whenever the
            // choice changes.
            filters.onChange += OnFiltersChanged;

            sortingPack = DBHelpers.GetDBInstance<ScriptPack>(SCRIPT_PACK.INV_SORT);
            values = new List<string>();
            foreach (ScriptInfo field in sortingPack.script)
            {
                values.Add(field.nameString);
            }
            sorting.SetOptions(values, true);
            sorting.SelectOption(0, true);
            sorting.onChange += OnFiltersChanged;
        }
        void OnFiltersChanged(object obj)
        {
            UpdateScreen();
        }

        void UpdateScreen()
        {
            // This is only logged; both panes are still drawn.
            if (displayGroupA == displayGroupB)
            {
                Debug.LogError("[ERROR]Inventory: Both windows show the same group! iD: " + displayGroupA);
            }

            // Each pane's id must belong to a group in localGroups, because its name is read from
            // the found group directly.
            ClientGroupData temp = localGroups.Find(o => o.GetID() == displayGroupA);
            NetString name = temp.Get().Name;
            // Unnamed groups show the localized no-name text.
            if (NetType.IsNullOrEmpty(name))
            {
                leftGroupName.text = Localization.Get("UI_NONAME");
            }
            else
            {
                leftGroupName.text = name.ToString();
            }
            UpdateGrid(leftGroupGrid, displayGroupA);
            Supplies(leftGroupInfo, displayGroupA);

            temp = localGroups.Find(o => o.GetID() == displayGroupB);
            name = temp.Get().Name;
            if (NetType.IsNullOrEmpty(name))
            {
                rightGroupName.text = Localization.Get("UI_NONAME");
            }
            else
            {
                rightGroupName.text = name.ToString();
            }
            UpdateGrid(rightGroupGrid, displayGroupB);
            Supplies(rightGroupInfo, displayGroupB);

            //update transfer foods
            ClientGroupData left = localGroups.Find(o => o.GetID() == displayGroupA);
            ClientGroupData right = localGroups.Find(o => o.GetID() == displayGroupB);

            // Each transfer-all button is enabled when the pane it pulls from holds any units; the
            // left arrow pulls from the right pane.
            btTransferAllLeft.interactable = entityReferences[right].Count > 0;
            btTransferAllRight.interactable = entityReferences[left].Count > 0;
            bool leftToRightFood = false;
            bool rightToLeftFood = false;
            //check only food
            foreach (int entity in entityReferences[left])
            {
                // The scan stops at the first food found. Characters are skipped, and every other
                // entity is read as an item.
                if (leftToRightFood)
                {
                    break;
                }
                if (entityAtlass[entity] is ClientEntityCharacter)
                {
                    continue;
                }
                ClientEntityItem cei = entityAtlass[entity] as ClientEntityItem;
                if (cei.IsFood())
                {
                    leftToRightFood = true;
                }
            }
            foreach (int entity in entityReferences[right])
            {
                if (rightToLeftFood)
                {
                    break;
                }
                if (entityAtlass[entity] is ClientEntityCharacter)
                {
                    continue;
                }
                ClientEntityItem cei = entityAtlass[entity] as ClientEntityItem;
                if (cei.IsFood())
                {
                    rightToLeftFood = true;
                }
            }
            // A food button is enabled only when the side it takes from holds food.
            btTransferFoodLeft.interactable = rightToLeftFood;
            btTransferFoodRight.interactable = leftToRightFood;
        }

        void UpdateScreen(int selectionA, int selectionB)
        {
            // -2 asks for the right pane to be picked automatically. It becomes -1 when there is
            // only one group; otherwise it is the first other group with entities, or failing
            // that, the group after selectionA in list order, wrapping at the end.
            if (selectionB == -2) //There should be a smarter, safer way of doing this, but it works?
            {
                if (localGroups.Count < 2)
                {
                    selectionB = -1;
                }
                else
                {
                    int i = localGroups.FindIndex(o => o.GetID() == selectionA);
                    ClientGroupData temp = localGroups.Find(o => o.Entities != null && o.Entities.Count > 0 && o.GetID() != selectionA);
                    if (temp != null)
                    {

                        selectionB = temp.GetID();
                    }
                    else
                    {
                        // If selectionA is not in the list, i is -1 and the first group is chosen.
                        selectionB = localGroups[(i + 1) % (localGroups.Count)].GetID();
                    }
                }
            }
            displayGroupA = selectionA;
            displayGroupB = selectionB;
            UpdateScreen();
        }

        void UpdateGrid(GridItemManager grid, int groupIndex)
        {
            // An empty pane draws an empty grid.
            if (groupIndex == -1)
            {
                List<ClientEntity> l3 = new List<ClientEntity>();
                grid.UpdateGrid(l3);
            }
            else
            {
                ClientGroupData cg = localGroups.Find(o => o.GetID() == groupIndex);

                if (cg == null)
                {
                    Debug.LogError("[ERROR]Cannot find group with index " + groupIndex);
                }
                else
                {
                    // One representative entity per stack key, plus that key's unit count. The
                    // grid shows one tile per representative, and ItemDisplay reads its count.
                    Dictionary<MHHash, ClientEntity> inSortComparison = new Dictionary<MHHash, ClientEntity>();
                    Dictionary<ClientEntity, int> inSortCounter = new Dictionary<ClientEntity, int>();

                    if (entityReferences.ContainsKey(cg))
                    {

                    int buffCEid = -1;
                    MHHash buffH = new MHHash();

                    foreach (int ceID in entityReferences[cg])
                    {
                        MHHash h;

                        // A repeat of the same id as the previous entry reuses its key instead of
                        // looking it up again.
                        if(buffCEid == ceID)
                        {
                            h = buffH;
                        }
                        else
                        {
                            h = fastCompare[entityAtlass[ceID]];
                            buffH = h;
                            buffCEid = ceID;
                        }

                        // Different entities with equal keys merge. For example, ids 7, 7, 9 where
                        // 7 and 9 share a key give one tile for entity 7 with a count of 3.
                        if (inSortComparison.ContainsKey(h))
                        {
                            inSortCounter[inSortComparison[h]]++;
                        }
                        else
                        {
                            inSortComparison[h] = entityAtlass[ceID];
                            inSortCounter[entityAtlass[ceID]] = 1;
                        }
                        }
                    }

                    // Filtering and sorting work on the representatives only; the counts are
                    // unaffected.
                    List<ClientEntity> l3 = FilterItems(new List<ClientEntity>(inSortComparison.Values));

                    if (inSortComparison == null)
                    {
                        grid.UpdateGrid(new List<ClientEntity>());
                    }
                    else
                    {

                        // The character list is passed so ItemDisplay can show the names of item
                        // owners.
                        grid.UpdateGrid(l3, new Multitype<object, object>(characterList, inSortCounter));
                    }
                }
            }
        }

        List<ClientEntity> FilterItems(List<ClientEntity> entities)
        {
            if (entities == null)
            {
                return entities;
            }


            // One category filter is applied, chosen by the first toggle found on in this order.
            // With none on, the list passes unchanged to the next stage.
            if (all.isOn)
            {
                entities = Globals.CallFunction("UIF_NoFilter", entities) as List<ClientEntity>;
            }
            else if (characters.isOn)
            {
                entities = Globals.CallFunction("UIF_CharactersFilter", entities) as List<ClientEntity>;
            }
            else if (equipment.isOn)
            {
                entities = Globals.CallFunction("UIF_EquipmentFilter", entities) as List<ClientEntity>;
            }
            else if (resources.isOn)
            {
                entities = Globals.CallFunction("UIF_ResourcesFilter", entities) as List<ClientEntity>;
            }
            else if (food.isOn)
            {
                entities = Globals.CallFunction("UIF_FoodFilter", entities) as List<ClientEntity>;
            }

            // Equipped items are removed unless showEquipped is checked.
            if (entities != null && !showEquipped.isOn)
            {
                entities = Globals.CallFunction("UIF_ForbidEquippedFilter", entities) as List<ClientEntity>;
            }

            // The drop-down filter and then the sort each run the script named by the selected
            // pack entry. A null result from any stage skips the remaining stages and is returned
            // as is.
            if (entities != null)
            {
                int index = filters.GetSelectionNR();
                ScriptInfo filter = filtersPack.script[index];
                entities = Globals.CallFunction(filter.script, entities) as List<ClientEntity>;
            }

            if (entities != null)
            {
                int index = sorting.GetSelectionNR();
                ScriptInfo filter = sortingPack.script[index];
                entities = Globals.CallFunction(filter.script, entities) as List<ClientEntity>;
            }

            return entities;
        }

        void DropEvent(object dataA, object dataB)
        {
            //sender, recpiebt
            Multitype<ClientEntity, object> from = dataA as Multitype<ClientEntity, object>;
            Multitype<object, object> to = dataB as Multitype<object, object>;
            // from.t0 is the dragged entity and from.t1 its grid; to.t1 is the grid it was dropped
            // on. A drop that doesn't resolve to two local groups is ignored.
            if (to == null)
            {
                return;
            }

            ClientGroupData groupFrom = null;
            ClientGroupData groupTo = null;

            if (from.t1 is GridItemManager)
            {
                groupFrom = localGroups.Find(o => o.GetID() == GetGroupIDFromGrid(from.t1 as GridItemManager));
            }
            if (to.t1 is GridItemManager)
            {
                groupTo = localGroups.Find(o => o.GetID() == GetGroupIDFromGrid(to.t1 as GridItemManager));
            }
            if (groupFrom == null || groupTo == null)
            {
                return;
            }

            MHHash itemID = fastCompare[from.t0];

            int countFrom = GetCount(groupFrom, from.t0.Id);
            int countTo = GetCount(groupTo, from.t0.Id);

            // When exactly one unit of this stack exists across both groups, it moves at once
            // through MoveEntity, so a character takes its socketed items and an equipped item
            // loses its owner. Any larger total opens the quantity panel.
            if (countFrom + countTo == 1)
            {
                MoveEntity(groupFrom, groupTo, from.t0);
                UpdateScreen();
            }
            else
            {
                // The panel needs to know which side the drag started on to preset its slider.
                bool fromLeft = (groupFrom.GetID() == displayGroupA);
                OpenItemTransfer(fromLeft, itemID);
            }
        }

        /// <summary>
        /// Moves entity from local group A to local group B (without a single equipped item dandling on the edges
        /// </summary>
        /// <param name="entityIndexInGroupList"></param>
        /// <param name="fromLeft"></param>
        void MoveEntity(ClientGroupData groupFrom, ClientGroupData groupTo, ClientEntity ce)
        {
            // List.Remove takes out only the first occurrence, so each call moves one unit.
            entityReferences[groupFrom].Remove(ce.Id);
            entityReferences[groupTo].Add(ce.Id);

            // A character takes along every item in its sockets that is still in the source group.
            if (ce is ClientEntityCharacter)
            {
                ClientEntityCharacter cc = ce as ClientEntityCharacter;
                if (!NetType.IsNullOrEmpty(cc.ItemsInSockets))
                {
                    foreach (int i in cc.ItemsInSockets.value)
                    {
                        if (entityReferences[groupFrom].Contains(i))
                        {
                            entityReferences[groupFrom].Remove(i);
                            entityReferences[groupTo].Add(i);
                        }
                    }
                }
            }
            else
            {
                //Participation in a transfer strips the owner tag
                ClientEntityItem cei = ce as ClientEntityItem;
                // For an owned item, its entry in the owner's socket list is set to 0, Owner is
                // reset, and its key is recomputed so it now stacks with loose copies. The owner
                // is looked up in entityAtlass, so the owner must have been cloned in Prepare.
                if (cei.Owner > 0)
                {
                    ClientEntityCharacter cc = entityAtlass[cei.Owner] as ClientEntityCharacter;
                    if (!NetType.IsNullOrEmpty(cc.ItemsInSockets))
                    {
                        for (int i = 0; i < cc.ItemsInSockets.value.Count; i++)
                        {
                            if (cc.ItemsInSockets.value[i] == cei.Id)
                            {
                                cc.ItemsInSockets.value[i] = 0;
                            }
                        }
                    }

                    cei.Owner = 0;
                    CreateFastCompare(cei);
                }
            }
        }

        void GroupUpdate(object dataA, object clientGroup)
        {
            // Reacts to a group notification only when local groups exist and the given group
            // stands at their position with the same owner.
            if (localGroups == null || localGroups.Count < 1)
            {
                return;
            }
            ClientGroupData group = clientGroup as ClientGroupData;
            if (localGroups[0].Get().Position != group.Get().Position)
            {
                return;
            }
            if (localGroups[0].Get().OwnerID != group.GetOwnerID())
            {
                return;
            }

            // An empty left pane takes the group first, then an empty right pane. If both panes
            // are filled, the screen is only redrawn.
            if (displayGroupA < 0) //newly created group, so -1, display instead of the...
            {
                displayGroupA = group.GetID();
            }
            else if (displayGroupB < 0)
            {
                displayGroupB = group.GetID();

            }

            UpdateScreen();
        }


        void ItemClick(object source, object data)
        {
            // data.t1 is the clicked entity and data.t2 the grid it sits in.
            Multitype<GameObject, object, object> item = data as Multitype<GameObject, object, object>;
            if (item == null)
            {
                return;
            }

            // In recycle mode, resources and food cannot be dismantled, and clicking them does
            // nothing.
            if (recycle.isOn && item.t1 is ClientEntityItem)
            {
                ClientEntityItem cei = item.t1 as ClientEntityItem;
                if (cei.IsResource() || cei.IsFood())
                {
                    return;
                }
                int groupId = GetGroupIDFromGrid(item.t2 as GridItemManager);
                ClientGroupData cg = localGroups.Find(o => o.GetID() == groupId);
                
                MHHash itemID = fastCompare[cei];

                // Counts units in the clicked group with the same stack key. If there are several,
                // the recycle popup asks how many and answers through RecycleConfirmed; a single
                // unit is recycled at once.
                List<int> allTheSameItem = entityReferences[cg].FindAll(o => fastCompare[entityAtlass[o]] == itemID);
                int count = allTheSameItem.Count;

                if (count > 1)
                {
                    PopupRecycle.OpenPopup(this, cg, cei, count, RecycleConfirmed);
                }
                else
                {
                    Recycle(cg, cei, count);
                }
            }
            else
            {
                if (item.t1 is ClientEntityItem || item.t1 is ClientEntityCharacter)
                {

                    // Outside recycle mode, a shift-click moves the whole stack to the other pane;
                    // clicking on the left grid sends it right.
                    if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                    {
                        MHHash itemID = fastCompare[item.t1 as ClientEntity];

                        MoveAllOfType(itemID, leftGroupGrid == item.t2 as GridItemManager);
                    }
                }
            }

            // Redraws after every click, including ones that changed nothing.
            UpdateScreen();
        }

        void RecycleConfirmed(object obj)
        {
            // The popup hands back the group, the item and the chosen count.
            Multitype<ClientGroupData, ClientEntityItem, int> work = obj as Multitype<ClientGroupData, ClientEntityItem, int>;
            Recycle(work.t0, work.t1, work.t2);
        }
        void Recycle(ClientGroupData group, ClientEntityItem ce, int dismantledCount)
        {
            // A count below 1 does nothing.
            if (dismantledCount < 1)
            {
                return;
            }

            MHHash itemID = fastCompare[ce];

            // Removes the units one at a time from the draft and tallies them per entity id in
            // itemsRecycled. For example, recycling id 20 twice, 2 units then 1, leaves a single
            // pair (20, 3).
            for (int i = 0; i < dismantledCount; i++)
            {
                int item = entityReferences[group].Find(o => fastCompare[entityAtlass[o]] == itemID);
                entityReferences[group].Remove(item);

                Multitype<int, int> itemSearch = itemsRecycled.Find(o => o.t0 == item);
                if (itemSearch == null)
                {
                    itemsRecycled.Add(new Multitype<int, int>(item, 1));
                }
                else
                {
                    (itemsRecycled.Find(o => o.t0 == item)).t1++;
                }
            }
            // One dismantle percentage is drawn per material for the whole action, not per
            // recycled item.
            int dqMat1 = NOGameDifficultySettings.DismantleTest();
            int dqMat2 = NOGameDifficultySettings.DismantleTest();
            DescriptionInfo di1 = DescriptionInfoUtils.GetDescriptionInfo(ce.Material1DescriptionInfoID);
            DescriptionInfo di2 = DescriptionInfoUtils.GetDescriptionInfo(ce.Material2DescriptionInfoID);

            CountedResource mat1 = null;
            CountedResource mat2 = null;

            // Each material is found by matching its description to a resource in the
            // resource-to-item table.
            foreach (KeyValuePair<Resource, ItemResource> kvp in ItemBase.resourceToItem)
            {
                if (kvp.Key.descriptionInfo == di1)
                {
                    mat1 = new CountedResource();
                    mat1.resourceName = kvp.Key;
                    // The yield is material count × percentage × items recycled / 100, rounded. A
                    // material count of 4, 50 percent and 3 items give 6 units.
                    mat1.resourceCount = Mathf.RoundToInt(((float)ce.Material1Count) * (float)(dqMat1) * (float)(dismantledCount) * 0.01f);
                }
                if (kvp.Key.descriptionInfo == di2)
                {
                    mat2 = new CountedResource();
                    mat2.resourceName = kvp.Key;
                    mat2.resourceCount = Mathf.RoundToInt(((float)ce.Material2Count) * (float)(dqMat2) * (float)(dismantledCount) * 0.01f);
                }
            }

            // A material that yields at least one unit becomes a new local item with a negated
            // library item id. It is registered in the tables and added to the group once per
            // unit, so it can be moved like any other stack before closing.
            if (mat1 != null && mat1.resourceCount > 0)
            {
                ItemResource material = ItemBase.GetItemForResource(mat1.resourceName);
                ClientEntityItem m1 = new ClientEntityItem(material, mat1.resourceCount, false, true);
                m1.LibraryItemID = -m1.LibraryItemID;

                entityAtlass[m1.Id] = m1;

                CreateFastCompare(m1);
                for (int i = 0; i < m1.Count; i++)
                {
                    entityReferences[group].Add(m1.Id);
                }

            }
            if (mat2 != null && mat2.resourceCount > 0)
            {
                ItemResource material = ItemBase.GetItemForResource(mat2.resourceName);
                ClientEntityItem m2 = new ClientEntityItem(material, mat2.resourceCount, false, true);
                m2.LibraryItemID = -m2.LibraryItemID;
                entityAtlass[m2.Id] = m2;

                CreateFastCompare(m2);
                for (int i = 0; i < m2.Count; i++)
                {
                    entityReferences[group].Add(m2.Id);
                }
            }
            UpdateScreen();

            // Shows both material results and closes any tooltip left over the removed tile.
            RecycleOutcomePopup.Show(gameObject, p_recyclePopup, new List<CountedResource> { mat1, mat2 });
            TopLayer.CloseTooltip(true, false);
        }
        void ItemRollOver(object source, object data)
        {
            Multitype<GameObject, object, object> item = data as Multitype<GameObject, object, object>;
            if (item == null)
            {
                return;
            }
            ClientEntity entity = item.t1 as ClientEntity;
            if (entity == null)
            {
                return;
            }

            // The group is taken from the entity's GroupOwner. Draft moves don't change that
            // field, so for a moved unit this is still the group it came from.
            ClientGroupData cg = localGroups.Find(o => o.GetID() == entity.GroupOwner);

            ClientEntityCharacter owner = null;
            if (item.t1 is ClientEntityItem)
            {
                ClientEntityItem cei = entity as ClientEntityItem;
                // For equipped items that are not resources, the owner is looked up in that
                // group's own entity list and passed to the tooltip.
                if (cg != null && cei.GetResource() == null && cei.Owner > 0)
                {
                    owner = cg.Entities.Find(o => o.Id == cei.Owner) as ClientEntityCharacter;
                }
            }

            TopLayer.ShowClientEntityInfo(entity, item.t0, owner, cg);
        }
        void ItemRollOut(object source, object data)
        {
            Multitype<GameObject, object, object> item = data as Multitype<GameObject, object, object>;
            if (item == null)
            {
                return;
            }

            TopLayer.CloseTooltip(true, false);
        }


        int GetGroupIDFromGrid(GridItemManager o)
        {
            // -2 marks an unknown grid. It matches no group id, so callers find no group.
            if (o == null)
            {
                Debug.LogError("[ERROR]no drop grid!");
                return -2;
            }
            if (o == leftGroupGrid)
            {
                return displayGroupA;
            }
            else
            if (o == rightGroupGrid)
            {
                return displayGroupB;
            }
            Debug.LogError("[ERROR]neither drop grid!");
            return -2;
        }

        void Supplies(GameObject go, int groupID)
        {
            // Fills a pane's info block. A pane with no group shows dashes and hides the winter
            // icon.
            ClientGroupData cg = localGroups.Find(o => o.GetID() == groupID);
            TextMeshProUGUI members = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(go, "Members", false);
            TextMeshProUGUI mp = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(go, "Mp", false);
            TextMeshProUGUI encumbrance = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(go, "Encumbrance", false);
            TextMeshProUGUI mentalHealth = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(go, "QoL", false);
            TextMeshProUGUI fuel = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(go, "Fuel", false);
            TextMeshProUGUI food = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(go, "Food", false);

            GameObject winterIcon = GameObjectUtils.FindByName(go, "WinterIcon", false);
            if (cg == null)
            {
                members.text = "-";
                mp.text = "-";
                encumbrance.text = "-";
                mentalHealth.text = "-";
                fuel.text = "-";
                food.text = "-";
                winterIcon.SetActive(false);
                return;
            }
            ClientGroupData cgf = ClientGroupData.GetFor(groupID);

            if (cgf == null)
            {
                return;
            }

            int countMembers = 0;
            FInt countWeight = FInt.ZERO;
            FInt countWeightCapacity = FInt.ZERO;
            int countFuel = 0;
            int countFood = 0;
            int lowestMp = -1;

            // All totals count units from the draft lists, so they include moves not yet sent.
            if (entityReferences.ContainsKey(cgf) && entityReferences[cgf] != null)
            {
                foreach (int i in entityReferences[cgf])
                {
                    ClientEntity ce = entityAtlass[i];
                    if (ce is ClientEntityCharacter)
                    {
                        ClientEntityCharacter cec = ce as ClientEntityCharacter;
                        countMembers++;
                        countWeightCapacity += cec.TotalGroupCarryLimit();
                        // lowestMp tracks the smallest MP among the characters. It stays -1 until
                        // the first one and is shown as 0 when there are none.
                        if (lowestMp == -1)
                            lowestMp = cec.Mp;
                        else
                            lowestMp = Mathf.Min(cec.Mp, lowestMp);
                    }
                    else
                    {
                        ClientEntityItem cei = ce as ClientEntityItem;
                        countWeight += cei.Weight;
                        // When the group has forbidden rules, only allowed fuel and food are
                        // counted.
                        if (cgf.forbidden != null)
                        {
                            if (cei.IsFuel() && cgf.forbidden.IsAllowedFuel(cei))
                            {
                                countFuel++;
                            }
                            if (cei.IsFood() && cgf.forbidden.IsAllowedFood(cei))
                            {
                                countFood++;
                            }
                        }
                        else
                        {
                            if (cei.IsFuel())
                            {
                                countFuel++;
                            }
                            if (cei.IsFood())
                            {
                                countFood++;
                            }
                        }
                    }
                }
            }
            lowestMp = Mathf.Max(0, lowestMp);
            members.text = countMembers.ToString();
            mp.text = lowestMp + "/" + cg.Get().MaxMP;
            encumbrance.text = countWeight + "/" + countWeightCapacity;
            // Food is shown per member by integer division, so 17 units for 5 members shows 3.
            // Without members, the raw count is shown.
            if(countMembers > 0)
            {
                food.text =(countFood /countMembers).ToString();
            }
            else
            {
                food.text = (countFood).ToString();
            }

            //Winter shortage checking!

            Tag season = GameplayUtils.CalculateSeasonClient();
            // In winter, with the seasons setting on, fuel is shown halved and rounded down (7
            // shows as 3), and the winter icon appears.
            if (season == TAG.WINTER && NOGameDifficultySettings.GetInt("UI_SEASONS") != 0)
            {
                winterIcon.SetActive(true);
                fuel.text = (Math.Floor(0.5 * countFuel)).ToString();
            }
            else
            {
                winterIcon.SetActive(false);
                fuel.text = countFuel.ToString();
            }

        }

        #region Item Transfer

        void OpenItemTransfer(bool fromLeft, MHHash itemID)
        {
            // Resets the value and stops any panel already running before starting a new one.
            transferValue = 0;
            CloseTransfer();
            transfer = StartCoroutine(UpdateTransfer(fromLeft, itemID));
        }
        void CloseTransfer()
        {
            // Stops the panel coroutine, clears a pending confirm and hides the panel.
            // MoveAllOfType also calls it, so a shift-click move closes an open panel.
            if (transfer != null)
            {
                StopCoroutine(transfer);
                transfer = null;
            }
            acceptTransfer = false;
            GameObjectUtils.FindByName(gameObject, "ResourcesTransfer").SetActive(false);
        }
        IEnumerator UpdateTransfer(bool fromLeft, MHHash itemID)
        {
            GameObjectUtils.FindByName(this.gameObject, "ResourcesTransfer").SetActive(true);

            ClientGroupData gLeft = localGroups.Find(o => o.GetID() == displayGroupA);
            ClientGroupData gRight = localGroups.Find(o => o.GetID() == displayGroupB);
            ClientEntityItem item = null;
            // Picks an entity with the wanted stack key as the sample for name and icon. If
            // several match, the last one found is used.
            foreach (KeyValuePair<ClientEntity, MHHash> kvp in fastCompare)
            {
                if (kvp.Value == itemID)
                {
                    item = kvp.Key as ClientEntityItem;
                }
            }
            // The counts are taken once, and the panel works with these totals until it closes.
            int countLeft = GetCount(gLeft, itemID);
            int countRight = GetCount(gRight, itemID);
            GameObject go = GameObjectUtils.FindByName(this.gameObject, "ResourcesTransfer");
            string localizedName = Localization.Get(item.GetName());
            // The localized item name is stored as dynamic data under a fixed key.
            Globals.SetDynamicData<string>("LocalizedTransferredItemName", localizedName);
            string header = Localization.Get("UI_TRANSFER");
            GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(go, "TransferItemHeading").text = header;
            GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(go, "LeftGroupName").text = gLeft.Get().Name.ToString();
            GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(go, "RightGroupName").text = gRight.Get().Name.ToString();
            GameObjectUtils.FindByNameGetComponent<RawImage>(go, "ItemLeft").texture = item.GetIcon();
            GameObjectUtils.FindByNameGetComponent<RawImage>(go, "ItemRight").texture = item.GetIcon();

            TMP_InputField tLeft = GameObjectUtils.FindByNameGetComponent<TMP_InputField>(go, "InputAmountLeft");
            TMP_InputField tRight = GameObjectUtils.FindByNameGetComponent<TMP_InputField>(go, "InputAmountRight");

            TextMeshProUGUI transferCount = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(go, "TransferAmount");

            Slider slider = GameObjectUtils.FindByNameGetComponent<Slider>(go, "SliderTransferAmount");

            //Stop all events from overlapping while we are transferring
            tLeft.onEndEdit.RemoveAllListeners();
            tRight.onEndEdit.RemoveAllListeners();
            slider.onValueChanged.RemoveAllListeners();


            // max is the number of units of this stack in both groups; the panel splits them
            // between the two sides.
            int max = countLeft + countRight;
            // Typing in the left box sets how many stay left, and the right side gets the rest:
            // typing 4 with a total of 10 makes transferValue 6. Unparsable text is logged and
            // ignored.
            tLeft.onEndEdit.AddListener(delegate (string s)
            {
                try
                {
                    int val = Convert.ToInt32(s);
                    transferValue = max - Mathf.Clamp(val, 0, max);
                }
                catch (Exception e)
                {
                    Debug.Log(e);
                }
            });
            // The right box sets transferValue directly, clamped to 0..max.
            tRight.onEndEdit.AddListener(delegate (string s)
            {
                try
                {
                    int val = Convert.ToInt32(s);
                    transferValue = Mathf.Clamp(val, 0, max);
                }
                catch (Exception e)
                {
                    Debug.Log(e);
                }
            });
            slider.minValue = 0;
            slider.maxValue = max;
            slider.wholeNumbers = true;
            // A drag from the left proposes moving everything to the right; otherwise everything
            // starts on the left.
            slider.value = fromLeft ? max : 0;
            transferValue = fromLeft ? max : 0;
            slider.onValueChanged.AddListener(delegate (float v)
            {
                transferValue = Mathf.RoundToInt(v);
            });

            //Should be -1, but if transferValue was not left to default, then waah ;p
            int prevTransfer = int.MaxValue;
            // prevTransfer starts at int.MaxValue, so the first frame always redraws.
            while (true)
            {
                // Redraws only when transferValue changed since the last frame.
                if (prevTransfer != transferValue)
                {

                    transferValue = Mathf.Clamp(transferValue, 0, max);

                    tLeft.text = (max - transferValue).ToString();
                    tRight.text = (transferValue).ToString();
                    // direction is the change for the right group. With 7 left and 3 right, a
                    // value of 6 gives 3 and shows "3 =>", while a value of 1 gives -2 and shows
                    // "<= 2".
                    int direction = transferValue - countRight;
                    string txtTransfer = Mathf.Abs(direction).ToString();
                    if (direction < 0)
                    {
                        transferCount.text = "<= " + txtTransfer;
                    }
                    else if (direction > 0)
                    {
                        transferCount.text = txtTransfer + " =>";
                    }
                    else
                    {
                        transferCount.text = "= " + txtTransfer + " =";
                    }

                    prevTransfer = transferValue;
                    // Setting the slider calls its listener, which writes back the same rounded
                    // value.
                    slider.value = transferValue;

                }
                if (acceptTransfer)
                {
                    // On confirm, the difference for the right group decides direction and count;
                    // a difference of zero moves nothing.
                    int direction = transferValue - countRight;
                    int transfer = Mathf.Abs(direction);
                    ClientGroupData from = null;
                    ClientGroupData to = null;
                    if (direction > 0)
                    {
                        from = gLeft;
                        to = gRight;
                    }
                    else if (direction < 0)
                    {
                        from = gRight;
                        to = gLeft;
                    }
                    if (transfer > 0)
                    {
                        MHHash hash = fastCompare[item];
                        List<int> source = entityReferences[from];
                        List<int> target = entityReferences[to];

                        int buffCEid = -1;
                        MHHash buffH = new MHHash();

                        // Walks the giving list from the end, so RemoveAt does not shift entries
                        // not yet visited, and moves matching units one by one until the count is
                        // met.
                        for (int i = source.Count - 1; i >= 0 && transfer > 0; i--)
                        {
                            MHHash h;

                            if (buffCEid != source[i])
                            {
                                buffCEid = source[i];

                                ClientEntity entity = entityAtlass[buffCEid];

                                h = fastCompare[entity];
                                buffH = h;
                            }
                            else
                            {
                                h = buffH;
                            }

                            if (h == hash)
                            {
                                source.RemoveAt(i);
                                target.Add(buffCEid);
                                transfer--;
                            }
                        }
                    }
                    // CloseTransfer stops this coroutine, but the current pass still finishes, so
                    // the screen is redrawn before it ends.
                    CloseTransfer();
                    UpdateScreen();
                }
                yield return null;
            }
        }

        void MoveAllOfType(MHHash itemID, bool toRight)
        {
            ClientGroupData gLeft = localGroups.Find(o => o.GetID() == displayGroupA);
            ClientGroupData gRight = localGroups.Find(o => o.GetID() == displayGroupB);
            int countLeft = GetCount(gLeft, itemID);
            int countRight = GetCount(gRight, itemID);
            int direction = transferValue - countRight;
            // move is the whole stack on the giving side.
            int move = toRight ? countLeft : countRight;
            ClientGroupData from = null;
            ClientGroupData to = null;
            if (toRight)
            {
                from = gLeft;
                to = gRight;
            }
            else
            {
                from = gRight;
                to = gLeft;
            }
            if (move > 0)
            {
                List<int> source = entityReferences[from];
                List<int> target = entityReferences[to];

                // Several units are moved by index from the end of the list without MoveEntity, so
                // owner tags and socket lists stay as they are.
                if (move > 1)
                {
                    //Buffer employed for faster multistack transfer 
                    int buffCEid = -1;
                    MHHash buffH = new MHHash();

                    for (int i = source.Count - 1; i >= 0 && move > 0; i--)
                    {

                        MHHash h;

                        if (buffCEid != source[i])
                        {
                            buffCEid = source[i];
                            ClientEntity entity = entityAtlass[buffCEid];

                            h = fastCompare[entity];
                            buffH = h;
                        }
                        else
                        {
                            h = buffH;
                        }

                        if (h == itemID)
                        {
                            source.RemoveAt(i);
                            target.Add(buffCEid);
                            move--;
                        }
                    }
                }
                else
                {
                    // A single unit goes through MoveEntity, so an equipped item loses its owner
                    // and a character takes its socketed items.
                    for (int i = 0; i < source.Count; i++)
                    {
                        //Slow old version
                        MHHash h_;
                        ClientEntity entity = entityAtlass[source[i]];
                        h_ = fastCompare[entity];
                        if (h_ == itemID)
                        {
                            MoveEntity(from, to, entity);
                        }
                    }
                }
            }
            CloseTransfer();

            UpdateScreen();
        }

        int GetCount(ClientGroupData cg, int ceID)
        {
            if (!entityReferences.ContainsKey(cg))
            {
                return 0;
            }
            // Counts units of the entity's whole stack key, not only units with this id.
            ClientEntity ce = entityAtlass[ceID];
            
            MHHash h = fastCompare[ce];

            return GetCount(cg, h);
        }

        int GetCount(ClientGroupData cg, MHHash h)
        {
            if (!entityReferences.ContainsKey(cg))
            {
                return 0;
            }

            int buffCEid = -1;
            MHHash buffH = new MHHash();

            int count = 0;
            // Counts units in the group's draft list whose key equals h.
            foreach (int ceID in entityReferences[cg])
            {
                MHHash hSensitive;
                if (buffCEid == ceID)
                {
                    hSensitive = buffH;
                }
                else
                {
                    hSensitive = fastCompare[entityAtlass[ceID]];
                }

                if (hSensitive == h)
                {
                    count++;
                }
            }
            return count;
        }



        void TransferItem(int itemID, int count, int from, int to)
        {
            ClientGroupData gFrom = localGroups.Find(o => o.Get().GroupID == from);
            ClientGroupData gTo = localGroups.Find(o => o.Get().GroupID == to);

            if (gFrom == null)
            {
                Debug.LogError("[ERROR]no group to transfer from");
            }

            if (gTo == null)
            {

            }
        }

        #endregion

        #region Renderer
        /// <summary>
        /// mostly static render function for the grid of items on one side
        /// </summary>
        /// <param name="item"></param>
        /// <param name="source"></param>
        /// <param name="data"></param>
        static void ItemDisplay(GameObject item, object source, object data, int index)
        {
            // data is the pair built in UpdateGrid: the character list and the unit count per
            // representative entity.
            ClientEntity ce = source as ClientEntity;
            Multitype<object, object> d = data as Multitype<object, object>;
            List<ClientEntityCharacter> characterList = d.t0 as List<ClientEntityCharacter>;
            Dictionary<ClientEntity, int> itemCount = d.t1 as Dictionary<ClientEntity, int>;
            if (ce != null)
            {

                //Left owner tag. Only really shown in virtualGroup.
                GameObject owner = GameObjectUtils.FindByName(item, "Owner");

                //Shows item name when there is only one of the item in the item group. Overlayed by the Owner info, but only really shown in virtualgroup
                TextMeshProUGUI txtItemName = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "Name");

                //Backdrop for character name
                GameObject txtCharNameBg = GameObjectUtils.FindByName(item, "CharNameBg");
                //Name of the character
                TextMeshProUGUI txtCharName = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "CharName");

                //How many of the item in the group are in the single stack
                TextMeshProUGUI txtItemQuantity = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "Quantity");

                //Image of the item or character
                RawImage imgItem = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "ItemImage");

                //Shown only for 1-handed weapons. Image denoting that its a one handed item
                Image oneHanded = GameObjectUtils.FindByNameGetComponent<Image>(item, "1Handed");

                //Shown only for 2-handed weapons.Image denoting that its a two handed item
                Image twoHanded = GameObjectUtils.FindByNameGetComponent<Image>(item, "2Handed");

                //Icon is shown only for characters
                RawImage charClass = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "ClassIcon");

                //HP/MP bar
                GameObject hpbar = GameObjectUtils.FindByName(item, "HP");
                Image imgHp = GameObjectUtils.FindByNameGetComponent<Image>(hpbar, "Health");
                Image imgMp = GameObjectUtils.FindByNameGetComponent<Image>(hpbar, "Will");

                Image imgAp = GameObjectUtils.FindByNameGetComponent<Image>(hpbar, "Faith");
                //Overlay behing icon as icon is not always rectangle, used for food and fuel
                RawImage typeBG = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "TypeListItem");
                //Shown overlay for materials
                RawImage imgImproved = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "ImprovedIcon");
                //Shown overlay for materials
                RawImage imgWild = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "WildIcon");

                //Masterpiece overlay
                GameObject imgMasterpiece = GameObjectUtils.FindByName(item, "MasterworkIcon");

                //Trash overlay
                GameObject imgTrash = GameObjectUtils.FindByName(item, "TrashIcon");



                // Characters show portrait, class icon, name and three bars, with the item-only
                // widgets hidden.
                if (ce is ClientEntityCharacter)
                {
                    owner.gameObject.SetActive(false);

                    //Set shown properly only for ClientCharacters
                    txtItemQuantity.gameObject.SetActive(false);
                    oneHanded.gameObject.SetActive(false);
                    twoHanded.gameObject.SetActive(false);
                    charClass.gameObject.SetActive(true);
                    txtCharNameBg.gameObject.SetActive(true);
                    hpbar.gameObject.SetActive(true);
                    typeBG.gameObject.SetActive(false);
                    imgImproved.gameObject.SetActive(false);
                    imgWild.gameObject.SetActive(false);

                    if (imgMasterpiece != null)
                        imgMasterpiece.SetActive(false);
                    if (imgTrash != null)
                        imgTrash.SetActive(false);



                    //Set basic item data
                    imgItem.texture = ImageLibrary.GetTexture(TextureAtlasses.CharacterIcon, ce.GetGraphicName());
                    charClass.texture = ImageLibrary.GetTexture(TextureAtlasses.Classes, ce.GetDescriptionInfo().iconName);

                    txtCharName.text = ce.GetName();

                    int hp = ce.GetAttribute(TAG.HEALTH_PHYSICAL).ToInt();
                    int maxhp = ce.GetAttribute(TAG.MAX_HEALTH_PHYSICAL).ToInt();
                    int mp = ce.GetAttribute(TAG.HEALTH_MENTAL).ToInt();
                    int maxmp = ce.GetAttribute(TAG.MAX_HEALTH_MENTAL).ToInt();

                    int ap = ce.GetAttribute(TAG.HEALTH_SPIRIT).ToInt();
                    int maxap = ce.GetAttribute(TAG.MAX_HEALTH_SPIRIT).ToInt();

                    // Each bar fills to value over max, clamped to 0..1, and stays empty when max
                    // is 0; 30 of 40 health fills 0.75.
                    imgHp.fillAmount = maxhp == 0 ? 0 : Mathf.Clamp01((float)hp / (float)maxhp);
                    imgMp.fillAmount = maxmp == 0 ? 0 : Mathf.Clamp01((float)mp / (float)maxmp);

                    imgAp.fillAmount = maxap == 0 ? 0 : Mathf.Clamp01((float)ap / (float)maxap);
                }
                else
                {
                    // Items show icon, quantity, and quality and material overlays, with the
                    // character widgets hidden.
                    ClientEntityItem cei = ce as ClientEntityItem;

                    //Set shown properly only for ClientItems
                    txtItemQuantity.gameObject.SetActive(true);
                    txtCharNameBg.gameObject.SetActive(false);
                    charClass.gameObject.SetActive(false);
                    hpbar.gameObject.SetActive(false);

                    //Set basic item data
                    imgItem.texture = ImageLibrary.GetTexture(TextureAtlasses.Items, cei.GetGraphicName());
                    charClass.texture = null;
                    typeBG.gameObject.SetActive(true);

                    //Check masterpiece
                    if (imgMasterpiece != null)
                        imgMasterpiece.SetActive(cei.GetAttribute(TAG.MASTERPIECE_QUALITY) > 0);
                    if (imgTrash != null)
                        imgTrash.SetActive(cei.GetAttribute(TAG.TRASH_QUALITY) > 0);

                    //Check weapon handleness 
                    DBClass recipe = cei.GetRecipe();
                    // Hand icons come from the recipe's slots: one hand slot shows the one-handed
                    // icon, both hand slots the two-handed one. Items without an item recipe show
                    // neither.
                    if (recipe is ItemRecipe)
                    {
                        ItemRecipe r = recipe as ItemRecipe;
                        int hands = 0;
                        if (r.inventorySlot != null)
                        {
                            foreach (EInventorySlot i in r.inventorySlot)
                            {
                                if (i == EInventorySlot.LeftHand || i == EInventorySlot.RightHand)
                                {
                                    hands++;
                                }
                            }
                        }
                        oneHanded.gameObject.SetActive(hands == 1);
                        twoHanded.gameObject.SetActive(hands == 2);
                    }
                    else
                    {
                        oneHanded.gameObject.SetActive(false);
                        twoHanded.gameObject.SetActive(false);
                    }

                    //Check material type
                    Resource res = cei.GetResource();
                    // Improved and wild resources each get their own overlay; normal resources and
                    // non-resources show none.
                    if (res == null || res.resourceType == EResourceType.Normal)
                    {
                        imgImproved.gameObject.SetActive(false);
                        imgWild.gameObject.SetActive(false);
                    }
                    else
                    if (res.resourceType == EResourceType.Improved)
                    {
                        imgImproved.gameObject.SetActive(true);
                        imgWild.gameObject.SetActive(false);
                    }
                    else
                    if (res.resourceType == EResourceType.Wild)
                    {
                        imgImproved.gameObject.SetActive(false);
                        imgWild.gameObject.SetActive(true);
                    }


                    // Food takes precedence over fuel for the type backdrop, and items with
                    // neither hide it.
                    if (ce.GetAttribute(TAG.FOOD) > FInt.ZERO)
                    {
                        typeBG.texture = (AssetManager.GetTexture(TextureAtlasses.Tags, ((DBDef.Tag)DBDef.TAG.FOOD).descriptionInfo.iconName));
                    }
                    else
                    if (ce.GetAttribute(TAG.FUEL) > FInt.ZERO)
                    {
                        typeBG.texture = (AssetManager.GetTexture(TextureAtlasses.Tags, ((DBDef.Tag)DBDef.TAG.FUEL).descriptionInfo.iconName));
                    }
                    else
                    {
                        typeBG.gameObject.SetActive(false);
                    }

                    // Owned items show the owner's name in the Name text, and a single owned unit
                    // shows no quantity.
                    if (cei.Owner > 0)
                    {
                        if (characterList == null)
                        {
                            Debug.LogError("[ERROR]Missing character data which can be used eg to show item owners");
                            return;
                        }

                        owner.gameObject.SetActive(true);
                        ClientEntity ownerCharacter = characterList.Find(o => o.Id == cei.Owner);

                        if (ownerCharacter == null)
                        {
                            Debug.LogError("[ERROR]No character for the item");
                        }
                        else
                        {
                            txtItemName.text = ownerCharacter.GetName();
                        }

                        if (cei.Count == 1)
                        {
                            txtItemQuantity.text = string.Empty;
                        }
                        else
                        {
                            txtItemQuantity.text = "x" + itemCount[cei];
                        }
                    }
                    else
                    {
                        owner.gameObject.SetActive(false);
                        // The quantity is the stack's unit count from UpdateGrid, such as x5, not
                        // the entity's own Count.
                        txtItemQuantity.text = "x" + itemCount[cei];
                    }
                }
            }
        }
        #endregion

        #region Helper Functions

        int GetCharacterCount(int cgID)
        {
            ClientGroupData cg = localGroups.Find(o => o.GetID() == cgID);
            // Counts character entries in the group's draft list.
            return (entityReferences[cg].FindAll(o => entityAtlass[o] is ClientEntityCharacter)).Count;
        }

        int GetFoodCount(int cgID)
        {
            ClientGroupData cg = localGroups.Find(o => o.GetID() == cgID);

            // Counts food units the group is allowed to eat. The verdict for an id is kept while
            // the same id repeats, so a run of 5 identical ids is checked once and counted 5
            // times.
            int currentEquivalent = -1;
            bool currentLegit = false;
            int i = 0;
            foreach (int cer in entityReferences[cg])
            {
                if (currentEquivalent == cer)
                {
                    //skip!
                    if (currentLegit)
                    {
                        i++;
                    }
                    continue;
                }
                else
                {
                    //check currentLegit
                    currentEquivalent = cer;
                    currentLegit = false;
                    if (entityAtlass[cer] is ClientEntityItem && (entityAtlass[cer] as ClientEntityItem).IsFood())
                    {
                        // With no forbidden rules, every food unit counts.
                        if (NetType.IsNullOrEmpty(cg.forbidden) || cg.forbidden.IsAllowedFood(entityAtlass[cer]))
                        {
                            currentLegit = true;
                        }
                    }
                    //we take a special next step here
                    if (currentLegit)
                    {
                        i++;
                    }
                }
            }
            return i;
        }

        int GetFuelCount(int cgID)
        {
            ClientGroupData cg = localGroups.Find(o => o.GetID() == cgID);

            // Same scheme as GetFoodCount, applied to fuel the group is allowed to use.
            int currentEquivalent = -1;
            bool currentLegit = false;
            int i = 0;
            foreach (int cer in entityReferences[cg])
            {
                if (currentEquivalent == cer)
                {
                    //skip!
                    if (currentLegit)
                    {
                        i++;
                    }
                    continue;
                }
                else
                {
                    //check currentLegit
                    currentEquivalent = cer;
                    currentLegit = false;
                    if (entityAtlass[cer] is ClientEntityItem && (entityAtlass[cer] as ClientEntityItem).IsFuel())
                    {
                        if (NetType.IsNullOrEmpty(cg.forbidden) || cg.forbidden.IsAllowedFuel(entityAtlass[cer]))
                        {
                            currentLegit = true;
                        }
                    }
                    //we take a special next step here
                    if (currentLegit)
                    {
                        i++;
                    }
                }
            }
            return i;
        }

        #endregion
    }
}
