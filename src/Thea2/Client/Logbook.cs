/*
 * Logbook screen that shows quest stories and lets the local player choose which ones to track.
 * PreStart registers for NOLogbookData, asks the server for it, and then waits for a ping round
 * trip. OnStart wires a grid whose rows are filtered by the active and finished toggles, and
 * records which stories the player follows at that point. Selecting a row lists each adventure's
 * topic and info text. Track toggles edit each story's local playersFollowing list, and PostClose
 * sends the new followed set to the server only when it differs from the one recorded at start.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using Thea2.Common;
using System.Collections.Generic;
using Photon;
using TMPro;
using Thea2.General;
using PrinoVio;
using Thea2.Server.Save;
using System.Xml.Serialization;
using System;

namespace Thea2.Client
{	public class Logbook : ScreenBase
	{
		public Toggle activeQuests;
		public Toggle finishedQuests;
		public TextMeshProUGUI heading;
		public GridItemManager questsGrid;
		public Transform layoutRoot;
		public GameObject p_logbookTextHeading;
		public GameObject p_logbookText;

		public Dictionary<AHStory, bool> followChanges = new Dictionary<AHStory, bool>();
		/// <summary>
		/// Indices into data.stories that the local player followed when the screen started;
		/// PostClose compares the current set against this.
		/// </summary>
		private List<int> startingFollow;

		public Button btClose;

		NOLogbookData data;

		public override IEnumerator PreStart()
		{
			yield return base.PreStart();

			// Registering before sending the request means the reply has a handler whenever it
			// arrives.
			MHEventSystem.RegisterListener<NOLogbookData>(DataRecived, this);

			NOCSRequestLogbookData m = new NOCSRequestLogbookData();
			PhotonManager.SendToServer(m);

			// Delays OnStart, which builds the grid from data, until after a server round trip.
			yield return ClientManager.WaitForPing();
		}

		public override void OnStart()
		{
			base.OnStart();

			questsGrid.CustomDynamicItem(AdventureItem, UpdateGrid);
			questsGrid.onSelectionChange = SelectStory;

			activeQuests.onValueChanged.AddListener((b) => {
				UpdateGrid();
				heading.text = Localization.Get("UI_ACTIVE_QUESTS");
			});

			finishedQuests.onValueChanged.AddListener((b) => {
				UpdateGrid();
				heading.text = Localization.Get("UI_FINISHED_QUESTS");
			});

			UpdateGrid();

            startingFollow = GetFollowedEvets();
        }

		void UpdateGrid()
		{
			List<AHStory> stories = null;
			if (data != null && data.stories != null)
			{
				// A story is kept when the active toggle is on and it is unfinished, or the
				// finished toggle is on and it is finished. Both on gives every story, both off
				// gives an empty list, and no data passes null to the grid.
				stories = data.stories.FindAll(o => { bool addcheck = (activeQuests.isOn && !o.storyFinished) || (finishedQuests.isOn && o.storyFinished);  return addcheck; });
			}

			questsGrid.UpdateGrid(stories);
		}

		void SelectStory(object o)
		{
			Debug.Log(o);
			LogbookEntryListItem item = (o as Toggle).GetComponent<LogbookEntryListItem>();

			// Matches on the identifier that AdventureItem stored in the row's tag.
			AHStory story = data.stories.Find(k => k.identifier.Get() == item.tag);
			GameObjectUtils.RemoveChildren(layoutRoot);

			if (story.adventures == null)
				return;

			// Each adventure adds a heading prefab and then a text prefab, so topics and their
			// info alternate in the layout.
			foreach (AHAdventure adventure in story.adventures)
			{
				GameObject go = GameObjectUtils.Instantiate(p_logbookTextHeading, layoutRoot);
				TextMeshProUGUI topicText = go.GetComponentInChildren<TextMeshProUGUI>();
				topicText.text = Localization.Get(adventure.topic);

				go = GameObjectUtils.Instantiate(p_logbookText, layoutRoot);
				topicText = go.GetComponentInChildren<TextMeshProUGUI>();
				topicText.text = Localization.Get(adventure.info);
			}
		}

		private void DataRecived(object sender, object e)
		{
			data = sender as NOLogbookData;
		}

		void AdventureItem(GameObject item, object source, object data, int index)
		{
			AHStory dataSource = source as AHStory;
			LogbookEntryListItem entry = item.GetComponent<LogbookEntryListItem>();
			
			entry.questName.text = Localization.Get(dataSource.identifier.Get().descriptionInfo.name);
			entry.tag = dataSource.identifier.Get();

			// Setting isOn raises onValueChanged, so listeners are removed first to keep the
			// assignment from running a callback bound to this row earlier.
			entry.tgTrack.onValueChanged.RemoveAllListeners();
			entry.tgTrack.isOn = dataSource.IsCurentPlayerFollower();
			entry.tgTrack.onValueChanged.AddListener((b) =>
			{
				followChanges[dataSource] = b;
			});

            entry.tgTrack.onValueChanged.RemoveAllListeners();
            if (dataSource.playersFollowing != null && dataSource.playersFollowing.Contains(RootNetworkManager.GetMyPlayerID()))
            {
                entry.tgTrack.isOn = true;
            }
            else
            {
                entry.tgTrack.isOn = false;
            }

            // Changes only the local story data: turning on adds the player ID once, creating the
            // list if needed, and turning off removes it. The server learns of the change in
            // PostClose.
            entry.tgTrack.onValueChanged.AddListener((b) => {
				int pid = RootNetworkManager.GetMyPlayerID();
				if (b)
				{
					if (dataSource.playersFollowing == null)
					{
						dataSource.playersFollowing = new List<int>();
					}
					if (!dataSource.playersFollowing.Contains(pid))
					{
						dataSource.playersFollowing.Add(pid);
					}
				}
				else
				{
					if (dataSource.playersFollowing == null)
					{
						return;
					}

					if (dataSource.playersFollowing.Contains(pid))
					{
						dataSource.playersFollowing.Remove(pid);
					}
				}
			});
		}

		protected override bool ButtonClick(Selectable s)
		{
			bool handled = base.ButtonClick(s);
			if (handled)
				return true;
			if (s == btClose)
			{
				UIManager.Close(this);
				return true;
			}
			return false;
		}

		public override IEnumerator PostClose()
		{
			yield return base.PostClose();

			List<int> follow = GetFollowedEvets();

			bool send = false;
			// Sends when exactly one list is null, when the counts differ, or when any position
			// differs. For example, [0,2] at start and [0,3] at close differ at index 1, so the
			// change is sent.
			if (startingFollow == null && follow != null ||
                startingFollow != null && follow == null)
			{
				send = true;
			}
			else if (startingFollow != null && follow != null)
			{
				if (startingFollow.Count != follow.Count)
					send = true;
				else {
					send = false;
					for (int i = 0; i < startingFollow.Count; i++)
					{
						if (startingFollow[i] != follow[i])
							send = true;
					}
				}
			}

			if (send)
			{
                NOCSRequestLogbookData p = new NOCSRequestLogbookData();
                // Sends the full list of followed story indices, not just the ones that changed.
                p.makeChanges = true;
                p.eventsToFollow = follow;
                PhotonManager.SendToServer(p);
            }
		}

		/// <summary>
		/// Returns story indices in ascending order, or an empty list when no data has arrived.
		/// </summary>
		public List<int> GetFollowedEvets()
		{
            List<int> followed = new List<int>();
            if (data == null || data.stories == null)
                return followed;

            for (int i = 0; i < data.stories.Count; i++)
			{
				if(data.stories[i].playersFollowing != null && data.stories[i].playersFollowing.Contains(RootNetworkManager.GetMyPlayerID()))
                {
					followed.Add(i);
				}
			}
			return followed;
		}
	}
}
