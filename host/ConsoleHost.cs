using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using PrinoVio;
using Thea2.Client;
using Thea2.Common;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// The console in place of a window. Between commands it runs frames until the game is idle
    /// (the flow is not loading or connecting, no screen is opening or closing, nothing changed
    /// for a few frames), with a cap; then it prints what the open screens show: their active
    /// texts and the names of their active controls with their state. Commands name controls by
    /// their object name; when several active controls of the open screens share a name, the
    /// printout numbers them (Name#2).
    /// </summary>
    public class ConsoleHost
    {
        public const string CommandHelp =
            "click <name> [right] | toggle <name> [on|off] | fill <name> <text|number> | choose <dropdown> <option> | key <KeyCode>... | " +
            "cell <x> <y> [left|right] | drag <name> <onto name> | wait [frames] | show | quit   (a bare control name clicks it)";

        private const int StableFrames = 3;

        private readonly TextWriter output;
        private readonly int maxFrames;
        private readonly double timeout;

        public ConsoleHost(TextWriter output, int maxFrames, double timeoutSeconds)
        {
            this.output = output;
            this.maxFrames = maxFrames;
            timeout = timeoutSeconds;
        }

        /// <summary>Boots, then reads commands until quit, the end of the input, or the game quitting. Returns the exit code.</summary>
        public int Run(TextReader input, bool interactive)
        {
            if (interactive)
            {
                output.WriteLine("commands: " + CommandHelp);
            }
            Settle();
            Print();
            while (!Application.quitRequested)
            {
                if (interactive)
                {
                    output.Write("> ");
                    output.Flush();
                }
                string line = input.ReadLine();
                if (line == null)
                {
                    break;
                }
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (!interactive)
                {
                    output.WriteLine("> " + line);
                }
                if (!Execute(line))
                {
                    break;
                }
                output.Flush();
            }
            if (Application.quitRequested)
            {
                output.WriteLine("(the game quit)");
            }
            EngineLoop.Quit();
            output.Flush();
            return 0;
        }

        /// <summary>Runs one command and prints the screens after it. False ends the program.</summary>
        private bool Execute(string line)
        {
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string command = words[0].ToLowerInvariant();
            string rest = line.Substring(words[0].Length).Trim();
            bool settle = true;
            switch (command)
            {
                case "quit":
                case "exit":
                    return false;
                case "show":
                    settle = false;
                    break;
                case "wait":
                    if (words.Length > 1)
                    {
                        int frames;
                        if (!int.TryParse(words[1], out frames) || frames < 0)
                        {
                            output.WriteLine("wait takes a number of frames");
                            return true;
                        }
                        EngineLoop.RunFrames(frames);
                        settle = false;
                    }
                    break;
                case "click":
                    if (!Click(rest))
                    {
                        return true;
                    }
                    break;
                case "toggle":
                    if (!Toggle(words))
                    {
                        return true;
                    }
                    break;
                case "fill":
                    if (!Fill(words, rest))
                    {
                        return true;
                    }
                    break;
                case "choose":
                    if (!Choose(words, rest))
                    {
                        return true;
                    }
                    break;
                case "key":
                    if (!Key(words))
                    {
                        return true;
                    }
                    break;
                case "cell":
                    if (!Cell(words))
                    {
                        return true;
                    }
                    break;
                case "drag":
                    if (!Drag(words))
                    {
                        return true;
                    }
                    break;
                case "help":
                    output.WriteLine("commands: " + CommandHelp);
                    return true;
                default:
                    // A bare name clicks that control.
                    if (!Click(line))
                    {
                        return true;
                    }
                    break;
            }
            if (settle)
            {
                Settle();
            }
            if (Application.quitRequested)
            {
                return false;
            }
            Print();
            return true;
        }

        #region Commands

        private bool Click(string name)
        {
            // "click NAME right": a right-button click; NAME may also be an open screen, for a
            // click on its background (a screen that takes clicks itself, as the editor graph).
            PointerEventData click = new PointerEventData(EventSystem.current);
            if (name.EndsWith(" right", StringComparison.OrdinalIgnoreCase))
            {
                click.button = PointerEventData.InputButton.Right;
                name = name.Substring(0, name.Length - 6).Trim();
            }
            ScreenBase screen = ReachableScreens().FindLast(s => s.ScreenType.ToString() == name && s is IPointerClickHandler);
            if (screen != null)
            {
                // the mouse clicks in the middle of the screen, and stays there
                Vector3 middle = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
                click.position = middle;
                Input.SetMousePosition(middle);
                ExecuteEvents.Execute(screen.gameObject, click, ExecuteEvents.pointerClickHandler);
                return true;
            }
            Control c = Find(name);
            if (c == null)
            {
                return false;
            }
            if (c.selectable != null && !c.selectable.IsInteractable())
            {
                output.WriteLine("(" + c.display + " is not interactable)");
            }
            bool rightClick = click.button == PointerEventData.InputButton.Right;
            if (rightClick)
            {
                // the pointer rests on the control first (its tooltip opens), then the right
                // button goes down and up over it (a tooltip's right click opens the full info)
                ExecuteEvents.Execute(c.go, click, ExecuteEvents.pointerEnterHandler);
                EngineLoop.Tick();
            }
            ExecuteEvents.Execute(c.go, click, ExecuteEvents.pointerClickHandler);
            if (rightClick)
            {
                Input.PressMouseButton(1);
            }
            return true;
        }

        private bool Toggle(string[] words)
        {
            if (words.Length < 2)
            {
                output.WriteLine("toggle <name> [on|off]");
                return false;
            }
            string last = words[words.Length - 1].ToLowerInvariant();
            bool hasState = words.Length > 2 && (last == "on" || last == "off");
            string name = string.Join(" ", words, 1, words.Length - (hasState ? 2 : 1));
            Control c = Find(name);
            if (c == null)
            {
                return false;
            }
            UnityEngine.UI.Toggle t = c.go.GetComponent<UnityEngine.UI.Toggle>();
            if (t == null)
            {
                output.WriteLine(c.display + " is not a toggle");
                return false;
            }
            if (hasState && t.isOn == (last == "on"))
            {
                output.WriteLine("(" + c.display + " is already " + last + ")");
                return true;
            }
            return Click(c.display);
        }

        private bool Fill(string[] words, string rest)
        {
            if (words.Length < 2)
            {
                output.WriteLine("fill <name> <text>");
                return false;
            }
            string name = words[1];
            string text = rest.Substring(name.Length).Trim();
            Control c = Find(name);
            if (c == null)
            {
                return false;
            }
            TMP_InputField tmp = c.go.GetComponent<TMP_InputField>();
            InputField plain = c.go.GetComponent<InputField>();
            Slider slider = c.go.GetComponent<Slider>();
            float number;
            if (slider != null && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                slider.value = number;
            }
            else if (tmp != null)
            {
                tmp.text = text;
                tmp.onEndEdit.Invoke(tmp.text);
            }
            else if (plain != null)
            {
                plain.text = text;
            }
            else
            {
                output.WriteLine(c.display + " is not an input field or slider");
                return false;
            }
            return true;
        }

        private bool Choose(string[] words, string rest)
        {
            if (words.Length < 3)
            {
                output.WriteLine("choose <dropdown> <option>");
                return false;
            }
            Control c = Find(words[1]);
            if (c == null)
            {
                return false;
            }
            DropDownFilters dropdown = c.go.GetComponent<DropDownFilters>();
            if (dropdown == null)
            {
                output.WriteLine(c.display + " is not a dropdown");
                return false;
            }
            string option = rest.Substring(words[1].Length).Trim();
            List<string> labels = dropdown.GetOptionLabels();
            int index = labels.IndexOf(option);
            if (index < 0 && (!int.TryParse(option, out index) || index < 0 || index >= labels.Count))
            {
                output.WriteLine(c.display + " has no option " + option + " (options: " + string.Join(" | ", labels.ToArray()) + ")");
                return false;
            }
            // As a person does: open the list, pick the option.
            if (DropDownFilters.singleOpenedDropDown != dropdown)
            {
                ExecuteEvents.Execute(c.go, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
            }
            dropdown.Choose(index);
            return true;
        }

        private bool Key(string[] words)
        {
            // Mouse0..Mouse6 are the mouse buttons, as Unity names them (releasing the left button
            // ends a drag, e.g. a link in the event editor graph)
            int button;
            if (words.Length == 2 && words[1].StartsWith("Mouse", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(words[1].Substring(5), out button) && button >= 0 && button <= 6)
            {
                Input.PressMouseButton(button);
                return true;
            }
            // "key F2 Alpha3": the keys before the last are held down while the last is pressed
            KeyCode[] keys = new KeyCode[words.Length - 1];
            for (int i = 1; i < words.Length; i++)
            {
                if (!TryParseEnum(words[i], out keys[i - 1]))
                {
                    keys = new KeyCode[0];
                    break;
                }
            }
            if (keys.Length == 0)
            {
                output.WriteLine("key <KeyCode> [<KeyCode>...], one of: " + string.Join(" ", Enum.GetNames(typeof(KeyCode))));
                return false;
            }
            for (int i = 0; i < keys.Length - 1; i++)
            {
                Input.SetKey(keys[i], true);
            }
            Input.PressKey(keys[keys.Length - 1]);
            if (keys.Length > 1)
            {
                // down, then up while the others are still held; then they are let go
                EngineLoop.RunFrames(2);
                for (int i = 0; i < keys.Length - 1; i++)
                {
                    Input.SetKey(keys[i], false);
                }
            }
            return true;
        }

        /// <summary>
        /// A click on map cell (x, y) (cube coordinates, z = -x - y), the way FSMCoreGame reads
        /// clicks: the map is scrolled to the cell (CameraControler.CenterAt, which brings the
        /// point under the mouse there, so the mouse first rests in the middle of the screen) until
        /// the view is at rest, the mouse is put where the camera sees the cell's centre and the
        /// button is pressed for a frame. A cell off the map is refused, and so is any cell while a
        /// screen is open (the game's ScreenOpen flag: the map neither scrolls nor takes clicks).
        /// </summary>
        private bool Cell(string[] words)
        {
            int x, y;
            if (words.Length < 3 || !int.TryParse(words[1], out x) || !int.TryParse(words[2], out y))
            {
                output.WriteLine("cell <x> <y> [left|right]");
                return false;
            }
            bool right = words.Length > 3 && words[3].ToLowerInvariant() == "right";
            Camera camera = Camera.main;
            if (camera == null)
            {
                output.WriteLine("there is no camera to click through");
                return false;
            }
            Vector3i cell = new Vector3i(x, y, -x - y);
            if (PrinoVio.World.GetInstance() == null || PrinoVio.World.GetInstance().GetHexAt(cell) == null)
            {
                output.WriteLine("cell " + x + " " + y + " is not on the map");
                return false;
            }
            if (Flag(ClientManager.EBusy.ScreenOpen))
            {
                output.WriteLine("the map takes no clicks while a screen is open");
                return false;
            }
            // The map is scrolled to the cell first and the view left to come to rest, so the
            // camera does not glide between aiming and the click.
            Input.SetMousePosition(new Vector3(Screen.width / 2f, Screen.height / 2f, 0f));
            EngineLoop.Tick();
            if (CameraControler.Get() != null)
            {
                CameraControler.CenterAt(cell);
            }
            Vector3 last = new Vector3(float.NaN, 0f, 0f);
            for (int frame = 0; frame < 600 && camera.transform.position != last; frame++)
            {
                last = camera.transform.position;
                EngineLoop.Tick();
            }
            Vector3 world = cell.HexToWorld3D();
            Vector3 viewport = camera.WorldToViewportPoint(world);
            Input.SetMousePosition(new Vector3(viewport.x * Screen.width, viewport.y * Screen.height, 0f));
            // the pointer rests on the cell a frame before the click, as a hand does: the game
            // plans the move to the hovered cell and the click confirms that plan
            EngineLoop.Tick();
            Input.PressMouseButton(right ? 1 : 0);
            return true;
        }

        /// <summary>
        /// A drag of one control onto another (a list row onto a row of another list), as the
        /// pointer does it: the drag begins on the first, the pointer enters the second, the drag
        /// ends.
        /// </summary>
        private bool Drag(string[] words)
        {
            if (words.Length != 3)
            {
                output.WriteLine("drag <name> <onto name>");
                return false;
            }
            Control from = Find(words[1]);
            // a drop area that is no control (a list's panel) is found by its object name
            GameObject ontoGo = FindDropArea(words[2]);
            if (ontoGo == null)
            {
                Control onto = Find(words[2]);
                ontoGo = onto != null ? onto.go : null;
            }
            if (from == null || ontoGo == null)
            {
                output.WriteLine("no control named '" + (from == null ? words[1] : words[2]) + "' on the open screens");
                return false;
            }
            // the left button is held through the drag (the game ends a drag it finds released)
            Input.SetMouseButton(0, true);
            EngineLoop.RunFrames(1);
            PointerEventData pointer = new PointerEventData(EventSystem.current);
            ExecuteEvents.Execute(from.go, pointer, ExecuteEvents.beginDragHandler);
            ExecuteEvents.Execute(ontoGo, pointer, ExecuteEvents.pointerEnterHandler);
            ExecuteEvents.Execute(from.go, pointer, ExecuteEvents.endDragHandler);
            Input.SetMouseButton(0, false);
            return true;
        }

        /// <summary>The active object of that name on the topmost open screen that takes a pointer.</summary>
        private static GameObject FindDropArea(string name)
        {
            List<ScreenBase> screens = ReachableScreens();
            for (int i = screens.Count - 1; i >= 0; i--)
            {
                foreach (MonoBehaviour b in screens[i].GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (b.gameObject.name == name && b.isActiveAndEnabled && b is IPointerEnterHandler)
                    {
                        return b.gameObject;
                    }
                }
            }
            return null;
        }

        private static bool TryParseEnum<T>(string text, out T value) where T : struct
        {
            if (Enum.TryParse(text, true, out value) && Enum.IsDefined(typeof(T), value))
            {
                return true;
            }
            value = default(T);
            return false;
        }

        #endregion

        #region Frames

        /// <summary>Runs frames until the game is idle, at most maxFrames frames or timeout seconds.</summary>
        public bool Settle()
        {
            Stopwatch clock = Stopwatch.StartNew();
            string last = null;
            int stable = 0;
            for (int frame = 0; frame < maxFrames && clock.Elapsed.TotalSeconds < timeout; frame++)
            {
                EngineLoop.Tick();
                if (Application.quitRequested)
                {
                    return true;
                }
                string signature = Signature();
                stable = !Busy() && signature == last ? stable + 1 : 0;
                last = signature;
                if (stable >= StableFrames)
                {
                    return true;
                }
                if (frame % 8 == 7)
                {
                    // Worker threads (database, modules, world) get the processor now and then.
                    Thread.Sleep(1);
                }
            }
            output.WriteLine("(the game did not settle: state " + StateName(Scenes.MainFsm) + ")");
            return false;
        }

        private static string StateName(PlayMakerFSM fsm)
        {
            return fsm == null || !fsm.Fsm.Started ? "-" : fsm.Fsm.ActiveStateName;
        }

        /// <summary>Whether the game is working on its own: loading, connecting, a screen opening or closing.</summary>
        private static bool Busy()
        {
            PlayMakerFSM main = Scenes.MainFsm;
            if (main == null || !main.Fsm.Started || UIManager.Get() == null)
            {
                return true;
            }
            bool popupWaits = false;
            bool loading = false;
            foreach (ScreenBase s in OpenScreens())
            {
                // a screen opening (PreStart waits for the server's data) or closing while it waits
                // for the server's ping (Inventory's transfers) waits for another program when the
                // server is the master's
                if (s.stateStatus != State.StateStatus.Active && !(ServerElsewhere()
                    && (s.stateStatus == State.StateStatus.PreStart || (s.stateStatus > State.StateStatus.Running && Flag(ClientManager.EBusy.Ping)))))
                {
                    return true;
                }
                loading |= s is Load;
                if (UIManager.GetLayerFor(s) == UIManager.Layer.Popup)
                {
                    popupWaits = true;
                }
            }
            // A popup waits for the player, whatever the flow is doing (except booting: the
            // popup that reports an error during the boot is shown once the boot has ended).
            string state = main.Fsm.ActiveStateName;
            if (popupWaits && state != GameFlow.Startup && state != "ProfileSync")
            {
                return false;
            }
            if (Array.IndexOf(GameFlow.WorkingStates, state) >= 0)
            {
                return true;
            }
            PlayMakerFSM turn = Scenes.TurnFsm;
            if (turn != null && turn.enabled && turn.Fsm.Started && Array.IndexOf(GameFlow.WorkingTurnStates, turn.Fsm.ActiveStateName) >= 0
                && !WaitsForOthers(turn.Fsm.ActiveStateName))
            {
                return true;
            }
            if (loading)
            {
                return true;
            }
            // A load in its first mode waits on the flow above (a hosted load, on the players).
            SaveManager save = SaveManager.Get();
            return save != null && save.mode > SaveManager.Mode.Loading;
        }

        /// <summary>
        /// Whether a working turn state waits for this player or for another program rather than
        /// for this one: InitTurn or EnemyTurn (an event met on the enemies' moves) while a screen,
        /// an invitation or a co-op trade waits for an answer; in multiplayer the ended turn, for
        /// the other players to end theirs; on a program whose server is the master's, every state.
        /// </summary>
        private static bool WaitsForOthers(string state)
        {
            if (ServerElsewhere() || (state == "EndTurnPressed" && Multiplayer()))
            {
                return true;
            }
            return (state == "InitTurn" || state == "EnemyTurn")
                && (Flag(ClientManager.EBusy.ScreenOpen) || Flag(ClientManager.EBusy.InvitationWaiting) || Flag(ClientManager.EBusy.CoopTrade));
        }

        /// <summary>Whether the game's client has that busy flag set (none before the game's network scene is there).</summary>
        private static bool Flag(ClientManager.EBusy flag)
        {
            return ClientManager.Get() != null && ClientManager.BusyByFlag(flag);
        }

        private static bool Multiplayer()
        {
            return ConnectionManager.GetPlayerList() != null && ConnectionManager.IsMultiplayer();
        }

        /// <summary>Whether the game's server runs in another program (a multiplayer game this program joined).</summary>
        private static bool ServerElsewhere()
        {
            return Multiplayer() && !PhotonManager.IsMaster();
        }

        private static string Signature()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(StateName(Scenes.MainFsm)).Append('|').Append(StateName(Scenes.TurnFsm != null && Scenes.TurnFsm.enabled ? Scenes.TurnFsm : null));
            foreach (ScreenBase s in OpenScreens())
            {
                sb.Append('|').Append(s.ScreenType).Append(':').Append(s.stateStatus);
            }
            return sb.ToString();
        }

        #endregion

        #region Screens

        private sealed class Control
        {
            public int screen;
            public int order;
            public GameObject go;
            public string display;
            public Selectable selectable;
        }

        /// <summary>The open screens (and those still closing), bottom layer first, in the order they lie in each layer.</summary>
        private static List<ScreenBase> OpenScreens()
        {
            List<ScreenBase> list = new List<ScreenBase>();
            UIManager ui = UIManager.Get();
            if (ui == null)
            {
                return list;
            }
            Transform root = ui.transform;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform layer = root.GetChild(i);
                for (int j = 0; j < layer.childCount; j++)
                {
                    ScreenBase s = layer.GetChild(j).GetComponent<ScreenBase>();
                    if (s != null && s.stateStatus < State.StateStatus.Closed && (s.stateStatus > State.StateStatus.Running || UIManager.IsOpen(s)))
                    {
                        list.Add(s);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// The open screens the player reaches: while a screen on Standard or a higher layer blocks
        /// interaction below it (UIManager.AnyBlocksingScreen), those on the HUD layer and the layers
        /// under it (TopLayer aside) are covered, neither printed nor clickable.
        /// </summary>
        private static List<ScreenBase> ReachableScreens()
        {
            bool blocked = UIManager.AnyBlocksingScreen();
            return OpenScreens().FindAll(s => !blocked || UIManager.GetLayerFor(s) == UIManager.Layer.TopLayer || UIManager.GetLayerFor(s) >= UIManager.Layer.Standard);
        }

        /// <summary>Whether the screen shows: a screen still waiting to open or in PreStart (where it waits for its data) shows nothing yet.</summary>
        private static bool Shown(ScreenBase s)
        {
            return s.stateStatus > State.StateStatus.PreStart;
        }

        /// <summary>Prints the open screens: per screen its active texts and controls.</summary>
        public void Print()
        {
            PlayMakerFSM turn = Scenes.TurnFsm;
            output.WriteLine("-- " + StateName(Scenes.MainFsm) + (turn != null && turn.enabled && turn.Fsm.Started ? " / " + turn.Fsm.ActiveStateName : string.Empty));
            List<Control> controls = new List<Control>();
            foreach (ScreenBase s in ReachableScreens())
            {
                List<string> lines = new List<string>();
                if (Shown(s))
                {
                    Describe(s.gameObject, lines, controls);
                }
                if (lines.Count == 0 && UIManager.GetLayerFor(s) == UIManager.Layer.TopLayer)
                {
                    continue;
                }
                string status = s.stateStatus == State.StateStatus.Active ? string.Empty : " (" + s.stateStatus + ")";
                output.WriteLine("== " + s.ScreenType + status);
                foreach (string l in lines)
                {
                    output.WriteLine("  " + l);
                }
            }
            PrintMap();
            output.Flush();
        }

        /// <summary>
        /// While the HUD is open, what it shows on the map rather than in texts: the turn with the
        /// time of day (its day/night icon), the selected group's cell (for the cell command) and
        /// its characters.
        /// </summary>
        private void PrintMap()
        {
            if (HUD.Get() == null || FSMCoreGame.Get() == null || GroupSelectionManager.Get() == null)
            {
                return;
            }
            StringBuilder line = new StringBuilder("== map:");
            NONewTurn turn = FSMCoreGame.GetTurnData();
            if (turn != null)
            {
                line.Append(" turn " + turn.turnNumber + (Thea2.GameplayUtils.CalculateIsDay(turn.turnNumber) ? " (day)" : " (night)") + ";");
            }
            ClientGroupData group = GroupSelectionManager.Get().GetSelectedGroup();
            if (group == null)
            {
                line.Append(" no group selected");
            }
            else
            {
                List<string> characters = group.GetCharacters().ConvertAll(c => c.GetName());
                line.Append(" selected \"" + group.Get().Name + "\" at cell " + group.GetPos().x + " " + group.GetPos().y
                    + "; characters: " + (characters.Count > 0 ? string.Join(", ", characters.ToArray()) : "none"));
            }
            output.WriteLine(line.ToString());
        }

        /// <summary>The active controls and texts under go, in hierarchy order.</summary>
        private static void Describe(GameObject go, List<string> lines, List<Control> controls)
        {
            if (!go.activeInHierarchy)
            {
                return;
            }
            int firstLine = lines.Count;
            int firstControl = controls.Count;
            string name = ShownName(go);
            TMP_Text text = go.GetComponent<TMP_Text>();
            string shown = text != null && text.enabled ? Clean(text.text) : string.Empty;
            string line = null;

            Selectable sel = go.GetComponent<Selectable>();
            DropDownFilters dropdown = go.GetComponent<DropDownFilters>();
            DragDropItem drag = go.GetComponent<DragDropItem>();
            string picture = PictureName(go);
            GameObject labelObject = null;
            if (shown.Length == 0 && (sel is Button || sel is UnityEngine.UI.Toggle))
            {
                // A button shows the text of its label child.
                labelObject = LabelOf(go);
                if (labelObject != null)
                {
                    shown = Clean(labelObject.GetComponent<TMP_Text>().text);
                }
            }
            string label = shown.Length > 0 ? " \"" + shown + "\"" : string.Empty;
            if (sel != null && sel.enabled)
            {
                string disabled = sel.IsInteractable() ? string.Empty : " (disabled)";
                string display = Register(go, sel, controls);
                if (sel is UnityEngine.UI.Toggle)
                {
                    line = "toggle " + display + " " + (((UnityEngine.UI.Toggle)sel).isOn ? "on" : "off") + disabled + label;
                }
                else if (sel is Slider)
                {
                    line = "slider " + display + " = " + ((Slider)sel).value.ToString(CultureInfo.InvariantCulture) + disabled;
                }
                else if (sel is TMP_InputField)
                {
                    line = "input " + display + " = \"" + Clean(((TMP_InputField)sel).text) + "\"" + disabled;
                }
                else if (sel is InputField)
                {
                    line = "input " + display + " = \"" + Clean(((InputField)sel).text) + "\"" + disabled;
                }
                else if (sel is Button)
                {
                    line = "button " + display + disabled + label;
                }
                else
                {
                    line = sel.GetType().Name.ToLowerInvariant() + " " + display + disabled;
                }
            }
            else if (dropdown != null && dropdown.enabled)
            {
                string display = Register(go, null, controls);
                List<string> options = dropdown.GetOptionLabels();
                int selected = dropdown.GetSelectionNR();
                line = "dropdown " + display + " = " + (selected >= 0 && selected < options.Count ? options[selected] : "(none)");
                if (DropDownFilters.singleOpenedDropDown == dropdown)
                {
                    line += "  [open: " + string.Join(" | ", options.ToArray()) + "]";
                }
            }
            else if (drag != null && drag.enabled && drag.dragAndDropGroup != 0)
            {
                // a row the game lets the player drag (DragDropItem.OnBeginDrag)
                line = "draggable " + Register(go, null, controls) + label;
            }
            else if (shown.Length > 0)
            {
                line = "text " + name + ":" + label;
            }
            else if (picture != null)
            {
                line = "image " + name + ": \"" + picture + "\"";
            }
            if (line != null)
            {
                lines.Add(line);
            }
            // A dropdown's caption is its selection, printed above.
            if (dropdown != null)
            {
                return;
            }
            Transform t = go.transform;
            for (int i = 0; i < t.childCount; i++)
            {
                GameObject child = t.GetChild(i).gameObject;
                if (Covers(child))
                {
                    // a panel stretched over its parent is drawn over what came before it there
                    // and takes the pointer: what it covers is neither shown nor clickable
                    lines.RemoveRange(firstLine, lines.Count - firstLine);
                    controls.RemoveRange(firstControl, controls.Count - firstControl);
                }
                if (child != labelObject)
                {
                    Describe(child, lines, controls);
                }
            }
        }

        /// <summary>The name of the picture the game gave go's image (its texture or sprite); null for none or the missing-picture fallback.</summary>
        private static string PictureName(GameObject go)
        {
            RawImage raw = go.GetComponent<RawImage>();
            Image image = go.GetComponent<Image>();
            UnityEngine.Object picture = raw != null && raw.enabled ? (UnityEngine.Object)raw.texture : image != null && image.enabled ? image.sprite : null;
            ImageLibrary images = ImageLibrary.Get();
            return picture == null || string.IsNullOrEmpty(picture.name) || (images != null && picture == images.missingTextureFallback) ? null : picture.name;
        }

        /// <summary>Whether go is an active panel whose image is stretched over its whole parent (anchors 0,0 to 1,1), as a modal panel's backdrop.</summary>
        private static bool Covers(GameObject go)
        {
            Image image = go.GetComponent<Image>();
            RectTransform rect = go.transform as RectTransform;
            return go.activeInHierarchy && image != null && image.enabled && rect != null
                && rect.anchorMin == Vector2.zero && rect.anchorMax == Vector2.one;
        }

        /// <summary>The label of a button: its child named Label, else its first child with a text; null if none is active.</summary>
        private static GameObject LabelOf(GameObject go)
        {
            Transform t = go.transform;
            GameObject first = null;
            for (int i = 0; i < t.childCount; i++)
            {
                GameObject child = t.GetChild(i).gameObject;
                TMP_Text text = child.GetComponent<TMP_Text>();
                if (text == null || !child.activeInHierarchy || child.GetComponent<Selectable>() != null)
                {
                    continue;
                }
                if (child.name == "Label")
                {
                    return child;
                }
                if (first == null)
                {
                    first = child;
                }
            }
            return first;
        }

        /// <summary>The object's name as printed and typed: without the "(Clone)" that instantiating adds.</summary>
        private static string ShownName(GameObject go)
        {
            return go.name.Replace("(Clone)", string.Empty);
        }

        /// <summary>Records a control under its name, numbered (#2, #3...) when the name is already taken.</summary>
        private static string Register(GameObject go, Selectable sel, List<Control> controls)
        {
            string name = ShownName(go);
            int same = 1;
            foreach (Control c in controls)
            {
                if (ShownName(c.go) == name)
                {
                    same++;
                }
            }
            // The first keeps its plain name; from the second on they are numbered.
            Control control = new Control { go = go, selectable = sel, display = same == 1 ? name : name + "#" + same };
            controls.Add(control);
            return control.display;
        }

        /// <summary>The control of the open screens with that printed name (or object name), the topmost screen first; reports a name that names none.</summary>
        private Control Find(string name)
        {
            List<Control> controls = new List<Control>();
            List<ScreenBase> screens = ReachableScreens();
            for (int i = 0; i < screens.Count; i++)
            {
                int first = controls.Count;
                if (Shown(screens[i]))
                {
                    Describe(screens[i].gameObject, new List<string>(), controls);
                }
                for (int j = first; j < controls.Count; j++)
                {
                    controls[j].screen = i;
                    controls[j].order = j;
                }
            }
            // The printed name (Name#2) picks that one; a plain name picks the first control of
            // that name on the topmost screen that has one.
            controls.Sort((a, b) => a.screen != b.screen ? b.screen.CompareTo(a.screen) : a.order.CompareTo(b.order));
            for (int pass = 0; pass < 4; pass++)
            {
                foreach (Control c in controls)
                {
                    bool match = pass == 0 ? name.IndexOf('#') > 0 && c.display == name
                        : pass == 1 ? ShownName(c.go) == name || c.go.name == name
                        : pass == 2 ? string.Equals(c.display, name, StringComparison.OrdinalIgnoreCase)
                        : string.Equals(ShownName(c.go), name, StringComparison.OrdinalIgnoreCase);
                    if (match)
                    {
                        return c;
                    }
                }
            }
            output.WriteLine("no control named '" + name + "' on the open screens");
            return null;
        }

        private static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            return text.Replace("\r\n", " / ").Replace("\n", " / ").Replace("\r", " / ").Trim();
        }

        #endregion
    }
}
