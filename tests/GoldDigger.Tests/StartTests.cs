using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStandIn;
using Xunit;

namespace GoldDigger.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartLoadsTheMainMenuWithThePersistentServicesRunning()
        {
            using var game = new Game();
            game.Run("frames 30");
            Assert.Equal(GameNavigation.MenuScene, SceneManager.GetActiveScene().path);
            Assert.Equal(0, SceneManager.GetActiveScene().buildIndex);
            string[] persistent = Engine.PersistentObjects.Select(o => o.name).ToArray();
            foreach (string name in new[] { "Steam services", "Menu audio", "Game music", "Window settings" }) Assert.Contains(name, persistent);
            Assert.Equal("Steam services", SteamService.Instance.name);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void LevelCatalogFindsBothLevelsAndSelectsTheVault()
        {
            using var game = new Game();
            Assert.Equal(new[] { LevelCatalog.VaultId, LevelCatalog.SecondLevelId }, LevelCatalog.All.Select(l => l.id));
            Assert.Same(LevelCatalog.Vault, GameNavigation.SelectedLevel);
            Assert.False(LevelCatalog.Vault.prototype);
            Assert.Equal(GameNavigation.GameScene, LevelCatalog.Vault.scenePath);
            Assert.True(LevelCatalog.Vault.skillTree.IsVault);
            Assert.Equal("speedruns", LevelCatalog.Vault.OriginalLeaderboardName);
            LevelDefinition mine = LevelCatalog.Get(LevelCatalog.SecondLevelId);
            Assert.True(mine.prototype);
            mine.skillTree.Validate();
            Assert.True(Application.CanStreamedLevelBeLoaded(mine.scenePath));
        }
    }
}
