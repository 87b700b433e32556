/*
 * Shows a popup describing an item tech to unlock, laid out like the building unlock popup but
 * with its icon and material grids taken from the recipe chosen by GetRecipe. Open stores the
 * tech, wires confirm to send an unlock request for the tech's database name and close, and wires
 * cancel to close. It then sets the grid item builder and calls UpdatePopup.
 */
using PrinoVio;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Thea2.General;
using Thea2.Common;

namespace Thea2.Client
{
    public class PopupUnlockFood : ScreenBase 
    {
        public TextMeshProUGUI unlockName;
        public TextMeshProUGUI unlockDescription;
        public TextMeshProUGUI unlockCost;
        public TextMeshProUGUI unlockInfo;
        public GridItemManager primaryMaterials;
        public GridItemManager secondaryMaterials;
        public RawImage unlockIcon;
        public Button btCancel;
        public Button btConfirm;

        private DBDef.ItemTech data;
        private string uInfo;

        public static void Open(DBDef.ItemTech data, string unlockInfo, bool allowUnlock)
        {
            PopupUnlockFood screen = UIManager.Open<PopupUnlockFood>(UIManager.Layer.Popup);
            screen.data = data;
            screen.uInfo = unlockInfo;

            //toggle the interactability of the button
            screen.btConfirm.interactable = allowUnlock;
            // With allowUnlock false, the confirm button is disabled and no unlock listener is
            // attached.
            if (allowUnlock)
            {
                screen.btConfirm.onClick.AddListener(() =>
                {
                    var ev = new NOCSUnlockThis();
                    ev.dbName = data.dbName;
                    PhotonManager.SendToServer(ev);
                    UIManager.Close(screen);
                });
            }
            screen.btCancel.onClick.AddListener(() =>
               {
                   UIManager.Close(screen);
               });

            screen.primaryMaterials.CustomDynamicItem(screen.ResourceItem, null);
            screen.secondaryMaterials.CustomDynamicItem(screen.ResourceItem, null);

            screen.UpdatePopup();
        }

        /// <summary>
        /// Each grid cell gets the resource icon by name and its count after an x, for example x3
        /// for a count of 3.
        /// </summary>
        private void ResourceItem(GameObject item, object source, object data, int index)
        {
            DBDef.CountedResource res = source as DBDef.CountedResource;
            RawImage icon = item.FindByNameGetComponentInChildren<RawImage>("Icon");
            icon.texture = AssetManager.GetTexture(res.resourceName);
            TextMeshProUGUI nameLabel = item.FindByNameGetComponentInChildren<TextMeshProUGUI>("Quantity");
            nameLabel.text = "x" + res.resourceCount;
        }

        private void UpdatePopup()
        {
            unlockName.text = Localization.Get(data.descriptionInfo.name);
            unlockDescription.text = Localization.Get(data.descriptionInfo.description);
            // The cost is prefixed with the localized UI_COST text, with nothing placed between
            // them.
            unlockCost.text = Localization.Get("UI_COST") + data.upgradeCost;
            if (!string.IsNullOrEmpty(uInfo))
            {
                unlockInfo.text = Localization.Get(uInfo);
            }

            // A tech with no recipe shows no icon or materials; a recipe must have at least two
            // material rows.
            var recipe = GetRecipe();
            if (recipe == null) return;
            // The icon comes from the recipe rather than from the tech's description.
            unlockIcon.texture = AssetManager.GetTexture(recipe);
            primaryMaterials.UpdateGrid(recipe.recipeBase.materialRows[0].materials);
            secondaryMaterials.UpdateGrid(recipe.recipeBase.materialRows[1].materials);
        }

        /// <summary>
        /// Prefers the first unlock recipe and falls back to the first upgrade recipe only when the
        /// unlock array is null; with neither it returns null.
        /// </summary>
        private DBDef.ItemRecipe GetRecipe() //not sure how to choose between these if there are more than one recipe.
        {
            if(data.unlockRecipes != null)
            {
                return data.unlockRecipes[0].itemRecipe;
            }
            else if(data.upgradeRecipes != null)
            {
                return data.upgradeRecipes[0].itemRecipe;
            }

            return null;
        }
    }
}
