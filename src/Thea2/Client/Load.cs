/*
 * A loading screen that shows world initialization progress and then hands control to the HUD.
 * PreStart registers two listeners: one for loading-progress events, which record the latest
 * creation stage, and one for the first new-turn message, which closes the screen. OnStart finds
 * the slider and the percentage label. The progress handler and UpdateState both call
 * UpdateScreen, which polls the World's progress each time. When the World reports Ready and the
 * last recorded stage is Finished, UpdateScreen marks the World Finished and opens the HUD.
 * GetLoadScreenName separately picks a god-specific loading screen for the local player.
 */
using System;
using System.Collections.Generic;
using PrinoVio;
using Thea2.Common;
using Thea2.General;

using UnityEngine;
using UnityEngine.Video;
using UnityEngine.UI;

namespace Thea2.Client
{
    public class Load : ScreenBase
    {
        public enum CreationStates { Start, WorldGeneration, Groups, Factions, Finished, MAX }

        private Slider slider;
        private TMPro.TextMeshProUGUI tf;

        /// <summary>
        /// Starts at -1 so the first UpdateScreen call redraws the slider and label for any
        /// non-negative progress value.
        /// </summary>
        private float progress = -1;
        /// <summary>
        /// Holds the last stage received through a loading-progress event. It is half of the
        /// condition UpdateScreen checks before opening the HUD.
        /// </summary>
        public CreationStates creationStates = CreationStates.Start;

        protected override void Awake()
        {
            // Set before base.Awake runs, so the flag is already in place during the base setup.
            instantOpen = true;

            base.Awake();
        }

        public static UIManager.Screen GetLoadScreenName()
        {
            // The local player's ID must be in playerIDs. If it is not, FindIndex returns -1 and
            // indexing playerGods throws.
            NOPLayerList pl = ConnectionManager.GetPlayerList();
            int myPlayerIndex = pl.playerIDs.FindIndex(o => o == RootNetworkManager.GetMyPlayerID());
            string godName = pl.playerGods[myPlayerIndex];

            // Compares the player's god name with each god's DB name in turn, and the first match
            // picks the screen.
            if (DBDef.DBHelpers.GetDBName(DBDef.GOD.DZIEVANNA) == godName) return UIManager.Screen.LoadingDzievanna;
            if (DBDef.DBHelpers.GetDBName(DBDef.GOD.HORZ) == godName) return UIManager.Screen.LoadingHorz;
            if (DBDef.DBHelpers.GetDBName(DBDef.GOD.LADA) == godName) return UIManager.Screen.LoadingLada;
            if (DBDef.DBHelpers.GetDBName(DBDef.GOD.MAROVIT) == godName) return UIManager.Screen.LoadingMarovit;
            if (DBDef.DBHelpers.GetDBName(DBDef.GOD.NYIA) == godName) return UIManager.Screen.LoadingNyia;
            if (DBDef.DBHelpers.GetDBName(DBDef.GOD.STRIBOG) == godName) return UIManager.Screen.LoadingStribog;
            if (DBDef.DBHelpers.GetDBName(DBDef.GOD.SVAROG) == godName) return UIManager.Screen.LoadingSvarog;
            if (DBDef.DBHelpers.GetDBName(DBDef.GOD.TRIGLAV) == godName) return UIManager.Screen.LoadingTriglav;
            if (DBDef.DBHelpers.GetDBName(DBDef.GOD.ZORYA) == godName) return UIManager.Screen.LoadingZorya;

            // Returned when no god matches, for example when the player has not chosen a god yet
            // and the name is empty.
            return UIManager.Screen.MAX;
        }

        /// <summary>
        /// Builds "TypeName-Value" from any enum, so CreationStates.Groups gives
        /// "CreationStates-Groups".
        /// </summary>
        public static string Get(Enum e)
        {
            Type eType = e.GetType();
            return eType.Name + "-" + e.ToString();
        }

        public override System.Collections.IEnumerator PreStart()
        {
            yield return base.PreStart();

            SetVisible(true, false);

            // Both listeners are registered with this screen as their owner.
            MHEventSystem.RegisterListener(EventNames.LoadingProgress,LoadingProgressHandler, this);
            MHEventSystem.RegisterListener<NONewTurn>(GameStarted, this);
        }

        /// <summary>
        /// The event payload must be a boxed CreationStates value, or the cast throws. The screen is
        /// updated at once, so the HUD opens before the server's first turn reaches the client.
        /// </summary>
        void LoadingProgressHandler(object sender, object e)
        {
            creationStates = (CreationStates)e;
            UpdateScreen();
        }

        public override void OnStart()
        {
            base.OnStart();

            slider = GameObjectUtils.FindByNameGetComponent<Slider>(this.gameObject, "ProgressBarHorizontal");
            tf = GameObjectUtils.FindByNameGetComponent<TMPro.TextMeshProUGUI>(this.gameObject, "Loaded");
            UpdateScreen();
        }

        public override void UpdateState()
        {
            base.UpdateState();

            UpdateScreen();
        }

        public void UpdateScreen()
        {
            // Progress is read fresh on every call, so the screen keeps following the World even
            // when no event arrives.
            float newProgress = World.GetInstance().InitializationProgress;
            // Redraws only on a change, so repeated UpdateState calls with the same value leave
            // the UI untouched.
            if (newProgress != progress)
            {
                progress = newProgress;
                slider.value = newProgress;
                // Progress is treated as a fraction, so 0.456 becomes RoundToInt(45.6) = 46 and is
                // shown as "46%".
                tf.text = Mathf.RoundToInt(newProgress * 100) + "%";
            }

            // The HUD waits for both the World's own Ready state and a Finished stage from the
            // progress event. Either one alone is not enough.
            if (World.GetInstance().creationState == World.CreationState.Ready && creationStates == CreationStates.Finished)
            {
                // Moving the World to Finished makes this condition false from then on, so the HUD
                // is opened only once.
                World.GetInstance().creationState = World.CreationState.Finished;
                UIManager.Open<HUD>(UIManager.Layer.HUD);
            }
        }

        private void GameStarted(object sender, object e)
        {
            // The first NONewTurn message closes the loading screen.
            UIManager.Close(this);
        }
    }
}
