/*
 * Shows a popup that describes a resource to be unlocked, with its icon, name, weight, description
 * and research cost, plus markers for composite, improved and wild resources. Confirm is enabled
 * only when unlocking is allowed; it sends an unlock request with the resource's dbName to the
 * server and closes the popup, while cancel only closes it. Open fills every field once, and
 * nothing refreshes them later.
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
public class PopupUnlockResource: ScreenBase
{
	public TextMeshProUGUI unlockName;
	public TextMeshProUGUI unlockDescription;
	public TextMeshProUGUI unlockCost;
	public TextMeshProUGUI unlockInfo;
	public TextMeshProUGUI resourceWeight;
	public RawImage unlockIcon;
	public Button btCancel;
	public Button btConfirm;
	public GameObject compositeInfo;
	public GameObject improvedIcon;
	public GameObject wildIcon;

	public PopupUnlockResource()
	{
	}

	public static void Open( DBDef.Resource data, string unlockInfo, bool allowUnlock )
	{
		var screen = UIManager.Open<PopupUnlockResource>( UIManager.Layer.Popup );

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

		var recipes = Globals.GetTypeFromDB<ResourceRecipe>();
		// The composite marker shows when any resource recipe in the database produces this
		// resource.
		screen.compositeInfo.SetActive( recipes.Find( o => o.resourceName == data ) != null );

		screen.unlockIcon.texture = AssetManager.GetTexture( data );
		screen.unlockName.text = Localization.Get( data.descriptionInfo.name );
		screen.resourceWeight.text = data.weight.ToString();
		screen.unlockDescription.text = Localization.Get( data.descriptionInfo.description );
		screen.unlockCost.text = Localization.Get( "UI_COST" ) + data.researchCost;

		// Without an info key, the info text keeps whatever it already shows.
		if ( !string.IsNullOrEmpty( unlockInfo ) )
		{
		    screen.unlockInfo.text = Localization.Get( unlockInfo );
		}

		var dbRes = data as DBDef.Resource;
		if( dbRes == null )
		{
			screen.improvedIcon.SetActive( false );
			screen.wildIcon.SetActive( false );
			return;
		}

		// Normal hides both markers, and Improved and Wild each show their own; any other type
		// leaves both markers as they were.
		if( dbRes.resourceType == EResourceType.Normal )
		{
			screen.improvedIcon.SetActive( false );
			screen.wildIcon.SetActive( false );
		}
		else if( dbRes.resourceType == EResourceType.Improved )
		{
			screen.improvedIcon.SetActive( true );
			screen.wildIcon.SetActive( false );
		}
		else if( dbRes.resourceType == EResourceType.Wild )
		{
			screen.improvedIcon.SetActive( false );
			screen.wildIcon.SetActive( true );
		}
	}
}

}
