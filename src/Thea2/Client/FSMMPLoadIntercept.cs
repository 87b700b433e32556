/*
 * Marks a load in progress as connected when the save mode is Loading or later, then finishes at
 * once.
 */
using UnityEngine;
using HutongGames.PlayMaker;
using Thea2.Common;

namespace Thea2.Client
{
	[ActionCategory(ActionCategory.StateMachine)]
	public class FSMMPLoadIntercept : StateBaseFSM
	{
		public override void OnEnter()
		{
			base.OnEnter();
			if (SaveManager.Get().mode >= SaveManager.Mode.Loading)
			{
				SaveManager.Get().mode = SaveManager.Mode.Loading_Connected;
			}

			Finish();
		}
	}
}
