/*
 * Tears down gameplay state on entry, clearing UI screens, selection, world, entities, skills,
 * memory and weather in one pass, then forcing a garbage collection and waiting one frame. If a
 * save is being loaded, it destroys the network manager, sets the LoadSP flag and fires LoadGame;
 * otherwise the state finishes.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HutongGames.PlayMaker;
using System;

using Thea2.Common;
using Thea2.General;
using Thea2.Server;
using PrinoVio;

namespace Thea2.Client
{
	[ActionCategory(ActionCategory.StateMachine)]
	public class FSMGameClearup : StateBaseFSM
	{
		public override void OnEnter()
		{
			base.OnEnter();

			StartCoroutine(Starting());
		}

		public IEnumerator Starting()
		{
			NOGameDifficultySettings.Clear();
			WorldUIMarkerManager.Clear();
			UIManager.ClearScreens();		
			GroupSelectionManager.Clear();
			World.Clear();
			GameInstance.Clear();
			FOVShaderParams.GetInstance().Clear();
			SkillInstance.Clear();
			SkillManager.Get().ClearRegister();
			EntityManager.Clear();
			ClientTurnSummaryData.StopCollectingData();
			MemoryManager.ClearGameplay();
			WeatherManager.ClearWeather();

			GC.Collect();

			yield return null;

			if (SaveManager.Get().mode == SaveManager.Mode.Loading)
			{
				RootNetworkManager.DestroyInstance();
				Globals.SetDynamicData<bool>("LoadSP", true);
				GameFSM.SendEvent("LoadGame");
				SaveManager.loadingStall = false;
			}
			else
			{
				Finish();
			}
		}
	}
}
