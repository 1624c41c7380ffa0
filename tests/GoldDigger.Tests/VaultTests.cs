using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace GoldDigger.Tests
{
    // The vault's jobs, played from the main menu or the vault scene as the game builds it, and the rules they rest on.
    public class VaultTests
    {
        static GameProgressManager Progress => GameProgressManager.Instance;
        /// <summary>
        /// Every lookup here takes whichever object of the type it finds first, so each scene is
        /// assumed to hold one of each.
        /// </summary>
        static T Find<T>() where T : Object => Object.FindAnyObjectByType<T>();
        static Transform Player => Find<FirstPersonController>().transform;
        /// <summary>
        /// The view is the camera under the player.
        /// </summary>
        static Transform View => Player.GetComponentInChildren<Camera>().transform;
        static string Scene => SceneManager.GetActiveScene().path;
        static string SavePath(Game game) => Path.Combine(game.Data, "bunker-save.json");
        /// <summary>
        /// Horizontal distance only, so height differences do not stop WalkTo.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        /// <summary>
        /// Starts the way a player does: through the menu's New Game button, checking that the
        /// vault scene loaded.
        /// </summary>
        static Game NewGame()
        {
            var game = new Game();
            game.Run("frames 5");
            game.Click("New Game");
            game.Run("seconds 1");
            Assert.Equal(GameNavigation.GameScene, Scene);
            return game;
        }

        static Game Vault()
        {
            var game = new Game(GameNavigation.GameScene);
            game.Run("frames 5");
            return game;
        }

        // Turns the view onto a point with the mouse (0.11 degree a count).
        static void Face(Game game, Vector3 point)
        {
            // Each move is rounded to one decimal of a count. Three passes correct the leftover
            // error from the new forward each time.
            for (int i = 0; i < 3; i++)
            {
                Vector3 to = point - View.position, forward = View.forward;
                // Same short-way wrap as in the prototype tests: a raw 350 degrees turns by -10.
                double yaw = ((Math.Atan2(to.x, to.z) - Math.Atan2(forward.x, forward.z)) * 180 / Math.PI + 540) % 360 - 180;
                double pitch = (Math.Asin(to.normalized.y) - Math.Asin(forward.y)) * 180 / Math.PI;
                game.Run(FormattableString.Invariant($"mouse move {yaw / .11f:0.#} {pitch / .11f:0.#}"), "frames 1");
            }
        }

        // Walks toward a point with W until the player is within reach of it.
        static void WalkTo(Game game, Vector3 point, float reach)
        {
            game.Run("key down w");
            // Capped at 600 frames so a blocked path cannot hang the test. It re-aims every 15
            // frames while W stays held.
            for (int frame = 0; frame < 600 && Flat(Player.position, point) > reach; frame++)
                if (frame % 15 == 0) Face(game, point); else game.Run("frames 1");
            game.Run("key up w", "frames 5");
        }

        // Holds the primary button on the pile at the player's feet until the bag is full, as a player collects with hands.
        static void FillBag(Game game)
        {
            // 500 counts is 55 degrees down, onto the pile at the player's feet.
            game.Run("mouse move 0 -500", "frames 1", "mouse down left");
            // Gives up after 40 seconds if the bag never fills.
            for (int second = 0; second < 40 && !Progress.IsBagFull; second++) game.Run("seconds 1");
            game.Run("mouse up left", "seconds 1");
        }

        static void ClickNode(Game game, SkillId id, string button = "left")
        {
            // Finds a node by its icon texture path, which ends in the skill id number. r holds x,
            // y, width and height.
            int[] r = game.Find("ProficiencyIcons/" + (int)id, "texture") ?? throw new InvalidOperationException($"No node {id}:\n{game.Screen}");
            // Moves the cursor away first, then onto the icon's centre, so the node is hovered
            // when it is clicked.
            game.Run("mouse at 960 1000", "frames 2", $"mouse at {r[0] + r[2] / 2} {r[1] + r[3] / 2}", "frames 2", $"click {button} {r[0] + r[2] / 2} {r[1] + r[3] / 2}", "frames 1");
        }

        static void Hover(Game game, SkillId id)
        {
            int[] r = game.Find("ProficiencyIcons/" + (int)id, "texture");
            game.Run("mouse at 960 1000", "frames 2", $"mouse at {r[0] + r[2] / 2} {r[1] + r[3] / 2}", "frames 2");
        }

        [Fact]
        public void NewGameOpensTheVaultOnThePileWhereThePlayerWalksLooksJumpsAndFallsBackToSpawn()
        {
            using var game = NewGame();
            var field = Find<CoinFieldManager>();
            Vector3 spawn = Player.position;
            Assert.True(field.TryGetColumn(spawn, out int x, out int z));
            // The spawn stands on its column's surface, from 0.1 below to 0.3 above it.
            Assert.InRange(spawn.y - field.GetColumnSurfacePosition(x, z).y, -.1f, .3f);
            Assert.True(game.Shows("0 / 25") && game.Shows("Proficiencies"));

            game.Run("key down w", "seconds 0.5", "key up w", "frames 1");
            // Half a second of W moves about 3 units forward, so roughly 6 a second.
            Assert.InRange(Vector3.Dot(Player.position - spawn, Player.forward), 2.8f, 3.1f);
            float yaw = Player.eulerAngles.y;
            game.Run("mouse move 100 -50", "frames 1");
            // 100 counts at 0.11 degrees turn the body 11 degrees. The -50 counts tilt the camera
            // 5.5 degrees down.
            Assert.Equal(yaw + 11f, Player.eulerAngles.y, 1);
            Assert.Equal(5.5f, View.localEulerAngles.x, 1);

            float ground = Player.position.y, peak = ground;
            game.Run("key tap space");
            for (int frame = 0; frame < 60; frame++) { game.Run("frames 1"); peak = Mathf.Max(peak, Player.position.y); }
            Assert.InRange(peak - ground, FirstPersonController.JumpHeight - .2f, FirstPersonController.JumpHeight + .1f);
            // Within 60 frames the jump has landed back at the starting height.
            Assert.Equal(ground, Player.position.y, 1);

            // Slipping out of the world, below the vault floor, puts the player back at the spawn point.
            var body = Player.GetComponent<CharacterController>();
            // A CharacterController must be disabled while its transform is set directly, so the
            // teleport sticks.
            body.enabled = false;
            // A point below the vault floor, outside the playable space.
            Player.position = new Vector3(0f, -2f, -8f);
            body.enabled = true;
            game.Run("seconds 1");
            Assert.True(Vector3.Distance(spawn, Player.position) < .1f && body.isGrounded);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void ANewRunCollectsBanksLearnsSavesAndContinuesWithTheSameMoneySkillsAndPile()
        {
            using var game = NewGame();
            FillBag(game);
            Assert.Equal((25, 25, 25), (Progress.CarriedCoins, Progress.CollectedCoins, Progress.CarryCapacity));
            Assert.Equal(GameProgressManager.TotalCoinGoal - 25, Find<CoinFieldManager>().TotalRemaining);
            Assert.True(game.Shows("Bag full") && game.Shows("25 / 25") && game.Shows("Spend your proficiency point"));
            // Filling the first 25-coin bag earns one point.
            Assert.Equal(1, Progress.AvailableSkillPoints);

            // Exactly one machine is unlocked at the start.
            DepositMachine machine = Object.FindObjectsByType<DepositMachine>().Single(m => m.IsUnlocked);
            WalkTo(game, machine.transform.position, 1.9f);
            Face(game, machine.transform.position);
            Assert.True(game.Shows("UI/InputPrompts/Keyboard & Mouse/Default/keyboard_e"));
            game.Run("key down e", "seconds 1");
            Assert.True(machine.IsDepositing);
            // One second at the default 6 coins a second banks 5 to 7.
            Assert.InRange(Progress.Money, 5, 7);
            game.Run("key up e", "frames 30");
            // Letting go of E stops the deposit.
            Assert.False(machine.IsDepositing);
            int banked = Progress.Money;
            game.Run("key down e", "seconds 4", "key up e", "frames 1");
            Assert.Equal((25, 0, 25), (Progress.Money, Progress.CarriedCoins, Progress.TotalDepositedCoins));
            // banked below 25 shows the first hold stopped partway through.
            Assert.True(banked < 25 && game.Shows("25"));

            game.Run("key tap q", "frames 2");
            ClickNode(game, SkillCatalog.RootId(2));
            Assert.True(Progress.HasSkill(SkillCatalog.RootId(2)));
            game.Run("key tap q", "frames 2");
            // A snapshot of the pile, to prove the reload restores it exactly.
            string pile = Find<CoinFieldManager>().Granular.Model.Capture();

            game.Run("key tap escape", "frames 2");
            game.Click("Main menu");
            game.Click("Save and return to menu");
            game.Run("seconds 1");
            Assert.Equal(GameNavigation.MenuScene, Scene);
            game.Click("Continue · v1.1");
            game.Run("seconds 1");
            // The bag was emptied before saving, so it continues empty.
            Assert.Equal((25, 25, 0), (Progress.Money, Progress.CollectedCoins, Progress.CarriedCoins));
            Assert.True(Progress.HasSkill(SkillCatalog.RootId(2)) && Progress.SpentSkillPoints == 1);
            Assert.Equal(pile, Find<CoinFieldManager>().Granular.Model.Capture());
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void TheSkillTreeLearnsOnClickOrEnterPinsFindsPrerequisitesShowsStatsAndQuickBuys()
        {
            using var game = Vault();
            // 270 banked coins give 5 points.
            Progress.BankWorldCoins(270);
            Assert.Equal(5, Progress.AvailableSkillPoints);
            game.Run("key tap q", "frames 2");
            // While open, the tree blocks gameplay input.
            Assert.True(game.Shows("Proficiencies") && game.Shows("5 POINTS") && Find<GoldDiggerHUD>().BlocksGameplay);

            ClickNode(game, SkillCatalog.RootId(0));
            ClickNode(game, SkillId.HandGrip);
            Hover(game, SkillCatalog.RootId(2));
            // Enter learns the node under the cursor.
            game.Run("key tap enter", "frames 1");
            Assert.True(Progress.HasSkill(SkillCatalog.RootId(0)) && Progress.HasSkill(SkillId.HandGrip) && Progress.HasSkill(SkillCatalog.RootId(2)));

            SkillId target = SkillCatalog.NodeId(2, 0, 2);
            ClickNode(game, target, "right");
            Assert.Equal(target, Progress.PinnedSkill);
            // The queue lists the pinned node's missing prerequisite first, then the target.
            Assert.Equal(new[] { SkillCatalog.NodeId(2, 0, 1), target }, Progress.QuickBuyQueue());

            // Clicking a locked node learns nothing; P moves to its missing prerequisite, which Enter learns.
            ClickNode(game, SkillCatalog.NodeId(1, 0, 1));
            Assert.False(Progress.HasSkill(SkillCatalog.NodeId(1, 0, 1)));
            Hover(game, SkillCatalog.NodeId(1, 0, 1));
            game.Run("key tap p", "frames 1");
            Assert.True(game.Shows("Your first bag"));
            game.Run("key tap enter", "frames 1");
            Assert.True(Progress.HasSkill(SkillCatalog.RootId(1)));

            game.Click("Stats");
            Assert.True(game.Shows("Bag capacity") && game.Shows($"{Progress.CarryCapacity} coins"));
            game.Click("Back");
            game.Run("key tap q", "frames 2");
            Assert.False(Find<GoldDiggerHUD>().BlocksGameplay);
            Assert.True(game.Shows("Spend your proficiency point"));
            game.Run("seconds 6");
            Assert.Contains("Two-handed technique: equip Hands [1], aim at gold, then hold RMB", game.Screen);

            // Shift+R buys the next queued node and keeps the pin. The five nodes learned so far
            // use all five points.
            game.Run("key down leftShift", "key tap r", "key up leftShift", "frames 1");
            Assert.True(Progress.HasSkill(SkillCatalog.NodeId(2, 0, 1)));
            Assert.Equal((target, 0), (Progress.PinnedSkill.Value, Progress.AvailableSkillPoints));
            // With no points left, the pinned target cannot be bought.
            game.Run("key down leftShift", "key tap r", "key up leftShift", "frames 1");
            Assert.False(Progress.HasSkill(target));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void ThePauseMenuResumesOpensSettingsUnsticksSavesLeavesWithOrWithoutSavingAndQuits()
        {
            using var game = NewGame();
            Vector3 spawn = Player.position;
            game.Run("key tap escape", "frames 1");
            // Pausing stops time.
            Assert.True(game.Shows("Paused") && Time.timeScale == 0f);
            game.Click("Resume");
            Assert.True(!game.Shows("Paused") && Time.timeScale == 1f);

            game.Run("key tap escape", "frames 1");
            game.Click("Settings");
            Assert.True(game.Shows("MOUSE SENSITIVITY"));
            // Escape from settings goes back to the pause menu, not to play.
            game.Run("key tap escape", "frames 1");
            Assert.True(game.Shows("Paused"));

            // Unstuck puts the player back at the spawn point, adds a minute to the run's time and saves it.
            game.Click("Resume");
            // Walks away first so the return to spawn is measurable.
            game.Run("key down w", "seconds 1", "key up w", "key tap escape", "frames 1");
            double time = Progress.ExactPlayTimeSeconds;
            game.Click("Unstuck (+60s penalty)");
            Assert.True(Vector3.Distance(spawn, Player.position) < .1f);
            // Rounding absorbs the frame time that passes around the click.
            Assert.Equal((1, 60d), (Progress.UnstuckUses, Math.Round(Progress.ExactPlayTimeSeconds - time)));
            Assert.True(game.Shows("UNSTUCK · +60 seconds to your final time") && File.Exists(SavePath(game)));

            game.Run("mouse move 0 -500", "frames 1", "mouse down left", "seconds 3", "mouse up left", "frames 1");
            Assert.Equal(3, Progress.CarriedCoins);
            game.Run("key tap escape", "frames 1");
            game.Click("Main menu");
            Assert.True(game.Shows("Return to the main menu?"));
            game.Click("Cancel");
            Assert.True(game.Shows("Paused"));
            game.Click("Main menu");
            // The 3 carried coins are lost on continuing. The unstuck use stays because unstuck
            // had already saved.
            game.Click("Leave without saving");
            game.Run("seconds 1");
            game.Click("Continue · v1.1");
            game.Run("seconds 1");
            Assert.Equal((0, 1), (Progress.CarriedCoins, Progress.UnstuckUses));

            game.Run("key tap escape", "frames 1");
            game.Click("Save game");
            Assert.True(game.Shows("Progress saved"));
            game.Click("Quit Game");
            Assert.True(game.Shows("Quit game?"));
            game.Click("Save and quit");
            Assert.True(Engine.QuitRequested);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void ASaveThatFailsToLoadIsKeptAndNotOverwrittenWithItsStatusShown()
        {
            using var game = Vault();
            // Collects some coins and saves, to get a valid file to edit.
            game.Run("mouse move 0 -500", "frames 1", "mouse down left", "seconds 3", "mouse up left", "key tap escape", "frames 1");
            game.Click("Save game");
            int carried = Progress.CarriedCoins;
            string path = SavePath(game), good = File.ReadAllText(path);
            // Writes the edited data, or the given raw text, as the main save. The backup always
            // gets the edited data.
            void Load(Action<GameSaveData> change, string primary = null)
            {
                var data = JsonUtility.FromJson<GameSaveData>(good);
                change(data);
                File.WriteAllText(path, primary ?? JsonUtility.ToJson(data));
                File.WriteAllText(path + ".bak", JsonUtility.ToJson(data));
                game.Restart(GameNavigation.GameScene);
                game.Run("frames 2");
            }
            // A refused save shows its status, starts the run fresh, refuses to save and leaves
            // the file unchanged.
            void AssertRefused(string status)
            {
                Assert.True(game.Shows(status), game.Screen);
                Assert.Equal((0, GameProgressManager.TotalCoinGoal), (Progress.CollectedCoins, Find<CoinFieldManager>().TotalRemaining));
                string kept = File.ReadAllText(path);
                game.Run("key tap escape", "frames 1");
                game.Click("Save game");
                Assert.True(game.Shows("Save failed · Please retry"));
                Assert.Equal(kept, File.ReadAllText(path));
            }

            Load(data => data.version = GameSaveData.CurrentVersion + 1);
            AssertRefused("SAVE IS FROM A NEWER GAME VERSION");
            // A negative balance and 1000 unstuck uses are both rejected on load.
            foreach (Action<GameSaveData> bad in new Action<GameSaveData>[] { data => data.money = -1, data => data.unstuckUses = 1000 })
            {
                Load(bad);
                AssertRefused("SAVE COULD NOT BE LOADED — EXISTING FILES PRESERVED; SAVING DISABLED");
            }
            // A main save that does not parse falls back to the backup, which still carries the
            // coins.
            Load(data => { }, "{ damaged");
            Assert.True(game.Shows("SAVE RECOVERED FROM BACKUP"));
            Assert.Equal(carried, Progress.CarriedCoins);

            // A save edited to move its bag into the bank no longer matches its banking receipt: the run plays on, its coins stay out of the banking history.
            Load(data => (data.money, data.carriedCoins) = (carried, 0));
            Assert.Equal((carried, 0), (Progress.Money, Progress.CarriedCoins));
            Assert.Equal((0L, "Banking history needs recovery"), (BankingProfiles.OpenDefault().TotalBanked, SteamService.Instance.BankingSyncStatus));
            // The banking status still shows after a restart to the menu.
            game.Restart();
            game.Run("frames 5");
            Assert.True(game.Shows("Banking history needs recovery"), game.Screen);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void CarryReservationHoldsBagSpaceUntilTheCoinsArriveOrTheFlightIsCancelled()
        {
            using var game = new Game();
            var progress = new GameObject("Progress").AddComponent<GameProgressManager>();
            // The bag holds 25, so reserving 20 leaves 5. A request for 9 more is cut down to
            // those 5.
            Assert.Equal(20, progress.ReserveCarrySpace(20));
            Assert.Equal((5, false), (progress.AvailableCarrySpace, progress.IsBagFull));
            Assert.Equal(5, progress.ReserveCarrySpace(9));
            // Reserved space counts toward a full bag even before any coin arrives.
            Assert.True(progress.IsBagFull && progress.CarriedCoins == 0);
            // Only 12 of the 20 arrived. The other 8 go back to free space, the later 5 stay
            // reserved, and 25 - 12 - 5 = 8.
            Assert.Equal(12, progress.CommitCarryReservation(20, 12));
            Assert.Equal((12, 12, 5, 8), (progress.CarriedCoins, progress.CollectedCoins, progress.ReservedCarryCoins, progress.AvailableCarrySpace));
            progress.CancelCarryReservation(5);
            Assert.Equal((0, 13), (progress.ReservedCarryCoins, progress.AvailableCarrySpace));
            // Committing with nothing reserved adds nothing.
            Assert.Equal(0, progress.CommitCarryReservation(10, 10));
            // An immediate collect of 40 is cut to the 13 free spaces. The full bag of 25 earns
            // one point.
            Assert.Equal(13, progress.CollectCoinsImmediately(40));
            Assert.Equal((25, 1), (progress.CarriedCoins, progress.EarnedSkillPoints));
            Assert.Equal(0, progress.ReserveCarrySpace(1));
        }

        [Fact]
        public void DepositMachinesBankAtTheirRateWithinReachAndTheirStationRank()
        {
            using var game = new Game();
            var progress = new GameObject("Progress").AddComponent<GameProgressManager>();
            var player = new GameObject("Player").transform;
            DepositMachine Machine(int rank)
            {
                var machine = new GameObject("Deposit machine").AddComponent<DepositMachine>();
                machine.Configure(DepositMachine.DefaultCoinsPerSecond, rank);
                machine.Initialize(progress, player);
                return machine;
            }
            Assert.Equal((0f, 1.5f, 1.5f), (DepositMachine.MinimumDuration(0), DepositMachine.MinimumDuration(1000), DepositMachine.MinimumDuration(5000)));
            Assert.Equal(.925f, DepositMachine.MinimumDuration(500), 4);
            // 60 coins at 6 a second take 10 seconds. At a very fast rate, 600 coins take 1.04
            // seconds, not 600 / 1000.
            Assert.Equal((10f, 1.04f), (DepositMachine.DurationFor(60, 6f), (float)Math.Round(DepositMachine.DurationFor(600, 1000f), 4)));

            DepositMachine station = Machine(0);
            progress.CollectCoinsImmediately(25);
            Assert.Equal(6f, station.CoinsPerSecond);
            station.SetInteractionHeld(true);
            station.Tick(1f);
            Assert.Equal((6, 19), (progress.Money, progress.CarriedCoins));
            // 4.1 units away is outside the machine's reach, so it stops.
            player.position = Vector3.forward * 4.1f;
            station.Tick(1f);
            Assert.Equal((false, 6), (station.IsDepositing, progress.Money));

            // Quick deposit doubles the rate, but one coin still takes the shortest deposit time.
            progress.Restore(new GameSaveData { levelId = "vault", skillTreeId = progress.SkillTree.Id, collectedCoins = 60, money = 59, carriedCoins = 1,
                learnedSkills = new[] { SkillCatalog.RootId(2) } });
            Assert.Equal(12f, station.UncappedCoinsPerSecond);
            Assert.Equal(1f / DepositMachine.MinimumDuration(1), station.CoinsPerSecond, 3);

            // The rank 1 machine refuses deposits until node 1 of path 1 in branch 2 is learned.
            DepositMachine deep = Machine(1);
            player.position = Vector3.zero;
            deep.SetInteractionHeld(true);
            Assert.False(deep.IsDepositing);
            Assert.True(progress.TryLearnSkill(SkillCatalog.NodeId(2, 1, 1)));
            Assert.True(deep.IsUnlocked && !progress.IsDepositStationUnlocked(2) && !progress.IsDepositStationUnlocked(6));
            deep.SetInteractionHeld(true);
            deep.Tick(1f);
            // It banks the last coin: 59 + 1 = 60.
            Assert.Equal((60, 0, false), (progress.Money, progress.CarriedCoins, deep.IsDepositing));
        }

        [Fact]
        public void SkillsAreLockedUntilTheirRouteAndCoinsAllowThenCostTheirPoints()
        {
            using var game = new Game();
            var progress = new GameObject("Progress").AddComponent<GameProgressManager>();
            SkillId hands = SkillCatalog.RootId(0), handling = SkillCatalog.NodeId(0, 0, 1), shovel = SkillCatalog.RootId(4);
            // Roots cost a point, further nodes need their route, and the Shovel also needs 1500
            // coins.
            Assert.Equal((SkillAvailability.Unaffordable, "Need 1 more skill point"), (progress.GetSkillAvailability(hands), progress.SkillLockReason(hands)));
            Assert.Equal((SkillAvailability.Locked, "Requires Two at a time"), (progress.GetSkillAvailability(handling), progress.SkillLockReason(handling)));
            Assert.Equal("Collect 1,500 more coins (0/1,500)", progress.SkillLockReason(shovel));
            Assert.False(progress.TryLearnSkill(hands));

            progress.BankWorldCoins(1500);
            int points = progress.AvailableSkillPoints;
            Assert.Equal(SkillCatalog.PointsAt(1500, out _, out _), points);
            Assert.Equal(SkillAvailability.Affordable, progress.GetSkillAvailability(shovel));
            Assert.True(progress.TryLearnSkill(hands) && progress.TryLearnSkill(handling) && progress.TryLearnSkill(shovel));
            // Hands, its first node and the Shovel cost one point each.
            Assert.Equal((SkillAvailability.Learned, points - 3), (progress.GetSkillAvailability(shovel), progress.AvailableSkillPoints));
            Assert.True(progress.ShovelUnlocked);
        }

        [Fact]
        public void OldSavesMigrateWhenTheyAreRestored()
        {
            using var game = new Game();
            var progress = new GameObject("Progress").AddComponent<GameProgressManager>();
            void Restore(int version) => progress.Restore(new GameSaveData { version = version, levelId = "vault", skillTreeId = progress.SkillTree.Id,
                collectedCoins = 5000, money = 1000, carriedCoins = 20, playTimeSeconds = 50f, exactPlayTimeSeconds = 70d, unstuckUses = 2,
                learnedSkills = new[] { SkillCatalog.RootId(0) }, upgradeLevels = new[] { 2, 0, 0, 0, 0, 0, 0 } });

            Restore(GameSaveData.CurrentVersion);
            Assert.Equal((1000, 20, 70d, 2, true), (progress.Money, progress.CarriedCoins, progress.ExactPlayTimeSeconds, progress.UnstuckUses, progress.RankingEligible));
            // At the current version, the saved upgrade levels do not restore a movement speed
            // level.
            Assert.True(progress.HasSkill(SkillCatalog.RootId(0)) && progress.GetUpgradeLevel(UpgradeId.MovementSpeed) == 0);
            // From version 36, unstuck uses reset to 0.
            Restore(36);
            Assert.Equal((0, 70d, true), (progress.UnstuckUses, progress.ExactPlayTimeSeconds, progress.RankingEligible));
            // From version 18, skills stay but the run can no longer be ranked.
            Restore(18);
            Assert.Equal((true, false), (progress.HasSkill(SkillCatalog.RootId(0)), progress.RankingEligible));
            // From version 13, learned skills are dropped.
            Restore(13);
            Assert.Equal((false, 1000), (progress.HasSkill(SkillCatalog.RootId(0)), progress.Money));
            // From version 11, money becomes collected less carried: 5000 - 20 = 4980.
            Restore(11);
            Assert.Equal((4980, 70d), (progress.Money, progress.ExactPlayTimeSeconds));
            // From version 7, the exact time comes from the 50-second play time.
            Restore(7);
            Assert.Equal(50d, progress.ExactPlayTimeSeconds);
            // From version 2, the bag empties and all 5000 collected coins count as money.
            Restore(2);
            Assert.Equal((0, 5000), (progress.CarriedCoins, progress.Money));
        }
    }
}
