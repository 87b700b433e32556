/*
 * Screen whose optional Advance and Back buttons send matching events to the game state machine
 * once base startup has finished.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Thea2.Common;

namespace Thea2.Client
{
	public class GameSMScreen : ScreenBase
	{
		public Button advance;
		public Button back;

	    public override IEnumerator PostStart()
	    {
	        yield return base.PostStart();

	        if (advance != null) {
				advance.onClick.AddListener(() => {
					GameFSM.SendEvent("Advance");
				});
			}

			if (back != null) {
				back.onClick.AddListener(() => {
					GameFSM.SendEvent("Back");
				});
			}
	    }

		/// <summary>
		/// Removes every click listener on both buttons, including any added outside PostStart.
		/// </summary>
		public void CleanButtons()
		{
			if (advance != null) {
				advance.onClick.RemoveAllListeners();
			}
			
			if (back != null) {
				back.onClick.RemoveAllListeners();
			}
		}
	}
}
