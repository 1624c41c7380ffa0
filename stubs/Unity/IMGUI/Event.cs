// Stand-in for UnityEngine.Event and its enums: the current IMGUI event as plain state, with Unity's numeric values.
namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    [System.Flags]
    public enum EventModifiers { None = 0, Alt = 4 }

    public enum KeyCode { None = 0, Return = 13, KeypadEnter = 271 }

    public enum FocusType { Passive = 2 }

    public class Event
    {
        EventType _type;

        public static Event current { get; set; }

        public EventType type { get => _type; set => _type = rawType = value; }
        public EventType rawType { get; private set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public KeyCode keyCode { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool alt
        {
            get => (modifiers & EventModifiers.Alt) != 0;
            set => modifiers = value ? modifiers | EventModifiers.Alt : modifiers & ~EventModifiers.Alt;
        }

        public void Use()
        {
            if (_type == EventType.Repaint || _type == EventType.Layout) Debug.LogWarning($"Event.Use() should not be called for events of type {_type}");
            _type = EventType.Used;
        }
    }
}
