using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using GoldDigger.Mine;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace GoldDigger.Tests
{
    // The mine (Level2) as SceneAssembly builds it: the player starts at the entrance facing a bowl deposit, with the active cart beside.
    public class MineTests
    {
        /// <summary>
        /// Every conservation check compares against this total: coins left in the field plus coins
        /// collected.
        /// </summary>
        const int Goal = MinePileModel.CoinGoal;
        // Walk onto the bowl and look down at its coins.
        static readonly string[] ToTheBowl = { "frames 2", "key down w", "seconds 1", "key up w", "mouse move 0 -400", "frames 2" };
        /// <summary>
        /// Two and a half seconds of held hands; the tests expect exactly 3 coins in the bag after
        /// it.
        /// </summary>
        static readonly string[] HoldHands = { "mouse down", "seconds 2.5", "mouse up", "frames 1" };
        static readonly string[] BackToTheCart = { "mouse move 0 400", "key down s", "seconds 1", "key up s", "frames 1" };

        /// <summary>
        /// Looked up on each use, since a restart or Keep Playing brings a new controller that the
        /// tests fetch again.
        /// </summary>
        static MineLevelController Mine => UnityEngine.Object.FindAnyObjectByType<MineLevelController>();

        /// <summary>
        /// Every coin is either still in the field or counted as collected, never both and never
        /// neither.
        /// </summary>
        static void AssertConserved(MineLevelController mine)
        {
            mine.Field.Model.ValidateInventory();
            Assert.Equal(Goal, mine.Field.Model.Remaining + mine.Progress.CollectedCoins);
        }

        // Takes coins from the scene's field and banks them, as MineBenchmark works the deposits.
        static void BankFromTheField(MineLevelController mine, int coins)
        {
            MinePileModel model = mine.Field.Model;
            // Empties cells from index 0 upward, stopping mid-cell once the count is reached; the
            // field must hold at least that many coins.
            for (int cell = 0, taken = 0; taken < coins; cell++)
                while (taken < coins && model.ExtractTop(cell, out _)) taken++;
            // Banking must accept every coin taken, or the totals would drift from the field.
            Assert.Equal(coins, mine.Progress.BankWorldCoins(coins));
        }

        // A 24 x 24 patch: a cone of weights with a ring of loose single coins around it.
        static MinePileModel Patch(int coins = 20000, string layout = "patch")
        {
            var cells = new List<MineCellSeed>();
            for (int z = 0; z < 24; z++)
                for (int x = 0; x < 24; x++)
                {
                    // 11.5 is the middle of cells 0 to 23, so the cone peaks between the four
                    // centre cells.
                    float distance = Vector2.Distance(new Vector2(x, z), new Vector2(11.5f, 11.5f));
                    // Weight falls from 9 at the centre to 0 at distance 9; only cells beyond 10.5
                    // get 1 to 3 loose coins, leaving a bare ring between. A corner sits about
                    // 16.3 away.
                    cells.Add(new MineCellSeed(new Vector2Int(x, z), 0f, Mathf.Max(0f, 9f - distance), distance > 10.5f ? 1 + (x + z) % 3 : 0));
                }
            return new MinePileModel(cells.ToArray(), .15f, .015f, coins, layout);
        }

        // Valid base64 of a gzip stream whose compressed middle third is scrambled.
        static string Garble(string inventory)
        {
            byte[] bytes = Convert.FromBase64String(inventory);
            // XOR with a nonzero byte changes every byte in the span: for 300 bytes, bytes 100 to
            // 199. The text still decodes as base64, so only the gzip or inventory checks can
            // catch it.
            for (int i = bytes.Length / 3; i < bytes.Length * 2 / 3; i++) bytes[i] ^= 0x5A;
            return Convert.ToBase64String(bytes);
        }

        static int[] Counts(MinePileModel model) => Enumerable.Range(0, model.Cells.Length).Select(model.Count).ToArray();

        [Fact]
        public void TheFieldHoldsExactlyTheCoinGoalAtRest()
        {
            MinePileModel patch = Patch();
            Assert.Equal(20000, Counts(patch).Sum());
            // A cell never holds fewer coins than its seed places loose on it.
            Assert.All(Enumerable.Range(0, patch.Cells.Length), cell => Assert.True(patch.Count(cell) >= patch.Cells[cell].LooseCoins));
            patch.ValidateInventory();

            using var game = new Game(GameNavigation.SecondLevelScene);
            game.Run("frames 1");
            MineCoinField field = Mine.Field;
            MinePileModel model = field.Model;
            Assert.Equal(Goal, model.Remaining);
            Assert.Equal(Goal, Counts(model).Sum());
            model.ValidateInventory();
            Assert.Equal(50, field.DepositCount);
            Assert.InRange(field.InitialScatterCoins, 1000, 20000);
            // Loose cells together hold exactly the scatter count.
            Assert.Equal(field.InitialScatterCoins, Enumerable.Range(0, model.Cells.Length).Where(field.IsLooseCell).Sum(model.Count));
            // Built at rest: settling moves nothing.
            int[] built = Counts(model);
            model.Settle();
            Assert.Equal(built, Counts(model));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void ExtractionAndFlowConserveEveryCoin()
        {
            MinePileModel model = Patch();
            var taken = new List<int>();
            // A fixed seed picks the same cells every run.
            var rng = new System.Random(7);
            for (int round = 0; round < 400; round++)
            {
                // Empty cells refuse; only successful takes are recorded.
                if (model.ExtractTop(rng.Next(model.Cells.Length), out MineCoinPose coin)) taken.Add(coin.Id);
                // Flow runs between takes, so extraction meets a moving pile.
                model.Step(64);
            }
            model.Settle();
            model.ValidateInventory();
            Assert.Equal(20000, model.Remaining + taken.Count);
            var held = Enumerable.Range(0, model.Cells.Length).SelectMany(cell => Enumerable.Range(0, model.Count(cell)).Select(depth => model.Pose(cell, depth).Id));
            // Taken and held ids together make 20000 distinct values: no coin lost or duplicated.
            Assert.Equal(20000, taken.Concat(held).Distinct().Count());

            using var game = new Game(GameNavigation.SecondLevelScene);
            game.Run("frames 1");
            MineCoinField field = Mine.Field;
            var feedback = new List<MineCoinPose>();
            // The tallest cell, so 32 coins lie within reach of its centre.
            Vector3 top = field.Model.Center(Enumerable.Range(0, field.Model.Cells.Length).OrderByDescending(field.Model.Count).First());
            Assert.Equal(32, field.ExtractAt(top, 1f, 32, feedback));
            Assert.Equal(32, feedback.Select(coin => coin.Id).Distinct().Count());
            // The radius of 1 plus half a unit of slack.
            Assert.All(feedback, coin => Assert.True((coin.Position - top).magnitude < 1.5f));
            game.Run("frames 30");
            Assert.Equal(Goal - 32, field.Model.Remaining);
            field.Model.ValidateInventory();
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void HandsCollectCoinsIntoTheBag()
        {
            using var game = new Game(GameNavigation.SecondLevelScene);
            game.Run(ToTheBowl);
            MineLevelController mine = Mine;
            Assert.True(mine.CoinTargetInRange);
            game.Run(HoldHands);
            Assert.Equal(3, mine.Progress.CarriedCoins);
            AssertConserved(mine);
            Assert.Contains("3 / 25", game.Screen);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void HoldingEAtTheActiveCartBanksTheBag()
        {
            using var game = new Game(GameNavigation.SecondLevelScene);
            game.Run(ToTheBowl);
            game.Run(HoldHands);
            game.Run(BackToTheCart);
            MineLevelController mine = Mine;
            Assert.True(mine.Carts[0].Active);
            Assert.Contains("Hold E · Deposit at cart", game.Screen);
            game.Run("key down e", "seconds 1.5", "key up e", "frames 1");
            Assert.Equal(0, mine.Progress.CarriedCoins);
            Assert.Equal(3, mine.Progress.TotalDepositedCoins);
            // One banked coin adds one unit of money.
            Assert.Equal(3, mine.Progress.Money);
            AssertConserved(mine);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void PauseStopsTheMineAndTheSkillTreeIsTheLevelsOwn()
        {
            using var game = new Game(GameNavigation.SecondLevelScene);
            game.Run("frames 2", "key tap escape", "frames 1");
            Assert.Contains("Paused", game.Screen);
            // Time held at zero means the movement keys below must leave the player exactly where
            // it was.
            Assert.Equal(0f, Time.timeScale);
            Vector3 before = Mine.Player.transform.position;
            game.Run("key down w", "seconds .5", "key up w");
            Assert.Equal(before, Mine.Player.transform.position);
            game.Click("Resume");
            game.Run("frames 1");
            Assert.Equal(1f, Time.timeScale);

            // Banking 100 coins gives the one skill point the tree shows.
            BankFromTheField(Mine, 100);
            game.Run("key tap q", "frames 1");
            Assert.Contains("Mine · Proficiencies", game.Screen);
            Assert.Contains("Miner's hands", game.Screen);
            Assert.Contains("1 points available", game.Screen);
            // The unlabelled control following the skill's name.
            game.Click(null, after: "Miner's hands");
            game.Run("frames 1");
            Assert.True(Mine.Progress.HasSkill((SkillId)1000000));
            Assert.Contains("0 points available", game.Screen);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void TheNextStartRestoresTheSavedMine()
        {
            using var game = new Game(GameNavigation.SecondLevelScene);
            game.Run(ToTheBowl);
            game.Run(HoldHands);
            // Along the gallery to the second cart, which E wakes.
            game.Run("mouse move 0 400", "key down d", "seconds .4", "key up d", "key down w", "seconds 2.2", "key up w", "key tap e", "frames 1");
            MineLevelController mine = Mine;
            Assert.True(mine.Carts[1].Active);
            Vector3 place = mine.Player.transform.position;
            int[] counts = Counts(mine.Field.Model);
            // No Save call is made; the assertions rely on the run persisting across the restart.
            game.Restart(GameNavigation.SecondLevelScene);
            game.Run("frames 1");
            mine = Mine;
            Assert.Null(mine.StatusMessage);
            Assert.Equal(3, mine.Progress.CarriedCoins);
            Assert.Equal(counts, Counts(mine.Field.Model));
            AssertConserved(mine);
            Assert.True(mine.Carts[1].Active);
            Assert.True((mine.Player.transform.position - place).magnitude < .1f);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void TheSaveRefusesACorruptInventory()
        {
            MinePileModel model = Patch();
            // One coin out leaves 19999, the count the restores below are checked against.
            model.ExtractTop(300, out _);
            string saved = model.Capture();
            byte[] raw;
            using (var input = new GZipStream(new MemoryStream(Convert.FromBase64String(saved)), CompressionMode.Decompress))
            using (var output = new MemoryStream()) { input.CopyTo(output); raw = output.ToArray(); }
            // A second coin in the first cell holding two gets the first one's id.
            byte[] duplicated = (byte[])raw.Clone();
            // Walks the uncompressed inventory: a header of int, int, string, int, int, then per
            // cell a count followed by that many 4-byte ids.
            using (var reader = new BinaryReader(new MemoryStream(raw)))
            {
                reader.ReadInt32(); reader.ReadInt32(); reader.ReadString(); reader.ReadInt32(); reader.ReadInt32();
                // Skips cells holding fewer than two ids; the stream then points at the first id
                // of the first cell holding two or more.
                for (int size; (size = reader.ReadInt32()) < 2;) reader.BaseStream.Position += size * 4;
                Array.Copy(raw, reader.BaseStream.Position, duplicated, reader.BaseStream.Position + 4, 4);
            }
            string Pack(byte[] bytes)
            {
                using var packed = new MemoryStream();
                using (var gzip = new GZipStream(packed, CompressionMode.Compress)) gzip.Write(bytes);
                return Convert.ToBase64String(packed.ToArray());
            }
            // Proves the two ids differed, so the copy made a real duplicate.
            Assert.NotEqual(raw, duplicated);
            // Repacked untouched bytes still restore, so each refusal below comes from the edit,
            // not from recompressing.
            Assert.True(Patch().TryRestore(Pack(raw), 19999));
            // Duplicate id, scrambled bytes, truncated text, a count one too low or too high, and
            // text that is not base64.
            foreach ((string inventory, int remaining) in new[] { (Pack(duplicated), 19999), (Garble(saved), 19999), (saved.Substring(0, saved.Length / 2), 19999),
                (saved, 20000), (saved, 19998), ("not a mine", 19999) })
            {
                MinePileModel fresh = Patch();
                Assert.False(fresh.TryRestore(inventory, remaining));
                // A refused restore leaves the model at its full count.
                Assert.Equal(20000, fresh.Remaining);
            }
            // A capture restores only into a model with the same layout name.
            Assert.False(Patch(layout: "another").TryRestore(saved, 19999));

            using var game = new Game(GameNavigation.SecondLevelScene);
            game.Run(ToTheBowl);
            game.Run(HoldHands);
            // The restart writes the save that is corrupted next.
            game.Restart(GameNavigation.SecondLevelScene);
            string path = LevelCatalog.SavePath(LevelCatalog.Get(LevelCatalog.SecondLevelId), Application.persistentDataPath);
            var save = JsonUtility.FromJson<MineRunSave>(File.ReadAllText(path));
            save.inventory = Garble(save.inventory);
            string corrupt = JsonUtility.ToJson(save);
            File.WriteAllText(path, corrupt);
            game.Restart(GameNavigation.SecondLevelScene);
            game.Run("frames 1");
            MineLevelController mine = Mine;
            Assert.Contains("COULD NOT BE LOADED", mine.StatusMessage);
            // Saving stays off, so the corrupt file is never overwritten.
            Assert.False(mine.Saves.CanSave);
            Assert.False(mine.Save());
            Assert.Equal(0, mine.Progress.CollectedCoins);
            Assert.Equal(Goal, mine.Field.Model.Remaining);
            Assert.Equal(corrupt, File.ReadAllText(path));
        }

        [Fact]
        public void TheFinalCoinComesFromTheFieldCompletesTheMineAtTheCartAndFreeplayRefillsIt()
        {
            using var game = new Game(GameNavigation.SecondLevelScene);
            game.Run(ToTheBowl);
            MineLevelController mine = Mine;
            MinePileModel model = mine.Field.Model;
            // Leave one coin where the player looks, on the cleared floor, and bank the rest.
            var ray = new Ray(mine.View.transform.position, mine.View.transform.forward);
            // Steps along the view ray to y = 0: from height 1.6 with direction y of -0.8, t is -2
            // and the point lands at y 0.
            Assert.True(model.TryCell(model.Grid(ray.origin - ray.direction * (ray.origin.y / ray.direction.y)), out int last));
            for (int cell = 0; cell < model.Cells.Length; cell++)
                while (model.Count(cell) > (cell == last ? 1 : 0)) model.ExtractTop(cell, out _);
            Assert.Equal(Goal - 1, mine.Progress.BankWorldCoins(Goal - 1));
            game.Run("frames 2");
            Assert.True(mine.Progress.FinalCoinReady);
            game.Run("mouse down", "frames 2", "mouse up", "frames 1");
            Assert.Equal(0, model.Remaining);
            Assert.Equal(FinalCoinStage.Carried, mine.Progress.FinalCoinStage);
            // The carried final coin already counts as collected.
            Assert.Equal(Goal, mine.Progress.CollectedCoins);
            game.Run(BackToTheCart);
            game.Run("key down e", "seconds 1", "key up e", "frames 2");
            Assert.Equal(FinalCoinStage.Delivered, mine.Progress.FinalCoinStage);
            Assert.True(mine.Progress.IsComplete);
            Assert.Contains("Every last coin.", game.Screen);
            // Keep Playing: freeplay on a full mine, the build kept.
            game.Click("Keep Playing");
            game.Run("frames 3");
            mine = Mine;
            Assert.True(mine.Progress.IsFreeplay);
            // Freeplay restarts the count at zero with the field refilled to the goal.
            Assert.Equal(0, mine.Progress.CollectedCoins);
            Assert.Equal(FinalCoinStage.Locked, mine.Progress.FinalCoinStage);
            AssertConserved(mine);
            Assert.Equal(Goal, mine.Field.Model.Remaining);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void TheBenchmarkWritesItsReport()
        {
            // A fresh directory per run keeps runs apart.
            string output = Path.Combine(Path.GetTempPath(), "golddigger-tests", "mine-benchmark-" + Guid.NewGuid().ToString("N"));
            // Redirecting input and error requires UseShellExecute off.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (string argument in new[] { typeof(Player.Program).Assembly.Location, "--scene", GameNavigation.SecondLevelScene,
                "-mineBenchmark", "-mineBenchmarkOutput", output }) start.ArgumentList.Add(argument);
            // The benchmark's saves stay inside the run's own directory.
            start.Environment["GOLDDIGGER_DATA"] = Path.Combine(output, "data");
            using Process player = Process.Start(start);
            player.StandardInput.WriteLine("frames 600");
            // Closing input ends the commands the player reads.
            player.StandardInput.Close();
            // Draining standard error before waiting keeps a full pipe from stalling the child;
            // the text becomes the failure message.
            string log = player.StandardError.ReadToEnd();
            // Ten minutes, in milliseconds.
            Assert.True(player.WaitForExit(600_000), log);
            string report = File.ReadAllText(Path.Combine(output, "benchmark.txt"));
            Assert.StartsWith("PASS", report);
            Assert.Equal(0, player.ExitCode);
            Assert.Contains("50 deposits", report);
            foreach (string picture in new[] { "entrance", "close", "partly-cleared", "gallery", "fifty-deposits" })
                Assert.True(File.Exists(Path.Combine(output, "Mine-" + picture + ".png")));
            // Reached only when every assertion passed, since a failing one throws first.
            Directory.Delete(output, true);
        }
    }
}
