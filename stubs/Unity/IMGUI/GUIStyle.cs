// Stand-in for UnityEngine.GUIStyle, GUIStyleState, GUIContent, RectOffset, GUISkin and the text enums: style state, Draw recorded on Repaint, and text measuring with a fixed-width font model.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;

        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        static GUIStyle _none;
        static readonly Regex RichTextTag = new Regex("<(/?(b|i|size|color|material)(=[^<>]*)?|quad[^<>]*)>");

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }

        public static GUIStyle none => _none ??= new GUIStyle();

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }

        // Text model: every character is 0.55 x the font size wide, a line is 1.25 x the font size high (size 0 means 13).
        float Size => fontSize > 0 ? fontSize : 13f;
        float CharWidth => Size * 0.55f;
        public float lineHeight => Size * 1.25f;

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Lines(content);
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(fixedWidth != 0f ? fixedWidth : longest * CharWidth + padding.horizontal,
                fixedHeight != 0f ? fixedHeight : lines.Length * lineHeight + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight != 0f) return fixedHeight;
            string[] lines = Lines(content);
            int count = lines.Length;
            if (wordWrap)
            {
                int maxChars = Math.Max(1, (int)Math.Floor((double)(width - padding.horizontal) / CharWidth + 1e-3));
                count = 0;
                foreach (string line in lines) count += WrappedLines(line, maxChars);
            }
            return count * lineHeight + padding.vertical;
        }

        /// <summary>
        /// The hover, active, on and focus flags are all ignored and nothing is drawn; only the
        /// rect and text are recorded, where Unity draws the background and text for the chosen
        /// state.
        /// </summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
            => GUIUtility.Record("style", position, content.text);

        string[] Lines(GUIContent content)
        {
            string text = content.text ?? "";
            return (richText ? RichTextTag.Replace(text, "") : text).Split('\n');
        }

        /// <summary>
        /// Wrapping counts characters instead of measuring glyphs, and a word longer than maxChars
        /// is cut into maxChars pieces. For example, a single 25-character word with maxChars 10
        /// gives breaks = 24 / 10 = 2, so it takes 1 + 2 = 3 lines and leaves 5 characters on the
        /// last.
        /// </summary>
        static int WrappedLines(string line, int maxChars)
        {
            int lines = 1, length = 0;
            foreach (string word in line.Split(' '))
            {
                if (length > 0 && length + 1 + word.Length <= maxChars) { length += 1 + word.Length; continue; }
                if (length > 0) lines++;
                int breaks = Math.Max(0, (word.Length - 1) / maxChars);
                lines += breaks;
                length = word.Length - breaks * maxChars;
            }
            return lines;
        }
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");

        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }

        public string text { get; set; }
        public string tooltip { get; set; }
    }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;

        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    /// <summary>
    /// Only ten of Unity's skin styles exist here; box, textField, toggle, window and the others
    /// are absent.
    /// </summary>
    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbarThumb { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbarLeftButton { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbarRightButton { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarUpButton { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarDownButton { get; set; } = new GUIStyle();

        // Unity's built-in skin draws 15-pixel scrollbars.
        internal static GUISkin BuiltIn() => new GUISkin
        {
            horizontalScrollbar = { fixedHeight = 15f }, horizontalScrollbarThumb = { fixedHeight = 15f },
            verticalScrollbar = { fixedWidth = 15f }, verticalScrollbarThumb = { fixedWidth = 15f }
        };
    }

    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    /// <summary>
    /// Unity also defines Italic = 2 and BoldAndItalic = 3.
    /// </summary>
    public enum FontStyle { Normal = 0, Bold = 1 }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }
}
