// Stand-in for UnityEngine.GUI and GUIUtility: IMGUI state and controls (controls await the IMGUI frame recorder).
using System;

namespace UnityEngine
{
    public static class GUI
    {
        static GUISkin _skin, _defaultSkin;

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get => _skin ?? (_defaultSkin ??= new GUISkin()); set => _skin = value; }

        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => throw new NotImplementedException();
        public static void Box(Rect position, GUIContent content) => throw new NotImplementedException();
        public static void Box(Rect position, GUIContent content, GUIStyle style) => throw new NotImplementedException();
        public static bool Button(Rect position, string text, GUIStyle style) => throw new NotImplementedException();
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
            => throw new NotImplementedException();

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill, bool alphaBlend = true)
            => DrawTexture(position, image, scaleMode, alphaBlend, 0f, color, 0f, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color,
            float borderWidth, float borderRadius) => throw new NotImplementedException();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal = false,
            bool alwaysShowVertical = false) => throw new NotImplementedException();
        public static void EndScrollView() => throw new NotImplementedException();
    }

    public static partial class GUIUtility
    {
        public static int hotControl { get; set; }

        public static int GetControlID(FocusType focus, Rect position) => throw new NotImplementedException();

        // Unity unclips through the scroll-view stack first; outside scroll views (the only reachable case yet) that is the identity.
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GUI.matrix.MultiplyPoint3x4(guiPoint);

        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
            => GUI.matrix = Matrix4x4.TRS(pivotPoint, Quaternion.identity, new Vector3(scale.x, scale.y, 1f))
                * Matrix4x4.TRS(-pivotPoint, Quaternion.identity, Vector3.one) * GUI.matrix;
    }
}
