/*
 * Initial game state whose only work, once activated, is to open the main menu state with the flag
 * set true.
 */
using System.Collections;

using UnityEngine;
using Thea2.Common;
using PrinoVio;
using DBDef;
using Thea2.Client;

namespace Thea2.General
{
	public class GStateInitialization : State
	{
		public GStateInitialization()
		{
		}

		public override IEnumerator Starting()
		{
			yield return base.Starting();
		}

		public override void Activated()
		{
			base.Activated();
			stateMachine.OpenState<GStateMainMenu>( true );
		}
	}
}
