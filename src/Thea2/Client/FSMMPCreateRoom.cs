/*
 * Creates a multiplayer room whose name is read from the "Server Name" dynamic value, once the
 * name proves free. A coroutine asks for the room lookup result every frame until it stops
 * returning -1. A result of 0 starts the room; any other result shows a warning whose OK button
 * fires Back. Joining the room sets the player's nickname and fires RoomJoined, while a connection
 * error or Photon disconnect shows a warning that also leads Back.
 */
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using PrinoVio;
using Thea2.Common;
using Thea2.Server;

namespace Thea2.Client
{
	[ActionCategory(ActionCategory.Network)]
	public class FSMMPCreateRoom : StateBaseFSM {

		public override void OnEnter () {
			base.OnEnter();

			MHEventSystem.RegisterListener(EventNames.ConnectedToRoom, ConnectedToRoom, this);

			MHEventSystem.RegisterListener(EventNames.ConnectionError, Disconnect, this);
			MHEventSystem.RegisterListener(EventNames.DisconnectedFromPhoton, Disconnect, this);

			StartCoroutine(CreateRoom());
		}

		IEnumerator CreateRoom()
		{
			string roomName = Globals.GetDynamicData<string>("Server Name");

			int result = -1;

			while(result == -1)
			{
				result = PhotonManager.Get().CheckIfExists(roomName);
				// Yields one frame between checks, so the wait does not stall the game loop.
				yield return null;
			}

			if(result == 0)
			{
				PhotonManager.Get().StartServerRoom(roomName);
			}else{
				PopupGeneral.OpenPopup(null, "UI_WARNING", "UI_ROOM_NAME_ALREADY_IN_USE", "UI_OK", ExitToMM);
			}
		}

		void Disconnect(object sender, object e)
		{
			string text = "UI_YOU_HAVE_BEEN_DISCONNECTED";
			if(e!=null)
			{
				// The event payload, when there is one, is appended after a space, e.g. the key
				// followed by the error text.
				text += " "+e.ToString();
			}

			PopupGeneral.OpenPopup(null, "UI_WARNING",text , "UI_OK", ExitToMM);
		}

		void ExitToMM(object o)
		{
			Fsm.Event("Back");
		}


		void ConnectedToRoom(object sender, object e)
		{
			PhotonManager.GetMyPhotonPlayer().NickName = PlayerProfile.selectedProfile.name;
			Fsm.Event("RoomJoined");
		}
	}
}
