/*
 * Shows the current season by enabling only the matching one of four season objects. It hides the
 * listed harder-mode effects when the seasons difficulty setting is 0, and it closes on the OK
 * button.
 */
using PrinoVio;
using Thea2.Common;
using UnityEngine;
using UnityEngine.UI;
using DBDef;

namespace Thea2.Client
{
    public class SeasonInfo : ScreenBase 
    {	
		public GameObject spring;
		public GameObject summer;
		public GameObject autumn;
		public GameObject winter;

        public GameObject [] nonEasyEffects;
		public Button btOk;
		override public void OnStart() // Called when the script is spawned
		{
			base.OnStart();
			InitializeScreen();
		}
		private void InitializeScreen()
		{
            Tag curr_season = GameplayUtils.CalculateSeasonClient();

            // Each object is active only when its tag equals the current season.
            spring.SetActive(curr_season == TAG.SPRING);
            summer.SetActive(curr_season == TAG.SUMMER);
            autumn.SetActive(curr_season == TAG.AUTUMN);
            winter.SetActive(curr_season == TAG.WINTER);
            if (NOGameDifficultySettings.GetInt("UI_SEASONS") == 0)
            {
                for (int i = 0; i < nonEasyEffects.Length; i++)
                {
                    nonEasyEffects[i].SetActive(false);
                }
            }
		}

		override protected bool ButtonClick(Selectable s)
		{
			// A click that the base class handles returns its result at once.
			bool result = base.ButtonClick(s);
			if (result)
			{
                return result;
			}
			if (s == btOk)
			{
				UIManager.Close(this);
			}
			return false;
		}
    }
}
