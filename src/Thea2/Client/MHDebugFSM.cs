/*
 * Logs the name of every event the state receives, then leaves the handling to the base action.
 */
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.UI;
using PrinoVio;

namespace Thea2.Client
{
	[ActionCategory(ActionCategory.Debug)]
	public class MHDebugFSM : FsmStateAction {

		public override bool Event (FsmEvent fsmEvent)
		{
			Debug.Log("FSMOpenScreen get event " +fsmEvent.Name);
			return base.Event (fsmEvent);
		}
	}
}
