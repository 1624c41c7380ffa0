// Stand-in for UnityEngine.SceneManagement: scenes of the build list, their loading and the sceneLoaded event.
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        internal int handle;
        internal Scene(int handle, string path, int buildIndex)
        {
            this.handle = handle; this.path = path; this.buildIndex = buildIndex;
            name = System.IO.Path.GetFileNameWithoutExtension(path);
        }
        public string path { get; }
        public string name { get; }
        public int buildIndex { get; }
        public static bool operator ==(Scene lhs, Scene rhs) => lhs.handle == rhs.handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.handle != rhs.handle;
        public override bool Equals(object other) => other is Scene scene && scene.handle == handle;
        public override int GetHashCode() => handle;
        public GameObject[] GetRootGameObjects() => UnityStandIn.Engine.Roots(handle);
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => UnityStandIn.Engine.ActiveScene;
        public static AsyncOperation LoadSceneAsync(string sceneName) => UnityStandIn.Engine.RequestScene(sceneName);
        internal static void RaiseLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);
        internal static void ClearHandlers() => sceneLoaded = null;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}
