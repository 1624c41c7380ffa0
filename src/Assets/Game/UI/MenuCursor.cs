/*
 * Before the first scene loads, installs the gold pointer texture from Resources as the cursor,
 * with its hotspot three pixels in from the top-left.
 */
using UnityEngine;

namespace GoldDigger
{
    /// <summary>Shared visible cursor for the main and pause menus.</summary>
    public static class MenuCursor
    {
        public static readonly Vector2 Hotspot = new(3f, 3f);

        public const string ResourcePath = "UI/Cursors/WarmGoldPointer";
        private static Texture2D _texture;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void Apply()
        {
            _texture = Resources.Load<Texture2D>(ResourcePath);
            // If the texture is missing, a warning is logged and the cursor is left unchanged.
            if (_texture == null) Debug.LogWarning("Menu cursor texture is missing: " + ResourcePath);
            else Cursor.SetCursor(_texture, Hotspot, CursorMode.Auto);
        }

    }
}
