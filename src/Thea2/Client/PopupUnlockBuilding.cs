/*
 * Shows a popup describing a building tech to unlock: its name, description, cost, optional extra
 * info and the material grids of its first unlock recipe. Open stores the tech, wires confirm to
 * send an unlock request for the tech's database name and close, and wires cancel to close. It
 * then sets the grid item builder and fills the fields through UpdatePopup.
 */
using PrinoVio;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using Thea2.General;
using Thea2.Common;

namespace Thea2.Client
{
    public class PopupUnlockBuilding : ScreenBase 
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

        public DBDef.BuildingTech data;
        private string uInfo;

        public static void Open(DBDef.BuildingTech data, string unlockInfo, bool allowUnlock)
        {
            PopupUnlockBuilding screen = UIManager.Open<PopupUnlockBuilding>(UIManager.Layer.Popup);
            screen.data = data;
            screen.uInfo = unlockInfo;

            //toggle the interactability of the button
            screen.btConfirm.interactable = allowUnlock;
            // When unlocking is not allowed, confirm stays disabled and gets no click listener.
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

        private void UpdatePopup()
        {
            unlockIcon.texture = AssetManager.GetTexture(data.descriptionInfo);
            unlockName.text = Localization.Get(data.descriptionInfo.name);
            unlockDescription.text = Localization.Get(data.descriptionInfo.description);
            // The cost shows here as the bare number.
            unlockCost.text = data.upgradeCost.ToString();
            // An empty info string leaves unlockInfo's text as it was.
            if (!string.IsNullOrEmpty(uInfo))
            {
                unlockInfo.text = Localization.Get(uInfo);
            }
            // Without unlock recipes the text fields stay filled and the grids stay empty. Only
            // the first recipe is shown, and its material rows 0 and 1 go to the primary and
            // secondary grids.
            if (data.unlockRecipes == null || data.unlockRecipes.Length < 1) return;
            var mats = data.unlockRecipes[0]; //How do we show the contents of all the recipes given. 
            if (mats.buildingRecipe != null) //this is safe because this is already assumed to be a line of buildings
            {
                var prims = mats.buildingRecipe.recipeBase.materialRows[0].materials;
                primaryMaterials.UpdateGrid(prims);
                prims = mats.buildingRecipe.recipeBase.materialRows[1].materials;
                secondaryMaterials.UpdateGrid(prims);
            }
        }

        /// <summary>
        /// Fills one grid cell from a CountedResource: its icon by resource name and the count
        /// prefixed by x, so a count of 5 shows x5.
        /// </summary>
        private void ResourceItem(GameObject item, object source, object data, int index)
        {
            DBDef.CountedResource res = source as DBDef.CountedResource;
            RawImage icon = item.FindByNameGetComponentInChildren<RawImage>("Icon");
            icon.texture = AssetManager.GetTexture(res.resourceName);
            TextMeshProUGUI nameLabel = item.FindByNameGetComponentInChildren<TextMeshProUGUI>("Quantity");
            nameLabel.text = "x" + res.resourceCount;
        }
    }
}
