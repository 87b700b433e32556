/*
 * Waits one frame in a coroutine and then finishes, so the state machine passes through this state
 * with no other work.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HutongGames.PlayMaker;
using UnrealByte.EasyJira;
using Thea2.Common;
using Thea2.General;
using PrinoVio;

namespace Thea2.Client
{
	[ActionCategory(ActionCategory.StateMachine)]
	public class FSMProfileSync : StateBaseFSM
	{
		public override void OnEnter()
		{
			base.OnEnter();
			StartCoroutine(Starting());
		}

		public IEnumerator Starting()
		{
			yield return null;
			Finish();
		}
	}
}
