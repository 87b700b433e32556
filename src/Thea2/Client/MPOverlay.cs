/*
 * Shows a row of status widgets for the other players in a multiplayer game. OnStart subscribes
 * StatusUpdate to player-status events. Each event is compared with the previous one, held in
 * lastStatus, to play turn sounds and flash the task bar; it is then stored and drawn by
 * UpdateScreen. UpdateScreen walks the connection's player list, skips the local player, and fills
 * the serialized slots in order through PlayerItemSlot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Thea2.Common;
using Thea2.General;
using PrinoVio;

namespace Thea2.Client
{
	/// <summary>
	/// One UI slot for a remote player; PlayerItemSlot leaves at most one of the four state objects
	/// active at a time.
	/// </summary>
	[Serializable]
	public class MPOPlayer
	{
		public Animator animation;
		public GameObject root;
		public GameObject turnFinished;
		public GameObject inChallenge;
		public GameObject inEvent;
		public GameObject playing;
		public TMPro.TextMeshProUGUI name;
		public RawImage godIcon;
	}

	public class MPOverlay : ScreenBase
	{
		[SerializeField]
		public MPOPlayer[] players;

		NOGameplayPlayersStatus lastStatus;

		public override void OnStart()
		{
			base.OnStart();
			MHEventSystem.RegisterListener<NOGameplayPlayersStatus>(StatusUpdate, this);
			// While lastStatus is still null this draws nothing, so the slots are filled once the
			// first status event arrives.
			UpdateScreen(null);
		}

		void PlayerItemSlot(NOPLayerList pl, int index, MPOPlayer item, NOGameplayPlayersStatus.Status status)
		{
			string playerName = pl.playerNames[index];
			DBDef.God god = (DBDef.God)pl.playerGods[index];

			item.godIcon.texture = AssetManager.GetTexture(god.descriptionInfo);
			item.name.text = playerName;

			// During an enemy turn, every player not in a challenge or event shows as finished;
			// for example, enemyTurn with a Normal status gives finished true and playing false.
			bool isEnemy = (lastStatus != null && lastStatus.enemyTurn);
			bool isChallenge = (status == NOGameplayPlayersStatus.Status.ResolvingChallenge);
			bool isEvent = (status == NOGameplayPlayersStatus.Status.ResolvingEvent);
			bool finished = (!isChallenge && !isEvent && (status == NOGameplayPlayersStatus.Status.EndTurn || isEnemy));
			bool playing = (!finished && status == NOGameplayPlayersStatus.Status.Normal);

			item.inChallenge.SetActive(isChallenge);
			item.turnFinished.SetActive(finished);
			item.inEvent.SetActive(isEvent);
			item.playing.SetActive(playing);
		}

		void StatusUpdate(object sender, object e)
		{
			NOGameplayPlayersStatus status = sender as NOGameplayPlayersStatus;

			// Entries are added from index 0 upward without gaps, so change[i] lines up with
			// playerStatusses[i] in UpdateScreen.
			List<bool> change = new List<bool>();
			if (lastStatus != null)
			{
				bool enemyTurnEnded = false;
				bool turnEnded = false;
				// Any compared opponent who has not ended the turn clears this, and so does the
				// local player having ended it; the task bar flashes only when the local player is
				// the last to act.
				bool flashing = true;

				//	Check for changes
				for (int i = 0; i < lastStatus.playerStatusses.Count; i++)
				{
					if (status.playerStatusses.Count > i)
					{
						if (ConnectionManager.GetPlayerList().playerIDs[i] != RootNetworkManager.GetMyPlayerID())
						{
							if (lastStatus.playerStatusses[i] == NOGameplayPlayersStatus.Status.EndTurn && status.playerStatusses[i] == NOGameplayPlayersStatus.Status.Normal)
								turnEnded = true;
							else if (lastStatus.playerStatusses[i] == NOGameplayPlayersStatus.Status.Normal && status.playerStatusses[i] == NOGameplayPlayersStatus.Status.EndTurn)
								enemyTurnEnded = true;

							//	Only use opponent status for flashing
							if (status.playerStatusses[i] != NOGameplayPlayersStatus.Status.EndTurn)
								flashing = false;
						}
						else
						{
							if (status.playerStatusses[i] == NOGameplayPlayersStatus.Status.EndTurn)
								flashing = false;
						}

						change.Add(status.playerStatusses[i] != lastStatus.playerStatusses[i]);
					}
				}

				if (turnEnded)
					AudioLibrary.RequestSFX("NewTurn");
				if (enemyTurnEnded)
					AudioLibrary.RequestSFX("EndTurnOtherPlayer");
				if (flashing)
					TaskBarFlash.FlashOn();
			}

			// This is stored before UpdateScreen runs, because that method reads lastStatus rather
			// than the event.
			lastStatus = status;
			UpdateScreen(change);
		}

		void UpdateScreen(List<bool> change)
		{
			if (lastStatus != null)
			{
				NOPLayerList pl = ConnectionManager.GetPlayerList();
				if (NetType.IsNullOrEmpty(pl))
					return;

				// index counts the UI slots used, separately from i, which counts players; the
				// local player takes no slot.
				int index = 0;
				for (int i = 0; i < pl.playerIDs.Count; i++)
				{
					if (players.Length <= index)
						return;

					if (lastStatus.playerStatusses.Count > i)
					{
						if (RootNetworkManager.GetMyPlayerID() != pl.playerIDs[i])
						{
							MPOPlayer mpPlayer = players[index];
							mpPlayer.root.SetActive(true);

							PlayerItemSlot(pl, i, mpPlayer, lastStatus.playerStatusses[i]);

							if (change != null && change.Count > i && change[i])
							{
								mpPlayer.animation.SetTrigger("Show");
							}
							++index;
						}
					}
					else
					{
						// A player with no entry in the status list still uses up a slot, which is
						// hidden, even if that player is the local one.
						MPOPlayer mpPlayer = players[index];
						mpPlayer.root.SetActive(false);
						++index;
					}
				}
				// Hides the leftover slots; with 4 slots and 2 remote players, slots 2 and 3 end
				// up hidden.
				for (; index < players.Length; index++)
				{
					MPOPlayer mpPlayer = players[index];
					mpPlayer.root.SetActive(false);
				}
			}
		}
	}
}
