/*
 * Holds static navigation state shared across scenes: the selected level and vault ruleset,
 * whether a load is in flight, and whether the current run started from the menu. Play and
 * MainMenu both go through Load, which sets IsLoading and starts an asynchronous scene load. The
 * sceneLoaded handler clears that flag, re-selects the level matching the loaded scene, and
 * restores time scale and cursor on the menu scene. The selected level is cached and persisted to
 * PlayerPrefs.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GoldDigger
{
    public static class GameNavigation
    {
        public const string MenuScene = "Assets/GoldDigger/Scenes/MainMenu.unity";
        public const string GameScene = "Assets/GoldDigger/Scenes/GoldBunker.unity";
        public const string SecondLevelScene = "Assets/GoldDigger/Scenes/Level2.unity";
        public static bool StartFresh { get; private set; }
        public static bool IsLoading { get; private set; }
        public static bool MenuRunActive { get; private set; }
        public static string SelectedVaultRuleset { get; private set; } = "vault-1.1";
        private const string SelectionKey = "Levels.Selected.v1";
        private static LevelDefinition _selectedLevel;
        /// <summary>
        /// Resolved lazily: the saved id, defaulting to "vault", is looked up and used unless it is
        /// missing or a prototype, in which case LevelCatalog.Vault is used, and the result is
        /// cached.
        /// </summary>
        public static LevelDefinition SelectedLevel
        {
            get
            {
                if (_selectedLevel) return _selectedLevel;
                var saved = LevelCatalog.Get(PlayerPrefs.GetString(SelectionKey, "vault"));
                var level = saved && !saved.prototype ? saved : LevelCatalog.Vault;
                _selectedLevel = level;
                return level;
            }
        }
        public static bool SelectLevel(LevelDefinition level)
        {
            // The level is rejected if it is null, if a load is running, or if it is a prototype
            // outside the editor. Otherwise it is cached, saved, and the leaderboard is switched
            // to it.
            if (!level || IsLoading || level.prototype && !Application.isEditor) return false;
            _selectedLevel = level;
            PlayerPrefs.SetString(SelectionKey, level.id);
            PlayerPrefs.Save();
            SteamService.Instance?.SelectLeaderboard(level, true);
            return true;
        }
        public static bool SelectVaultRuleset(string ruleset)
        {
            if (IsLoading || !VaultRulesets.IsKnown(ruleset)) return false;
            SelectedVaultRuleset = ruleset;
            return true;
        }
        /// <summary>
        /// Runs at startup before scene load to reset every static to its default, and removing the
        /// handler before adding it keeps only one subscription.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            StartFresh = MenuRunActive = false;
            SelectedVaultRuleset = "vault-1.1";
            IsLoading = false;
            _selectedLevel = null;
            Time.timeScale = 1f;
            SceneManager.sceneLoaded -= Loaded;
            SceneManager.sceneLoaded += Loaded;
        }

        private static void Loaded(Scene scene, LoadSceneMode mode)
        {
            // IsLoading is cleared first because SelectLevel refuses to run while it is set.
            IsLoading = false;
            var level = LevelCatalog.ForScene(scene.path);
            if (level) SelectLevel(level);
            if (scene.path != MenuScene) return;
            MenuRunActive = false;
            Time.timeScale = 1f;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = !GameInput.UsesController;
        }

        /// <summary>
        /// Returns the fresh-start flag once and clears it, so a second caller sees false.
        /// </summary>
        public static bool ConsumeFreshStart()
        {
            var result = StartFresh;
            StartFresh = false;
            return result;
        }

        public static bool Play(bool fresh = false)
        {
            if (IsLoading || !SelectedLevel || (SelectedLevel.prototype && !Application.isEditor) ||
                !Application.CanStreamedLevelBeLoaded(SelectedLevel.scenePath))
                return false;
            // Both flags are set before the load so that the new scene can read them.
            StartFresh = fresh;
            MenuRunActive = true;
            return Load(SelectedLevel.scenePath);
        }

        public static bool MainMenu() => Load(MenuScene);
        public static void Quit()
        {
            PresentationSettings.Flush();
            MenuAudio.QuitAfterClick();
        }

        private static bool Load(string scene)
        {
            // Refuses while another load is running or when the scene cannot be loaded, and the
            // flag stays set until Loaded runs.
            if (IsLoading || !Application.CanStreamedLevelBeLoaded(scene)) return false;
            IsLoading = true;
            PresentationSettings.Flush();
            Time.timeScale = 1f;
            SceneManager.LoadSceneAsync(scene);
            return true;
        }
    }
}
