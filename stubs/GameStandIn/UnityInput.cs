// Stand-in for the Unity engine: Input (keys, mouse buttons, mouse delta and wheel), fed by the
// host between frames, and KeyCode with Unity's names and values.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _up = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => _held.Contains(key);
        /// <summary>True during the one frame after the key went down.</summary>
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => _up.Contains(key);

        /// <summary>Button 0 is KeyCode.Mouse0, 1 Mouse1, up to 6.</summary>
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        /// <summary>The wheel movement of this frame in y (AddScroll); cleared after each frame.</summary>
        public static Vector2 mouseScrollDelta { get; private set; }

        /// <summary>Host-facing: the mouse movement of the next frame; cleared after each frame.</summary>
        public static Vector2 mouseDelta { get; set; }

        /// <summary>Host-facing: a press or release, seen by the next frame (GetKeyDown/GetKeyUp true for that one frame).</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down ? _held.Add(key) : _held.Remove(key)) (down ? _down : _up).Add(key);
        }

        /// <summary>Host-facing: wheel notches for the next frame (positive is up).</summary>
        public static void AddScroll(float d) => mouseScrollDelta += new Vector2(0f, d);

        internal static void EndFrame()
        {
            _down.Clear();
            _up.Clear();
            mouseDelta = Vector2.zero;
            mouseScrollDelta = Vector2.zero;
        }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Clear = 12,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Quote = 39,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59,
        Equals = 61,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300,
        CapsLock = 301,
        ScrollLock = 302,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4,
        JoystickButton5, JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
        JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13, JoystickButton14,
        JoystickButton15, JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19,
    }
}
