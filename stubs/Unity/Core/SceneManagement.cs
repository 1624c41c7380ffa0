// Stand-in for UnityEngine.SceneManagement: scenes of the build list, their loading and the sceneLoaded event.
using System;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        internal int handle;
        public string path { get; internal set; }
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
        public bool isLoaded { get; internal set; }
        public bool IsValid() => handle != 0;
        public static bool operator ==(Scene lhs, Scene rhs) => lhs.handle == rhs.handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.handle != rhs.handle;
        public override bool Equals(object other) => other is Scene scene && scene.handle == handle;
        public override int GetHashCode() => handle;
        public GameObject[] GetRootGameObjects() => throw new NotImplementedException();
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => throw new NotImplementedException();
        public static AsyncOperation LoadSceneAsync(string sceneName) => throw new NotImplementedException();
        public static void LoadScene(string sceneName) => throw new NotImplementedException();
        internal static void RaiseLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}
