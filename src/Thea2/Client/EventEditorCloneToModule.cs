/*
 * Shows a paged popup that lists either all modules from the module editor screen or the events of
 * its selected module, and passes the one the user picks to a confirm callback. OpenPopup opens
 * the screen and stores the callbacks and the type to list. OnStart then uses that type to fill
 * the grid. Each refresh maps the visible toggles to the objects they show, so Confirm can turn
 * the active toggle back into its module or event.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using PrinoVio;
using Thea2.Common;
using Map = System.Collections.Generic.Dictionary<string, object>;
using List = System.Collections.Generic.List<object>;

namespace Thea2.Client
{
    public class EventEditorCloneToModule : ScreenBase
    {
        public GridItemManager gridItemManager;
        /// <summary>
        /// Receives the chosen module or event on Confirm, while cancel below receives null on
        /// Cancel. Either may be null and is then skipped.
        /// </summary>
        Callback confirm;
        Callback cancel;
        /// <summary>
        /// Zero-based page index. The label prints it plus one, and PageIndexOffset turns it into
        /// the first list index shown.
        /// </summary>
        int curentPage;
        /// <summary>
        /// Page count from the last refresh. ButtonNext stops at maxPages - 1.
        /// </summary>
        int maxPages;
        TextMeshProUGUI pageingInfo;
        System.Type type;

        /// <summary>
        /// Maps each toggle filled in the latest refresh to the module or event it shows. It is
        /// cleared on every refresh, so only the current page's toggles resolve.
        /// </summary>
        Dictionary<Toggle, System.Object> toggleToModuleDictionary = new Dictionary<Toggle, System.Object>();


        /// <summary>
        /// Opens the popup on the popup layer and stores the callbacks on the new instance. The
        /// listed type defaults to modules when none is given, and any type other than AdvModule or
        /// AdvEvent leaves the grid unfilled.
        /// </summary>
        public static void OpenPopup(Callback confirm, Callback cancel = null, ScreenBase parent = null, Type type = null)
        {
            EventEditorCloneToModule instance = UIManager.Open<EventEditorCloneToModule>(UIManager.Layer.Popup, parent);
            instance.confirm = confirm;
            instance.cancel = cancel;

            if (type == null) type = typeof(AdvModule);
            instance.type = type;

        }

        public override void OnStart()
        {
            base.OnStart();
            pageingInfo = gameObject.FindByNameGetComponent<TextMeshProUGUI>("Page");
            // Confirm is enabled or disabled from the grid's selection changes, wired before the
            // first fill.
            gridItemManager.onSelectionChange = CallbackButtonInteractivity;
            UpdateScreen();
        }

        void UpdateScreen()
        {
            if (type == typeof(AdvModule))
                UpdateScreenForModules();
            else if (type == typeof(AdvEvent))
                UpdateScreenForEvents();
        }

        void UpdateScreenForModules()
        {
            AdvModule[] tempModules = UIManager.GetScreenByClass<global::Thea2.EventEditor.EventEditorModules>().GetModules();

            if (tempModules == null)
                curentPage = 0;

            // Steps back to the last page that still has items when the list has shrunk. Example:
            // page size 10, 25 modules and curentPage 5 give offset 50, then 40, 30 and 20; 20 is
            // not above 25, so page 2 shows modules 20 to 24.
            while (tempModules != null && PageIndexOffset() > tempModules.Length && PageIndexOffset() > 0)
            {
                curentPage--;
            }

            // With no list, every grid slot is hidden, and the page count and label keep their
            // previous values.
            if (tempModules == null)
            {
                for (int i = 0; i < gridItemManager.itemInstances.Length; i++)
                {
                    GameObject item = gridItemManager.itemInstances[i];
                    item.SetActive(false);
                }
                return;
            }

            toggleToModuleDictionary.Clear();

            int gridCounter = 0;
            // Fills slots in order from the page's first index until either the list or the grid's
            // slots run out.
            for (int i = PageIndexOffset(); i < tempModules.Length; i++)
            {
                if (gridItemManager.itemInstances.Length <= gridCounter)
                    break;

                GameObject item = gridItemManager.itemInstances[gridCounter];

                item.SetActive(true);

                DynamicItem.Fill(item, tempModules[i], DynamicItem.MODE.SimpleString);

                Toggle tg = item.GetComponent<Toggle>();
                toggleToModuleDictionary[tg] = tempModules[i];
                gridCounter++;
            }

            // Slots past the last filled one are hidden so items from a longer previous page don't
            // stay visible.
            for (int i = gridCounter; i < gridItemManager.itemInstances.Length; i++)
            {
                GameObject item = gridItemManager.itemInstances[i];
                item.SetActive(false);
            }



            maxPages = 0;
            if (tempModules != null)
            {
                // Ceiling division: 25 items with page size 10 give 2, and since 20 < 25 the count
                // becomes 3, shown as 3/3 on the last page.
                maxPages = tempModules.Length / gridItemManager.GetPageSize();
                if (maxPages * gridItemManager.GetPageSize() < tempModules.Length)
                    maxPages++;
            }

            pageingInfo.text = (curentPage + 1) + "/" + maxPages;
        }

        void UpdateScreenForEvents()
        {
            // Same paging as UpdateScreenForModules, but over the events of the module selected in
            // the module editor screen.
            AdvEvent[] tempModules = UIManager.GetScreenByClass<global::Thea2.EventEditor.EventEditorModules>().GetSelectedModule().events;

            if (tempModules == null)
                curentPage = 0;

            while (tempModules != null && PageIndexOffset() > tempModules.Length && PageIndexOffset() > 0)
            {
                curentPage--;
            }

            if (tempModules == null)
            {
                for (int i = 0; i < gridItemManager.itemInstances.Length; i++)
                {
                    GameObject item = gridItemManager.itemInstances[i];
                    item.SetActive(false);
                }
                return;
            }

            toggleToModuleDictionary.Clear();

            int gridCounter = 0;
            for (int i = PageIndexOffset(); i < tempModules.Length; i++)
            {
                if (gridItemManager.itemInstances.Length <= gridCounter)
                    break;

                GameObject item = gridItemManager.itemInstances[gridCounter];

                item.SetActive(true);

                DynamicItem.Fill(item, tempModules[i], DynamicItem.MODE.SimpleString);

                Toggle tg = item.GetComponent<Toggle>();
                toggleToModuleDictionary[tg] = tempModules[i];
                gridCounter++;
            }

            for (int i = gridCounter; i < gridItemManager.itemInstances.Length; i++)
            {
                GameObject item = gridItemManager.itemInstances[i];
                item.SetActive(false);
            }



            maxPages = 0;
            if (tempModules != null)
            {
                maxPages = tempModules.Length / gridItemManager.GetPageSize();
                if (maxPages * gridItemManager.GetPageSize() < tempModules.Length)
                    maxPages++;
            }

            pageingInfo.text = (curentPage + 1) + "/" + maxPages;
        }

        /// <summary>
        /// First list index on the current page, e.g. page 2 with page size 10 gives 20.
        /// </summary>
        public int PageIndexOffset()
        {
            return curentPage * gridItemManager.GetPageSize();
        }

        /// <summary>
        /// Confirm is enabled only while the grid reports a selected Toggle. Any other or null
        /// selection disables it.
        /// </summary>
        void CallbackButtonInteractivity(System.Object obj)
        {
            Toggle tg = obj as Toggle;
            if (tg != null)
                this.GetSelectable<Button>("ButtonConfirm").interactable = true;
            else
                this.GetSelectable<Button>("ButtonConfirm").interactable = false;
        }

        protected override bool ButtonClick(Selectable s)
        {
            // The base handler runs first. Its result is kept for Cancel and Confirm, while the
            // paging cases report true and unknown names report false.
            var ret = base.ButtonClick(s);
            switch (s.name)
            {
                case "ButtonCancel":
                    if (cancel != null)
                        cancel(null);

                    UIManager.Close(this);
                    break;
                case "ButtonConfirm":
                    // Confirm without an active toggle does nothing and leaves the popup open.
                    Toggle tg = gridItemManager.Active();
                    if (tg != null)
                    {
                        System.Object data = toggleToModuleDictionary[tg];
                        if (confirm != null)
                            confirm(data);

                        UIManager.Close(this);
                    }
                    break;
                case "ButtonPrev":
                    if (curentPage > 0)
                    {
                        curentPage--;
                        // The selection is cleared before the refill because the same toggles will
                        // then show other objects.
                        gridItemManager.Unselect();
                        UpdateScreen();
                    }
                    ret = true;
                    break;
                case "ButtonNext":
                    if (curentPage < maxPages - 1)
                    {
                        curentPage++;
                        gridItemManager.Unselect();
                        UpdateScreen();
                    }
                    ret = true;
                    break;

                default:
                    ret = false;
                    break;
            }
            return ret;
        }


    }
}
