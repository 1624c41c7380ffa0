using System.Linq;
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
            // The main menu must be build index 0 so it loads first.
            Assert.Equal(0, SceneManager.GetActiveScene().buildIndex);
            string[] persistent = Engine.PersistentObjects.Select(o => o.name).ToArray();
            // These services persist across scene loads, and the Steam singleton must be that
            // persistent object.
            foreach (string name in new[] { "Steam services", "Menu audio", "Game music", "Window settings" }) Assert.Contains(name, persistent);
            Assert.Equal("Steam services", SteamService.Instance.name);
            Assert.Empty(Engine.Errors);
        }
    }
}
