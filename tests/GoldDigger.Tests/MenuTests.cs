using System;
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStandIn;
using Xunit;

namespace GoldDigger.Tests
{
    // The main menu's jobs, driven through the screen and devices as a player would, and the rules they rest on.
    public class MenuTests
    {
        static Game Menu()
        {
            var game = new Game();
            game.Run("frames 5");
            return game;
        }

        static void Restart(Game game) { game.Restart(); game.Run("frames 5"); }

        // A vault run saved by the game's own SaveManager under the ruleset picked in the menu, then a new start.
        static void SaveRunAndRestart(Game game, int banked = 0)
        {
            // A save made with the game's own components, so the menu reads it as a real run.
            var progress = new GameObject("Progress").AddComponent<GameProgressManager>();
            var save = progress.gameObject.AddComponent<SaveManager>();
            save.Initialize(new GameObject("Field").AddComponent<CoinFieldManager>(), progress);
            // Restoring banked coins before saving carries them into the save. With 0 the save
            // holds a fresh run.
            if (banked > 0) progress.Restore(new GameSaveData { levelId = LevelCatalog.VaultId, skillTreeId = progress.SkillTree.Id, collectedCoins = banked });
            Assert.True(save.Save());
            // The restart makes the menu read the save again.
            Restart(game);
        }

        /// <summary>
        /// A run counted as complete: the coin goal is reached, the final coin is delivered, and
        /// the time is `seconds`. Legacy switches the tree, the ruleset and the board together.
        /// </summary>
        static GameProgressManager CompletedRun(double seconds, bool legacy = false)
        {
            var progress = new GameObject("Run").AddComponent<GameProgressManager>();
            progress.Restore(new GameSaveData
            {
                levelId = LevelCatalog.VaultId, skillTreeId = legacy ? VaultRulesets.LegacyTreeId : LevelCatalog.Vault.skillTree.Id,
                vaultRulesetId = legacy ? VaultRulesets.LegacyId : VaultRulesets.CurrentId,
                runLeaderboardName = legacy ? VaultRulesets.LegacyBoard : LevelCatalog.Vault.leaderboardName,
                collectedCoins = GameProgressManager.TotalCoinGoal, finalCoinStage = FinalCoinStage.Delivered, exactPlayTimeSeconds = seconds,
            });
            return progress;
        }

        static void Tap(Game game, params string[] keys) { foreach (string key in keys) game.Run("key tap " + key, "frames 1"); }
        /// <summary>
        /// Each button is released a frame after it is pressed, with a frame after each so the menu
        /// sees a full press.
        /// </summary>
        static void Press(Game game, params string[] buttons) { foreach (string button in buttons) game.Run($"pad {button} down", "frames 1", $"pad {button} up", "frames 1"); }

        // The control inside MenuNavigation's gold focus frame, whose top edge is a thin fill 3 GUI units above, left of and wider than it.
        static string Focus()
        {
            var items = GuiScreen.Lines.Select(l => l.Split(' ', 3))
                .Select(p => (kind: p[0], r: p[1].Split(',').Select(int.Parse).ToArray(), text: p.Length > 2 ? p[2] : "")).ToList();
            // The edges are white textures at most 3 units tall.
            var edges = items.Where(i => i.kind == "texture" && i.text == "UnityWhite" && i.r[3] <= 3).Select(i => i.r).ToList();
            // A button matches when it lies 4 units right of and below an edge that is 8 units
            // wider, within 1. An edge at 96,196 with width 208 frames a button at 100,200 with
            // width 200.
            return items.LastOrDefault(i => i.kind == "button" && edges.Exists(e =>
                Math.Abs(i.r[0] - e[0] - 4) <= 1 && Math.Abs(i.r[1] - e[1] - 4) <= 1 && Math.Abs(e[2] - i.r[2] - 8) <= 1)).text;
        }

        static string Scene => SceneManager.GetActiveScene().path;

        [Fact]
        public void ContinueShowsOnlyWithASaveAndResumesItUnderItsRuleset()
        {
            using var game = Menu();
            Assert.DoesNotContain(GuiScreen.Lines, l => l.Contains("Continue"));
            // Legacy is picked before saving, so the save carries that ruleset and Continue names
            // v1.0.
            game.Click("v1.0 · Legacy");
            SaveRunAndRestart(game);
            game.Click("Continue · v1.0");
            Assert.True(GameNavigation.IsLoading);
            Assert.False(GameNavigation.StartFresh);
            Assert.Empty(Engine.Errors);
            // Two frames let the scene switch finish.
            game.Run("frames 2");
            Assert.Equal(GameNavigation.GameScene, Scene);
        }

        [Fact]
        public void NewGameStartsAtOnceWithoutASaveAndAsksFirstWithOne()
        {
            using var game = Menu();
            game.Click("New Game");
            Assert.True(GameNavigation.IsLoading && GameNavigation.StartFresh);
            // The restart leaves the loading state before a save is made.
            game.Restart();
            SaveRunAndRestart(game);
            game.Click("New Game");
            Assert.True(game.Shows("Start a new game?"));
            Tap(game, "escape");
            Assert.False(game.Shows("Start a new game?"));
            game.Click("New Game");
            // The second "New Game" is the confirm dialog's button, drawn on top with the same
            // text.
            game.Click("New Game");
            Assert.True(GameNavigation.IsLoading && GameNavigation.StartFresh);
            Assert.Empty(Engine.Errors);
            game.Run("frames 2");
            Assert.Equal(GameNavigation.GameScene, Scene);
        }

        [Fact]
        public void SettingsAreStoredReadBackOnTheNextStartAndReset()
        {
            using var game = Menu();
            game.Click("Settings");
            // A slider is clicked at a fraction of its width, so the value read back is close to
            // that fraction but not always equal to it.
            game.Click(null, "MASTER", "slider", 0.25f);
            game.Click(null, "MUSIC", "slider", 0.5f);
            game.Click(null, "EFFECTS", "slider", 0.75f);
            game.Click(null, "MOUSE SENSITIVITY", "slider", 0.98f);
            game.Click(null, "CONTROLLER SENSITIVITY", "slider", 0.02f);
            // This button shows the current state, so clicking "Off" turns the option on.
            game.Click("Off");
            game.Click(null, "Maximum frame rate", "slider", 0.98f);
            game.Click("Windowed");
            foreach (string shown in new[] { "24%", "50%", "76%", "2.50×", "0.25×", "On", "240 FPS" }) Assert.True(game.Shows(shown), shown);
            // The settings panel as drawn: everything from the last line ending in " Settings" on,
            // kept to compare after the restart.
            string panel = game.Screen[game.Screen.LastIndexOf(" Settings\n", StringComparison.Ordinal)..];
            game.Click("Back");
            Restart(game);
            game.Click("Settings");
            Assert.Equal(panel, game.Screen[game.Screen.LastIndexOf(" Settings\n", StringComparison.Ordinal)..]);
            Assert.Equal(FullScreenMode.Windowed, PresentationSettings.WindowMode);
            Assert.Equal(240, Application.targetFrameRate);
            game.Click("Reset settings");
            foreach (string shown in new[] { "70%", "18%", "80%", "Off", "90 FPS" }) Assert.True(game.Shows(shown), shown);
            // Both sensitivities go back to 1.00×.
            Assert.Equal(2, GuiScreen.Lines.Count(l => l.EndsWith(" 1.00×")));
            Assert.Equal(FullScreenMode.FullScreenWindow, PresentationSettings.WindowMode);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void KeyboardAndControllerRebindingsAreKeptAcrossStartsUntilResetAll()
        {
            using var game = Menu();
            game.Click("Settings");
            game.Click("Controls");
            game.Click("Change", "Jump / Hover");
            Assert.True(game.Shows("Press a key or mouse button"));
            game.Run("key tap j", "frames 10");
            Assert.True(game.Shows("Jump / Hover updated."));
            game.Click("Controller");
            game.Click("Change", "Jump / Hover");
            Assert.True(game.Shows("Press a controller button"));
            Press(game, "buttonNorth");
            // The wait lets the rebind finish, and the restart then reads the bindings back from
            // storage.
            game.Run("seconds 1");
            Restart(game);
            Assert.Equal("<Keyboard>/j", GameInput.BindingPath("Jump", false));
            Assert.Equal("<Gamepad>/buttonNorth", GameInput.BindingPath("Jump", true));
            game.Click("Settings");
            game.Click("Controls");
            game.Click("Keyboard & mouse");
            // The new key's label "J" is drawn after the Jump row.
            Assert.NotNull(game.Find("J", "label", "Jump / Hover"));
            game.Click("Reset all bindings");
            Assert.True(game.Shows("Reset controls?"));
            game.Click("Reset");
            Assert.True(game.Shows("Default controls restored."));
            game.Restart();
            Assert.Equal("<Keyboard>/space", GameInput.BindingPath("Jump", false));
            Assert.Equal("<Gamepad>/buttonSouth", GameInput.BindingPath("Jump", true));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void AnInputUsedInTheSameContextIsOfferedAsSwapOrCancel()
        {
            using var game = Menu();
            game.Click("Settings");
            game.Click("Controls");
            void Rebind(string row, string key) { game.Click("Change", row); Tap(game, key); game.Run("frames 10"); }

            Rebind("Jump / Hover", "e");
            // The message holds a literal backslash-n, as the screen records it.
            Assert.True(game.Shows("E is used by Interact / Deposit.\\nSwap the inputs, keep both actions on this input, or cancel."));
            game.Click("Cancel");
            Assert.Equal("<Keyboard>/space", GameInput.BindingPath("Jump", false));

            Rebind("Jump / Hover", "e");
            game.Click("Swap");
            Assert.Equal("<Keyboard>/e", GameInput.BindingPath("Jump", false));
            Assert.Equal("<Keyboard>/space", GameInput.BindingPath("Interact", false));

            // Opposite directions of one stick cannot share an input: only a swap is offered.
            Rebind("Move · Up", "s");
            Assert.True(game.Shows("S is used by Move · Down.\\nThese controls need different inputs. Swap them or cancel."));
            Assert.Null(game.Find("Use anyway"));
            game.Click("Swap");
            Assert.Equal("<Keyboard>/s", GameInput.BindingPath("Move", false, "Up"));
            Assert.Equal("<Keyboard>/w", GameInput.BindingPath("Move", false, "Down"));

            // The skill tree cannot open on the left mouse button: no swap is offered for the primary tool's input.
            Rebind("Primary tool", "q");
            // A clash with the primary tool offers no swap, and Cancel keeps the skill tree on Q.
            Assert.Null(game.Find("Swap"));
            game.Click("Cancel");
            Assert.Equal("<Keyboard>/q", GameInput.BindingPath("Proficiencies", false));

            // A menu input does not clash with a gameplay action.
            Rebind("Pack Pocket Bank", "enter");
            // Enter is taken without any prompt, because it is a menu input and Relocate is a
            // gameplay action.
            Assert.Equal("<Keyboard>/enter", GameInput.BindingPath("Relocate", false));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void SavedBindingsThatCannotBeReadRestoreTheDefaults()
        {
            using var game = Menu();
            // Setting a binding stores all bindings under BindingSaveKey, which is then read back
            // and altered.
            GameInput.SetBinding(GameInput.FindBinding("Jump", false), "<Keyboard>/j");
            string saved = PlayerPrefs.GetString(GameInput.BindingSaveKey);

            // A path that does not fit its slot is dropped on its own.
            PlayerPrefs.SetString(GameInput.BindingSaveKey, saved.Replace("<Keyboard>/j", "<Gamepad>/buttonEast"));
            game.Restart();
            Assert.Equal("<Keyboard>/space", GameInput.BindingPath("Jump", false));
            // Dropping a single path raises no message.
            Assert.Null(GameInput.BindingMessage);

            // Cutting the last four characters leaves a save that cannot be read. Every default is
            // restored and a message shows on the Controls page.
            PlayerPrefs.SetString(GameInput.BindingSaveKey, saved[..^4]);
            Restart(game);
            Assert.Equal("<Keyboard>/space", GameInput.BindingPath("Jump", false));
            game.Click("Settings");
            game.Click("Controls");
            Assert.True(game.Shows("Saved controls could not be read. Defaults restored."));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void CreditsOpenTheirLinks()
        {
            using var game = Menu();
            var opened = new List<string>();
            // Each opened link is logged as "Open URL: " followed by the link. [10..] drops that
            // 10-character prefix.
            Application.logMessageReceived += (message, _, _) => { if (message.StartsWith("Open URL: ")) opened.Add(message[10..]); };
            game.Click("Credits");
            game.Click("Game-icons.net");
            game.Click("CC BY 3.0");
            // Scrolling down brings the lower credits onto the screen.
            game.Run("mouse at 960 500", "scroll -5", "frames 1");
            game.Click("Original model", "Stylized Pirate Coin");
            Assert.Equal(new[] { "https://game-icons.net/", "https://creativecommons.org/licenses/by/3.0/",
                "https://sketchfab.com/3d-models/stylized-pirate-coin-9135d081eaa74842a121fc3c81291aa3" }, opened);
            game.Click("Back");
            Assert.False(game.Shows("Stylized Pirate Coin"));
            Assert.NotNull(game.Find("Credits"));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void LeaderboardsShowBankedTotalsAndRunTimesPerSeasonWithTheOwnRank()
        {
            using var game = Menu();
            // 123456 banked coins show as "123,000" below.
            SaveRunAndRestart(game, banked: 123456);
            SteamService steam = SteamService.Instance;
            // One run goes to the current board and one to the legacy board, which is shown as
            // Season 1.
            steam.SubmitCompletedRun(CompletedRun(754.321));
            steam.SubmitCompletedRun(CompletedRun(900, legacy: true));
            SteamLeaderboard_t archived = default;
            // The found handle to the legacy board is kept for the later upload.
            var find = CallResult<LeaderboardFindResult_t>.Create((found, _) => archived = found.m_hSteamLeaderboard);
            find.Set(SteamUserStats.FindLeaderboard(VaultRulesets.LegacyBoard));
            // The wait gives Steam's asynchronous results time to arrive.
            game.Run("seconds 3");
            Assert.True(game.Shows("123,000"));
            Assert.True(game.Shows("YOU  ·  Global #1"));

            game.Click("Fastest runs");
            game.Run("frames 10");
            // The player's own entry shows twice, once in the global list and once among friends.
            Assert.Equal(2, GuiScreen.Lines.Count(l => l.EndsWith(" YOU · Player")));
            Assert.True(game.Shows("FRIENDS"));
            // FormatTime takes milliseconds: 754.321 s is 754321.
            Assert.True(game.Shows(SpeedrunRanking.FormatTime(754321)));
            game.Click("Season 1");
            game.Run("frames 10");
            Assert.True(steam.ViewingArchivedSeason);
            Assert.True(game.Shows(SpeedrunRanking.FormatTime(900000)));

            // A better time reaches the board: it shows after Refresh.
            SteamUserStats.UploadLeaderboardScore(archived, ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest, 800000, null, 0);
            game.Run("seconds 2");
            // The board is not read again on its own, so the new time appears only after Refresh.
            Assert.False(game.Shows(SpeedrunRanking.FormatTime(800000)));
            game.Click("Refresh");
            game.Run("frames 10");
            Assert.True(game.Shows(SpeedrunRanking.FormatTime(800000)));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void TheRulesetSelectorPicksTheVaultBalanceAndItsBoard()
        {
            using var game = Menu();
            game.Click("v1.0 · Legacy");
            Assert.Equal(VaultRulesets.LegacyId, GameNavigation.SelectedVaultRuleset);
            Assert.Equal(VaultRulesets.LegacyBoard, SteamService.Instance.SelectedLeaderboardName);
            game.Click("v1.1 · Current");
            Assert.Equal(VaultRulesets.CurrentId, GameNavigation.SelectedVaultRuleset);
            Assert.Equal(LevelCatalog.Vault.leaderboardName, SteamService.Instance.SelectedLeaderboardName);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void QuitGameEndsTheProgram()
        {
            using var game = Menu();
            game.Click("Quit Game");
            game.Run("seconds 1");
            Assert.True(Engine.QuitRequested);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void KeyboardAndGamepadNavigateTheMenuWithControllerHints()
        {
            using var game = Menu();
            // The first down arrow gives focus to New Game. The keyboard shows no controller
            // hints.
            Tap(game, "downArrow");
            Assert.Equal("New Game", Focus());
            Assert.False(game.Shows("Navigate"));
            // A second down moves to Settings, and Enter opens it.
            Tap(game, "downArrow", "enter");
            Assert.True(game.Shows("MASTER"));
            Tap(game, "escape");
            Assert.False(game.Shows("MASTER"));

            // Gamepad input brings up the controller hints.
            Press(game, "down", "down");
            Assert.Equal("Credits", Focus());
            Assert.True(game.Shows("Select") && game.Shows("Navigate"));
            Press(game, "buttonSouth");
            Assert.True(game.Shows("Thank you to the creators whose work is included here."));
            Press(game, "buttonEast");
            Assert.False(game.Shows("Thank you to the creators whose work is included here."));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void ArrowKeysMoveFocusToTheNearestControlThatWay()
        {
            using var game = Menu();
            // Up and down allow a sideways offset: below Settings' Controls button comes the first slider, not the button straight under it;
            // on a slider, left and right change its value instead of the focus.
            game.Click("Settings");
            Tap(game, "upArrow");
            Assert.Equal("Controls", Focus());
            // Right on the master slider raises it from its default 70% to 75%.
            Tap(game, "downArrow", "rightArrow");
            Assert.True(game.Shows("75%"));

            // In a list, down goes to the next row even when the wheel has moved it out of view, and scrolls it back in.
            game.Click("Controls");
            // Two downs reach the first row's Change button.
            Tap(game, "downArrow", "downArrow");
            Assert.Equal("Change", Focus());
            game.Run("mouse at 960 600", "scroll -10", "frames 1");
            Tap(game, "downArrow");
            Assert.Equal("Change", Focus());
            Assert.EndsWith(" 0,46", GuiScreen.Lines.First(l => l.StartsWith("scrollview ")));
            Assert.Empty(Engine.Errors);
        }
    }
}
