using System;
using HutongGames.PlayMaker;
using UnityEngine;
using Thea2.Common;

namespace Thea2.Client
{
	/// <summary>This state closes a game screen.</summary>
	[ActionCategory(ActionCategory.StateMachine)]
	public class FSMCloseScreen : StateBaseFSM
	{
		/// <summary>Screen to be closed.</summary>
		public UIManager.Screen screen;

		/// <summary>
		/// Action time.
		/// When ENTER: Action is triggered when the state is entered.
		/// When EXIT: Action is triggered when the state finish.
		/// </summary>
		public Close close = Close.WhenExit;

		/// <summary>
		/// Cached on enter, so WhenExit closes the same instance found then, even if another opens
		/// later.
		/// </summary>
		private ScreenBase screenInstance;

		/// <summary>Mode of close.</summary>
		public enum Close
		{
			/// <summary>OnEnter.</summary>
			WhenEnter,

			/// <summary>OnExit</summary>
			WhenExit,
		}

		public override void OnEnter()
		{
			base.OnEnter();

			screenInstance = UIManager.GetScreenByEnum<ScreenBase>(screen);
			// If the screen is not open on enter, nothing is closed on exit either.
			if (screenInstance != null && close == Close.WhenEnter)
			{
				UIManager.Close(screenInstance);
			}
		}

		public override void OnExit()
		{
			base.OnExit();

			if (screenInstance != null && close == Close.WhenExit)
			{
				UIManager.Close(screenInstance);
			}

			screenInstance = null;
		}

		public override string ToString()
		{
			return base.ToString() + ": " + screen;
		}
	}
}
