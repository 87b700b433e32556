/*
 * Destroys the root network manager whenever the main menu state is entered.
 */
using UnityEngine;
using HutongGames.PlayMaker;
using Thea2.General;

namespace Thea2.Client
{
	[ActionCategory(ActionCategory.StateMachine)]
	public class FSMMainMenu : StateBaseFSM
	{
		public override void OnEnter()
		{
			base.OnEnter();
			RootNetworkManager.DestroyInstance();
		}
	}
}
