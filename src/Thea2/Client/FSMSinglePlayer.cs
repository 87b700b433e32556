/*
 * Enters singleplayer by setting the singleplayer flag and starting the local server, then fires
 * Connected when the master connection is reported. Updates wait until ServerManager exists and
 * then switch Photon to offline mode with run-in-background enabled.
 */
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.UI;
using PrinoVio;
using Thea2.Common;
using Thea2.Server;

namespace Thea2.Client
{
	[ActionCategory(ActionCategory.Network)]
	public class FSMSinglePlayer : StateBaseFSM {
		
		/// <summary>
		/// Reset on every entry, so the offline switch runs once per visit to this state.
		/// </summary>
		bool set = false;

		public override void OnEnter () {
			base.OnEnter();

			set = false;
		
			MHEventSystem.RegisterListener(EventNames.ConnetedToMaster, ConnetedToMaster, this);

			Globals.SetDynamicData("Singleplayer Mode", true);
			
			PhotonManager.StartServer();
		}

		void ConnetedToMaster(object sender, object e)
		{
			Fsm.Event("Connected");
		}


		public override void OnUpdate ()
		{
			base.OnUpdate ();

			if(!set && ServerManager.Get() != null)
			{
				PhotonNetwork.PhotonServerSettings.RunInBackground = true;
				PhotonNetwork.offlineMode = true;

				set = true;
			}
		}
	}
}
