/*
 * Starts the chosen tutorial. It waits until adventure modules exist, then uses the Tutorial value
 * (1 to 3) to pick a group type and the matching ChallengeTutorials event. It builds the player
 * group at the origin and triggers the event for the local player.
 */
using System.Collections;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using UnityEngine;
using Thea2.Common;
using Thea2.General;
using Thea2.Server;
using PrinoVio;
using UnityEngine.SceneManagement;

namespace Thea2.Client
{
	[ActionCategory(ActionCategory.StateMachine)]
	public class FSMTutorial : StateBaseFSM
	{
		public override void OnEnter()
		{
			base.OnEnter();
			StartCoroutine(TutorialProcess());
		}

		private IEnumerator TutorialProcess()
		{
			// Events are looked up only after the modules are loaded, polling once per frame.
			while (AdventureLibrary.modules == null)
			{
				yield return null;
			}

			Group player = null;
			AdvEvent e = null;
			int tutorial = Globals.GetDynamicData<int>("Tutorial");
			// Any other value leaves the event null, so the coroutine logs an error and stops.
			switch (tutorial)
			{
				case 1:
					DBDef.Group playerDBType1 = DBDef.GROUP.TUT_WARRIOR_YANEK;
					e = AdventureLibrary.GetEvent("ChallengeTutorials", 1);
					// All three cases build the group with the same arguments and differ only in
					// group type and event index.
					player = Group.FactoryFromDBGroup(playerDBType1, 1, Vector3i.zero, true, false, true);
					break;
				case 2:
					DBDef.Group playerDBType2 = DBDef.GROUP.TUT_HUM_CHILD;
					e = AdventureLibrary.GetEvent("ChallengeTutorials", 2);
					player = Group.FactoryFromDBGroup(playerDBType2, 1, Vector3i.zero, true, false, true);
					break;
				case 3:
					DBDef.Group playerDBType3 = DBDef.GROUP.TUT_DWARF;
					e = AdventureLibrary.GetEvent("ChallengeTutorials", 3);
					player = Group.FactoryFromDBGroup(playerDBType3, 1, Vector3i.zero, true, false, true);
					break;
			}

			if (e == null)
			{
				Debug.LogError("event cannot be found");
				yield break;
			}

			if (player == null)
			{
				Debug.LogError("no player group");
			}
			else if (player.characters == null || player.characters.Count == 0)
			{
				Debug.LogError("no player group characters");
			}

			foreach (EntityReference<Character> it in player.characters)
			{
				Debug.Log("character " + it.Get().subrace);
			}

			AdventureManager.TriggerEvent(RootNetworkManager.GetMyPlayerID(), e, player);
		}

		public override void OnExit()
		{
			base.OnExit();
		}
	}
}
