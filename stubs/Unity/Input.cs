// Stand-in for Unity's keyboard and mouse input: key state that the host sets with SetKey and
// mousePosition; the engine tick calls NextFrame, which ends the frame's Down/Up flags.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Quote = 39,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48,
        Alpha1,
        Alpha2,
        Alpha3,
        Alpha4,
        Alpha5,
        Alpha6,
        Alpha7,
        Alpha8,
        Alpha9,
        Semicolon = 59,
        Equals = 61,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        BackQuote = 96,
        A = 97,
        B,
        C,
        D,
        E,
        F,
        G,
        H,
        I,
        J,
        K,
        L,
        M,
        N,
        O,
        P,
        Q,
        R,
        S,
        T,
        U,
        V,
        W,
        X,
        Y,
        Z,
        Delete = 127,
        Keypad0 = 256,
        Keypad1,
        Keypad2,
        Keypad3,
        Keypad4,
        Keypad5,
        Keypad6,
        Keypad7,
        Keypad8,
        Keypad9,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow,
        RightArrow,
        LeftArrow,
        Insert,
        Home,
        End,
        PageUp,
        PageDown,
        F1,
        F2,
        F3,
        F4,
        F5,
        F6,
        F7,
        F8,
        F9,
        F10,
        F11,
        F12,
        CapsLock = 301,
        RightShift = 303,
        LeftShift,
        RightControl,
        LeftControl,
        RightAlt,
        LeftAlt,
        Mouse0 = 323,
        Mouse1,
        Mouse2,
        Mouse3,
        Mouse4,
        Mouse5,
        Mouse6
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new();
        private static readonly HashSet<KeyCode> pressed = new();
        private static readonly HashSet<KeyCode> released = new();

        // In screen pixels from the bottom-left corner; the host moves it.
        public static Vector3 mousePosition { get; set; }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        public static bool GetKeyUp(KeyCode key) => released.Contains(key);

        // The host presses or releases a key; GetKeyDown/GetKeyUp report it until the frame ends.
        public static void SetKey(KeyCode key, bool down)
        {
            if (down ? held.Add(key) : held.Remove(key))
                (down ? pressed : released).Add(key);
        }

        public static void NextFrame()
        {
            pressed.Clear();
            released.Clear();
        }
    }
}
