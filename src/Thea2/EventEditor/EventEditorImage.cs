/*
 * Fills a paged image grid from the Event atlas and lets the user pick one texture. OpenPopup
 * opens the screen and stores the callbacks and current image name. OnStart loads and sorts the
 * textures, applies the search filter and jumps to the current image. Filtering, paging and
 * selection all work on filteredImages. Grid selection changes drive whether ButtonConfirm can be
 * pressed.
 */
using System.Collections.Generic;
using PrinoVio;
using Thea2.Client;
using Thea2.Common;
using UnityEngine;
using UnityEngine.UI;

namespace Thea2.EventEditor
{
    /// <summary>
    /// Popup for picking a node's image among the Event atlas textures, listed by name with
    /// paging (ButtonNext/ButtonPrev) and an optional name filter (InputSearchName). It opens on
    /// the page of the node's current image, with that image selected. ButtonConfirm passes the
    /// chosen Texture2D to confirm and closes; ButtonLeave passes null to cancel and closes.
    /// </summary>
    public class EventEditorImage : ScreenBase
    {
        public GridItemManager gridItemManager;

        Callback confirm;
        Callback cancel;
        string currentImage;
        List<Texture2D> images;
        List<Texture2D> filteredImages;
        TMPro.TMP_InputField inputField;

        public static void OpenPopup(Callback confirm, Callback cancel = null, EventEditorGraph parent = null, string currentImage = null)
        {
            EventEditorImage popup = UIManager.Open<EventEditorImage>(UIManager.Layer.Popup, parent);
            // If Open returns null, no popup exists and neither callback is ever called.
            if (popup == null)
            {
                return;
            }
            // These assignments must land before OnStart runs, because OnStart reads currentImage
            // to choose the first page and selection.
            popup.confirm = confirm;
            popup.cancel = cancel;
            popup.currentImage = currentImage;
        }

        public override void OnStart()
        {
            base.OnStart();

            // A missing atlas gives an empty list, so the rest of OnStart still runs. Sorting by
            // ordinal name keeps the order stable, so an image's index always maps to the same
            // page.
            images = ImageLibrary.GetAllTextures(TextureAtlasses.Event) ?? new List<Texture2D>();
            images.RemoveAll(o => o == null);
            images.Sort((a, b) => string.CompareOrdinal(a.name, b.name));

            gridItemManager.pageingInfo = GameObjectUtils.FindByNameGetComponent<TMPro.TextMeshProUGUI>(gameObject, "Page", false);
            gridItemManager.SetMode(DynamicItem.MODE.ImageSelectorToggle);

            inputField = GameObjectUtils.FindByNameGetComponent<TMPro.TMP_InputField>(gameObject, "InputSearchName", false);
            if (inputField != null)
            {
                // The filter is rebuilt on every keystroke.
                inputField.onValueChanged.AddListener((x) => { ApplyFilter(); });
            }

            ApplyFilter();
            SelectCurrentImage();

            // The handler is attached after the initial selection. The next line then sets the
            // button once from whatever SelectCurrentImage selected.
            gridItemManager.onSelectionChange = CallbackButtonInteractivity;
            CallbackButtonInteractivity(gridItemManager.GetSelectedObject<Texture2D>() != null ? gridItemManager.Active() : null);
        }

        /// <summary>Lists the images whose name contains the search text (all of them without one), from the first page.</summary>
        void ApplyFilter()
        {
            string search = inputField != null ? inputField.text : null;
            if (string.IsNullOrEmpty(search))
            {
                filteredImages = new List<Texture2D>(images);
            }
            else
            {
                // Matching is a case-insensitive substring test, so "tree" matches "OakTree".
                filteredImages = images.FindAll(o => o.name.IndexOf(search, System.StringComparison.OrdinalIgnoreCase) >= 0);
            }

            // Resetting the page and clearing the selection keeps an old page number or slot from
            // pointing into the newly filtered list. SelectCurrentImage depends on starting from
            // the first page.
            gridItemManager.ResetPage();
            gridItemManager.Unselect();
            gridItemManager.UpdateGrid(filteredImages);
        }

        /// <summary>Turns to the page holding the node's current image and selects it.</summary>
        void SelectCurrentImage()
        {
            if (string.IsNullOrEmpty(currentImage))
            {
                return;
            }
            // The name must match exactly and case-sensitively. A current image hidden by the
            // filter is not selected.
            int index = filteredImages.FindIndex(o => o.name == currentImage);
            int pageSize = gridItemManager.GetPageSize();
            if (index < 0 || pageSize < 1)
            {
                return;
            }

            // Example: with pageSize 12 and index 27, this advances two pages, and the slot passed
            // to SelectItem is 27 minus that page's offset.
            for (int page = index / pageSize; page > 0; --page)
            {
                gridItemManager.NextPage();
            }
            gridItemManager.UpdateGrid(filteredImages);
            gridItemManager.SelectItem(index - gridItemManager.GetPageIndexOffset());
        }

        void CallbackButtonInteractivity(object obj = null)
        {
            Button confirmButton = GetSelectable<Button>("ButtonConfirm");
            if (confirmButton != null)
            {
                // Only a Toggle, sent by the grid when an item is selected, enables confirming.
                // Null or any other object disables it.
                confirmButton.interactable = obj is Toggle;
            }
        }

        protected override bool ButtonClick(Selectable s)
        {
            // Buttons the base screen handles are not processed here.
            bool used = base.ButtonClick(s);
            if (used)
            {
                return true;
            }

            switch (s.name)
            {
                case "ButtonNext":
                    gridItemManager.NextPage();
                    gridItemManager.UpdateGrid(filteredImages);
                    return true;
                case "ButtonPrev":
                    gridItemManager.PrevPage();
                    gridItemManager.UpdateGrid(filteredImages);
                    return true;
                case "ButtonLeave":
                    // The popup closes before cancel runs, and cancel always receives null.
                    UIManager.Close(this);
                    if (cancel != null)
                        cancel(null);
                    return true;
                case "ButtonConfirm":
                    {
                        Texture2D image = gridItemManager.GetSelectedObject<Texture2D>();
                        // With nothing selected the popup stays open.
                        if (image == null)
                        {
                            // Returning false leaves the click marked as unhandled.
                            return false;
                        }
                        UIManager.Close(this);
                        if (confirm != null)
                            confirm(image);
                        return true;
                    }
                default:
                    return false;
            }
        }
    }
}
