/*
 * Drives a loading screen with two sliders: progress within the current step, from 0 to 100, and
 * the number of the current step out of the steps in LoadingProcess. A scene instance registers
 * itself as a static singleton in Start and clears it in OnDestroy. Loading code reports progress
 * through the static Update coroutine, which does nothing while no instance exists and throttles
 * how often the screen is redrawn.
 */
using TMPro;
using PrinoVio;
using UnityEngine;
using UnityEngine.UI;

namespace Thea2.General
{
    public class Splash : MonoBehaviour
    {
        public enum LoadingProcess
        {
            InitializingMods,
            InitializingScripts,
            LoadingDatabase,
            InitializeImageLibrary,
            InitializeSkillLibrary,
            InitializeItemFromDB,
            InitializeItemCache,
            CreationItemCache,
            PreparingAudio,
            InitializeAdventureModules,
            Finalizing,
            /// <summary>
            /// MAX is the count of real steps, 11, and is used as the total shown on the step
            /// slider.
            /// </summary>
            MAX
        }

        static Splash instance;

        public Slider sliderCurrentlyLoading;
        public Slider sliderTotalLoaded;

        public TextMeshProUGUI currentlyLoading;
        public TextMeshProUGUI totalLoaded;

        public MHThreadingSideLineSystem threader;

        /// <summary>
        /// Real time of the last shown update, used for throttling.
        /// </summary>
        private float timer;

        private void Start()
        {
            this.sliderCurrentlyLoading.maxValue = 100;
            this.sliderTotalLoaded.maxValue = (float)LoadingProcess.MAX;
            this.totalLoaded.text = 0 + "/" + (int)LoadingProcess.MAX;
            this.currentlyLoading.text = string.Empty;
            this.threader = this.gameObject.AddComponent<MHThreadingSideLineSystem>();
            instance = this;
        }

        private void OnDestroy()
        {
            instance = null;
        }

        public static System.Collections.IEnumerator Update(string header, float curentTaskProgress, LoadingProcess taskID)
        {
            if (instance == null)
                yield break;

            // Updates that arrive less than 0.15 seconds after the last shown update are dropped,
            // so frequent progress calls do not redraw the screen every time.
            if (Time.realtimeSinceStartup - instance.timer < 0.15f)
                yield break;

            // Steps are displayed starting from 1. For example, LoadingDatabase (2) sets the
            // slider to 3 and the text to "3/11".
            instance.sliderTotalLoaded.value = (int)taskID + 1;
            instance.totalLoaded.text = ((int)taskID + 1) + "/" + (int)LoadingProcess.MAX;

            // Progress is expected as a fraction from 0 to 1, for example 0.456 is shown as 46.
            instance.sliderCurrentlyLoading.value = Mathf.RoundToInt(curentTaskProgress * 100);

            instance.currentlyLoading.text = header + EnumToName(taskID);

            // Waiting one frame lets the new values render. The timer is stamped after that frame,
            // so the throttle counts from when the update was shown.
            yield return null;

            instance.timer = Time.realtimeSinceStartup;
        }

        private static string EnumToName(LoadingProcess taskID)
        {
            switch (taskID)
            {
                case LoadingProcess.InitializingMods:
                    return "Loading Mods";
                case LoadingProcess.InitializingScripts:
                    return "Initializing Scripts";
                case LoadingProcess.LoadingDatabase:
                    return "Loading Database";
                case LoadingProcess.InitializeImageLibrary:
                    return "Initialize Image Library";
                case LoadingProcess.InitializeSkillLibrary:
                    return "Initialize Skill Library";
                case LoadingProcess.InitializeItemFromDB:
                    return "Initialize Items form DB";
                case LoadingProcess.InitializeItemCache:
                    return "Initialize Item Packs Cache";
                case LoadingProcess.CreationItemCache:
                    return "Create Item Packs Cache after DB reload";
                case LoadingProcess.PreparingAudio:
                    return "Preparing Audio";
                case LoadingProcess.InitializeAdventureModules:
                    return "Initialize Adventure Modules";
                case LoadingProcess.Finalizing:
                    return "Finalizing";
            }

            // Values without a case, such as MAX, give "UNKNOWN" followed by the enum name.
            return "UNKNOWN " + taskID.ToString();
        }
    }
}
