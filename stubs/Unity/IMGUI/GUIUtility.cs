// Stand-in for UnityEngine.GUIUtility and IMGUI's clip stack: control ids, hot control, state objects, GUI-to-screen mapping and the Repaint recording.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public static partial class GUIUtility
    {
        static readonly Dictionary<object, List<(int hint, int id)>> IdLists = new Dictionary<object, List<(int, int)>>();
        static readonly Dictionary<int, object> States = new Dictionary<int, object>();
        static readonly List<(Rect screen, Vector2 offset)> Clips = new List<(Rect, Vector2)>();
        static List<(int hint, int id)> _ids = new List<(int, int)>();
        static int _idIndex, _lastId;
        static Vector2 _screenMouse;
        static List<string> _recording;

        public static int hotControl { get; set; }

        // Ids are handed out by position within each behaviour's OnGUI, so a control keeps its id across events and frames.
        public static int GetControlID(FocusType focus, Rect position) => GetControlID(0);

        /// <summary>
        /// The public overload ignores its focus type and rect and asks with hint 0; in Unity a
        /// keyboard focus type is what lets the control take keyboard focus.
        /// </summary>
        internal static int GetControlID(int hint)
        {
            if (_idIndex < _ids.Count && _ids[_idIndex].hint == hint) return _ids[_idIndex++].id;
            var entry = (hint, ++_lastId);
            if (_idIndex < _ids.Count) _ids[_idIndex] = entry; else _ids.Add(entry);
            _idIndex++;
            return entry.Item2;
        }

        internal static T State<T>(int id) where T : class, new()
            => States.TryGetValue(id, out object state) && state is T typed ? typed : (T)(States[id] = new T());

        internal static EventType TypeForControl(Event e, int id)
        {
            EventType type = e.type;
            return hotControl != 0 && hotControl != id && type is EventType.MouseDown or EventType.MouseUp or EventType.MouseDrag ? EventType.Ignore : type;
        }

        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GUI.matrix.MultiplyPoint3x4(guiPoint + Offset);

        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
            Matrix4x4 outer = GUI.matrix;
            Vector2 point = pivotPoint + Offset;
            GUI.matrix = Matrix4x4.TRS(point, Quaternion.identity, new Vector3(scale.x, scale.y, 1f))
                * Matrix4x4.TRS(-point, Quaternion.identity, Vector3.one) * outer;
        }

        static Vector2 Offset => Clips.Count > 0 ? Clips[^1].offset : Vector2.zero;
        static Rect ClipRect => Clips.Count > 0 ? Clips[^1].screen : new Rect(0f, 0f, Screen.width, Screen.height);

        static Rect ToScreen(Rect r)
        {
            Matrix4x4 m = GUI.matrix;
            Vector2 o = Offset;
            Vector3 a = m.MultiplyPoint3x4(new Vector2(r.xMin, r.yMin) + o), b = m.MultiplyPoint3x4(new Vector2(r.xMax, r.yMin) + o);
            Vector3 c = m.MultiplyPoint3x4(new Vector2(r.xMin, r.yMax) + o), d = m.MultiplyPoint3x4(new Vector2(r.xMax, r.yMax) + o);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x, c.x, d.x), Mathf.Min(a.y, b.y, c.y, d.y), Mathf.Max(a.x, b.x, c.x, d.x), Mathf.Max(a.y, b.y, c.y, d.y));
        }

        static Rect Intersect(Rect a, Rect b)
            => Rect.MinMaxRect(Mathf.Max(a.xMin, b.xMin), Mathf.Max(a.yMin, b.yMin), Mathf.Min(a.xMax, b.xMax), Mathf.Min(a.yMax, b.yMax));

        internal static void PushClip(Rect rect, Vector2 scroll)
        {
            Clips.Add((Intersect(ToScreen(rect), ClipRect), Offset + rect.position + scroll));
            RefreshMouse();
        }

        internal static void PopClip() { Clips.RemoveAt(Clips.Count - 1); RefreshMouse(); }

        // Event.mousePosition follows GUI space; outside the innermost clip it lies far away, so clipped controls cannot be hit.
        internal static void RefreshMouse()
        {
            if (Event.current is not Event e) return;
            bool clipped = Clips.Count > 0 && !Clips[^1].screen.Contains(_screenMouse);
            e.mousePosition = clipped ? new Vector2(-10000f, -10000f) : (Vector2)GUI.matrix.inverse.MultiplyPoint3x4(_screenMouse) - Offset;
        }

        internal static void Record(string kind, Rect rect, string text, bool control = false)
        {
            if (_recording == null || Event.current?.type != EventType.Repaint) return;
            Rect s = Intersect(ToScreen(rect), ClipRect);
            if (s.width <= 0f || s.height <= 0f) return;
            _recording.Add(string.Format(CultureInfo.InvariantCulture, "{0}{1} {2},{3},{4},{5} {6}", control && !GUI.enabled ? "disabled-" : "", kind,
                Mathf.RoundToInt(s.x), Mathf.RoundToInt(s.y), Mathf.RoundToInt(s.width), Mathf.RoundToInt(s.height),
                (text ?? "").Replace("\r", "").Replace("\n", "\\n")).TrimEnd());
        }
    }
}
