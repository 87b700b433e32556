using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using Thea2.Common;
using Thea2.General;

namespace Thea2.Client
{
    /// <summary>
    /// Drop-down choice among string options, used for filters, sorting and editor fields. Each
    /// option has a value (what GetSelection returns and onChange receives) and a label (what the
    /// caption and the open list show); they differ only for localized enum options.
    /// <para>
    /// A click on the component opens the list (onPreOpen runs first, so options can be
    /// refreshed) and a second click closes it; Choose picks an option from the open list. Only
    /// one dropdown is open at a time, see singleOpenedDropDown.
    /// </para>
    /// </summary>
    public class DropDownFilters : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// The dropdown whose list is open, or null. Others (e.g. the editor's wheel zoom) stay
        /// passive while one is open.
        /// </summary>
        public static DropDownFilters singleOpenedDropDown;

        /// <summary>
        /// Shows the selected option's label. Null uses the first text under the dropdown.
        /// </summary>
        public TextMeshProUGUI caption;

        /// <summary>
        /// Called with the new selected value (a string, null when nothing is selected) whenever
        /// the selection changes, unless SelectOption was asked to stay silent.
        /// </summary>
        public Callback onChange;
        /// <summary>
        /// Called with this dropdown just before its list opens.
        /// </summary>
        public Callback onPreOpen;

        List<string> options = new List<string>();
        List<string> labels = new List<string>();
        int selected = -1;

        // ---------------------------------------------------------------------------------
        // Options

        /// <summary>
        /// Replaces the options. With resetSelection the first option is selected; otherwise the
        /// selected value is kept when it is still offered, else the first option is taken.
        /// onChange is called when the selected value changed.
        /// </summary>
        public void SetOptions(List<string> options, bool resetSelection = true)
        {
            SetOptions(options, options, resetSelection);
        }

        public void SetOptions(string[] options, bool resetSelection = true)
        {
            List<string> list = options != null ? new List<string>(options) : new List<string>();
            SetOptions(list, list, resetSelection);
        }

        /// <summary>
        /// One option per member of the enum, named as the member, in declaration order, so the
        /// option index of a sequential enum equals its value. localize shows the names through
        /// Localization (the values stay the names); sortByValue orders the members by value.
        /// </summary>
        public void SetOptions(Type enumType, bool localize = false, bool resetSelection = true, bool sortByValue = false)
        {
            FieldInfo[] fields = enumType.GetFields(BindingFlags.Public | BindingFlags.Static);
            List<FieldInfo> members = new List<FieldInfo>(fields);
            if (sortByValue)
            {
                // Stable, so members of equal value keep their declaration order.
                List<FieldInfo> sorted = new List<FieldInfo>();
                foreach (FieldInfo f in members)
                {
                    long v = Convert.ToInt64(f.GetValue(null));
                    int at = sorted.FindIndex(o => Convert.ToInt64(o.GetValue(null)) > v);
                    sorted.Insert(at < 0 ? sorted.Count : at, f);
                }
                members = sorted;
            }

            List<string> values = new List<string>(members.Count);
            List<string> shown = new List<string>(members.Count);
            foreach (FieldInfo f in members)
            {
                values.Add(f.Name);
                shown.Add(localize ? Localization.Get(f.Name) : f.Name);
            }
            SetOptions(values, shown, resetSelection);
        }

        /// <summary>
        /// The database names of every T instance in alphabetical order, after a leading none
        /// entry when none is given.
        /// </summary>
        public void SetOptions<T>(bool resetSelection, string none) where T : global::DBDef.DBClass
        {
            List<string> names = Globals.GetNamesOfTypeFromDB<T>();
            names.Sort(string.CompareOrdinal);
            if (none != null)
            {
                names.Insert(0, none);
            }
            SetOptions(names, names, resetSelection);
        }

        /// <summary>
        /// Offers the script functions whose names start with prefix (e.g. "SortTAG"), sorted by
        /// name; the selection is the full function name.
        /// </summary>
        public void ScriptListDropDown(string prefix)
        {
            List<string> names = new List<string>(Globals.GetFunctionsStarting(prefix));
            names.Sort(string.CompareOrdinal);
            SetOptions(names, names, true);
        }

        void SetOptions(List<string> values, List<string> shown, bool resetSelection)
        {
            string previous = GetSelection();

            options = values != null ? new List<string>(values) : new List<string>();
            labels = shown != null ? new List<string>(shown) : new List<string>(options);

            int index = resetSelection ? -1 : options.IndexOf(previous);
            if (index < 0)
            {
                index = options.Count > 0 ? 0 : -1;
            }
            SetSelected(index, false, previous);
        }

        /// <summary>
        /// The labels in option order, as the open list shows them.
        /// </summary>
        public List<string> GetOptionLabels()
        {
            return new List<string>(labels);
        }

        // ---------------------------------------------------------------------------------
        // Selection

        /// <summary>
        /// Selects by position; an index outside the options is ignored. silent skips onChange.
        /// </summary>
        public void SelectOption(int index, bool silent = false)
        {
            if (index < 0 || index >= options.Count)
            {
                return;
            }
            SetSelected(index, silent, GetSelection());
        }

        /// <summary>
        /// Selects the option with this value; an unknown value leaves the selection as it is.
        /// </summary>
        public void SelectOption(string option, bool silent = false)
        {
            int index = option != null ? options.IndexOf(option) : -1;
            if (index >= 0)
            {
                SetSelected(index, silent, GetSelection());
            }
        }

        /// <summary>
        /// Selects the option named as the enum value, as SetOptions(Type) names them.
        /// </summary>
        public void SelectOption(Enum option, bool silent = false)
        {
            if (option != null)
            {
                SelectOption(option.ToString(), silent);
            }
        }

        /// <summary>
        /// Position of the selected option, -1 when there are no options.
        /// </summary>
        public int GetSelectionNR()
        {
            return selected;
        }

        /// <summary>
        /// Value of the selected option, null when there are no options.
        /// </summary>
        public string GetSelection()
        {
            return selected >= 0 && selected < options.Count ? options[selected] : null;
        }

        /// <summary>
        /// previous is the value selected before the change, taken before the options changed.
        /// </summary>
        void SetSelected(int index, bool silent, string previous)
        {
            selected = index;
            UpdateCaption();

            string current = GetSelection();
            if (!silent && current != previous && onChange != null)
            {
                onChange(current);
            }
        }

        void UpdateCaption()
        {
            if (caption == null)
            {
                caption = GetComponentInChildren<TextMeshProUGUI>();
            }
            if (caption != null)
            {
                caption.text = selected >= 0 && selected < labels.Count ? labels[selected] : string.Empty;
            }
        }

        // ---------------------------------------------------------------------------------
        // Opening

        public void OnPointerClick(PointerEventData eventData)
        {
            if (singleOpenedDropDown == this)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        /// <summary>
        /// Picks option index from the open list, as a click on it does, and closes the list.
        /// </summary>
        public void Choose(int index)
        {
            SelectOption(index);
            Close();
        }

        void Open()
        {
            if (singleOpenedDropDown != null && singleOpenedDropDown != this)
            {
                singleOpenedDropDown.Close();
            }
            if (onPreOpen != null)
            {
                onPreOpen(this);
            }
            singleOpenedDropDown = this;
        }

        void Close()
        {
            if (singleOpenedDropDown == this)
            {
                singleOpenedDropDown = null;
            }
        }

        void OnDisable()
        {
            Close();
        }

        void OnDestroy()
        {
            Close();
        }
    }
}
