/*
 * On entering, logs a ready message and initializes the connection manager; as a plain action, it
 * registers and removes no listeners.
 */
using HutongGames.PlayMaker;
using UnityEngine;
using Thea2.Client;

namespace Thea2.Client
{
	[ActionCategory(ActionCategory.Network)]
	public class FSMStartNetworking : FsmStateAction
	{
		public override void OnEnter ()
		{
			base.OnEnter ();

		    Debug.Log("Networking layout v1.2 is ready for connection initialization");

			ConnectionManager.Initialize();
		}
	}
}
