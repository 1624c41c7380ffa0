// Stand-in for IMGUI's event loop: each queued input event, then Layout and Repaint, reach every OnGUI as in Unity; the Repaint pass is recorded as a text screen.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityStandIn;

namespace UnityEngine
{
    public static partial class GUIUtility
    {
        internal static void EngineReset()
        {
            hotControl = 0; _lastId = 0; IdLists.Clear(); States.Clear(); Clips.Clear(); _screenMouse = Vector2.zero;
            GuiInput.Pending.Clear(); GuiScreen.Publish(new List<string>());
            Event.current = null; GUI.ResetState();
        }

        // Layout goes to every behaviour first; input then goes topmost (last drawn) first until it is used; Repaint draws in order.
        internal static void EngineGui(IList<MonoBehaviour> behaviours, Action<MonoBehaviour> onGui)
        {
            while (GuiInput.Pending.Count > 0)
            {
                Event e = GuiInput.Pending[0];
                GuiInput.Pending.RemoveAt(0);
                bool mouseUp = e.rawType == EventType.MouseUp;
                if (e.IsMouse) _screenMouse = e.mousePosition; else e.mousePosition = _screenMouse;
                Send(behaviours, onGui, new Event { type = EventType.Layout });
                Send(behaviours.Reverse(), onGui, e);
                e.mousePosition = _screenMouse;
                if (mouseUp) hotControl = 0;
            }
            Send(behaviours, onGui, new Event { type = EventType.Layout });
            _recording = new List<string>();
            Send(behaviours, onGui, new Event { type = EventType.Repaint });
            GuiScreen.Publish(_recording);
            _recording = null;
        }

        static void Send(IEnumerable<MonoBehaviour> behaviours, Action<MonoBehaviour> onGui, Event e)
        {
            foreach (MonoBehaviour b in behaviours)
            {
                if (!b || !b.isActiveAndEnabled) continue;
                if (!IdLists.TryGetValue(b, out _ids)) IdLists[b] = _ids = new List<(int, int)>();
                _idIndex = 0; Clips.Clear(); GUI.ResetState();
                e.mousePosition = _screenMouse;
                Event.current = e;
                onGui(b);
                if (e.rawType == EventType.Used) break;
            }
            Event.current = null; Clips.Clear(); GUI.ResetState();
        }
    }
}

namespace UnityStandIn
{
    // The input side queues IMGUI events here; mouse positions are in screen GUI space (top-left origin, y down). Non-mouse events get the last pointer position.
    public static class GuiInput
    {
        internal static readonly List<Event> Pending = new List<Event>();

        public static void Enqueue(Event e) => Pending.Add(e);
    }

    public static class GuiScreen
    {
        public static string Last { get; private set; } = "";
        public static IReadOnlyList<string> Lines { get; private set; } = Array.Empty<string>();

        internal static void Publish(List<string> lines) { Lines = lines.AsReadOnly(); Last = string.Join("\n", lines); }
    }
}
