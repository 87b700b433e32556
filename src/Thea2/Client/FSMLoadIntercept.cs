/*
 * Branches the flow on entry. When the save mode is Loading or later, it marks the load as
 * connected; otherwise a positive Tutorial value fires StartTutorial and any other value fires
 * NewGame.
 */
using UnityEngine;
using HutongGames.PlayMaker;
using Thea2.Common;
using PrinoVio;

namespace Thea2.Client
{
	[ActionCategory(ActionCategory.StateMachine)]
	public class FSMLoadIntercept : StateBaseFSM
	{
		public override void OnEnter()
		{
			base.OnEnter();
			if (SaveManager.Get().mode >= SaveManager.Mode.Loading)
			{
				SaveManager.Get().mode = SaveManager.Mode.Loading_Connected;
			}
			else
			{
				int difficulty = Globals.GetDynamicData<int>("Tutorial");
				if (difficulty > 0)
				{
					Fsm.Event("StartTutorial");
				}
				else
				{
					Fsm.Event("NewGame");
				}
			}
		}

		public override void OnExit()
		{
			base.OnExit();
			// On leaving during a load, it asks the server to start single-player. It uses the
			// only listed player god if exactly one is listed, otherwise the profile's preferred
			// god.
			if (SaveManager.Get().mode >= SaveManager.Mode.Loading)
			{
				NOCSStartSingleplayer godSelected = new NOCSStartSingleplayer();
				if (ConnectionManager.GetPlayerList() != null && ConnectionManager.GetPlayerList().playerGods != null && ConnectionManager.GetPlayerList().playerGods.Count == 1)
				{
					godSelected.godSelected = ConnectionManager.GetPlayerList().playerGods[0];
				}
				else
				{
					godSelected.godSelected = PlayerProfile.selectedProfile.GetPrefferedGod();
				}
				PhotonManager.SendToServer(godSelected);
			}
		}
	}
}
