using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Thea2.Client
{
    /// <summary>
    /// Paged list or grid of pooled item objects. The owning screen hands over a list with
    /// UpdateGrid; the manager shows one page of it, one item object (slot) per entry, and lets a
    /// filler (CustomDynamicItem, or a DynamicItem mode set with SetMode) draw each entry. Slots
    /// are created once and refilled for whatever data lands on them, so fillers must clear old
    /// listeners themselves.
    /// <para>
    /// Slots come from itemPrefab, cloned under this transform. Without a prefab the children
    /// already placed under the grid are the slots, and the first child is cloned for more.
    /// </para>
    /// <para>
    /// Selection is by row on the current page: the slot whose root Toggle is on. Putting a
    /// ToggleGroup next to this component makes the rows exclusive; slots are added to it.
    /// </para>
    /// </summary>
    public class GridItemManager : MonoBehaviour
    {
        /// <summary>
        /// How many slots a page has.
        /// </summary>
        public enum PageSizeController
        {
            /// <summary>
            /// pageSize slots (at least the children already placed as slots); longer lists are
            /// paged.
            /// </summary>
            FixedPageSize,
            /// <summary>
            /// One page that grows with the list, so every entry is shown. Slots are added as
            /// needed and never removed.
            /// </summary>
            ScaleGridToFitAllItems,
        }

        /// <summary>
        /// Template for the slots. Null uses the children of the grid instead.
        /// </summary>
        public GameObject itemPrefab;
        /// <summary>
        /// Slots per page for FixedPageSize; 0 or less keeps just the children already present.
        /// </summary>
        public int pageSize = 10;
        public PageSizeController pageSizeController = PageSizeController.FixedPageSize;
        /// <summary>
        /// Optional paging buttons; the grid wires them itself.
        /// </summary>
        public Button nextPageButton;
        public Button prevPageButton;
        /// <summary>
        /// Optional label, written as "page/pages" (e.g. "2/5") whenever the grid is redrawn.
        /// </summary>
        public TextMeshProUGUI pageingInfo;

        /// <summary>
        /// Called with the selected row's Toggle, or null once no row is selected. A selected
        /// row that left the grid (a shorter list or page) is reported with its own Toggle, now
        /// off and hidden, so the grid has nothing selected while a listener that reads the row
        /// (Logbook's SelectStory) still finds what it showed. Only real changes are reported,
        /// so refilling a page with the same row on stays silent.
        /// </summary>
        public Callback onSelectionChange;
        /// <summary>
        /// Called with the new page index after the page was changed and redrawn.
        /// </summary>
        public Callback onPageChange;
        /// <summary>
        /// Manager given to the DragDropItem of each slot. Null makes the grid itself the
        /// manager, so drag and drop listeners can tell which grid an item came from.
        /// </summary>
        public object dragAndDropManager;

        GameObject[] instances;
        IList items;
        object commonExtraData;
        int page;

        CustomDynamicItemMethod customItem;
        DynamicItem.MODE mode;
        bool modeSet;
        SimpleCallback refresh;

        List<Type> itemComponents = new List<Type>();
        Toggle reportedSelection;
        Toggle lastTurnedOn;
        Dictionary<Toggle, UnityAction<bool>> toggleListeners = new Dictionary<Toggle, UnityAction<bool>>();
        bool suppressSelectionReport;
        bool startingSlots;

        /// <summary>
        /// Every slot of the grid, shown or not, in row order.
        /// </summary>
        public GameObject[] itemInstances
        {
            get
            {
                Initialize();
                return instances;
            }
        }

        void Start()
        {
            // The slots made here stay shown until they are first drawn or the frame ends, so
            // their own Start runs before a filler uses what it sets up.
            startingSlots = instances == null;
            Initialize();
            UpdatePagingInfo();
        }

        void LateUpdate()
        {
            EndSlotsStart();
        }

        /// <summary>
        /// The slots made at Start are hidden and join the grid's ToggleGroup, as PrepareSlot
        /// does with the others.
        /// </summary>
        void EndSlotsStart()
        {
            if (!startingSlots)
            {
                return;
            }
            startingSlots = false;
            foreach (GameObject go in instances)
            {
                go.SetActive(false);
                JoinGroup(go.GetComponent<Toggle>());
            }
        }

        // ---------------------------------------------------------------------------------
        // Fillers

        /// <summary>
        /// Entries are drawn by method, which gets the slot, the entry, the common extra data of
        /// UpdateGrid and the entry's index in the whole list. refresh is what the grid calls
        /// when it needs new data, e.g. on a page change; without it the last list is redrawn.
        /// </summary>
        public void CustomDynamicItem(CustomDynamicItemMethod method, SimpleCallback refresh = null)
        {
            customItem = method;
            modeSet = false;
            this.refresh = refresh;
        }

        /// <summary>
        /// Entries are drawn by DynamicItem.Fill in the given mode, with the common extra data as
        /// its data. refresh works as in CustomDynamicItem.
        /// </summary>
        public void SetMode(DynamicItem.MODE mode, SimpleCallback refresh = null)
        {
            this.mode = mode;
            modeSet = true;
            customItem = null;
            this.refresh = refresh;
        }

        /// <summary>
        /// Puts a component of type T on every slot, including slots made later. Each gets this
        /// grid as manager and its slot's entry as instanceData when the slot is filled.
        /// </summary>
        public void AddComponent<T>() where T : GridItemComponent
        {
            Initialize();
            if (!itemComponents.Contains(typeof(T)))
            {
                itemComponents.Add(typeof(T));
            }

            int offset = GetPageIndexOffset();
            for (int slot = 0; slot < instances.Length; slot++)
            {
                GameObject go = instances[slot];
                if (go.GetComponent(typeof(T)) == null)
                {
                    go.AddComponent(typeof(T));
                }
                // Rows already on screen get their data now instead of at the next refill.
                int index = offset + slot;
                if (go.activeSelf && items != null && index < items.Count)
                {
                    BindComponents(go, items[index]);
                }
            }
        }

        // ---------------------------------------------------------------------------------
        // Data

        /// <summary>
        /// Shows the current page of items; the page is pulled back when the list got shorter. A
        /// null list shows nothing.
        /// </summary>
        public void UpdateGrid(IList items, object commonExtraData = null)
        {
            this.items = items;
            this.commonExtraData = commonExtraData;
            Display();
        }

        public void UpdateGrid<T>(List<T> items, object commonExtraData = null)
        {
            UpdateGrid((IList)items, commonExtraData);
        }

        /// <summary>
        /// As UpdateGrid, then turns to the page holding selected and selects its row. A null
        /// selected keeps the row selected before, if its entry is still listed; a missing one
        /// clears the selection.
        /// </summary>
        public void UpdateGrid<T>(T selected, List<T> items, object commonExtraData = null)
        {
            // A call written as UpdateGrid(list, null) binds here with the list as selected
            // (the null fits List<List<...>> better than object); it is passed on as meant.
            if (items == null && selected is IList)
            {
                UpdateGrid((IList)selected, commonExtraData);
                return;
            }

            if (selected == null)
            {
                selected = GetSelectedObject<T>();
            }
            this.items = items;
            this.commonExtraData = commonExtraData;

            int index = (items != null && selected != null) ? items.IndexOf(selected) : -1;
            if (index >= 0)
            {
                page = index / GetPageSize();
            }
            Display();

            if (index >= 0)
            {
                SelectItem(index - GetPageIndexOffset());
            }
            else
            {
                Unselect();
            }
        }

        /// <summary>
        /// The extra data given with the last UpdateGrid.
        /// </summary>
        public object GetCommonExtraData()
        {
            return commonExtraData;
        }

        /// <summary>
        /// The entry shown by go or by an object inside it; null when go is not a filled slot.
        /// </summary>
        public object GetDataForGameObject(GameObject go)
        {
            int index = GetIndexGameObject(go);
            return index >= 0 ? items[index] : null;
        }

        /// <summary>
        /// Index in the whole list of the entry shown by go or by an object inside it, or -1.
        /// </summary>
        public int GetIndexGameObject(GameObject go)
        {
            int slot = SlotOf(go);
            if (slot < 0 || items == null || !instances[slot].activeSelf)
            {
                return -1;
            }
            int index = GetPageIndexOffset() + slot;
            return index < items.Count ? index : -1;
        }

        /// <summary>
        /// The slot showing data on the current page, or null.
        /// </summary>
        public GameObject GetGameObjectForData<T>(T data)
        {
            Initialize();
            if (items == null)
            {
                return null;
            }
            int offset = GetPageIndexOffset();
            for (int slot = 0; slot < instances.Length; slot++)
            {
                int index = offset + slot;
                if (index >= items.Count)
                {
                    break;
                }
                if (instances[slot].activeSelf && object.Equals(items[index], data))
                {
                    return instances[slot];
                }
            }
            return null;
        }

        // ---------------------------------------------------------------------------------
        // Selection

        /// <summary>
        /// The Toggle of the selected row, or null. If several rows are on (no ToggleGroup), the
        /// one turned on last wins.
        /// </summary>
        public Toggle Active()
        {
            Initialize();
            Toggle found = null;
            foreach (GameObject go in instances)
            {
                if (go == null || !go.activeSelf)
                {
                    continue;
                }
                Toggle t = go.GetComponent<Toggle>();
                if (t != null && t.isOn)
                {
                    if (t == lastTurnedOn)
                    {
                        return t;
                    }
                    if (found == null)
                    {
                        found = t;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// The entry of the selected row as T; default when nothing is selected or the entry is
        /// of another type.
        /// </summary>
        public T GetSelectedObject<T>()
        {
            Toggle t = Active();
            if (t == null)
            {
                return default(T);
            }
            object o = GetDataForGameObject(t.gameObject);
            return o is T ? (T)o : default(T);
        }

        /// <summary>
        /// The entry of the row that owns selectable, as T.
        /// </summary>
        public T GetObjectForSelectable<T>(Selectable selectable)
        {
            if (selectable == null)
            {
                return default(T);
            }
            object o = GetDataForGameObject(selectable.gameObject);
            return o is T ? (T)o : default(T);
        }

        /// <summary>
        /// Selects a row of the current page (0 is the first row on screen, not the first entry
        /// of the list). Rows that are hidden or have no Toggle are ignored.
        /// </summary>
        public void SelectItem(int row)
        {
            Initialize();
            if (row < 0 || row >= instances.Length || !instances[row].activeSelf)
            {
                return;
            }
            Toggle t = instances[row].GetComponent<Toggle>();
            if (t == null)
            {
                return;
            }

            suppressSelectionReport = true;
            try
            {
                t.isOn = true;
                lastTurnedOn = t;
                // A ToggleGroup turns the other rows off itself; without one the grid does.
                if (t.group == null)
                {
                    foreach (GameObject go in instances)
                    {
                        Toggle other = go.GetComponent<Toggle>();
                        if (other != null && other != t && other.isOn)
                        {
                            other.isOn = false;
                        }
                    }
                }
            }
            finally
            {
                suppressSelectionReport = false;
            }
            ReportSelection();
        }

        /// <summary>
        /// Turns every row off, also in a ToggleGroup that does not allow switching off.
        /// </summary>
        public void Unselect()
        {
            Initialize();
            suppressSelectionReport = true;
            try
            {
                foreach (GameObject go in instances)
                {
                    Toggle t = go.GetComponent<Toggle>();
                    if (t == null || !t.isOn)
                    {
                        continue;
                    }
                    if (t.group != null)
                    {
                        t.group.SetAllTogglesOff();
                    }
                    if (t.isOn)
                    {
                        t.isOn = false;
                    }
                }
            }
            finally
            {
                suppressSelectionReport = false;
            }
            ReportSelection();
        }

        /// <summary>
        /// True while the grid is active in the hierarchy.
        /// </summary>
        public bool IsActive()
        {
            return gameObject.activeInHierarchy;
        }

        // ---------------------------------------------------------------------------------
        // Paging

        /// <summary>
        /// Slots on one page; at least 1, so it is safe to divide by.
        /// </summary>
        public int GetPageSize()
        {
            Initialize();
            if (pageSizeController == PageSizeController.ScaleGridToFitAllItems)
            {
                return Mathf.Max(1, items != null ? items.Count : 0);
            }
            return Mathf.Max(1, instances.Length);
        }

        /// <summary>
        /// Index in the whole list of the first row on screen, e.g. 20 on the third page of 10.
        /// </summary>
        public int GetPageIndexOffset()
        {
            return page * GetPageSize();
        }

        /// <summary>
        /// Goes to the next page if the list reaches it, then redraws and reports the change.
        /// </summary>
        public void NextPage()
        {
            if (page + 1 < GetPageCount())
            {
                page++;
                PageChanged();
            }
        }

        public void PrevPage()
        {
            if (page > 0)
            {
                page--;
                PageChanged();
            }
        }

        /// <summary>
        /// Back to the first page; shown by the next UpdateGrid.
        /// </summary>
        public void ResetPage()
        {
            page = 0;
        }

        int GetPageCount()
        {
            int count = items != null ? items.Count : 0;
            int size = GetPageSize();
            return Mathf.Max(1, (count + size - 1) / size);
        }

        void PageChanged()
        {
            // The owner's refresh rebuilds the data (filters, sorting) and calls UpdateGrid;
            // without one the last list is drawn again on the new page.
            if (refresh != null)
            {
                refresh();
            }
            else
            {
                Display();
            }
            UpdatePagingInfo();

            if (onPageChange != null)
            {
                onPageChange(page);
            }
        }

        void UpdatePagingInfo()
        {
            int pages = GetPageCount();
            if (pageingInfo != null)
            {
                pageingInfo.text = (page + 1) + "/" + pages;
            }
            if (nextPageButton != null)
            {
                nextPageButton.interactable = page + 1 < pages;
            }
            if (prevPageButton != null)
            {
                prevPageButton.interactable = page > 0;
            }
        }

        // ---------------------------------------------------------------------------------
        // Slots

        void Initialize()
        {
            if (instances != null)
            {
                return;
            }

            List<GameObject> slots = new List<GameObject>();
            if (itemPrefab == null)
            {
                foreach (Transform child in transform)
                {
                    slots.Add(child.gameObject);
                }
            }
            instances = slots.ToArray();
            foreach (GameObject go in instances)
            {
                PrepareSlot(go);
            }

            if (pageSizeController == PageSizeController.FixedPageSize)
            {
                EnsureSlots(pageSize);
            }

            if (nextPageButton != null)
            {
                nextPageButton.onClick.AddListener(NextPage);
            }
            if (prevPageButton != null)
            {
                prevPageButton.onClick.AddListener(PrevPage);
            }
        }

        /// <summary>
        /// Clones the template until there are count slots.
        /// </summary>
        void EnsureSlots(int count)
        {
            if (instances.Length >= count)
            {
                return;
            }

            GameObject template = itemPrefab != null ? itemPrefab : (instances.Length > 0 ? instances[0] : null);
            if (template == null)
            {
                Debug.LogError("[ERROR]GridItemManager " + name + " has neither an item prefab nor a child to clone");
                return;
            }

            List<GameObject> slots = new List<GameObject>(instances);
            while (slots.Count < count)
            {
                GameObject go = Instantiate(template, transform);
                PrepareSlot(go);
                slots.Add(go);
            }
            instances = slots.ToArray();
        }

        /// <summary>
        /// A new slot starts hidden and off, joins the grid's ToggleGroup if it has none, gets
        /// the selection listener and the components asked for with AddComponent. One made at
        /// Start is hidden and joins the group only at EndSlotsStart.
        /// </summary>
        void PrepareSlot(GameObject go)
        {
            if (!startingSlots)
            {
                go.SetActive(false);
            }

            Toggle t = go.GetComponent<Toggle>();
            if (t != null)
            {
                if (t.isOn)
                {
                    t.isOn = false;
                }
                if (!startingSlots)
                {
                    JoinGroup(t);
                }
                AttachToggleListener(t);
            }

            foreach (Type type in itemComponents)
            {
                if (go.GetComponent(type) == null)
                {
                    go.AddComponent(type);
                }
            }
        }

        void JoinGroup(Toggle t)
        {
            ToggleGroup group = GetComponent<ToggleGroup>();
            if (t != null && t.group == null && group != null)
            {
                t.group = group;
            }
        }

        /// <summary>
        /// Exactly one copy of the slot's listener, also after a filler removed all listeners.
        /// </summary>
        void AttachToggleListener(Toggle t)
        {
            UnityAction<bool> listener;
            if (!toggleListeners.TryGetValue(t, out listener))
            {
                listener = isOn => OnItemToggleChanged(t, isOn);
                toggleListeners[t] = listener;
            }
            t.onValueChanged.RemoveListener(listener);
            t.onValueChanged.AddListener(listener);
        }

        void Display()
        {
            Initialize();
            EndSlotsStart();

            int count = items != null ? items.Count : 0;
            if (pageSizeController == PageSizeController.ScaleGridToFitAllItems)
            {
                EnsureSlots(count);
                page = 0;
            }

            int pages = GetPageCount();
            if (page >= pages)
            {
                page = pages - 1;
            }
            if (page < 0)
            {
                page = 0;
            }

            int size = GetPageSize();
            int offset = page * size;

            suppressSelectionReport = true;
            try
            {
                for (int slot = 0; slot < instances.Length; slot++)
                {
                    GameObject go = instances[slot];
                    int index = offset + slot;
                    if (slot < size && index < count)
                    {
                        go.SetActive(true);
                        FillSlot(go, items[index], index);
                    }
                    else
                    {
                        // Hidden first, so an exclusive ToggleGroup cannot keep the row on.
                        go.SetActive(false);
                        Toggle t = go.GetComponent<Toggle>();
                        if (t != null && t.isOn)
                        {
                            t.isOn = false;
                        }
                    }
                }
            }
            finally
            {
                suppressSelectionReport = false;
            }

            UpdatePagingInfo();
            ReportSelection();
        }

        /// <summary>
        /// Binds the entry to the slot's components, then lets the filler draw it.
        /// </summary>
        void FillSlot(GameObject go, object source, int index)
        {
            BindComponents(go, source);

            DragDropItem drag = go.GetComponent<DragDropItem>();
            if (drag != null)
            {
                drag.item = source;
                drag.manager = dragAndDropManager ?? this;
            }

            if (customItem != null)
            {
                customItem(go, source, commonExtraData, index);
            }
            else if (modeSet)
            {
                DynamicItem.Fill(go, source, mode, commonExtraData);
            }

            Toggle t = go.GetComponent<Toggle>();
            if (t != null)
            {
                AttachToggleListener(t);
            }
        }

        /// <summary>
        /// Sets manager and data on the GridItemComponents of the slot and its children, except
        /// those inside a grid nested in the slot, which that grid binds itself.
        /// </summary>
        void BindComponents(GameObject go, object source)
        {
            foreach (GridItemComponent gic in go.GetComponentsInChildren<GridItemComponent>(true))
            {
                if (InNestedGrid(gic.transform, go.transform))
                {
                    continue;
                }
                gic.manager = this;
                gic.instanceData = source;
                gic.additionalData = commonExtraData;
            }
        }

        static bool InNestedGrid(Transform t, Transform slotRoot)
        {
            while (t != null && t != slotRoot)
            {
                if (t.GetComponent<GridItemManager>() != null)
                {
                    return true;
                }
                t = t.parent;
            }
            return false;
        }

        /// <summary>
        /// Slot that is go or holds it, or -1.
        /// </summary>
        int SlotOf(GameObject go)
        {
            Initialize();
            if (go == null)
            {
                return -1;
            }
            Transform t = go.transform;
            while (t != null && t != transform)
            {
                for (int slot = 0; slot < instances.Length; slot++)
                {
                    if (instances[slot] == t.gameObject)
                    {
                        return slot;
                    }
                }
                t = t.parent;
            }
            return -1;
        }

        void OnItemToggleChanged(Toggle t, bool isOn)
        {
            if (isOn)
            {
                lastTurnedOn = t;
            }
            if (!suppressSelectionReport)
            {
                ReportSelection();
            }
        }

        void ReportSelection()
        {
            Toggle current = Active();
            if (current != reportedSelection)
            {
                Toggle report = current == null && reportedSelection != null
                    && !reportedSelection.gameObject.activeSelf ? reportedSelection : current;
                reportedSelection = current;
                if (onSelectionChange != null)
                {
                    onSelectionChange(report);
                }
                else if (refresh != null)
                {
                    // An owner that gave no selection listener learns of it through its refresh
                    // (MainMenu's profile list enables its buttons there).
                    refresh();
                }
            }
        }
    }
}
