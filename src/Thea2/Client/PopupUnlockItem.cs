/*
 * Shows a popup for unlocking an item tech, with its name, description, cost, optional info text
 * and the materials of one of its recipes. Open stores the tech and info key, wires the confirm,
 * cancel and recipe-switch buttons, gives all four material grids one cell builder and then calls
 * UpdatePopup. UpdatePopup reads the shared data and recipeIndex fields and runs again whenever
 * the recipe buttons change the index. Confirm is enabled only when unlocking is allowed; it sends
 * an unlock request with the tech's dbName to the server and closes the popup.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using PrinoVio;
using Thea2.Common;
using Thea2.General;
using DBDef;
using System.Collections.Generic;

namespace Thea2.Client
{

public class PopupUnlockItem: ScreenBase
{
	public TextMeshProUGUI unlockName;
	public TextMeshProUGUI unlockDescription;
	public TextMeshProUGUI unlockCost;
	public TextMeshProUGUI unlockInfo;
	public TextMeshProUGUI recipeName;
	public RawImage unlockIcon;
	public GridItemManager primaryMaterials;
	public GridItemManager possiblePrimaryMaterials;
	public GridItemManager secondaryMaterials;
	public GridItemManager possibleSecondaryMaterials;
	public GameObject unlock1;
	public GameObject unlock2;
	public GameObject unlock3;
	public GameObject recipeSwitch;
	public Button btCancel;
	public Button btConfirm;
	public Button btNextRecipe;
	public Button btPrevRecipe;

	ItemTech data;
	/// <summary>
	/// Selects an entry in whichever recipe array GetRecipe uses; it starts at 0 and only the
	/// recipe buttons change it.
	/// </summary>
	int recipeIndex;
	/// <summary>
	/// Localization key for the info line; a null or empty key leaves that text as it is.
	/// </summary>
	string uInfo;

	public PopupUnlockItem()
	{
	}

	public static void Open( ItemTech data, string unlockInfo, bool allowUnlock )
	{
		var screen = UIManager.Open<PopupUnlockItem>( UIManager.Layer.Popup );
		screen.data = data;
		screen.uInfo = unlockInfo;
		// Read once, after data is set, and captured by both recipe buttons; it is the unlock
		// recipe count, or the upgrade recipe count when there are no unlock recipes.
		var max = screen.GetMaxRecipeIndex();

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

		screen.btNextRecipe.onClick.AddListener( () =>
		{
			// Wraps by modulo: with 3 recipes, index 2 goes to 0.
			var current = ( screen.recipeIndex + 1 ) % max;
			screen.recipeIndex = current;
			screen.UpdatePopup();
		} );

		screen.btPrevRecipe.onClick.AddListener( () =>
		{
			var current = screen.recipeIndex - 1;
			// Stepping below 0 wraps to the last recipe, so index 0 with 3 recipes becomes 2.
			if ( current < 0 )
			{
				current = max - 1;
			}
			screen.recipeIndex = current;
			screen.UpdatePopup();
		} );

		// Every grid here holds CountedResource entries, so all four share one cell builder.
		screen.primaryMaterials.CustomDynamicItem( screen.ResourceItem );
		screen.possiblePrimaryMaterials.CustomDynamicItem( screen.ResourceItem );
		screen.secondaryMaterials.CustomDynamicItem( screen.ResourceItem );
		screen.possibleSecondaryMaterials.CustomDynamicItem( screen.ResourceItem );

		screen.UpdatePopup();
	}

	/// <summary>
	/// Cell builder for the material grids: source must be a CountedResource, and the cell needs
	/// children named Icon and Quantity; a count of 3 shows as x3.
	/// </summary>
	private void ResourceItem( GameObject item, object source, object data, int index )
	{
		var material = source as DBDef.CountedResource;
		var icon = GameObjectUtils.FindByNameGetComponentInChildren<RawImage>( item, "Icon" );
		icon.texture = AssetManager.GetTexture( material.resourceName );
		var quantity = GameObjectUtils.FindByNameGetComponentInChildren<TextMeshProUGUI>( item, "Quantity" );
		quantity.text = "x" + material.resourceCount;
	}

	void UpdatePopup()
	{
		unlockName.text = Localization.Get( data.descriptionInfo.name );
		unlockDescription.text = Localization.Get( data.descriptionInfo.description );
		unlockCost.text = Localization.Get( "UI_COST" ) + data.upgradeCost;
		if ( !string.IsNullOrEmpty( uInfo ) )
		{
			unlockInfo.text = Localization.Get( uInfo );
		}

		// An item with neither unlock nor upgrade recipes shows no recipe and no recipe switch.
		var recipe = GetRecipe();
		if ( recipe == null )
		{
			recipeSwitch.SetActive( false );
			return;
		}
		recipeName.text = Localization.Get( recipe.recipeBase.descriptionInfo.name );
		unlockIcon.texture = AssetManager.GetTexture( recipe );

		// Row 0 feeds the primary grids and row 1 the secondary ones; each row is rotated by a
		// seeded offset, so 4 materials with offset 1 come out in the order 1, 2, 3, 0.
		var materials = recipe.recipeBase.materialRows[ 0 ].materials;
		var offset = GetResourceStartOffset( 0 );
		var primaryResources = new List<CountedResource>();
		for ( int i = 0; i < materials.Length; i++ )
		{
			primaryResources.Add( materials[ ( i + offset ) % materials.Length ] );
		}

		materials = recipe.recipeBase.materialRows[ 1 ].materials;
		offset = GetResourceStartOffset( 1 );
		var secondaryResources = new List<CountedResource>();
		for ( int i = 0; i < materials.Length; i++ )
		{
			secondaryResources.Add( materials[ ( i + offset ) % materials.Length ] );
		}

		var unlockTier = GetUnlockTier();
		// Only the first tier+1 materials of each rotated row count as available, capped at the
		// row length: tier 1 gives 2 and tier 3 gives 4.
		var primaryMaterialsAvailable = primaryResources.GetRange( 0, Mathf.Min( unlockTier + 1, primaryResources.Count ) );
		var secondaryMaterialsAvailable = secondaryResources.GetRange( 0, Mathf.Min( unlockTier + 1, secondaryResources.Count ) );

		primaryMaterials.UpdateGrid( primaryMaterialsAvailable );
		possiblePrimaryMaterials.UpdateGrid( primaryResources );
		secondaryMaterials.UpdateGrid( secondaryMaterialsAvailable );
		possibleSecondaryMaterials.UpdateGrid( secondaryResources );

		// A tier above 3 leaves all three markers hidden.
		unlock1.SetActive( unlockTier == 1 );
		unlock2.SetActive( unlockTier == 2 );
		unlock3.SetActive( unlockTier == 3 );

		var max = GetMaxRecipeIndex();
		// The switch appears when there is at least one recipe, and each button is enabled only
		// when a recipe exists in its direction.
		recipeSwitch.SetActive( max > 0 );
		btNextRecipe.interactable = recipeIndex < max - 1;
		btPrevRecipe.interactable = recipeIndex > 0;
	}

	/// <summary>
	/// Unlock recipes take precedence, and upgrade recipes are used only when the unlock array is
	/// null; recipeIndex must lie inside the chosen array.
	/// </summary>
	ItemRecipe GetRecipe()
	{
		if ( data.unlockRecipes != null )
		{
			return data.unlockRecipes[ recipeIndex ].itemRecipe;
		}
		else if ( data.upgradeRecipes != null )
		{
			return data.upgradeRecipes[ recipeIndex ].itemRecipe;
		}

		return null;
	}

	int GetMaxRecipeIndex()
	{
		if ( data.unlockRecipes != null )
		{
			return data.unlockRecipes.Length;
		}
		else if ( data.upgradeRecipes != null )
		{
			return data.upgradeRecipes.Length;
		}

		return 0;
	}

	/// <summary>
	/// Seeds the generator with the game seed plus the hash of the recipe's name, so a recipe gets
	/// the same rotation each time the popup opens in the same game. The row 0 offset is always
	/// drawn first, which makes the row 1 offset the second draw of that sequence; dropping the
	/// first draw would change every row 1 offset.
	/// </summary>
	int GetResourceStartOffset( int materialIndex )
	{
		var recipe = GetRecipe();
		var random = new MHRandom( World.gameSeed + recipe.dbName.GetHashCode() );
		var resOffset = random.GetInt( 0, recipe.recipeBase.materialRows[ 0 ].materials.Length );
		if ( materialIndex == 0 )
		{
			return resOffset;
		}
		resOffset = random.GetInt( 0, recipe.recipeBase.materialRows[ 1 ].materials.Length );
		return resOffset;
	}

	/// <summary>
	/// Counts depth by following only the first parent at each step: a tech with no parents is tier
	/// 1, and one whose parent has a parent with no parents is tier 3.
	/// </summary>
	int GetUnlockTier()
	{
		if ( data == null ) return 0;
		var tier = 1;
		var current = data;
		while ( current.parentsItemTech != null && current.parentsItemTech.Length > 0 )
		{
			current = current.parentsItemTech[ 0 ];
			tier++;
		}
		return tier;
	}
}

}
