// Stand-in for the engine's legacy input (UnityEngine.Input) and its key codes. Keys reach it only
// through StandInInput, the stand-in's own device: a key pressed there is down for the next frame.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static partial class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
        public static bool anyKey => Held.Count > 0;
        public static bool anyKeyDown => Down.Count > 0;
        /// <summary>The characters typed in this frame.</summary>
        public static string inputString { get; internal set; } = string.Empty;
        /// <summary>In pixels from the bottom left of the screen.</summary>
        public static Vector3 mousePosition => StandInInput.MousePosition;
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
    }

    /// <summary>
    /// Not part of the engine: the stand-in's keyboard and mouse, for the example and the tests.
    /// Press holds a key (or KeyCode.Mouse0 + n, a mouse button) for the next frame only; Hold keeps
    /// it down until Release. MousePosition is where Input.mousePosition puts the pointer. Typed text is
    /// Input.inputString for the next frame.
    /// </summary>
    public static class StandInInput
    {
        private static readonly List<(KeyCode Key, bool Hold)> PendingDown = new List<(KeyCode, bool)>();
        private static readonly List<KeyCode> PendingUp = new List<KeyCode>();
        private static readonly HashSet<KeyCode> PressedOnce = new HashSet<KeyCode>();
        private static string pendingText = string.Empty;

        static StandInInput()
        {
            StandInPlayer.FrameStarted += Latch;
            StandInPlayer.FrameEnded += Clear;
            StandInPlayer.ResetHooks += ReleaseAll;
            StandInPlayer.ResetHooks += () => MousePosition = Vector3.zero;
        }

        public static Vector3 MousePosition { get; set; }

        /// <summary>The key goes down in the next frame and up in the one after.</summary>
        public static void Press(KeyCode key) => PendingDown.Add((key, false));

        /// <summary>The key goes down in the next frame and stays down until Release.</summary>
        public static void Hold(KeyCode key) => PendingDown.Add((key, true));

        public static void Release(KeyCode key) => PendingUp.Add(key);

        /// <summary>The text is typed in the next frame.</summary>
        public static void Type(string text) => pendingText += text;

        public static void ReleaseAll()
        {
            PendingDown.Clear();
            PendingUp.Clear();
            PressedOnce.Clear();
            pendingText = Input.inputString = string.Empty;
            Input.Held.Clear();
            Input.Down.Clear();
            Input.Up.Clear();
        }

        private static void Latch()
        {
            foreach (KeyCode key in PressedOnce) PendingUp.Add(key);
            PressedOnce.Clear();
            foreach (KeyCode key in PendingUp.Where(Input.Held.Contains))
            {
                Input.Held.Remove(key);
                Input.Up.Add(key);
            }
            PendingUp.Clear();
            foreach (var (key, hold) in PendingDown)
            {
                if (Input.Held.Add(key)) Input.Down.Add(key);
                if (!hold) PressedOnce.Add(key);
            }
            PendingDown.Clear();
            Input.inputString = pendingText;
            pendingText = string.Empty;
        }

        private static void Clear()
        {
            Input.inputString = string.Empty;
            Input.Down.Clear();
            Input.Up.Clear();
        }
    }
}
