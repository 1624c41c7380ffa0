using UnityEngine;
using UnityStandIn;
using Xunit;

namespace GoldDigger.Tests
{
    public class SteamTests
    {
        /// <summary>
        /// Restores a manager to a finished vault run: the full coin goal collected and delivered,
        /// with the given play time.
        /// </summary>
        static GameProgressManager CompletedVaultRun(double seconds)
        {
            var progress = new GameObject("Progress").AddComponent<GameProgressManager>();
            progress.Restore(new GameSaveData
            {
                levelId = LevelCatalog.VaultId, skillTreeId = LevelCatalog.Vault.skillTree.Id, vaultRulesetId = VaultRulesets.CurrentId,
                runLeaderboardName = LevelCatalog.Vault.leaderboardName,
                collectedCoins = GameProgressManager.TotalCoinGoal, finalCoinStage = FinalCoinStage.Delivered, exactPlayTimeSeconds = seconds,
            });
            return progress;
        }

        [Fact]
        public void WithTheClientOffTheGameStaysOfflineAndPlayable()
        {
            // steam: false starts the game as if the Steam client were not running.
            using var game = new Game(steam: false);
            SteamService steam = SteamService.Instance;
            Assert.False(steam.Initialized);
            Assert.False(steam.Online);
            // Submitting offline reports through UploadStatus and must not stop the game.
            steam.SubmitCompletedRun(CompletedVaultRun(754.321));
            Assert.Equal("Steam is unavailable. This run could not be submitted.", steam.UploadStatus);
            // Two more seconds prove the game neither quits nor leaves the menu while offline.
            game.Run("seconds 2");
            Assert.False(Engine.QuitRequested);
            Assert.Equal(GameNavigation.MenuScene, UnityEngine.SceneManagement.SceneManager.GetActiveScene().path);
            Assert.Empty(Engine.Errors);
        }
    }
}
