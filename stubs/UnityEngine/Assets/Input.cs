using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Key codes the game uses, with Unity's numeric values.</summary>
    public enum KeyCode
    {
        None = 0,
        Tab = 9,
        Return = 13,
        Space = 32,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        A = 97,
        D = 100,
        H = 104,
        S = 115,
        W = 119,
        Keypad0 = 256,
        Keypad1 = 257,
        Keypad2 = 258,
        Keypad3 = 259,
        Keypad4 = 260,
        Keypad5 = 261,
        Keypad6 = 262,
        Keypad7 = 263,
        Keypad8 = 264,
        Keypad9 = 265,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F12 = 293,
        RightShift = 303,
        LeftShift = 304,
    }

    /// <summary>
    /// Keyboard and mouse state, driven by a host program instead of a device. Frame model as Unity:
    /// GetKeyDown/GetKeyUp are true during the one frame in which the key went down/up, GetKey while it is held.
    ///
    /// Host API (all thread-safe; requests take effect at the next frame boundary):
    ///   Input.NextFrame()                  - called once at the start of every frame (EngineLoop.Tick does it);
    ///                                        applies the requests below and advances the down/up edges.
    ///   Input.PressKey(KeyCode k)          - k is down (GetKeyDown, GetKey) in the next frame and up (GetKeyUp)
    ///                                        in the frame after.
    ///   Input.SetKey(KeyCode k, bool held) - holds or releases k from the next frame until changed again.
    ///   Input.PressMouseButton(int b) / Input.SetMouseButton(int b, bool held) - the same for mouse buttons
    ///                                        (0 left, 1 right, 2 middle).
    ///   Input.SetMousePosition(Vector3 p)  - pixel position (origin bottom-left), visible from the next frame.
    ///   Input.Scroll(Vector2 delta)        - mouseScrollDelta for the next frame only (y: +1 per notch up).
    ///   Input.SetAxis(string name, float v)- value GetAxis returns for that axis from the next frame (until changed).
    ///   Input.ResetAll()                   - everything released, mouse at (0,0), no axis values.
    /// GetAxis("Mouse ScrollWheel") is mouseScrollDelta.y * 0.1 unless set with SetAxis; other axes are 0 unless set.
    /// </summary>
    public static class Input
    {
        private static readonly object s_Lock = new object();

        // state of the current frame
        private static readonly HashSet<int> s_Held = new HashSet<int>();
        private static readonly HashSet<int> s_Down = new HashSet<int>();
        private static readonly HashSet<int> s_Up = new HashSet<int>();
        private static Vector3 s_MousePosition;
        private static Vector2 s_ScrollDelta;
        private static readonly Dictionary<string, float> s_Axes = new Dictionary<string, float>();

        // requests for the next frame; mouse button b is stored as key id -1 - b
        private static readonly List<KeyValuePair<int, bool>> s_PendingSet = new List<KeyValuePair<int, bool>>();
        private static readonly List<int> s_PendingPress = new List<int>();
        private static readonly HashSet<int> s_ReleaseNextFrame = new HashSet<int>();
        private static Vector3 s_PendingMousePosition;
        private static Vector2 s_PendingScroll;
        private static readonly Dictionary<string, float> s_PendingAxes = new Dictionary<string, float>();

        private static int MouseId(int button) { return -1 - button; }

        public static bool GetKey(KeyCode key) { lock (s_Lock) return s_Held.Contains((int)key); }
        public static bool GetKeyDown(KeyCode key) { lock (s_Lock) return s_Down.Contains((int)key); }
        public static bool GetKeyUp(KeyCode key) { lock (s_Lock) return s_Up.Contains((int)key); }

        public static bool GetMouseButton(int button) { lock (s_Lock) return s_Held.Contains(MouseId(button)); }
        public static bool GetMouseButtonDown(int button) { lock (s_Lock) return s_Down.Contains(MouseId(button)); }
        public static bool GetMouseButtonUp(int button) { lock (s_Lock) return s_Up.Contains(MouseId(button)); }

        public static Vector3 mousePosition { get { lock (s_Lock) return s_MousePosition; } }
        public static Vector2 mouseScrollDelta { get { lock (s_Lock) return s_ScrollDelta; } }

        public static float GetAxis(string axisName)
        {
            lock (s_Lock)
            {
                float v;
                if (s_Axes.TryGetValue(axisName, out v)) return v;
                if (axisName == "Mouse ScrollWheel") return s_ScrollDelta.y * 0.1F;
                return 0F;
            }
        }

        // ---- host API ----

        public static void PressKey(KeyCode key) { lock (s_Lock) s_PendingPress.Add((int)key); }
        public static void SetKey(KeyCode key, bool held) { lock (s_Lock) s_PendingSet.Add(new KeyValuePair<int, bool>((int)key, held)); }
        public static void PressMouseButton(int button) { lock (s_Lock) s_PendingPress.Add(MouseId(button)); }
        public static void SetMouseButton(int button, bool held) { lock (s_Lock) s_PendingSet.Add(new KeyValuePair<int, bool>(MouseId(button), held)); }
        public static void SetMousePosition(Vector3 position) { lock (s_Lock) s_PendingMousePosition = position; }
        public static void Scroll(Vector2 delta) { lock (s_Lock) s_PendingScroll += delta; }
        public static void SetAxis(string axisName, float value) { lock (s_Lock) s_PendingAxes[axisName] = value; }

        public static void ResetAll()
        {
            lock (s_Lock)
            {
                s_Held.Clear();
                s_Down.Clear();
                s_Up.Clear();
                s_PendingSet.Clear();
                s_PendingPress.Clear();
                s_ReleaseNextFrame.Clear();
                s_Axes.Clear();
                s_PendingAxes.Clear();
                s_MousePosition = Vector3.zero;
                s_PendingMousePosition = Vector3.zero;
                s_ScrollDelta = Vector2.zero;
                s_PendingScroll = Vector2.zero;
            }
        }

        /// <summary>Starts a new input frame: edges of the previous frame end, pending requests apply.</summary>
        public static void NextFrame()
        {
            lock (s_Lock)
            {
                s_Down.Clear();
                s_Up.Clear();

                foreach (int id in s_ReleaseNextFrame)
                {
                    if (s_Held.Remove(id)) s_Up.Add(id);
                }
                s_ReleaseNextFrame.Clear();

                foreach (int id in s_PendingPress)
                {
                    if (s_Held.Add(id)) s_Down.Add(id);
                    s_ReleaseNextFrame.Add(id);
                }
                s_PendingPress.Clear();

                foreach (var kv in s_PendingSet)
                {
                    if (kv.Value)
                    {
                        if (s_Held.Add(kv.Key)) s_Down.Add(kv.Key);
                        s_ReleaseNextFrame.Remove(kv.Key);
                    }
                    else if (s_Held.Remove(kv.Key))
                    {
                        s_Up.Add(kv.Key);
                    }
                }
                s_PendingSet.Clear();

                s_MousePosition = s_PendingMousePosition;
                s_ScrollDelta = s_PendingScroll;
                s_PendingScroll = Vector2.zero;

                foreach (var kv in s_PendingAxes) s_Axes[kv.Key] = kv.Value;
                s_PendingAxes.Clear();
            }
        }
    }
}
