using UnityEngine;
using UnityEngine.SceneManagement;

namespace GoldDigger
{
    // No scene files ship: each scene's objects are built here when SceneManager loads it, as its scene file would hold them.
    public static class SceneAssembly
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            SceneManager.sceneLoaded -= Build;
            SceneManager.sceneLoaded += Build;
        }

        private static void Build(Scene scene, LoadSceneMode mode)
        {
            if (scene.path == GameNavigation.MenuScene) MainMenu();
        }

        private static void MainMenu()
        {
            var camera = new GameObject("Main Camera", typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" };
            camera.transform.SetPositionAndRotation(new Vector3(0f, 1.6f, -6f), Quaternion.identity);
        }
    }
}
