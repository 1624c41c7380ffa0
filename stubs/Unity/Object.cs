// Stand-in for UnityEngine.Object, ScriptableObject and Debug: engine objects with names, destruction and logging.
using System;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public class Object
    {
        internal bool Destroyed;
        string _name;
        public string name
        {
            get => this is Component c && c.gameObject is not null ? c.gameObject.name : _name;
            set { if (this is Component c && c.gameObject is not null) c.gameObject.name = value; else _name = value; }
        }
        public HideFlags hideFlags { get; set; }

        public static void Destroy(Object obj) => UnityStandIn.Engine.Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) => UnityStandIn.Engine.Destroy(obj, t);
        public static void DestroyImmediate(Object obj) => UnityStandIn.Engine.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target) => UnityStandIn.Engine.DontDestroyOnLoad(target);

        public static T Instantiate<T>(T original) where T : Object => (T)UnityStandIn.Engine.Instantiate(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)UnityStandIn.Engine.Instantiate(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)UnityStandIn.Engine.Instantiate(original, parent, false, (position, rotation));

        public static T[] FindObjectsByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude);
        /// <summary>
        /// sortMode is ignored, so asking for InstanceID order sorts nothing here, unlike Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => UnityStandIn.Engine.Find<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static T FindAnyObjectByType<T>() where T : Object { T[] found = FindObjectsByType<T>(); return found.Length > 0 ? found[0] : null; }

        static bool Alive(Object obj) => obj is not null && !obj.Destroyed;
        public static implicit operator bool(Object exists) => Alive(exists);
        public static bool operator ==(Object x, Object y) => Alive(x) || Alive(y) ? ReferenceEquals(x, y) : true;
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Returns the bare name; Unity's Object.ToString adds the type in parentheses after it.
        /// </summary>
        public override string ToString() => name;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only calls new T(), so the type needs a public parameterless constructor, which Unity's
        /// CreateInstance does not ask for, and nothing here calls Awake or OnEnable as Unity does.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Debug
    {
        public static void Log(object message) => Write(message, LogType.Log, "");
        public static void LogWarning(object message) => Write(message, LogType.Warning, "Warning: ");
        public static void LogError(object message) => Write(message, LogType.Error, "Error: ");
        /// <summary>
        /// context is dropped; Unity uses it to point at the object in the editor.
        /// </summary>
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception)
        {
            Console.Error.WriteLine("Exception: " + exception);
            UnityStandIn.Engine.Errors.Add(exception.ToString());
            Application.RaiseLog(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }
        static void Write(object message, LogType type, string prefix)
        {
            Console.Error.WriteLine(prefix + message);
            if (type == LogType.Error) UnityStandIn.Engine.Errors.Add(message?.ToString());
            Application.RaiseLog(message?.ToString() ?? "Null", "", type);
        }
    }
}
