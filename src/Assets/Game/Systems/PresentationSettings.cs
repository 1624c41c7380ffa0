/*
 * Keeps display and input preferences in PlayerPrefs under keys prefixed "presentation.". Before
 * the first scene loads, hooks apply the stored window mode and frame rate. The window hook also
 * creates a persistent object whose quit callback runs Flush. Look, invert, motion and dust values
 * are read lazily into static fields by Load, while frame rate and skill-tree preference are read
 * from PlayerPrefs on every access. Setters write through and mark _dirty. PlayerPrefs.Save is
 * called only by the window mode setter and Flush.
 */
using System;
using UnityEngine;

namespace GoldDigger
{
    /// <summary>Player display preferences, independent of any one save slot.</summary>
    public static class PresentationSettings
    {
        private const string Prefix = "presentation.";
        private const string WindowModeKey = Prefix + "windowMode";
        private const string WindowWidthKey = Prefix + "windowWidth";
        private const string WindowHeightKey = Prefix + "windowHeight";
        private static bool _loaded, _dirty, _invert, _motion = true, _dust = true;
        private static float _look = 1f, _controllerLook = 1f;
        /// <summary>
        /// Starting at -10 keeps WindowModePending false on the first frames (frame 0 &lt;= -9 is
        /// false).
        /// </summary>
        private static int _windowModeFrame = -10;

        public static readonly int[] FrameRateOptions = { 30, 60, 90, 120, 144, 165, 240 };

        /// <summary>
        /// This is true on the frame ApplyWindowMode ran and on the next one. During that span the
        /// getter reports the stored preference instead of Screen.fullScreenMode, and
        /// RememberWindowSize does nothing.
        /// </summary>
        private static bool WindowModePending => Time.frameCount <= _windowModeFrame + 1;
        public static bool SupportsExclusiveFullscreen =>
            Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor;
        public static FullScreenMode WindowMode
        {
            // In the editor the stored value is always returned, defaulting to FullScreenWindow.
            get => ValidateWindowMode(Application.isEditor || WindowModePending
                ? (FullScreenMode)PlayerPrefs.GetInt(WindowModeKey, (int)FullScreenMode.FullScreenWindow)
                : Screen.fullScreenMode);
            set
            {
                // The size is captured before the mode changes, so the current windowed size is
                // stored while the game is still windowed.
                RememberWindowSize();
                value = ValidateWindowMode(value);
                PlayerPrefs.SetInt(WindowModeKey, (int)value);
                ApplyWindowMode(value);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// The host object survives scene loads so that its OnApplicationQuit can flush settings.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void RestoreWindowMode()
        {
            if (Application.isEditor) return;
            var host = new GameObject("Window settings");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<WindowModePersistence>();
            // The mode is applied only when one was stored; otherwise the player's startup mode is
            // left as it is.
            if (PlayerPrefs.HasKey(WindowModeKey))
                ApplyWindowMode(ValidateWindowMode((FullScreenMode)PlayerPrefs.GetInt(WindowModeKey)));
        }

        /// <summary>
        /// Windowed and FullScreenWindow pass through unchanged. ExclusiveFullScreen is kept only
        /// on Windows, and any other mode becomes FullScreenWindow.
        /// </summary>
        private static FullScreenMode ValidateWindowMode(FullScreenMode mode)
        {
            if (mode == FullScreenMode.Windowed || mode == FullScreenMode.FullScreenWindow) return mode;
            return mode == FullScreenMode.ExclusiveFullScreen && SupportsExclusiveFullscreen
                ? mode : FullScreenMode.FullScreenWindow;
        }

        private static void ApplyWindowMode(FullScreenMode mode)
        {
            if (Application.isEditor) return;
            _windowModeFrame = Time.frameCount;
            DisplayInfo display = Screen.mainWindowDisplayInfo;
            if (mode != FullScreenMode.Windowed)
            {
                // Non-windowed modes use the display's full resolution.
                Screen.SetResolution(display.width, display.height, mode);
                return;
            }
            Vector2Int saved = FitWindowSize(new Vector2Int(
                PlayerPrefs.GetInt(WindowWidthKey, 1280), PlayerPrefs.GetInt(WindowHeightKey, 800)),
                new Vector2Int(display.width, display.height));
            Screen.SetResolution(saved.x, saved.y, FullScreenMode.Windowed);
        }

        /// <summary>
        /// The size is floored at 640x400, then shrunk by one common factor to fit 90% of desktop
        /// width and 85% of its height. For example, 1920x1200 on a 1600x900 desktop gives scale
        /// min(1, 0.75, 0.6375), which is 0.6375, for a 1224x765 window.
        /// </summary>
        private static Vector2Int FitWindowSize(Vector2Int requested, Vector2Int desktop)
        {
            int width = Mathf.Max(640, requested.x), height = Mathf.Max(400, requested.y);
            float scale = Mathf.Min(1f, Mathf.Max(1, desktop.x) * 0.9f / width,
                Mathf.Max(1, desktop.y) * 0.85f / height);
            return new Vector2Int(Mathf.Max(1, Mathf.FloorToInt(width * scale)),
                Mathf.Max(1, Mathf.FloorToInt(height * scale)));
        }

        private static void RememberWindowSize()
        {
            // The size is stored only for a settled, windowed screen with a positive size.
            if (Application.isEditor || WindowModePending || Screen.fullScreen || Screen.width <= 0 || Screen.height <= 0) return;
            PlayerPrefs.SetInt(WindowWidthKey, Screen.width);
            PlayerPrefs.SetInt(WindowHeightKey, Screen.height);
        }

        public static int MaxFrameRate
        {
            // A stored value outside FrameRateOptions, for example 75, reads as 90.
            get { int value = PlayerPrefs.GetInt(Prefix + "maxFrameRate", 90); return Array.IndexOf(FrameRateOptions, value) < 0 ? 90 : value; }
            set
            {
                if (Array.IndexOf(FrameRateOptions, value) < 0) value = 90;
                PlayerPrefs.SetInt(Prefix + "maxFrameRate", value);
                _dirty = true;
                ApplyFrameRate();
            }
        }

        /// <summary>
        /// This runs before the first scene as well. vSync is turned off so that targetFrameRate
        /// alone caps the rate.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void ApplyFrameRate()
        {
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = MaxFrameRate;
        }

        public static float LookMultiplier
        {
            get { Load(); return _look; }
            // The value is clamped to 0.25–2.5, and a value approximately equal to the current one
            // leaves both PlayerPrefs and _dirty untouched.
            set { Load(); value = Mathf.Clamp(value, 0.25f, 2.5f);
                if (Mathf.Approximately(_look, value)) return; _look = value; PlayerPrefs.SetFloat(Prefix + "look", value); _dirty = true; }
        }

        public static bool InvertLook
        {
            get { Load(); return _invert; }
            set { Load(); Set(ref _invert, value, "invert"); }
        }

        public static float ControllerLookMultiplier
        {
            get { Load(); return _controllerLook; }
            set { Load(); value = Mathf.Clamp(value, 0.25f, 2.5f);
                if (Mathf.Approximately(_controllerLook, value)) return; _controllerLook = value; PlayerPrefs.SetFloat(Prefix + "controllerLook", value); _dirty = true; }
        }

        public static bool ToolMotion
        {
            get { Load(); return _motion; }
            set { Load(); Set(ref _motion, value, "motion"); }
        }

        public static bool AmbientDust
        {
            get { Load(); return _dust; }
            set { Load(); Set(ref _dust, value, "dust"); }
        }

        public static bool PreferSkillTree
        {
            get => PlayerPrefs.GetInt(Prefix + "skillTree", 1) == 1;
            set { PlayerPrefs.SetInt(Prefix + "skillTree", value ? 1 : 0); _dirty = true; }
        }

        /// <summary>
        /// Only the first call reads PlayerPrefs, and stored multipliers are clamped on that read
        /// as well.
        /// </summary>
        private static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            _look = Mathf.Clamp(PlayerPrefs.GetFloat(Prefix + "look", 1f), 0.25f, 2.5f);
            _controllerLook = Mathf.Clamp(PlayerPrefs.GetFloat(Prefix + "controllerLook", 1f), 0.25f, 2.5f);
            _invert = PlayerPrefs.GetInt(Prefix + "invert", 0) == 1;
            _motion = PlayerPrefs.GetInt(Prefix + "motion", 1) == 1;
            _dust = PlayerPrefs.GetInt(Prefix + "dust", 1) == 1;
        }

        private static void Set(ref bool field, bool value, string key)
        {
            if (field == value) return;
            field = value;
            PlayerPrefs.SetInt(Prefix + key, value ? 1 : 0);
            _dirty = true;
        }

        public static void Reset()
        {
            // The chained assignment sets LookMultiplier to 1 first and then passes that value on
            // to ControllerLookMultiplier.
            ControllerLookMultiplier = LookMultiplier = 1f;
            InvertLook = false; ToolMotion = true; AmbientDust = true; PreferSkillTree = true;
            MaxFrameRate = 90;
            WindowMode = FullScreenMode.FullScreenWindow;
            Flush();
        }

        /// <summary>
        /// Outside the editor, and once no mode change is pending, the live screen size and actual
        /// mode overwrite the stored ones and force a save.
        /// </summary>
        public static void Flush()
        {
            if (!Application.isEditor && !WindowModePending)
            {
                RememberWindowSize();
                PlayerPrefs.SetInt(WindowModeKey, (int)WindowMode);
                _dirty = true;
            }
            // When nothing changed, no save is performed.
            if (!_dirty) return;
            PlayerPrefs.Save();
            _dirty = false;
        }
    }

    internal sealed class WindowModePersistence : MonoBehaviour
    {
        private void OnApplicationQuit() => PresentationSettings.Flush();
    }
}
