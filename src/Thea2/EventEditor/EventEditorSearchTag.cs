/*
 * Popup for choosing one tag from the database. OpenPopup opens it and stores the confirm and
 * cancel callbacks. Start finds the search field and the two dropdowns by name and wires each of
 * them to ApplyFilters. ApplyFilters rebuilds the list from every tag: name search first, then the
 * script filter, then the script sort, and it resets paging and selection. The confirm button is
 * enabled only while a toggle is selected in the grid. On confirm the chosen tag is passed to the
 * confirm callback; on leave the cancel callback gets null.
 */
using DBDef;
using System.Collections.Generic;
using PrinoVio;
using Thea2.Client;
using Thea2.Common;
using UnityEngine;
using UnityEngine.UI;

namespace Thea2.EventEditor
{
    public class EventEditorSearchTag : ScreenBase
    {
        public GridItemManager gridItemManager;
        List<Tag> tagOptions;
        Callback confirm;
        Callback cancel;
        TMPro.TMP_InputField inputField;
        List<Tag> filteredTags;
        DropDownFilters sorting;
        DropDownFilters filtering;

        public static void OpenPopup( Callback confirm, Callback cancel = null, ScreenBase parent = null)
        {
            // The callbacks are stored on the instance after it is opened; the two callbacks are
            // optional, so either can be null.
            EventEditorSearchTag eeapp = UIManager.Open<EventEditorSearchTag>(UIManager.Layer.Popup, parent) as EventEditorSearchTag;
            eeapp.cancel = cancel;
            eeapp.confirm = confirm;
        }

        protected override void Start()
        {
            base.Start();
            inputField = GameObjectUtils.FindByNameGetComponent<TMPro.TMP_InputField>(gameObject, "InputSearchName", false);
            inputField.onValueChanged.AddListener((x) => { ApplyFilters(); });

            tagOptions = Globals.GetTypeFromDB<Tag>();

            gridItemManager.pageingInfo = GameObjectUtils.FindByNameGetComponent<TMPro.TextMeshProUGUI>(gameObject, "Page", false);

            sorting = GameObjectUtils.FindByNameGetComponent<DropDownFilters>(gameObject, "DropdownSort", false);
            filtering = GameObjectUtils.FindByNameGetComponent<DropDownFilters>(gameObject, "DropdownFilter", false);

            // Each dropdown is filled from its named script list, and its current selection is
            // later passed to FilterByMethod or SortByMethod.
            sorting.ScriptListDropDown("SortTAG");
            filtering.ScriptListDropDown("FilterTAG");

            sorting.onChange = ApplyFilters;
            filtering.onChange = ApplyFilters;

            // The grid is set to toggle mode before the first fill, so its items can be selected.
            gridItemManager.SetMode(DynamicItem.MODE.TagToggle);
            ApplyFilters();
            // Selection changes drive the confirm button's state.
            gridItemManager.onSelectionChange = CallbackButtonInteractivity;
        }

        public override void OnStart()
        {
            base.OnStart();
            // Called with no toggle, which leaves confirm disabled until the user selects a tag.
            CallbackButtonInteractivity();
        }

        void ApplyFilters(object obj = null)
        {
            string stringSearch = inputField.text;

            if (string.IsNullOrEmpty(stringSearch))
            {
                // An empty search copies the full list, so the sort below never reorders
                // tagOptions itself.
                filteredTags = new List<Tag>(tagOptions);
            }
            else
            {
                // string.Contains is case-sensitive, so "food" does not match a tag named "FOOD".
                filteredTags = tagOptions.FindAll(o => o.dbName.Contains(stringSearch));
            }
            filteredTags = filteredTags.FilterByMethod(filtering.GetSelection());
            filteredTags.SortByMethod(sorting.GetSelection());
            // Paging and selection are reset because the previous page and selection may no longer
            // exist in the new list.
            gridItemManager.ResetPage();
            gridItemManager.Unselect();

            gridItemManager.UpdateGrid(filteredTags);
        }

        protected override bool ButtonClick(Selectable s)
        {
            bool used = base.ButtonClick(s);
            Debug.Log(s.name);

            // Buttons are told apart by GameObject name, so renaming a button in the scene breaks
            // its case here.
            switch (s.name)
            {
                case "ButtonNext":
                    gridItemManager.NextPage();
                    gridItemManager.UpdateGrid(filteredTags);
                    break;
                case "ButtonPrev":
                    gridItemManager.PrevPage();
                    gridItemManager.UpdateGrid(filteredTags);
                    break;
                case "ButtonLeave":
                    if (cancel != null)
                        cancel(null);
                    UIManager.Close(this);
                    used = true;
                    break;
                case "ButtonConfirm":
                    // With nothing selected the click does nothing and the popup stays open.
                    Tag tag = gridItemManager.GetSelectedObject<Tag>();
                    if (tag != null)
                    {
                        if (confirm != null)
                            confirm(tag);

                        UIManager.Close(this);
                        used = true;
                    }
                    break;
            }
            return used;
        }

        void CallbackButtonInteractivity(object obj=null)
        {
            Toggle ttgl = obj as Toggle;
            // Confirm is enabled only when the selection change passes a Toggle; any other value,
            // including null, disables it.
            if (ttgl != null)
            {
                GetSelectable<Button>("ButtonConfirm").interactable = true;
            }
            else
            {
                GetSelectable<Button>("ButtonConfirm").interactable = false;
            }
        }
    }
}
