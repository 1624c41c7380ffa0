using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace GoldDigger.Tests
{
    public class EndingTests
    {
        // Bits a vault run taken to its end in under an hour earns here: first coin, the five deposit marks, first proficiency, under 60.
        const int RunBits = 0x807F;
        static GameProgressManager Progress => GameProgressManager.Instance;
        static T Find<T>() where T : Object => Object.FindAnyObjectByType<T>();
        // Brings the vault run to its last coin by the game's own calls: the pile gives all but one coin to an intake and the bank
        // takes them, as a deposit machine's gold rush does (CoinFieldManager.ExtractGranular, GameProgressManager.BankWorldCoins).
        // The player then falls onto the vault floor, where the hatch is.
        static void LastCoin(Game game)
        {
            var field = Find<CoinFieldManager>();
            var feedback = new List<GranularCoinPose>();
            for (int taken = 1; taken > 0 && Progress.CollectedCoins < GameProgressManager.OrdinaryCoinGoal;)
                Progress.BankWorldCoins(taken = field.ExtractGranular(field.transform.position, 100f,
                    GameProgressManager.OrdinaryCoinGoal - Progress.CollectedCoins, feedback));
            game.Run("seconds 3");
        }

        static Transform Player => Find<FirstPersonController>().transform;
        static Transform View => Player.GetComponentInChildren<Camera>().transform;
        static double Heading(Vector3 v) => Math.Atan2(v.x, v.z) * 180 / Math.PI;
        static double Elevation(Vector3 v) => Math.Asin(v.normalized.y) * 180 / Math.PI;
        static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        // Turns the view onto a point with the mouse, as a player would (about 0.11 degree a count).
        static void Face(Game game, Vector3 point)
        {
            for (int i = 0; i < 4; i++)
            {
                Vector3 to = point - View.position;
                double yaw = (Heading(to) - Heading(View.forward) + 540) % 360 - 180, pitch = Elevation(to) - Elevation(View.forward);
                game.Run(FormattableString.Invariant($"mouse move {yaw / .11:0.#} {pitch / .11:0.#}"), "frames 1");
            }
        }

        // Holds a movement key until the player is where it should be.
        static void Walk(Game game, string key, Func<bool> there, Vector3? toward = null)
        {
            game.Run($"key down {key}");
            for (int frame = 0; frame < 900 && !there(); frame++)
                if (frame % 15 == 0 && toward.HasValue) Face(game, toward.Value); else game.Run("frames 1");
            game.Run($"key up {key}", "frames 10");
        }

        // The player steps back off the hatch, waits for the podium, then opens the lid and takes the coin with E.
        static void TakeFinalCoin(Game game)
        {
            Vector3 hatch = Find<FinalCoinSequence>().transform.position;
            Walk(game, "s", () => Flat(Player.position, hatch) > 3f);
            game.Run("seconds 4.5");
            Face(game, Find<FinalCoinSequence>().CoinDisplayPosition);
            game.Run("key tap e", "seconds 1.5", "key tap e", "frames 2");
        }

        // The player learns the deposit station on the vault floor through the skill queue (as the proficiency menu does),
        // walks to it, looks at it and holds E.
        static void BankFinalCoin(Game game)
        {
            DepositMachine machine = Object.FindObjectsByType<DepositMachine>(FindObjectsInactive.Include)
                .OrderBy(m => Math.Abs(m.transform.position.y - Player.position.y)).First();
            int rank = machine.RequiredStationRank;
            if (!machine.IsUnlocked)
                foreach (SkillId id in Progress.SkillLearningQueue(SkillCatalog.NodeId(2, 1, rank == 1 ? 1 : rank + 1))) Assert.True(Progress.TryLearnSkill(id));
            game.Run("frames 2");
            Walk(game, "w", () => Flat(Player.position, machine.transform.position) < 1.9f, machine.transform.position);
            Face(game, machine.transform.position);
            Assert.True(game.Shows("UI/InputPrompts/Keyboard & Mouse/Default/keyboard_e"));  // the deposit prompt is the E key alone
            game.Run("key down e", "seconds 1", "key up e", "frames 5");
        }

        static void AssertAchieved(int bits)
        {
            for (int bit = 0; bit < 16; bit++)
                Assert.True(SteamUserStats.GetAchievement(AchievementRules.ApiNames[bit], out bool achieved) && achieved == ((bits >> bit & 1) != 0), AchievementRules.ApiNames[bit]);
        }

        static void Complete(Game game)
        {
            LastCoin(game);
            TakeFinalCoin(game);
            BankFinalCoin(game);
            Assert.True(Progress.IsComplete);
        }

        [Fact]
        public void TheLastCoinRisesOnThePodiumAndIsTakenAndBankedByThePlayer()
        {
            using var game = new Game(GameNavigation.GameScene);
            LastCoin(game);
            var podium = Find<FinalCoinSequence>();
            Assert.Equal(FinalCoinStage.Presented, Progress.FinalCoinStage);
            Assert.Equal(0, Find<CoinFieldManager>().TotalRemaining);
            Assert.False(podium.PresentationReady);
            Assert.Equal("Final coin podium rising — stand clear", podium.Prompt);
            Assert.True(podium.CoinDisplayPosition.y < 0f);
            Walk(game, "s", () => Flat(Player.position, podium.transform.position) > 3f);
            game.Run("seconds 4.5");
            Assert.True(podium.PresentationReady);
            Assert.True(podium.CoinDisplayPosition.y > 2f);
            Face(game, podium.CoinDisplayPosition);
            Assert.True(game.Shows("Open the final coin lid"));
            game.Run("key tap e", "frames 10");
            Assert.Equal(FinalCoinStage.Open, Progress.FinalCoinStage);
            Assert.Equal("Opening lid…", podium.Prompt);
            game.Run("seconds 1.5");
            Assert.True(game.Shows("Take the final coin"));
            game.Run("key tap e", "frames 2");
            Assert.Equal(FinalCoinStage.Carried, Progress.FinalCoinStage);
            Assert.True(game.Shows("1 / 25"));
            Assert.False(Progress.IsComplete);
            BankFinalCoin(game);
            Assert.Equal(FinalCoinStage.Delivered, Progress.FinalCoinStage);
            Assert.Equal(GameProgressManager.TotalCoinGoal, Progress.TotalDepositedCoins);
            foreach (string text in new[] { "Every last coin.", "Keep Playing", "Main menu", "View final build" }) Assert.True(game.Shows(text), text);
            var saved = JsonUtility.FromJson<GameSaveData>(File.ReadAllText(SaveManager.DefaultSavePath));
            Assert.Equal(FinalCoinStage.Delivered, saved.finalCoinStage);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void KeepPlayingPlaysTheCurseThenRefillsTheVaultForFreeplay()
        {
            using var game = new Game(GameNavigation.GameScene);
            Complete(game);
            double time = Progress.ExactPlayTimeSeconds;
            game.Click("Keep Playing");
            var ending = Find<VaultCurseEnding>();
            Assert.True(ending.IsPlaying && ending.OwnsView);
            Assert.False(Find<FirstPersonController>().enabled);
            game.Run("seconds 2");
            LineRenderer[] sigil = ending.GetComponentsInChildren<LineRenderer>();
            Assert.Equal(27, sigil.Length);
            Assert.True(sigil[0].transform.parent.GetComponent<Light>().intensity > 3f);
            Assert.Contains(ending.GetComponents<AudioSource>(), voice => voice.isPlaying && voice.clip.name == "Vault curse — rising rumble");
            Assert.Contains(GuiScreen.Lines, line => line.StartsWith("texture 0,0,1920,", StringComparison.Ordinal));
            game.Run("seconds 3");
            Assert.True(ending.RefillPile.gameObject.activeInHierarchy);
            Assert.InRange(ending.RefillFraction, .1f, .9f);
            game.Run("seconds 5");
            Assert.Equal(GameNavigation.GameScene, SceneManager.GetActiveScene().path);
            Assert.Equal(1, Progress.CompletedVaults);
            Assert.True(Progress.IsFreeplay);
            Assert.Equal(0, Progress.CollectedCoins);
            Assert.Equal(time, Progress.FirstCompletionSeconds, 3);
            Assert.Equal(GameProgressManager.TotalCoinGoal, Find<CoinFieldManager>().TotalRemaining);
            Assert.True(Find<FirstPersonController>().enabled);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void TheRunsTimeAchievementsAndBankedCoinsReachSteam()
        {
            using var game = new Game(GameNavigation.GameScene);
            Complete(game);
            int milliseconds = (int)Math.Ceiling(Progress.ExactPlayTimeSeconds * 1000d);
            game.Run("seconds 3");
            Assert.Equal("Personal best uploaded to Steam.", SteamService.Instance.UploadStatus);
            Assert.Equal(RunBits, Progress.EarnedAchievementMask);
            game.Click("View final build");
            Assert.True(game.Shows("Your final build"));
            game.Click("Back to results");
            game.Click("Main menu");
            game.Run("seconds 3");
            Assert.Equal(GameNavigation.MenuScene, SceneManager.GetActiveScene().path);
            Assert.True(File.Exists(SaveManager.DefaultSavePath + ".completed"));
            Assert.True(game.Shows(CollectorsRanking.FormatCoins(1000)));
            game.Click("Fastest runs");
            game.Run("seconds 3");
            Assert.True(game.Shows(SpeedrunRanking.FormatTime(milliseconds)));
            // Steam takes achievements at most once every 65 s: the first coins' bits went at the start, the rest go now.
            game.Run("seconds 45");
            AssertAchieved(RunBits);
            string cloud = Assert.Single(Directory.GetFiles(Path.Combine(game.Data, "Steam", "remote"), BankingCloudSync.Prefix + "*.json"));
            Assert.Contains("\"banked\":1000000", File.ReadAllText(cloud));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void AnOfflineRunKeepsItsAchievementsForTheNextOnlineStart()
        {
            using var game = new Game(GameNavigation.GameScene, steam: false);
            Complete(game);
            Assert.Equal("Steam is unavailable. This run could not be submitted.", SteamService.Instance.UploadStatus);
            Assert.Equal(RunBits, Progress.EarnedAchievementMask);
            Environment.SetEnvironmentVariable("GOLDDIGGER_STEAM", null);  // the next start finds Steam running
            game.Restart(GameNavigation.GameScene);
            game.Run("seconds 3");
            Assert.True(Progress.IsComplete);
            Assert.True(game.Shows("Every last coin."));
            Assert.Equal("Personal best uploaded to Steam.", SteamService.Instance.UploadStatus);
            AssertAchieved(RunBits);
            Assert.Empty(Engine.Errors);
        }

        static GameSaveData VaultSave(int collected, double seconds = 754.321, int completedVaults = 0, string board = null) => new GameSaveData
        {
            levelId = LevelCatalog.VaultId, skillTreeId = LevelCatalog.Vault.skillTree.Id, vaultRulesetId = VaultRulesets.CurrentId,
            runLeaderboardName = board ?? LevelCatalog.Vault.leaderboardName, collectedCoins = collected, money = collected,
            finalCoinStage = collected == GameProgressManager.TotalCoinGoal ? FinalCoinStage.Delivered : FinalCoinStage.Locked,
            exactPlayTimeSeconds = seconds, completedVaults = completedVaults, rankingEligible = true, achievementsEligible = true,
        };

        [Fact]
        public void TheFinalCoinWaitsForSpilledGoldBeforeItsDelivery()
        {
            using var game = new Game(steam: false);
            var progress = new GameObject("Progress").AddComponent<GameProgressManager>();
            GameSaveData save = VaultSave(GameProgressManager.TotalCoinGoal);
            (save.carriedCoins, save.money, save.finalCoinStage) = (1, save.money - 11, FinalCoinStage.Carried);
            save.spilledGold = new[] { new SpilledGold(Vector3.one, 10) };
            progress.Restore(save);
            Assert.True(progress.FinalDeliveryWaitingForGold);
            Assert.Equal(0, progress.DepositCoins(1));
            Assert.Equal(10, progress.RecoverSpilledCoins(0, 10));
            Assert.Equal(10, progress.PumpCarriedCoins(11));
            Assert.Equal(FinalCoinStage.Carried, progress.FinalCoinStage);
            Assert.False(progress.IsComplete);
            Assert.Equal(1, progress.DepositCoins(1));
            Assert.Equal(FinalCoinStage.Delivered, progress.FinalCoinStage);
            Assert.True(progress.IsComplete);
        }

        [Fact]
        public void AchievementBitsFollowTheRunsFacts()
        {
            using var game = new Game(steam: false);
            var progress = new GameObject("Progress").AddComponent<GameProgressManager>();
            int Bits(GameSaveData save) { progress.Restore(save); return AchievementRules.Evaluate(progress); }
            Assert.Equal(0, Bits(VaultSave(0)));
            Assert.Equal(0b11, Bits(VaultSave(150)));
            Assert.Equal(0b11111, Bits(VaultSave(100_000)));
            Assert.Equal(0x803F, Bits(VaultSave(GameProgressManager.TotalCoinGoal, 3599.9)));
            Assert.Equal(0x3F, Bits(VaultSave(GameProgressManager.TotalCoinGoal, 3600)));
            Assert.Equal(0x3F, Bits(VaultSave(GameProgressManager.TotalCoinGoal, 100, completedVaults: 1)));
            GameSaveData kept = VaultSave(1);
            kept.earnedAchievementMask = 0x1_4000;
            Assert.Equal(0x4001, Bits(kept));
            kept.achievementsEligible = false;
            Assert.Equal(0, Bits(kept));
            Bits(VaultSave(GameProgressManager.TotalCoinGoal, 5000));
            SkillDefinition keystone = progress.SkillTree.All.First(skill => skill.IsKeystone && skill.Branch == 1);
            foreach (SkillId id in progress.SkillLearningQueue(keystone.Id)) Assert.True(progress.TryLearnSkill(id));
            Assert.Equal(0x3F | 1 << 6 | 1 << 8 | (progress.SpentSkillPoints >= 100 ? 1 << 14 : 0), AchievementRules.Evaluate(progress));
            progress.SetTestingLoadout(true);
            Assert.Equal(0, AchievementRules.Evaluate(progress));
        }

        sealed class Achievements : IAchievementStore
        {
            public readonly HashSet<string> Granted = new HashSet<string>();
            public bool Get(string name, out bool achieved) => (achieved = Granted.Contains(name)) || true;
            public bool Set(string name) => Granted.Add(name);
            public bool Store() => true;
        }

        [Fact]
        public void AchievementDeliveryKeepsItsBitsUntilSteamHasStoredThem()
        {
            var steam = new Achievements();
            int saved = -1;
            var delivery = new AchievementDelivery(0x1_0001, mask => saved = mask);
            Assert.Equal((1, 1), (delivery.Pending, saved));
            delivery.Queue(0b110);
            Assert.Equal(0b111, saved);
            delivery.Tick(steam, 0);
            Assert.Equal(0b111, delivery.InFlight);
            Assert.Equal(AchievementRules.ApiNames.Take(3), steam.Granted.OrderBy(name => Array.IndexOf(AchievementRules.ApiNames, name)));
            delivery.Stored(false);
            Assert.Equal((0b111, 0), (delivery.Pending, delivery.InFlight));
            delivery.Tick(steam, 64);
            Assert.Equal(0, delivery.InFlight);
            delivery.Tick(steam, 65);
            delivery.Stored(true);
            Assert.Equal((0, 0), (delivery.Pending, saved));
            delivery.Queue(0b111);
            Assert.Equal(0, delivery.Pending);
        }

        [Fact]
        public void OnlyARankedCompletionOnItsOwnBoardIsSubmitted()
        {
            using var game = new Game();
            SteamService steam = SteamService.Instance;
            var progress = new GameObject("Progress").AddComponent<GameProgressManager>();
            string Submit(GameSaveData save) { progress.Restore(save); steam.SubmitCompletedRun(progress); return steam.UploadStatus; }
            const string notEligible = "This run is not eligible for Steam rankings.";
            Assert.Equal(notEligible, Submit(VaultSave(GameProgressManager.OrdinaryCoinGoal)));
            Assert.Equal(notEligible, Submit(VaultSave(GameProgressManager.TotalCoinGoal, completedVaults: 1)));
            GameSaveData unranked = VaultSave(GameProgressManager.TotalCoinGoal);
            unranked.rankingEligible = false;
            Assert.Equal(notEligible, Submit(unranked));
            Assert.Equal("This run does not match its leaderboard. Start a new game with the matching skill tree.",
                Submit(VaultSave(GameProgressManager.TotalCoinGoal, board: "speedruns")));
            Assert.Equal("Completion time is outside the supported leaderboard range.", Submit(VaultSave(GameProgressManager.TotalCoinGoal, 0)));
            Assert.False(PlayerPrefs.HasKey(SteamService.PendingScoreKey(steam.UserId, LevelCatalog.VaultId, LevelCatalog.Vault.leaderboardName)));
            Assert.True(SteamService.CanUploadToBoard(LevelCatalog.Vault, "speedruns"));
            Assert.False(SteamService.CanUploadToBoard(LevelCatalog.Vault, "speedruns_level-2"));
            LevelDefinition mine = LevelCatalog.Get(LevelCatalog.SecondLevelId);
            Assert.False(SteamService.CanUploadToBoard(mine, mine.leaderboardName));
        }

        sealed class Cloud : IBankingCloud
        {
            public readonly Dictionary<string, string> Stored = new Dictionary<string, string>();
            public bool Enabled => true;
            public IEnumerable<string> Files => Stored.Keys.ToArray();
            public string Read(string name) => Stored[name];
            public bool Write(string name, string contents) { Stored[name] = contents; return true; }
        }

        [Fact]
        public void TheSavesReceiptCreditsTheBankAndTheHistoryIsRecovered()
        {
            using var game = new Game(steam: false);
            const string owner = "76561198000000001";
            string home = Path.Combine(game.Data, "home"), device = Guid.NewGuid().ToString("N"), path = Path.Combine(game.Data, "bunker-save.json");
            GameSaveData save = VaultSave(5000);
            (save.carriedCoins, save.money) = (20, 4980);
            BankingReceipt.Seal(save, "run-1", owner);
            Assert.True(BankingReceipt.Valid(save));
            Assert.Equal(4980, BankingReceipt.Banked(save));
            File.WriteAllText(path, JsonUtility.ToJson(save));
            LifetimeCoinStats stats = BankingProfiles.OpenProfile(home, owner, device);
            stats.ImportSave(path, LevelCatalog.Vault);
            Assert.Equal((4980L, null), (stats.TotalBanked, stats.HistoryIssue));
            Assert.True(stats.Flush());
            (save.collectedCoins, save.money) = (900_000, 899_980);
            File.WriteAllText(path, JsonUtility.ToJson(save));
            var tampered = new LifetimeCoinStats(Path.Combine(game.Data, "tampered.json"), owner);
            tampered.ImportSave(path, LevelCatalog.Vault);
            Assert.Equal((0L, "Banking history needs recovery"), (tampered.TotalBanked, tampered.HistoryIssue));

            // A damaged profile comes back from its recovery copy; a new installation gets it from the cloud.
            File.WriteAllText(stats.ProfilePath, "{ damaged");
            File.Delete(stats.ProfilePath + ".bak");
            LifetimeCoinStats recovered = BankingProfiles.OpenProfile(home, owner, device);
            Assert.Equal(4980, recovered.TotalBanked);
            var cloud = new Cloud();
            Assert.Equal(BankingCloudResult.Saved, BankingCloudSync.Sync(recovered, cloud, device));
            LifetimeCoinStats fresh = BankingProfiles.OpenProfile(Path.Combine(game.Data, "new"), owner, Guid.NewGuid().ToString("N"));
            Assert.Equal(0, fresh.TotalBanked);
            Assert.Equal(BankingCloudResult.Saved, BankingCloudSync.Sync(fresh, cloud, Guid.NewGuid().ToString("N")));
            Assert.Equal(4980, fresh.TotalBanked);
            Assert.Equal(2, cloud.Stored.Count);
        }
    }
}
