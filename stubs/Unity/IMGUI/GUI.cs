// Stand-in for UnityEngine.GUI: IMGUI state and controls, which answer events as Unity's do and record themselves on Repaint.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public static class GUI
    {
        internal const int ButtonHint = 1, SliderHint = 2, ScrollViewHint = 3, BoxHint = 4;
        static readonly Stack<ScrollViewState> ScrollViews = new Stack<ScrollViewState>();
        static GUISkin _skin, _defaultSkin;
        static Matrix4x4 _matrix = Matrix4x4.identity;

        sealed class ScrollViewState { public Rect position, viewRect; public Vector2 scroll, visible; public bool apply; }
        sealed class SliderState { public bool dragging; public float from, value; }

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get => _matrix; set { _matrix = value; GUIUtility.RefreshMouse(); } }
        /// <summary>
        /// Unity checks for an OnGUI call whenever the skin is read or set, but this stub does not,
        /// so it works with no current event.
        /// </summary>
        public static GUISkin skin { get => _skin ?? (_defaultSkin ??= GUISkin.BuiltIn()); set => _skin = value; }

        // Unity's per-OnGUI reset (GUIUtility.BeginGUI and the native OnGUI state).
        internal static void ResetState()
        {
            color = backgroundColor = contentColor = Color.white;
            enabled = true; _skin = null; _matrix = Matrix4x4.identity; ScrollViews.Clear();
        }

        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        /// <summary>
        /// The style is ignored and nothing is drawn; only the rect and text are recorded, where
        /// Unity draws the text with the style.
        /// </summary>
        public static void Label(Rect position, GUIContent content, GUIStyle style) { Check(); GUIUtility.Record("label", position, content.text); }
        public static void Box(Rect position, GUIContent content) => Box(position, content, null);
        /// <summary>
        /// The style is ignored and nothing is drawn, so the null passed by the two-argument
        /// overload changes nothing here, unlike Unity, where that overload uses the skin's box
        /// style.
        /// </summary>
        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            Check();
            GUIUtility.GetControlID(BoxHint);
            GUIUtility.Record("box", position, content.text);
        }

        /// <summary>
        /// The style is ignored: on Repaint the button records its rect and text instead of drawing
        /// the style as Unity does.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Event e = Check();
            int id = GUIUtility.GetControlID(ButtonHint);
            switch (e.type)
            {
                case EventType.Repaint: GUIUtility.Record("button", position, text, true); break;
                case EventType.MouseDown: if (position.Contains(e.mousePosition)) { GUIUtility.hotControl = id; e.Use(); } break;
                case EventType.MouseDrag: if (GUIUtility.hotControl == id) e.Use(); break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id) break;
                    GUIUtility.hotControl = 0; e.Use();
                    return position.Contains(e.mousePosition);
            }
            return false;
        }

        /// <summary>
        /// The slider and thumb styles only size the track and thumb here; nothing is drawn with
        /// them, unlike Unity.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            Check();
            return Slider(position, value, 0f, leftValue, rightValue, slider, thumb, true, GUIUtility.GetControlID(SliderHint), "slider");
        }

        // Unity's SliderHandler: a thumb press drags from where it was taken, a track press jumps there (sliders) or pages by 0.9 size (scrollbars).
        static float Slider(Rect position, float value, float size, float start, float end, GUIStyle slider, GUIStyle thumb, bool horiz, int id, string kind)
        {
            Event e = Event.current;
            float thumbSize = horiz ? thumb.fixedWidth != 0f ? thumb.fixedWidth : thumb.padding.horizontal
                : thumb.fixedHeight != 0f ? thumb.fixedHeight : thumb.padding.vertical;
            float perPixel = ((horiz ? position.width - slider.padding.horizontal : position.height - slider.padding.vertical) - thumbSize) / (end - start);
            float min = Mathf.Min(start, end), max = Mathf.Max(start, end) - size;
            float Clamp(float v) => Mathf.Clamp(v, min, max);
            float mouse = horiz ? e.mousePosition.x - position.x : e.mousePosition.y - position.y;
            float thumbFrom = (start < end ? Clamp(value) - start : Clamp(value) + size - start) * perPixel + (horiz ? slider.padding.left : slider.padding.top);
            float thumbLength = Mathf.Abs(size * perPixel) + thumbSize;
            Rect thumbRect = horiz ? new Rect(position.x + thumbFrom, position.y + slider.padding.top, thumbLength, position.height - slider.padding.vertical)
                : new Rect(position.x + slider.padding.left, position.y + thumbFrom, position.width - slider.padding.horizontal, thumbLength);
            SliderState state = GUIUtility.State<SliderState>(id);
            switch (GUIUtility.TypeForControl(e, id))
            {
                case EventType.MouseDown:
                    if (!position.Contains(e.mousePosition) || start == end) return value;
                    GUIUtility.hotControl = id; e.Use();
                    if (thumbRect.Contains(e.mousePosition)) { state.dragging = true; state.from = mouse; state.value = Clamp(value); return value; }
                    if (size != 0f)
                    {
                        state.dragging = false;
                        bool forward = mouse > (horiz ? thumbRect.xMax - position.x : thumbRect.yMax - position.y);
                        return Clamp(value + (forward ? 0.9f : -0.9f) * size * (start > end ? -1f : 1f));
                    }
                    float jump = (mouse - thumbLength * 0.5f) / perPixel + start - size * 0.5f;
                    state.dragging = true; state.from = mouse; state.value = jump;
                    return Clamp(jump);
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl != id || !state.dragging) return value;
                    e.Use();
                    return Clamp(state.value + (mouse - state.from) / perPixel);
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { e.Use(); GUIUtility.hotControl = 0; }
                    return value;
                case EventType.Repaint:
                    GUIUtility.Record(kind, position, value.ToString("0.###", CultureInfo.InvariantCulture), true);
                    return value;
            }
            return value;
        }

        // Unity's Scroller without its step buttons: the slider between them, clamped to the content.
        static float Scroller(Rect position, float value, float size, float left, float right, GUIStyle slider, GUIStyle thumb,
            GUIStyle before, GUIStyle after, bool horiz, int id)
        {
            Rect track = horiz ? new Rect(position.x + before.fixedWidth, position.y, position.width - before.fixedWidth - after.fixedWidth, position.height)
                : new Rect(position.x, position.y + before.fixedHeight, position.width, position.height - before.fixedHeight - after.fixedHeight);
            value = Slider(track, value, size, left, right, slider, thumb, horiz, id, "scrollbar");
            return left < right ? Mathf.Clamp(value, left, right - size) : Mathf.Clamp(value, right, left - size);
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill, bool alphaBlend = true)
            => DrawTexture(position, image, scaleMode, alphaBlend, 0f, color, 0f, 0f);
        /// <summary>
        /// scaleMode, alphaBlend, imageAspect, color, borderWidth and borderRadius are all ignored,
        /// and only the rect and texture name are recorded, where Unity draws the texture with
        /// those settings.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color,
            float borderWidth, float borderRadius)
        {
            if (Check().type != EventType.Repaint) return;
            if (image == null) { Debug.LogWarning("null texture passed to GUI.DrawTexture"); return; }
            GUIUtility.Record("texture", position, image.name);
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal = false,
            bool alwaysShowVertical = false)
        {
            Event e = Check();
            int id = GUIUtility.GetControlID(ScrollViewHint);
            int horizontalId = GUIUtility.GetControlID(SliderHint), verticalId = GUIUtility.GetControlID(SliderHint);
            ScrollViewState state = GUIUtility.State<ScrollViewState>(id);
            if (state.apply) { scrollPosition = state.scroll; state.apply = false; }
            state.position = position; state.scroll = scrollPosition; state.viewRect = viewRect; state.visible = position.size;
            ScrollViews.Push(state);
            float clipWidth = position.width, clipHeight = position.height;
            if (e.type != EventType.Layout && e.type != EventType.Used)
            {
                GUIStyle h = skin.horizontalScrollbar, v = skin.verticalScrollbar;
                bool needH = alwaysShowHorizontal, needV = alwaysShowVertical;
                if (needH || viewRect.width > clipWidth)
                {
                    state.visible.y = position.height - h.fixedHeight + h.margin.top; clipHeight -= h.fixedHeight + h.margin.top; needH = true;
                }
                if (needV || viewRect.height > clipHeight)
                {
                    state.visible.x = position.width - v.fixedWidth + v.margin.left; clipWidth -= v.fixedWidth + v.margin.left; needV = true;
                    if (!needH && viewRect.width > clipWidth)
                    {
                        state.visible.y = position.height - h.fixedHeight + h.margin.top; clipHeight -= h.fixedHeight + h.margin.top; needH = true;
                    }
                }
                GUIUtility.Record("scrollview", position, string.Format(CultureInfo.InvariantCulture, "{0:0.#},{1:0.#}", scrollPosition.x, scrollPosition.y));
                if (needH && h != GUIStyle.none)
                    scrollPosition.x = Scroller(new Rect(position.x, position.yMax - h.fixedHeight, clipWidth, h.fixedHeight), scrollPosition.x,
                        Mathf.Min(clipWidth, viewRect.width), viewRect.x, viewRect.xMax, h, skin.horizontalScrollbarThumb,
                        skin.horizontalScrollbarLeftButton, skin.horizontalScrollbarRightButton, true, horizontalId);
                else scrollPosition.x = h != GUIStyle.none ? 0f : Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(viewRect.width - position.width, 0f));
                if (needV && v != GUIStyle.none)
                    scrollPosition.y = Scroller(new Rect(position.x + clipWidth + v.margin.left, position.y, v.fixedWidth, clipHeight), scrollPosition.y,
                        Mathf.Min(clipHeight, viewRect.height), viewRect.y, viewRect.yMax, v, skin.verticalScrollbarThumb,
                        skin.verticalScrollbarUpButton, skin.verticalScrollbarDownButton, false, verticalId);
                else scrollPosition.y = v != GUIStyle.none ? 0f : Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(viewRect.height - position.height, 0f));
            }
            GUIUtility.PushClip(new Rect(position.x, position.y, clipWidth, clipHeight),
                new Vector2((float)Math.Round(-scrollPosition.x - viewRect.x), (float)Math.Round(-scrollPosition.y - viewRect.y)));
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            ScrollViewState state = ScrollViews.Pop();
            GUIUtility.PopClip();
            Event e = Event.current;
            if (e.type != EventType.ScrollWheel || !state.position.Contains(e.mousePosition)) return;
            state.scroll = new Vector2(Mathf.Max(0f, Mathf.Clamp(state.scroll.x + e.delta.x * 20f, 0f, state.viewRect.width - state.visible.x)),
                Mathf.Max(0f, Mathf.Clamp(state.scroll.y + e.delta.y * 20f, 0f, state.viewRect.height - state.visible.y)));
            state.apply = true;
            e.Use();
        }

        static Event Check() => Event.current ?? throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
    }
}
