/*
 * On entering, starts a server room named LocalLoop. Once the room is joined, it names the local
 * Photon player after the selected profile and fires RoomJoined.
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
	public class FSMLoopRoom : StateBaseFSM {

		public override void OnEnter () {
			base.OnEnter();

			MHEventSystem.RegisterListener(EventNames.ConnectedToRoom, ConnectedToRoom, this);

			PhotonManager.Get().StartServerRoom("LocalLoop");
		}

		void ConnectedToRoom(object sender, object e)
		{
			PhotonManager.GetMyPhotonPlayer().NickName = PlayerProfile.selectedProfile.name;
			Fsm.Event("RoomJoined");
		}
	}
}
