// Stands in for Unity's Time, Screen, Cursor, the legacy Input manager (KeyCode) and the Input System package (Key, Keyboard, Mouse).
// The state is what the host (StubHost) set for the current frame.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Holds the frame state the host sets: Time.Advance counts a frame and adds the scaled step,
    /// Input.Press and Release fill the key sets, and Input.EndFrame clears the per-frame sets and
    /// the wheel. Unlike Unity, realtimeSinceStartup is the sum of the host's steps rather than
    /// wall-clock time, and both input APIs read one shared held-key set.
    /// </summary>
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt; unscaledTime += dt;
            deltaTime = dt * timeScale; time += deltaTime;
        }
        internal static void Reset() { time = deltaTime = unscaledTime = unscaledDeltaTime = 0; frameCount = 0; timeScale = 1f; fixedDeltaTime = 0.02f; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 unless the host sets them, where Unity reports the real window
        /// size.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    /// <summary>
    /// Has no Confined value, unlike Unity's CursorLockMode.
    /// </summary>
    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        internal static readonly HashSet<int> s_MouseDown = new HashSet<int>();
        internal static Vector2 s_Mouse; // GUI space: origin top-left

        internal static void Press(KeyCode k) { s_Held.Add(k); s_Down.Add(k); }
        internal static void Release(KeyCode k) { s_Held.Remove(k); s_Up.Add(k); }
        internal static void EndFrame() { s_Down.Clear(); s_Up.Clear(); s_MouseDown.Clear(); InputSystem.Mouse.current.scroll.m_Value = Vector2.zero; }
        internal static void Reset() { s_Held.Clear(); EndFrame(); s_Mouse = Vector2.zero; }

        public static bool GetKey(KeyCode key) => s_Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_Up.Contains(key);
        public static bool GetMouseButtonDown(int button) => s_MouseDown.Contains(button);
        public static bool anyKey => s_Held.Count > 0;
        public static Vector3 mousePosition => new Vector3(s_Mouse.x, Screen.height - s_Mouse.y, 0f);

        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal": return Axis(KeyCode.RightArrow, KeyCode.D) - Axis(KeyCode.LeftArrow, KeyCode.A);
                case "Vertical": return Axis(KeyCode.UpArrow, KeyCode.W) - Axis(KeyCode.DownArrow, KeyCode.S);
                // An unknown axis name gives 0 here, where Unity throws an ArgumentException.
                default: return 0f;
            }
        }
        static float Axis(KeyCode a, KeyCode b) => GetKey(a) || GetKey(b) ? 1f : 0f;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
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
        RightCommand = 309, RightApple = 309, RightMeta = 309, LeftCommand = 310, LeftApple = 310, LeftMeta = 310,
        LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6,
        JoystickButton7, JoystickButton8, JoystickButton9, JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13,
        JoystickButton14, JoystickButton15, JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19,
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0, Space = 1, Enter = 2, Tab = 3, Backquote = 4, Quote = 5, Semicolon = 6, Comma = 7, Period = 8, Slash = 9,
        Backslash = 10, LeftBracket = 11, RightBracket = 12, Minus = 13, Equals = 14,
        LeftShift = 51, RightShift = 52, LeftAlt = 53, RightAlt = 54, LeftCtrl = 55, RightCtrl = 56, Escape = 60,
        LeftArrow = 61, RightArrow = 62, UpArrow = 63, DownArrow = 64, Backspace = 65,
    }

    public class InputDevice { }
    public class Pointer : InputDevice { }

    public class Vector2Control
    {
        internal Vector2 m_Value; // the wheel turn of this frame, as the host set it
        public Vector2 ReadValue() => m_Value;
    }

    public class Mouse : Pointer
    {
        /// <summary>
        /// This and Keyboard.current always hold a device here, while the Input System gives null
        /// when no such device is present.
        /// </summary>
        public static Mouse current { get; } = new Mouse();
        public Vector2Control scroll { get; } = new Vector2Control();
    }

    public class KeyControl
    {
        readonly KeyCode m_Code;
        internal KeyControl(KeyCode code) { m_Code = code; }
        public bool isPressed => Input.GetKey(m_Code);
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl this[Key key] => new KeyControl(ToKeyCode(key));

        static KeyCode ToKeyCode(Key k)
        {
            switch (k)
            {
                case Key.Space: return KeyCode.Space; case Key.Enter: return KeyCode.Return; case Key.Tab: return KeyCode.Tab;
                case Key.Backquote: return KeyCode.BackQuote; case Key.Quote: return KeyCode.Quote; case Key.Semicolon: return KeyCode.Semicolon;
                case Key.Comma: return KeyCode.Comma; case Key.Period: return KeyCode.Period; case Key.Slash: return KeyCode.Slash;
                case Key.Backslash: return KeyCode.Backslash; case Key.LeftBracket: return KeyCode.LeftBracket; case Key.RightBracket: return KeyCode.RightBracket;
                case Key.Minus: return KeyCode.Minus; case Key.Equals: return KeyCode.Equals; case Key.LeftShift: return KeyCode.LeftShift;
                case Key.RightShift: return KeyCode.RightShift; case Key.LeftAlt: return KeyCode.LeftAlt; case Key.RightAlt: return KeyCode.RightAlt;
                case Key.LeftCtrl: return KeyCode.LeftControl; case Key.RightCtrl: return KeyCode.RightControl; case Key.Escape: return KeyCode.Escape;
                case Key.LeftArrow: return KeyCode.LeftArrow; case Key.RightArrow: return KeyCode.RightArrow; case Key.UpArrow: return KeyCode.UpArrow;
                case Key.DownArrow: return KeyCode.DownArrow; case Key.Backspace: return KeyCode.Backspace;
                default: return KeyCode.None;
            }
        }
    }

    public static class InputSystem
    {
        /// <summary>
        /// Only Mouse and Keyboard are known, so any other type, even Pointer, gives null, where
        /// the Input System returns a matching device.
        /// </summary>
        public static T GetDevice<T>() where T : InputDevice =>
            typeof(T) == typeof(Mouse) ? (T)(InputDevice)Mouse.current : typeof(T) == typeof(Keyboard) ? (T)(InputDevice)Keyboard.current : null;
    }
}

namespace UnityEngine.InputSystem.UI
{
    // The runtime only imports this namespace.
    public class InputSystemUIInputModule { }
}
