/*
 * Joins an existing multiplayer room named by the "Server Name" dynamic value. A coroutine polls
 * the room lookup once per frame while it returns -1. Only a result of 1 joins the room; 0 or
 * anything else shows a "room does not exist" warning that leads Back. A successful join sets the
 * player's nickname and fires RoomJoined, and a connection error or Photon disconnect shows a
 * popup that also returns Back.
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
	public class FSMMPJoinRoom : StateBaseFSM {

		public override void OnEnter () {
			base.OnEnter();

			MHEventSystem.RegisterListener(EventNames.ConnectedToRoom, ConnectedToRoom, this);

			MHEventSystem.RegisterListener(EventNames.ConnectionError, Disconnect, this);
			MHEventSystem.RegisterListener(EventNames.DisconnectedFromPhoton, Disconnect, this);

			StartCoroutine(JoiningRoom());
		}

		void Disconnect(object sender, object e)
		{
			string text = "UI_YOU_HAVE_BEEN_DISCONNECTED";
			if(e!=null)
			{
				text += " "+e.ToString();
			}

			PopupGeneral.OpenPopup(null, "UI_WARNING",text , "UI_OK", ExitToMM);
		}

		void ExitToMM(object o)
		{
			Fsm.Event("Back");
		}

		IEnumerator JoiningRoom()
		{
			string roomName = Globals.GetDynamicData<string>("Server Name");

			int result = -1;

			while(result == -1)
			{
				result = PhotonManager.Get().CheckIfExists(roomName);
				yield return null;
			}

			// 1 is the only result treated as "room found"; the create state instead starts a room
			// only on 0.
			if(result == 1)
			{
				PhotonManager.Get().JoinRoom(roomName);
			}else{
				PopupGeneral.OpenPopup(null, "UI_WARNING", "UI_ROOM_DOES_NOT_EXIST", "UI_OK", ExitToMM);
			}
		}

		void ConnectedToRoom(object sender, object e)
		{
			PhotonManager.GetMyPhotonPlayer().NickName = PlayerProfile.selectedProfile.name;
			Fsm.Event("RoomJoined");
		}
	}
}
