// Stand-in for UnityEngine.Event and its enums: the current IMGUI event with Unity's numeric values; while GUI.enabled is false its input types read as Ignore, as in Unity.
namespace UnityEngine
{
    /// <summary>
    /// This is only part of Unity's EventType: the drag-and-drop, command and context-click values
    /// are absent, which leaves gaps such as 9 and 10 in the numbering.
    /// </summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }

    [System.Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32, Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Semicolon = 59, Equals = 61,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand, LeftCommand,
        Print = 316, Menu = 319
    }

    /// <summary>
    /// Only Passive exists here; Unity also defines Keyboard = 1.
    /// </summary>
    public enum FocusType { Passive = 2 }

    public class Event
    {
        EventType _type;

        public static Event current { get; set; }

        public EventType rawType => _type;
        public EventType type
        {
            get => this == current && !GUI.enabled && _type is not (EventType.Repaint or EventType.Layout or EventType.Used) ? EventType.Ignore : _type;
            set => _type = value;
        }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool alt
        {
            get => (modifiers & EventModifiers.Alt) != 0;
            set => modifiers = value ? modifiers | EventModifiers.Alt : modifiers & ~EventModifiers.Alt;
        }

        internal bool IsMouse => _type is EventType.MouseDown or EventType.MouseUp or EventType.MouseMove or EventType.MouseDrag or EventType.ScrollWheel;

        public void Use()
        {
            if (_type == EventType.Repaint || _type == EventType.Layout) Debug.LogWarning($"Event.Use() should not be called for events of type {_type}");
            _type = EventType.Used;
        }
    }
}
