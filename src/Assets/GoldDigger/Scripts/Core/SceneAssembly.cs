/*
 * Builds every scene's objects in code: a registration step subscribes Build to
 * SceneManager.sceneLoaded before any scene loads. Build then picks a builder by the loaded
 * scene's path, and MainMenu places the menu camera, coin carpet, backdrop, coin number and menu
 * UI.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GoldDigger
{
    // No scene files ship: each scene's objects are built here when SceneManager loads it, as its scene file would hold them.
    public static partial class SceneAssembly
    {
        public const string PrototypeScene = "Assets/GoldDigger/Scenes/GranularPrototype.unity";

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so the handler is in place for
        /// it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // Unsubscribing first keeps exactly one handler if registration runs again while the
            // static event still holds the old one.
            SceneManager.sceneLoaded -= Build;
            SceneManager.sceneLoaded += Build;
        }

        private static void Build(Scene scene, LoadSceneMode mode)
        {
            // Paths must match exactly; the load mode is ignored, and any other scene gets no
            // objects.
            if (scene.path == GameNavigation.MenuScene) MainMenu();
            else if (scene.path == GameNavigation.GameScene) Vault();
            else if (scene.path == GameNavigation.SecondLevelScene) Mine();
            else if (scene.path == PrototypeScene) Prototype();
        }

        private static void MainMenu()
        {
            var view = new GameObject("Main Camera", typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" };
            view.transform.SetPositionAndRotation(new Vector3(0f, 1.6f, -6f), Quaternion.Euler(12f, 0f, 0f));
            var carpet = new GameObject("Menu coin carpet").AddComponent<MenuCoinCarpet>();
            carpet.Configure(Resources.Load<MenuCoinLayout>("UI/MenuCoinLayout"));
            new GameObject("Menu backdrop").AddComponent<MainMenuBackdrop>().Configure(view.GetComponent<Camera>(), carpet);
            var number = new GameObject("Coin number");
            // The number object stays inactive until Configure has given it its mesh, material and
            // text, so its own start-up sees them.
            number.SetActive(false);
            number.transform.position = new Vector3(0f, 0f, 1.5f);
            number.AddComponent<CoinNumberFormation>().Configure(Resources.Load<Mesh>("Meshes/Coin"), Resources.Load<Material>("Materials/Coin"), "20.000");
            number.SetActive(true);
            new GameObject("Main menu").AddComponent<MainMenuUI>().ConfigureLogo(Resources.Load<Texture2D>("UI/Logo"));
        }
    }
}
