/*
 * Provides keyboard and controller focus for IMGUI menus that call Begin, draw through Button,
 * Slider, Scroll and the scroll-button helpers, and then call End. Widgets add themselves to
 * Drawing on every event pass, and End adopts the Repaint pass's list as Controls. The next
 * frame's Begin moves focus across Controls by the navigation pulse using FindNeighbor. Controls
 * are identified by rect position, and focus is saved per scope when the scope changes. Frame
 * stamps make input act once per frame across IMGUI's several events and ignore input on the frame
 * a scope opens.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace GoldDigger
{
    /// <summary>
    /// Immediate-mode focus navigation for the main and pause menus. Focus survives across scopes
    /// and mouse input never moves it.
    /// </summary>
    public static class MenuNavigation
    {
        /// <summary>
        /// Rect is the on-screen area used for geometry. For items inside a scroll view,
        /// ContentRect holds the position within the scrolled content and Rect is clamped to the
        /// viewport.
        /// </summary>
        internal struct Control
        {
            public string Id;
            public Rect Rect;
            public bool Slider;
            public string ScrollGroup;
            public Rect ContentRect;

            public Control(string id, Rect rect, bool slider = false)
            {
                Id = id;
                Rect = rect;
                Slider = slider;
                ScrollGroup = null;
                ContentRect = default;
            }
        }

        private static readonly List<Control> Controls = new();
        private static readonly List<Control> Drawing = new();
        private static readonly Dictionary<string, string> SavedFocus = new();
        private static string _scope;
        private static string _focus;
        /// <summary>
        /// This is the last frame stamp whose input Begin processed, so repeated Begin calls within
        /// one frame move focus only once.
        /// </summary>
        private static int _frame = -1;
        private static bool _enabled;
        private static bool _visibleFocus;
        private static Vector2 _pulse;
        private static int _openedFrame = -1;
        private static int _submittedFrame = -1;
        private static int _adjustedFrame = -1;
        private static int _scrolledFrame = -1;
        private static string _scrollGroup;
        private static Rect _scrollViewport;
        private static Vector2 _scrollOffset;

        public static void Reset()
        {
            Controls.Clear();
            Drawing.Clear();
            _focus = _scope = null;
            SavedFocus.Clear();
            _scrolledFrame = _adjustedFrame = _submittedFrame = _openedFrame = _frame = -1;
            _visibleFocus = _enabled = false;
            _scrollGroup = null;
        }

        public static void Begin(string scope, bool navigation = true)
        {
            if (_scope != scope)
            {
                if (_scope != null && _focus != null) SavedFocus[_scope] = _focus;
                _scope = scope;
                _focus = scope != null && SavedFocus.TryGetValue(scope, out string saved) ? saved : null;
                Controls.Clear();
                // The old scope's graph is dropped, so navigation has nothing to move across until
                // the new scope's first repaint runs End.
                _openedFrame = GameInput.FrameStamp;
            }

            // Drawing is rebuilt on every event pass, but only the Repaint pass's list is adopted
            // by End.
            Drawing.Clear();
            _enabled = navigation;
            _scrollGroup = null;
            if (_frame == GameInput.FrameStamp) return;
            _frame = GameInput.FrameStamp;
            _pulse = GameInput.NavigationPulse;

            // Focus becomes visible with a controller or any pulse and is hidden when the mouse
            // was used last; otherwise it stays as it was.
            if (GameInput.UsesController || _pulse != Vector2.zero) _visibleFocus = true;
            else if (GameInput.MouseWasLastInput) _visibleFocus = false;

            if (!navigation || _pulse == Vector2.zero || Controls.Count == 0) return;
            int current = Controls.FindIndex(c => c.Id == _focus);
            // A focus id that is not in the graph starts navigation from the first control.
            if (current < 0) current = 0;
            // Horizontal movement belongs to the focused slider only.
            if (Controls[current].Slider && _pulse.x != 0f) return;
            int next = FindNeighbor(Controls, current, _pulse);
            if (next != current) MenuAudio.HoverSound();
            _focus = Controls[next].Id;
        }

        public static void End()
        {
            // If the focused id is gone after adoption, focus falls to the first control, or to
            // null when the graph is empty.
            if (Event.current.type != EventType.Repaint) return;
            Controls.Clear();
            Controls.AddRange(Drawing);
            if (!Controls.Exists(c => c.Id == _focus))
                _focus = Controls.Count > 0 ? Controls[0].Id : null;
        }

        /// <summary>
        /// Candidates must lie more than 1 pixel ahead along the direction. Score is forward
        /// distance, plus sideways drift weighted 0.35 vertically or 3 horizontally, plus a tenth
        /// of the distance. For example, moving down, an item at offset (0,40) scores 44, while one
        /// at (30,30) scores 30+10.5+4.24, about 44.74, so the straight one wins. With no
        /// candidate, the current index is returned.
        /// </summary>
        internal static int FindNeighbor(IReadOnlyList<Control> controls, int current, Vector2 direction)
        {
            // A scrollable list has priority over neighboring widgets in the same column. At the
            // list's ends, navigation falls through to the rest of the graph.
            if (direction.y != 0f && controls[current].ScrollGroup != null)
            {
                int inGroup = current;
                float inDistance = float.PositiveInfinity;
                for (int i = 0; i < controls.Count; i++)
                {
                    if (i == current || controls[i].ScrollGroup != controls[current].ScrollGroup) continue;
                    // Content positions are compared because items clamped to the viewport edge
                    // share one on-screen rect.
                    float distance = (controls[i].ContentRect.center.y - controls[current].ContentRect.center.y) * direction.y;
                    if (distance > 1f && distance < inDistance)
                    {
                        inDistance = distance;
                        inGroup = i;
                    }
                }
                if (inGroup != current) return inGroup;
            }

            Vector2 center = controls[current].Rect.center;
            float best = float.PositiveInfinity;
            int result = current;
            for (int i = 0; i < controls.Count; i++)
            {
                if (i == current) continue;
                Vector2 offset = controls[i].Rect.center - center;
                float dot = Vector2.Dot(offset, direction);
                if (dot <= 1f) continue;
                float cross = Mathf.Abs(offset.x * direction.y - offset.y * direction.x);
                float score = dot + cross * (direction.y != 0f ? 0.35f : 3f) + offset.magnitude * 0.1f;
                // Clamped items in a group can tie. When moving up, the tie goes to the one lowest
                // in the content, which is the nearest item above; other ties keep the earlier
                // index.
                bool continuousScroll = Mathf.Approximately(score, best)
                    && controls[i].ScrollGroup != null
                    && controls[i].ScrollGroup == controls[result].ScrollGroup;
                if (score < best || (continuousScroll && direction.y < 0f && controls[i].ContentRect.y > controls[result].ContentRect.y))
                {
                    best = score;
                    result = i;
                }
            }
            return result;
        }

        private static string Register(Rect rect, string label, bool slider = false)
        {
            // Returning null while GUI is disabled or no scope is active leaves the widget
            // unfocusable.
            if (!GUI.enabled || _scope == null) return null;
            // The id is built from the rect position to one decimal plus the widget kind. The
            // label plays no part in it.
            string id = rect.x.ToString("F1", CultureInfo.InvariantCulture) + ":" + rect.y.ToString("F1", CultureInfo.InvariantCulture)
                + ":" + (slider ? "slider" : "button");
            var control = new Control(id, rect, slider);
            if (_scrollGroup != null)
            {
                id = _scrollGroup + ":" + id;
                control.Id = id;
                control.ScrollGroup = _scrollGroup;
                control.ContentRect = rect;
                // The content rect is moved to the screen by viewport.position - scroll and then
                // clamped into the viewport. For example, with a viewport at y 100 and height 200,
                // scroll 0, and an item at content y 350 and height 30, the item lands at 450 and
                // is clamped to 270.
                rect.position += _scrollOffset;
                rect.y = Mathf.Clamp(rect.y, _scrollViewport.y, _scrollViewport.yMax - rect.height);
                control.Rect = rect;
            }
            // A repeated id within one pass is kept only once.
            if (!Drawing.Exists(c => c.Id == id)) Drawing.Add(control);
            return id;
        }

        private static string ScrollGroup(Rect viewport)
            => "scroll:" + viewport.x.ToString("F1", CultureInfo.InvariantCulture) + ":" + viewport.y.ToString("F1", CultureInfo.InvariantCulture);

        /// <summary>
        /// Recognises widgets drawn inside a scroll view. Call this before Unity's ScrollView so the
        /// graph can include those controls and keep the focused one physically inside the viewport.
        /// </summary>
        public static Vector2 ScrollButtons(Rect viewport, Vector2 scroll, float contentHeight)
        {
            if (!GUI.enabled) return scroll;
            // The view only follows focus on frames where navigation acted, so manual scrolling is
            // not pulled back. It keeps the focused item plus a 3-pixel margin in view. For
            // example, an item spanning 500–530 in a 200-high viewport scrolled to 0 moves scroll
            // to 333.
            if (_enabled && _visibleFocus && (_pulse != Vector2.zero || GameInput.Pressed("Submit")))
            {
                string group = ScrollGroup(viewport);
                int index = Controls.FindIndex(c => c.Id == _focus && c.ScrollGroup == group);
                if (index >= 0)
                {
                    Rect item = Controls[index].ContentRect;
                    if (item.yMin - 3f < scroll.y) scroll.y = item.yMin - 3f;
                    if (item.yMax + 3f > scroll.y + viewport.height)
                        scroll.y = item.yMax + 3f - viewport.height;
                }
            }
            return Scroll(scroll, contentHeight, viewport.height);
        }

        public static void BeginScrollButtons(Rect viewport, Vector2 scroll)
        {
            _scrollGroup = ScrollGroup(viewport);
            _scrollViewport = viewport;
            // This offset maps content coordinates to the screen for Register.
            _scrollOffset = viewport.position - scroll;
        }

        public static void EndScrollButtons() => _scrollGroup = null;

        public static bool Button(Rect rect, string label)
        {
            string id = Register(rect, label);
            bool focused = _enabled && _visibleFocus && id != null && _focus == id;
            if (focused) DrawFocus(rect);
            // Submit is ignored while a display-mode shortcut is active, on the frame the scope
            // opened, and after another button has already accepted it this frame.
            if (!focused || GameInput.DisplayModeShortcutActive || !GameInput.Pressed("Submit")
                || _openedFrame == GameInput.FrameStamp || _submittedFrame == GameInput.FrameStamp) return false;
            _submittedFrame = GameInput.FrameStamp;
            return true;
        }

        public static float Slider(Rect rect, float value, float min, float max, float step = 0f)
        {
            string id = Register(rect, "", slider: true);
            if (!_enabled || !_visibleFocus || id == null || _focus != id) return value;
            DrawFocus(rect);
            if (_pulse.x == 0f || _adjustedFrame == GameInput.FrameStamp || _openedFrame == GameInput.FrameStamp) return value;
            _adjustedFrame = GameInput.FrameStamp;
            // Without a step, each pulse moves 5% of the range. For example, with min 0 and max 2,
            // each pulse adds 0.1 times _pulse.x.
            return Mathf.Clamp(value + _pulse.x * (step > 0f ? step : (max - min) * 0.05f), min, max);
        }

        public static Vector2 Scroll(Vector2 scroll, float contentHeight, float viewportHeight)
        {
            // Applied once per frame, this moves 450 pixels per second of unscaled time per unit
            // of DetailScroll. The result is clamped between 0 and the content overflow.
            if (_scope == null || _scrolledFrame == GameInput.FrameStamp) return scroll;
            _scrolledFrame = GameInput.FrameStamp;
            scroll.y = Mathf.Clamp(scroll.y - GameInput.DetailScroll.y * 450f * Time.unscaledDeltaTime, 0f,
                Mathf.Max(0f, contentHeight - viewportHeight));
            return scroll;
        }

        public static Vector2 Scroll(Rect viewport, Vector2 scroll, float contentHeight)
        {
            // The viewport itself is a focus target, and it scrolls only while focused.
            string id = Register(viewport, "scroll");
            if (!_enabled || !_visibleFocus || id == null || _focus != id) return scroll;
            DrawFocus(viewport);
            return Scroll(scroll, contentHeight, viewport.height);
        }

        private static void DrawFocus(Rect rect)
        {
            // This draws a 2-pixel gold frame with a 1-pixel gap around the rect, and only during
            // Repaint.
            if (Event.current.type != EventType.Repaint) return;
            Color color = VaultUI.Gold;
            VaultUI.Fill(new Rect(rect.x - 3, rect.y - 3, rect.width + 6, 2), color, 0f);
            VaultUI.Fill(new Rect(rect.x - 3, rect.yMax + 1, rect.width + 6, 2), color, 0f);
            VaultUI.Fill(new Rect(rect.x - 3, rect.y - 3, 2, rect.height + 6), color, 0f);
            VaultUI.Fill(new Rect(rect.xMax + 1, rect.y - 3, 2, rect.height + 6), color, 0f);
        }
    }
}
