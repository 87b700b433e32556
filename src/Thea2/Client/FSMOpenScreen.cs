using HutongGames.PlayMaker;
using UnityEngine;
using Thea2.Common;

namespace Thea2.Client
{
	/// <summary>This state opens a game screen.</summary>
	[ActionCategory(ActionCategory.StateMachine)]
	public class FSMOpenScreen : StateBaseFSM
	{
		/// <summary>Screen to be opened.</summary>
		public UIManager.Screen screen;

		/// <summary>Layer where the screen should be opened.</summary>
		public UIManager.Layer layer = UIManager.Layer.Standard;

		/// <summary>Close the screen when this state finishes.</summary>
		public bool closeWhenExit = true;

		private ScreenBase screenInstance;

		public override void OnEnter()
		{
			base.OnEnter();
			// An already open screen is reused, and with closeWhenExit it is closed on exit even
			// if another state opened it.
			screenInstance = UIManager.GetOrOpen(screen, layer);
		}

		public override void OnExit()
		{
			base.OnExit();

			if (screenInstance != null && closeWhenExit)
			{
				UIManager.Close(screenInstance);
			}
		}

		public override string ToString()
		{
			return base.ToString() + ": " + screen;
		}
	}
}
