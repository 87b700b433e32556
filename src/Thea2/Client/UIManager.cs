/*
 * Owns the game's UI screens. It builds one root per Layer, maps prefab names to Screen values,
 * instantiates prefabs into those roots and tracks open instances by layer, by Screen value and,
 * for HUD layer and above, in a keyboard input stack. Opening registers a screen in these tables
 * before handing it to the state machine through OpenState. Closing goes through CloseState, and
 * Unregister removes the screen from every table and raises the close event. Lookups by class need
 * the screen class, its prefab and its Screen member to share one name, and every static method
 * uses the instance that Awake sets.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections;
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using UnrealByte.EasyJira;
using PrinoVio;
using Thea2.Common;
using Thea2.Client;

namespace Thea2.Client
{
    public class UIManager : StateMachine
    {
        /// <summary>
        /// Members have explicit numbers that do not follow their listed order. A prefab is matched
        /// to a member by exact name, never by number.
        /// </summary>
        public enum Screen
        {
            AchievementPopup = 98,
            Advancement = 0,
            AssignGodPoints = 1,
            BugReport = 72,
            CardGameUI = 2,
            CharacterProgression = 3,
            Cooking = 4,
            Crafting = 5,
            DevMenu = 6,
            DominationVictory = 97,
            EndGame = 76,
            Equip = 7,
            EventEditorCloneToModule = 8,
            EventEditorEvents = 9,
            EventEditorGraph = 10,
            EventEditorImage = 11,
            EventEditorLogic = 12,
            EventEditorModules = 13,
            EventEditorSearchTag = 14,
            Exploring = 15,
            Factions = 16,
            Gathering = 17,
            GodInfo = 94,
            GodsChosen = 69,
            GroupInfo = 18,
            Host = 19,
            HUD = 20,
            Inventory = 21,
            EntityInfo = 71,
            Join = 22,
            LoadSave = 23,
            LoadingDzievanna = 24,
            LoadingHorz = 25,
            LoadingLada = 26,
            LoadingMarovit = 27,
            LoadingNyia = 28,
            LoadingStribog = 29,
            LoadingSvarog = 30,
            LoadingTriglav = 31,
            LoadingZorya = 32,
            Lobby = 33,
            Logbook = 90,
            MainMenu = 34,
            Map = 96,
            Mods = 99,
            MPOverlay = 35,
            NavBar = 36,
            PauseMenu = 37,
            PopupAutoresolve = 85,
            PopupGeneral = 38,
            PopupNoButtons = 39,
            PopupRecycle = 75,
            PopupRename = 40,
            PopupUnlockRitual = 41,
            PopupUnlockFood = 88,
            PopupUnlockBuilding = 42,
            PopupUnlockItem = 43,
            PopupUnlockResource = 44,
            PopupUnlockSkills = 45,
            Recipe = 46,
            Research = 47,
            ResolveEvent = 48,
            Rituals = 77,
            Save = 49,
            SelectGod = 50,
            Difficulty = 51,
            SettlementInfo = 52,
            Settings = 70,
            SeasonInfo = 93,
            Theopedia = 91,
            TopLayer = 53,
            Trade = 54,
            TradeCoop = 74,
            EndDemo = 55,
            FightInfo = 56,
            MainMenuDemo = 57,
            TutorialCast = 58,
            TutorialAPLeft = 59,
            TutorialCards = 60,
            TutorialMoveEndTurn = 61,
            TutorialCamp = 62,
            TutorialEquip = 63,
            TutorialEvent = 95,
            TutorialGathering = 64,
            TutorialRecipe = 65,
            TutorialLevelUp = 73,
            TutorialDesignMode = 66,
            TutorialGodPoints = 67,
            Welcome = 68,
            TutorialGodsChosen = 78,
            TutChallenge1 = 79,
            TutChallenge2 = 80,
            TutChallenge3 = 81,
            TutChallenge4 = 82,
            TutChallenge5 = 83,
            TutorialSettle = 84,
            TutorialGroupInfo = 86,
            TutorialAdvancement = 87,
            TutorialArtifacts = 92,
            ViewGroups = 89,
            MAX = 100,
        }

        /// <summary>
        /// Screen prefabs. Each object's name must equal a Screen member to get a nameMap entry and
        /// to be found by Open with a Screen value.
        /// </summary>
        public List<GameObject> screens = new List<GameObject>();

        /// <summary>
        /// Order matters here. Roots are created in this order, and range checks rely on it: HUD
        /// and above join the keyboard stack, Standard and above are checked for blocking, and
        /// Popup alone counts for AnyPopupScreen.
        /// </summary>
        public enum Layer
        {
            TopLayer,
            UIMarkersResources,
            UIMarkers,
            NonBlocking,
            HUD,
            Standard,
            CardGameLayer,
            Popup,
            MAX,
        }

        /// <summary>
        /// Template for layer roots: TopLayer uses this object itself and every other layer gets a
        /// clone parented to this manager.
        /// </summary>
        public GameObject layerSource;

        public GameObject characterTooltip;
        public GameObject itemTooltip;
        public GameObject itemTooltipSingle;
        public GameObject attributeTooltip;
        public GameObject resourceTooltip;
        public GameObject simpleTooltip;
        public GameObject buildingTooltip;
        public GameObject mapTileTooltip;
        public GameObject skillTooltip;
        public GameObject subskillTooltip;
        public GameObject moraleTooltip;
        public GameObject rmbMenu;
        public GameObject markerMPTooltip;
        public Material grayScale;
        
        public static UIManager instance;

        public static UIManager Get()
        {
            return instance;
        }

        /// <summary>
        /// Each screen is added to exactly one layer set when opened; GetLayerFor returns Layer.MAX
        /// for a screen found in none.
        /// </summary>
        private Dictionary<Layer, HashSet<ScreenBase>> openScreensByLayer = new Dictionary<Layer, HashSet<ScreenBase>>();
        /// <summary>
        /// Instances are kept in opening order. Unregister removes a key once its list empties, so
        /// a present key means at least one open instance.
        /// </summary>
        private Dictionary<Screen, List<ScreenBase>> openScreensByEnum = new Dictionary<Screen, List<ScreenBase>>();
        private Dictionary<Layer, GameObject> layerRoots = new Dictionary<Layer, GameObject>();
        /// <summary>
        /// Filled in Awake; a prefab whose name has no Screen member gets no entry.
        /// </summary>
        private Dictionary<string, Screen> nameMap = new Dictionary<string, Screen>();
        /// <summary>
        /// Only screens on HUD layer and above, appended as they open, so the last entry is the
        /// newest.
        /// </summary>
        private List<ScreenBase> interactionStackForKeyboard = new List<ScreenBase>();

        void Awake()
        {
            instance = this;
            for (int i = 0; i < (int)Layer.MAX; ++i)
            {
                var l = (Layer)i;
                openScreensByLayer[l] = new HashSet<ScreenBase>();

                GameObject go = null;
                if(i == 0)
                {
                    go = this.layerSource;
                }
                else
                {
                    go = Instantiate(layerSource, this.transform);
                }
                
                go.name = l.ToString();
                layerRoots[l] = go;
            }

            // TopLayer's root is created first, so it is moved to the end of its parent's children
            // to render after its siblings.
            layerRoots[Layer.TopLayer].transform.SetAsLastSibling();

            foreach (var s in screens)
            {
                if (s == null)
                {
                    Debug.LogError("[ERROR]Null screen registered on UIManager!");
                    return;
                }

                // Enum.Parse throws for a name with no Screen member and is case-sensitive, and
                // Add throws for a name already mapped; both are logged and the prefab stays
                // unmapped.
                try
                {
                    var en = Enum.Parse(typeof(Screen), s.name);
                    var s2 = (Screen)en;
                    nameMap.Add(s.name, s2);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("Screen " + s.name + " does not have matching enum created! " + e);
                }
            }
            
        }

        /// <summary>
        /// Needs Awake to have run, since TopLayer is resolved through nameMap; TopLayer is the one
        /// screen ClearScreens leaves open.
        /// </summary>
        public void PostInitialize()
        {
            UIManager.Open<TopLayer>(Layer.TopLayer);
        }

        /// <summary>
        /// Closes every open screen except TopLayer. The table and each list are copied first
        /// because Close removes entries while they are being iterated (a screen that closes at
        /// once, as an instantOpen one, leaves the table within Close).
        /// </summary>
        internal static void ClearScreens()
        {
            if (Get() != null && Get().openScreensByEnum != null)
            {
                foreach (var a in new List<KeyValuePair<Screen, List<ScreenBase>>>(Get().openScreensByEnum))
                {
                    if (a.Value == null || a.Value.Count < 1) { continue; }
                    var t = new List<ScreenBase>(a.Value);
                    foreach (var b in t)
                    {
                        if (!(b is TopLayer))
                        {
                            Close(b);
                        }
                    }
                }
            }
        }

        private bool exiting;
        void Update()
        {
            if (!TLog.Get().shownFirstLog && TLog.Get().showFirstLog)
            {
                // Media Foundation and FMOD output failures each open a specific popup and clear
                // the entry without setting shownFirstLog here; the Media Foundation popup shows
                // the raw header as its text.
                if(TLog.firstCriticalHeader.Contains("Initializing Microsoft Media Foundation failed."))
                {
                    PopupGeneral.OpenPopup(null, "UI_ISSUE_ENCOUNTERED", TLog.firstCriticalHeader, "UI_CLOSE");
                    TLog.ClearFirstError();
                }
                else if (TLog.firstCriticalHeader.Contains("FMOD failed to initialize the output device"))
                {
                    PopupGeneral.OpenPopup(null, "UI_ISSUE_ENCOUNTERED", "UI_AUDIO_DRIVER_ERROR", "UI_CLOSE");
                    TLog.ClearFirstError();
                }
                else if (TLog.firstCriticalHeader.Contains("FMOD ") || TLog.firstCriticalHeader.Contains("<RI.Hid>"))
                {
                    TLog.ClearFirstError();
                }
                else
                {
                    // Any other entry opens the generic issue popup, and setting shownFirstLog
                    // makes the outer condition false on later frames.
                    TLog.Get().shownFirstLog = true;
                    PopupGeneral.OpenPopup(null, "UI_ISSUE_ENCOUNTERED", "UI_ISSUE_ENCOUNTERED_DES", "UI_CLOSE");
                }
            }
        }

        #region Screen Management

        /// <summary>
        /// A screen whose stateStatus is past Running counts as closed even while the tables still
        /// list it.
        /// </summary>
        public static bool IsOpen(ScreenBase screen)
        {
            if(screen == null || screen.stateStatus > StateStatus.Running) { return false; }

            Screen s = screen.ScreenType;
            if (Get().openScreensByEnum.ContainsKey(s))
            {
                return Get().openScreensByEnum[s].Contains(screen);
            }
            return false;
        }

        /// <summary>
        /// A name without a nameMap entry is logged and reported as not open.
        /// </summary>
        public static bool IsOpen(string screen, Layer layer)
        {
            if (!Get().nameMap.ContainsKey(screen))
            {
                Debug.LogError("[ERROR]Reference looking for panel: " + screen + " for which there is no name map!");
                return false;
            }
            var en = Get().nameMap[screen];
            return IsOpen(en, layer);
        }

        /// <summary>
        /// The layer argument is not used: any open instance of the Screen value on any layer gives
        /// true.
        /// </summary>
        public static bool IsOpen(Screen screen, Layer layer)
        {
            return Get().openScreensByEnum.ContainsKey(screen);
        }

        /// <summary>
        /// T is resolved by class name through nameMap, so T's name must match a registered prefab.
        /// </summary>
        public static bool IsOpen<T>(Layer layer)
        {
            string name = typeof(T).Name;
            return IsOpen(name, layer);
        }
        
        /// <summary>
        /// Returns the first open instance of T, whatever its layer, or opens one on the given
        /// layer. GetScreenByClass parses T's name with Enum.Parse, which throws when no Screen
        /// member has that name.
        /// </summary>
        public static T GetOrOpen<T>(Layer layer, State parent = null) where T : ScreenBase
        {
            var s = GetScreenByClass<T>();
            if(s == null)
            {
                return Open<T>(layer, parent);
            }
            return s;
        }

        /// <summary>
        /// Returns the oldest open instance of the value or opens a new one; the layer is only used
        /// for a new one.
        /// </summary>
        public static ScreenBase GetOrOpen(Screen screenEnum, Layer layer, State parent = null)
        {
            var s = GetScreenByEnum<ScreenBase>(screenEnum);
            if (s == null)
            {
                return Open<ScreenBase>(screenEnum, layer, parent);
            }
            return s;
        }

        /// <summary>
        /// Logs and returns null, instantiating nothing, when T's name has no nameMap entry.
        /// </summary>
        public static T Open<T>(Layer layer, State parent = null) where T : ScreenBase
        {
            string name = typeof(T).Name;
            if (!Get().nameMap.ContainsKey(name))
            {
                Debug.LogError("[ERROR]Reference looking for panel: " + name + " for which there is no name map!");
                return null;
            }
            var screenName = Get().nameMap[name];
            return Open<T>(screenName, layer, parent);
        }

        public static T Open<T>(string screen, Layer layer, State parent = null) where T : ScreenBase
        {
            if (!Get().nameMap.ContainsKey(screen))
            {
                Debug.LogError("[ERROR]Reference looking for panel: " + screen + " for which there is no name map!");
                return null;
            }
            var screenName = Get().nameMap[screen];
            return Open<T>(screenName, layer, parent);
        }

        public static T Open<T>(Screen screen, Layer layer, State parent = null) where T : ScreenBase
        {
            var name = screen.ToString();

            // The prefab is found by object name in screens, not through nameMap; the first match
            // is used.
            GameObject source = Get().screens.Find(o => o.name == name);
            
            return OpenCore<T>(screen, source, layer, parent);
        }

        /// <summary>
        /// Takes the Screen value from the prefab's own name, so the prefab need not be in screens,
        /// but a name matching no member makes Enum.Parse throw.
        /// </summary>
        public static T OpenFromPrefab<T>(GameObject source, Layer layer, State parent = null) where T : ScreenBase
        {
            if(source == null) { return null; }

            var name = source.name;
            var screen = (Screen)Enum.Parse(typeof(Screen), name);

            return OpenCore<T>(screen, source, layer, parent);
        }

        private static T OpenCore<T>(Screen screen, GameObject source, Layer layer, State parent = null) where T : ScreenBase
        {
            GameObject go = GameObject.Instantiate(source, Get().layerRoots[layer].transform);
            RectTransform rt = go.transform as RectTransform;
            // With zero offsets the rect matches its anchors, so a prefab with stretched anchors
            // fills its layer root.
            rt.localPosition = Vector3.zero;
            rt.offsetMax = Vector2.zero;
            rt.offsetMin = Vector2.zero;
            rt.localScale = Vector3.one;

            // Only the root object of the instance is searched for ScreenBase.
            var screenBase = go.GetComponent<ScreenBase>();
            
            if (screenBase == null)
            {
            Debug.LogError("[ERROR]Screen " + screen + " does not have ScreenBase based class instance in the root");
            return null;
            }
            
            // The screen is entered into both tables and given its ScreenType before OpenState, so
            // they already list it while it opens.
            Get().openScreensByLayer[layer].Add(screenBase);

            if (!Get().openScreensByEnum.ContainsKey(screen))
            {
                Get().openScreensByEnum[screen] = new List<ScreenBase>();
            }
            Get().openScreensByEnum[screen].Add(screenBase);
            screenBase.ScreenType = screen;
            
            Get().OpenState(screenBase, false, parent);
            
            // HUD, Standard, CardGameLayer and Popup screens join the keyboard stack; TopLayer,
            // marker and NonBlocking screens never do.
            if (layer >= Layer.HUD)
            {
                Get().interactionStackForKeyboard.Add(screenBase);
            }

            MHEventSystem.TriggerEvent(EventNames.UIScreenOpen, screenBase, layer);
            
            // The as cast yields null when the opened screen is not a T.
            return screenBase as T;
        }

        /// <summary>
        /// Coroutine form of Open&lt;T&gt;: yields one frame at a time until the screen reaches
        /// Running, so a caller can yield on it to wait for the opening to finish.
        /// </summary>
        public static IEnumerator OpenEnumerated<T>(Layer layer, State parent = null) where T : ScreenBase
        {
            var screen = Open<T>(layer, parent);

            while (screen.stateStatus < StateStatus.Running)
            {
                yield return null;
            }
        }

        public static IEnumerator OpenEnumerated(Screen screen, Layer layer, State parent = null)
        {
            var screenBase = Open<ScreenBase>(screen, layer, parent);
            while (screenBase.stateStatus < StateStatus.Running)
            {
                yield return null;
            }
        }

        /// <summary>
        /// Only the first open instance of the named Screen value is closed.
        /// </summary>
        public static void Close(string screen)
        {
            var screenBase = GetScreenByName(screen);
            if (screenBase != null)
            {
                Close(screenBase);
            }
        }

        /// <summary>
        /// Screens that are not open, or are past Running, are ignored, and once the application is
        /// quitting no state is closed.
        /// </summary>
        public static void Close(ScreenBase screen)
        {
            if(!UIManager.IsOpen(screen)) { return; } 
            if (!Get().exiting)
            {
                Get().CloseState(screen);
            }
        }

        /// <summary>
        /// A screen found in no layer set gets Layer.MAX, skips every removal and still raises
        /// UIScreenClose with that value.
        /// </summary>
        public void Unregister(ScreenBase screen)
        {
            var l = GetLayerFor(screen);

            if (l != Layer.MAX && openScreensByLayer[l].Contains(screen))
            {
                openScreensByLayer[l].Remove(screen);
            }

            // OpenCore added every screen in a layer set to the list for its ScreenType as well,
            // so this key lookup finds a list.
            if (l != Layer.MAX && openScreensByEnum[screen.ScreenType].Contains(screen))
            {
                openScreensByEnum[screen.ScreenType].Remove(screen);
            }

            // Removing the emptied key keeps IsOpen by Screen value and GetScreenByEnum from
            // treating an empty list as open.
            if (l != Layer.MAX && openScreensByEnum[screen.ScreenType].Count == 0)
            {
                openScreensByEnum.Remove(screen.ScreenType);
            }
            
            if(l >= Layer.HUD && l < Layer.MAX && interactionStackForKeyboard.Contains(screen))
            {
                interactionStackForKeyboard.Remove(screen);
            }

            MHEventSystem.TriggerEvent(EventNames.UIScreenClose, screen, l);
        }

        /// <summary>
        /// From quit onward Close does nothing.
        /// </summary>
        protected virtual void OnApplicationQuit()
        {
            exiting = true;
        }

        #endregion

        #region Accessors

        public static GameObject GetLayer(Layer l)
        {
            return Get().layerRoots[l];
        }

        /// <summary>
        /// Linear search of the layer sets; Layer.MAX stands for not found.
        /// </summary>
        public static Layer GetLayerFor(ScreenBase sb)
        {
            foreach(var v in Get().openScreensByLayer)
            {
                if (v.Value.Contains(sb)) { return v.Key; }
            }
            return Layer.MAX;
        }

        /// <summary>
        /// Enum.Parse also accepts numeric text: "20" parses to HUD, whose ToString is "HUD", so
        /// the comparison fails and null is returned. A name that is neither numeric nor a member
        /// throws.
        /// </summary>
        public static ScreenBase GetScreenByName(string screenName)
        {
            var en = (Screen)Enum.Parse(typeof(Screen), screenName);
            if (en.ToString() == screenName)
            {
                return GetScreenByEnum<ScreenBase>(en);
            }
            return null;
        }

        /// <summary>
        /// Gives the oldest open instance, since instances are appended on open and removals keep
        /// the rest in order.
        /// </summary>
        public static T GetScreenByEnum<T>(Screen screen) where T : ScreenBase
        {
            if (Get().openScreensByEnum.ContainsKey(screen))
            {
                return Get().openScreensByEnum[screen][0] as T;
            }
            return null;
        }

        public static T GetScreenByClass<T>() where T : ScreenBase
        {
            string name = typeof(T).Name;
            return GetScreenByName(name) as T;
        }

        #endregion
        #region Utilities
        /// <summary>
        /// Checks the Standard, CardGameLayer and Popup layers, counting only screens whose
        /// BlockInteractionBelow is true; with no manager it reports blocking.
        /// </summary>
        public static bool AnyBlocksingScreen()
        {
            if (Get() == null) { return true; }

            for(int i = (int)Layer.Standard; i < (int)Layer.MAX; ++i)
            {
                var l = (Layer)i;
                if (Get().openScreensByLayer[l] != null && Get().openScreensByLayer[l].Count > 0)
                {
                    foreach(var v in Get().openScreensByLayer[l])
                    {
                        if (v.BlockInteractionBelow()) { return true; }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same test as AnyBlocksingScreen, limited to the Popup layer.
        /// </summary>
        public static bool AnyPopupScreen()
        {
            for (int i = (int)Layer.Popup; i < (int)Layer.MAX; ++i)
            {
                var l = (Layer)i;
                if (Get().openScreensByLayer[l] != null && Get().openScreensByLayer[l].Count > 0)
                {
                    foreach (var v in Get().openScreensByLayer[l])
                    {
                        if (v.BlockInteractionBelow()) { return true; }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True while the pointer is over an object the current EventSystem detects.
        /// </summary>
        public static bool IsOverUI()
        {
            if (EventSystem.current.IsPointerOverGameObject())
            {
                return true; // We are hovering
            }
            return false;
        }

        /// <summary>
        /// Sends a pointer click straight to the selectable's object through ExecuteEvents, using
        /// new event data with no pointer position.
        /// </summary>
        public static void ClickFromScript(Selectable s)
        {
            var data = new PointerEventData(EventSystem.current);
            ExecuteEvents.Execute(s.gameObject, data, ExecuteEvents.pointerClickHandler);
        }

        /// <summary>
        /// With the stack HUD, Inventory, then a tutorial on top, Inventory is found after skipping
        /// the tutorial and gets true, while HUD gets false because the walk stops at Inventory.
        /// </summary>
        public static bool IsTopForInput(ScreenBase sb)
        {
            if (Get().interactionStackForKeyboard.Count > 0)
            {
                var count = Get().interactionStackForKeyboard.Count;
                for (int i = count-1; i >= 0; --i)
                {
                    var s = Get().interactionStackForKeyboard[i];
                    if (s == sb) { return true; } //first thing found is right
                    if (!(s is ITutorials)) { break; } //stop unless it is a tutorial
                }
            }
            return false;
        }

        #endregion
    }
}
