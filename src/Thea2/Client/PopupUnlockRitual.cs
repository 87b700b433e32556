/*
 * Shows a popup for unlocking a building tech through a ritual, with its icon, name, description,
 * cost and the materials of its first unlock recipe. Open stores the tech and the info key and
 * wires the buttons: confirm sends an unlock request with the dbName and closes the popup, and
 * cancel only closes it. It then gives both material grids one cell builder and fills the popup
 * once through UpdatePopup.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using PrinoVio;
using Thea2.Common;
using Thea2.General;
using DBDef;

namespace Thea2.Client
{
public class PopupUnlockRitual: ScreenBase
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

	string uInfo;

	public PopupUnlockRitual()
	{
	}

	public static void Open( DBDef.BuildingTech data, string unlockInfo, bool allowUnlock )
	{
		var screen = UIManager.Open<PopupUnlockRitual>( UIManager.Layer.Popup );
		screen.data = data;
		screen.uInfo = unlockInfo;

		screen.btConfirm.interactable = allowUnlock;
		if( allowUnlock )
		{
			screen.btConfirm.onClick.AddListener( () =>
			{
				PhotonManager.SendToServer( new NOCSUnlockThis() { dbName = data.dbName } );
				UIManager.Close( screen );
			} );
		}

		screen.btCancel.onClick.AddListener( () =>
		{
			UIManager.Close( screen );
		} );

		screen.primaryMaterials.CustomDynamicItem( screen.ResourceItem );
		screen.secondaryMaterials.CustomDynamicItem( screen.ResourceItem );

		screen.UpdatePopup();
	}

	private void UpdatePopup()
	{
		unlockIcon.texture = AssetManager.GetTexture( data.descriptionInfo );
		unlockName.text = Localization.Get( data.descriptionInfo.name );
		unlockDescription.text = Localization.Get( data.descriptionInfo.description );
		// The cost is shown as a bare number with no localized label.
		unlockCost.text = data.upgradeCost.ToString();

		if ( !string.IsNullOrEmpty( uInfo ) )
		{
			unlockInfo.text = Localization.Get( uInfo );
		}

		// With no unlock recipes, the material grids are left untouched.
		if ( data.unlockRecipes == null || data.unlockRecipes.Length < 1 )
		{
			return;
		}

		// Only the first unlock recipe is shown, and only when it has a ritual recipe; its row 0
		// fills the primary grid and row 1 the secondary grid.
		var recipe = data.unlockRecipes[ 0 ];
		if ( recipe.ritualRecipe != null )
		{
			var materials = recipe.ritualRecipe.recipeBase.materialRows[ 0 ].materials;
			primaryMaterials.UpdateGrid( materials );
			materials = recipe.ritualRecipe.recipeBase.materialRows[ 1 ].materials;
			secondaryMaterials.UpdateGrid( materials );
		}
	}

	/// <summary>
	/// Fills one grid cell from a CountedResource through children named Icon and Quantity; a count
	/// of 5 reads x5.
	/// </summary>
	private void ResourceItem( GameObject item, object source, object data, int index )
	{
		var material = source as DBDef.CountedResource;
		var icon = GameObjectUtils.FindByNameGetComponentInChildren<RawImage>( item, "Icon" );
		icon.texture = AssetManager.GetTexture( material.resourceName );
		var quantity = GameObjectUtils.FindByNameGetComponentInChildren<TextMeshProUGUI>( item, "Quantity" );
		quantity.text = "x" + material.resourceCount;
	}
}

}
