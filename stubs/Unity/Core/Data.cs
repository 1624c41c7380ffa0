// Stand-in for UnityEngine's data services: PlayerPrefs, Resources and JsonUtility.
using System;

namespace UnityEngine
{
    public sealed class PlayerPrefsException : Exception
    {
        public PlayerPrefsException(string error) : base(error) { }
    }

    public static class PlayerPrefs
    {
        public static int GetInt(string key, int defaultValue = 0) => throw new NotImplementedException();
        public static void SetInt(string key, int value) => throw new NotImplementedException();
        public static float GetFloat(string key, float defaultValue = 0f) => throw new NotImplementedException();
        public static void SetFloat(string key, float value) => throw new NotImplementedException();
        public static string GetString(string key, string defaultValue = "") => throw new NotImplementedException();
        public static void SetString(string key, string value) => throw new NotImplementedException();
        public static bool HasKey(string key) => throw new NotImplementedException();
        public static void DeleteKey(string key) => throw new NotImplementedException();
        public static void Save() => throw new NotImplementedException();
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        public float progress { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed;
        internal void Complete() { isDone = true; progress = 1f; completed?.Invoke(this); }
    }

    public sealed class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => throw new NotImplementedException();
        public static T[] LoadAll<T>(string path) where T : Object => throw new NotImplementedException();
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => throw new NotImplementedException();
    }

}
