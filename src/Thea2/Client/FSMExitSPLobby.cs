/*
 * On leaving the state, drops this action's listeners through the base, then asks the server to
 * start singleplayer with the profile's preferred god.
 */
using HutongGames.PlayMaker;
using PrinoVio;
using Thea2.Common;

namespace Thea2.Client
{
	[ActionCategory(ActionCategory.Network)]
	public class FSMExitSPLobby : StateBaseFSM 
	{
		public override void OnExit ()
		{            
			base.OnExit();

			PhotonManager.SendToServer(new NOCSStartSingleplayer() { godSelected = PlayerProfile.selectedProfile.GetPrefferedGod() });
		}
	}
}
