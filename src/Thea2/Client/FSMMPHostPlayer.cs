/*
 * Starts hosting a multiplayer game. It clears the singleplayer flag, starts the local server,
 * sets up the Photon connection and connects with game version "1.0". Reaching the master server
 * fires Connected. A connection error or Photon disconnect shows a warning, with the event text
 * appended when present, whose OK button fires Back.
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
	public class FSMMPHostPlayer : StateBaseFSM {

		public override void OnEnter () {
			base.OnEnter();

			MHEventSystem.RegisterListener(EventNames.ConnetedToMaster, ConnetedToMaster, this);

			MHEventSystem.RegisterListener(EventNames.ConnectionError, Disconnect, this);
			MHEventSystem.RegisterListener(EventNames.DisconnectedFromPhoton, Disconnect, this);

			Globals.SetDynamicData("Singleplayer Mode", false);

			PhotonManager.StartServer();

			ConnectionManager.MPConnectionPhotonSetup();

			PhotonNetwork.ConnectUsingSettings("1.0");
		}

		void ConnetedToMaster(object sender, object e)
		{
			Fsm.Event("Connected");
		}

		void Disconnect(object sender, object e)
		{
			string text = "UI_YOU_HAVE_BEEN_DISCONNECTED";

			if(e!=null)
			{
				text += " "+e.ToString();
			}

			PopupGeneral.OpenPopup(null, "UI_WARNING", text, "UI_OK", ExitToMM);
		}

		void ExitToMM(object o)
		{
			Fsm.Event("Back");
		}
	}
}
