// Stand-in for UnityEngine's runtime services: Time, Application, Screen, Cursor, SystemInfo and the runtime attributes.
using System;

namespace UnityEngine
{
    public static class Time
    {
        static float _deltaTime;
        static bool _fixed;
        public static float time { get; private set; }
        public static float deltaTime => _fixed ? fixedDeltaTime : _deltaTime;
        public static float fixedDeltaTime { get; set; } = UnityStandIn.Engine.FixedStep;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static double realtimeSinceStartupAsDouble { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float step)
        {
            frameCount++;
            // Real time advances by the same fixed step as game time instead of by the wall clock,
            // so realtimeSinceStartup and WaitForSecondsRealtime follow the frame count.
            unscaledDeltaTime = step; unscaledTime += step; realtimeSinceStartupAsDouble += step;
            _deltaTime = step * timeScale; time += _deltaTime;
        }
        internal static void InFixedStep(bool value) => _fixed = value;
        internal static void Reset()
        {
            time = unscaledTime = unscaledDeltaTime = _deltaTime = 0f;
            realtimeSinceStartupAsDouble = 0; frameCount = 0; timeScale = 1f; _fixed = false;
        }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused { get; internal set; } = true;
        internal static string openedURL { get; private set; }
        public static bool runInBackground { get; set; }
        /// <summary>
        /// Stored but with no effect here, since every frame takes exactly Engine.FrameStep.
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Version and platform are fixed values here; Unity reads the version from the player
        /// settings and reports the platform it runs on.
        /// </summary>
        public static string version => "1.0";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string persistentDataPath => UnityStandIn.Engine.PersistentDataPath;
        public static string dataPath => AppContext.BaseDirectory;
        public static bool CanStreamedLevelBeLoaded(string scenePath) => UnityStandIn.Engine.CanLoad(scenePath);
        public static void Quit(int exitCode = 0) => UnityStandIn.Engine.Quit(exitCode);
        public static void OpenURL(string url) { openedURL = url; Debug.Log("Open URL: " + url); }
        internal static void Reset() { isFocused = true; openedURL = null; runInBackground = false; targetFrameRate = -1; logMessageReceived = null; }
        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public struct DisplayInfo
    {
        public int width, height;
        public string name;
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static bool fullScreen { get => fullScreenMode != FullScreenMode.Windowed; set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        public static DisplayInfo mainWindowDisplayInfo => new DisplayInfo { width = 1920, height = 1080, name = "Display 1" };
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width; Screen.height = height; fullScreenMode = fullscreenMode;
        }
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public enum CursorMode { Auto = 0, ForceSoftware = 1 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        public static Texture2D texture { get; private set; }
        /// <summary>
        /// The hotspot and mode are ignored, and only the texture is kept.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) => Cursor.texture = texture;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Reports the core count, where Unity returns the processor's model name.
        /// </summary>
        public static string processorType => Environment.ProcessorCount + " cores";
        public static string graphicsDeviceName => "Null Device";
        public static bool supportsInstancing => true;
        public static bool supportsComputeShaders => false;
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1, AfterAssembliesLoaded = 2, BeforeSplashScreen = 3, SubsystemRegistration = 4 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) { m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) : this(requiredComponent, requiredComponent2) { m_Type2 = requiredComponent3; }
    }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)] public sealed class ContextMenu : Attribute { public readonly string menuItem; public ContextMenu(string itemName) { menuItem = itemName; } }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All)] public sealed class PreserveAttribute : Attribute { }
}
