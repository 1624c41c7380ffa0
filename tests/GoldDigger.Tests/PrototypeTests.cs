using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace GoldDigger.Tests
{
    public class PrototypeTests
    {
        // Turns the player's view onto a point with mouse moves, as the first-person controller reads them (0.11 degrees a pixel).
        static void Look(Game game, Transform view, Vector3 target)
        {
            Vector3 from = view.forward, to = (target - view.position).normalized;
            float yaw = (MathF.Atan2(to.x, to.z) - MathF.Atan2(from.x, from.z)) * 180f / MathF.PI;
            // Wraps the yaw difference into -180..180 so the turn takes the short way: a raw 350
            // becomes (350 + 540) % 360 - 180 = -10.
            yaw = (yaw + 540f) % 360f - 180f;
            // Pitch is the difference of the two elevation angles. The current forward is unit
            // length and the target direction is normalized, so Asin takes their y directly.
            float pitch = (MathF.Asin(to.y) - MathF.Asin(from.y)) * 180f / MathF.PI;
            // Invariant formatting keeps a decimal point under any culture. Dividing by 0.11 turns
            // degrees into counts, so an 11-degree turn is 100 counts.
            game.Run(FormattableString.Invariant($"mouse move {yaw / .11f} {pitch / .11f}"), "frames 1");
        }

        [Fact]
        public void ThePrototypeCollectsDepositsAndSavesAndLoadsWithF5AndF9()
        {
            using var game = new Game(SceneAssembly.PrototypeScene);
            game.Run("frames 10");
            var prototype = UnityEngine.Object.FindAnyObjectByType<GranularPrototypeGame>();
            GameProgressManager progress = prototype.progress;
            Transform view = prototype.view.transform;
            Assert.Equal(6, prototype.landings.Length);
            // A new prototype run starts with the player at home.
            Assert.True(Vector3.Distance(prototype.home, prototype.movement.transform.position) < .1f);

            game.Run("key down w", "seconds 0.3", "key up w", "seconds 0.5");
            // A point 2 down and 1 ahead is about 63 degrees below level, which aims at the ground
            // just in front of the player.
            Look(game, view, view.position + new Vector3(0f, -2f, 1f));
            game.Run("mouse down left", "seconds 3", "mouse up left", "frames 2");
            // How many coins a 3-second hold gains depends on frame timing, so this checks a
            // range, not an exact count.
            Assert.InRange(progress.CarriedCoins, 2, 4);
            // Every coin taken comes out of the pile, so the pile's remainder is the goal less
            // everything collected.
            Assert.Equal(GameProgressManager.TotalCoinGoal - progress.CollectedCoins, prototype.pile.Model.Remaining);

            Look(game, view, prototype.landings[0].deposit.transform.position);
            game.Run("key down e", "seconds 3", "key up e", "frames 2");
            Assert.Equal(0, progress.CarriedCoins);
            // Each deposited coin banks one unit of money, so an emptied bag leaves money equal to
            // coins collected.
            Assert.Equal(progress.CollectedCoins, progress.Money);

            game.Run("key tap f5", "frames 1");
            Assert.True(File.Exists(Path.Combine(game.Data, "granular-prototype-v1.json")));
            int collected = progress.CollectedCoins, money = progress.Money;

            // Collects more after saving, so F9 has a change to undo.
            Look(game, view, view.position + new Vector3(0f, -2f, 1f));
            game.Run("mouse down left", "seconds 2", "mouse up left", "frames 2");
            Assert.True(progress.CollectedCoins > collected);

            // F9 rolls back to the F5 save. The bag was empty when saved, so it loads empty.
            game.Run("key tap f9", "frames 1");
            Assert.Equal(collected, progress.CollectedCoins);
            Assert.Equal(money, progress.Money);
            Assert.Equal(0, progress.CarriedCoins);
            Assert.Equal(GameProgressManager.TotalCoinGoal - collected, prototype.pile.Model.Remaining);
            // The position check allows 0.2 here, looser than the 0.1 at start.
            Assert.True(Vector3.Distance(prototype.home, prototype.movement.transform.position) < .2f);
            Assert.Empty(Engine.Errors);
        }

        // The game reads -granularBenchmark from its own command line, so the benchmark runs in the Player as a process of its own.
        [Fact]
        public void TheGranularBenchmarkWritesItsResults()
        {
            // The benchmark writes here. The folder is cleared first so results left by an earlier
            // run cannot pass the test.
            string output = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "GranularBenchmark"));
            if (Directory.Exists(output)) Directory.Delete(output, true);
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardError = true };
            // A fresh data folder per run, so no save from another test is read. It is deleted
            // once the player exits.
            start.Environment["GOLDDIGGER_DATA"] = Path.Combine(Path.GetTempPath(), "golddigger-tests", Guid.NewGuid().ToString("N"));
            foreach (string argument in new[] { Path.Combine(AppContext.BaseDirectory, "Player.dll"), "--scene", SceneAssembly.PrototypeScene, "-granularBenchmark" })
                start.ArgumentList.Add(argument);
            using Process player = Process.Start(start);
            // Commands go to the player over stdin, and closing stdin ends the command stream.
            player.StandardInput.WriteLine("seconds 30");
            player.StandardInput.Close();
            // Standard error is read to the end before waiting for exit. Otherwise a full pipe
            // could block the child process while the test waits on it.
            string log = player.StandardError.ReadToEnd();
            player.WaitForExit();
            Directory.Delete(start.Environment["GOLDDIGGER_DATA"], true);
            Assert.Contains("GRANULAR_BENCHMARK_SUCCESS", log);
            Assert.Equal(0, player.ExitCode);
            // The results file must record the full frame count, not just exist.
            Assert.Contains("\"frames\": 1260", File.ReadAllText(Path.Combine(output, "results.json")));
            Assert.True(File.Exists(Path.Combine(output, "initial.png")) && File.Exists(Path.Combine(output, "excavated.png")));
        }

        [Fact]
        public void F12WritesAScreenshot()
        {
            using var game = new Game(SceneAssembly.PrototypeScene);
            game.Run("frames 2", "key tap f12", "frames 1");
            // Single also fails if more than one shot was written.
            string shot = Assert.Single(Directory.GetFiles(Path.Combine(game.Data, "Screenshots"), "shot_*.png"));
            Assert.True(new FileInfo(shot).Length > 0);
            Assert.Empty(Engine.Errors);
        }
    }
}
