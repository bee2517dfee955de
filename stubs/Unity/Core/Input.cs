// Stand-in for Unity's legacy Input, Cursor and Screen: keys and axes are set by the host's typed commands.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        CapsLock = 301, RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly Dictionary<KeyCode, int> downFrame = new Dictionary<KeyCode, int>();
        static readonly Dictionary<KeyCode, int> upFrame = new Dictionary<KeyCode, int>();
        static readonly List<KeyCode> tapped = new List<KeyCode>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        static readonly Dictionary<string, KeyCode> buttons = new Dictionary<string, KeyCode>
        {
            ["Fire1"] = KeyCode.Mouse0, ["Fire2"] = KeyCode.Mouse1, ["Fire3"] = KeyCode.Mouse2, ["Jump"] = KeyCode.Space,
            ["Submit"] = KeyCode.Return, ["Cancel"] = KeyCode.Escape,
        };

        /// <summary>The host presses or releases a key; the change shows from the next frame.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down == held.Contains(key)) return;
            if (down) { held.Add(key); downFrame[key] = Time.frameCount + 1; }
            else { held.Remove(key); upFrame[key] = Time.frameCount + 1; }
        }
        /// <summary>The host presses a key for one frame.</summary>
        public static void TapKey(KeyCode key) { SetKey(key, true); tapped.Add(key); }
        /// <summary>The host sets an axis value (Horizontal, Vertical, Mouse X, ...).</summary>
        public static void SetAxis(string name, float value) => axes[name] = value;

        internal static void Reset()
        {
            held.Clear(); downFrame.Clear(); upFrame.Clear(); tapped.Clear(); axes.Clear();
        }

        internal static void EndFrame()
        {
            foreach (KeyCode k in tapped.ToArray())
                if (downFrame.TryGetValue(k, out int f) && f <= Time.frameCount) { tapped.Remove(k); SetKey(k, false); }
        }

        public static bool GetKey(KeyCode key) => held.Contains(key) && downFrame[key] <= Time.frameCount;
        public static bool GetKeyDown(KeyCode key) => downFrame.TryGetValue(key, out int f) && f == Time.frameCount;
        public static bool GetKeyUp(KeyCode key) => upFrame.TryGetValue(key, out int f) && f == Time.frameCount;
        public static bool GetKey(string name) => GetKey(ParseKey(name));
        public static bool GetKeyDown(string name) => GetKeyDown(ParseKey(name));
        public static bool GetKeyUp(string name) => GetKeyUp(ParseKey(name));
        /// <summary>
        /// Matches KeyCode member names, ignoring case, and an unknown name gives None and so
        /// false, whereas Unity uses names such as "left shift" and throws on unknown ones.
        /// </summary>
        static KeyCode ParseKey(string name) => System.Enum.TryParse(name, true, out KeyCode k) ? k : KeyCode.None;
        /// <summary>
        /// An axis never set reads 0 here, whereas Unity throws for an axis that is not set up in
        /// the Input Manager.
        /// </summary>
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out float v) ? v : 0f;
        public static float GetAxisRaw(string axisName) => System.Math.Sign(GetAxis(axisName));
        public static bool GetButton(string buttonName) => buttons.TryGetValue(buttonName, out KeyCode k) && GetKey(k);
        public static bool GetButtonDown(string buttonName) => buttons.TryGetValue(buttonName, out KeyCode k) && GetKeyDown(k);
        public static bool GetButtonUp(string buttonName) => buttons.TryGetValue(buttonName, out KeyCode k) && GetKeyUp(k);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static bool anyKey => held.Count > 0;
        public static bool anyKeyDown => downFrame.ContainsValue(Time.frameCount);
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, whereas Unity reports the size of the actual window
        /// or display.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }
    public static class Resources
    {
        /// <summary>
        /// Completes at once and frees nothing here, whereas Unity unloads unreferenced assets over
        /// later frames.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }
    }
}
