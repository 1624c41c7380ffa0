using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace GoldDigger.Tests
{
    // The granular pile: its model, and the vault's pile, coin field and saves built as GameSceneController joins them.
    public class PileTests
    {
        const int Million = 1_000_000;
        /// <summary>
        /// Only the bounds are set: a flat coin .3 across and .04 thick.
        /// </summary>
        static readonly Mesh CoinMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(.3f, .3f, .04f)) };

        // GranularCoinPile's defaults: a 56 x 56 grid, pitch .245, rise .055.
        static GranularPileModel VaultModel() => new GranularPileModel(56, .245f, .055f, Million, 0);

        // A 12 x 12 pile with a slab from 1.0 to 1.3 over a 5 x 5 patch: below it a closed cavity, above it the open pile.
        static GranularPileModel SlabModel()
        {
            var starts = new List<int>();
            var bases = new List<float>();
            var ceilings = new List<float>();
            for (int column = 0; column < 144; column++)
            {
                starts.Add(bases.Count);
                // Columns run 12 to a row, so x 3 to 7 and z 3 to 7 mark the 5 x 5 slab.
                bool slab = column % 12 is >= 3 and < 8 && column / 12 is >= 3 and < 8;
                // Slab columns get a lower layer from 0 capped at 1.0: the cavity.
                if (slab) { bases.Add(0); ceilings.Add(1f); }
                bases.Add(slab ? 1.3f : 0);
                ceilings.Add(float.PositiveInfinity);
            }
            // Closing entry: column c's layers run from starts[c] to starts[c + 1].
            starts.Add(bases.Count);
            return new GranularPileModel(12, .245f, .055f, 20000, 500, null, new PileSupportGeometry(starts.ToArray(), bases.ToArray(), ceilings.ToArray()));
        }

        /// <summary>
        /// Adds half a packed rise per pitch to tan 32°: .6249 + .0275 / .245 = .737, about 36.4°.
        /// </summary>
        static float ReposeBound(GranularPileModel pile)
            => MathF.Atan(MathF.Tan(32f * Mathf.Deg2Rad) + pile.PackedRise * .5f / pile.Pitch) * Mathf.Rad2Deg;

        static (GranularCoinPile pile, CoinFieldManager field) VaultPile()
        {
            var pile = new GameObject("Granular pile").AddComponent<GranularCoinPile>();
            pile.Configure(CoinMesh, new Material((Shader)null), Vector3.one * .7f, new Vector3(270, 0, 0));
            var field = new GameObject("Coin field").AddComponent<CoinFieldManager>();
            field.ConfigureGranular(pile);
            return (pile, field);
        }

        [Fact]
        public void NewPileHoldsItsCoinsUnderAFlatSurfaceAndRestoresFromItsCapture()
        {
            using var pile = VaultModel();
            pile.ValidateInventory();
            Assert.Equal(Million, pile.Remaining);
            Assert.Equal(Million, pile.Counts.ToArray().Sum());
            for (int cell = 0; cell < pile.Counts.Length; cell++)
                Assert.InRange(pile.Center(cell).y, pile.InitialSurfaceHeight - pile.PackedRise, pile.InitialSurfaceHeight + pile.PackedRise);

            // Takes up to 150 from every 37th layer, 82 layers in all.
            for (int layer = 0; layer < 3000; layer += 37) pile.ExtractLayerTopRange(layer, 150);
            for (int tick = 0; tick < 20; tick++) pile.Tick(1f / 30f);
            string saved = pile.Capture();
            byte[] bytes = Convert.FromBase64String(saved);
            using var loaded = VaultModel();
            // Each refused restore leaves the million in place.
            Assert.False(loaded.Restore(saved, pile.Remaining + 1));
            Assert.False(loaded.Restore(Convert.ToBase64String(bytes, 0, bytes.Length / 2), pile.Remaining));
            Assert.False(loaded.Restore("not a pile", pile.Remaining));
            Assert.Equal(Million, loaded.Remaining);
            Assert.True(loaded.Restore(saved, pile.Remaining));
            // A restore reproduces the capture exactly.
            Assert.Equal(saved, loaded.Capture());
            loaded.ValidateInventory();

            using var slab = SlabModel();
            slab.ValidateInventory();
            Assert.Equal(20000, slab.Remaining);
            // Cell (4, 4) lies under the slab; its first layer is the cavity filled up to the 1.0
            // ceiling.
            int cavity = slab.LayerStart(4 * 12 + 4);
            Assert.Equal(1f, slab.LayerCenter(cavity).y, .06f);
            Assert.Equal(slab.InitialSurfaceHeight, slab.Center(4 * 12 + 4).y, .06f);
        }

        [Fact]
        public void ExtractionsRemoveExactlyWhatTheyReportAndNeverACoinTwice()
        {
            using var pile = SlabModel();
            var taken = new HashSet<int>();
            // Every id is at least 500 and seen only once.
            void Took(GranularCoinPose coin) => Assert.True(coin.Id >= 500 && taken.Add(coin.Id), $"coin {coin.Id} twice");

            Assert.True(pile.ExtractTop(5, out GranularCoinPose coin)); Took(coin);
            Assert.True(pile.ExtractLayerTop(pile.LayerStart(14), out coin)); Took(coin);
            int ranged = pile.ExtractLayerTopRange(pile.LayerStart(15), 60);
            Assert.Equal(60, ranged);
            Assert.Equal(0, pile.ExtractLayerTopRange(pile.LayerStart(15), -3));
            // Cell 144 is past the last cell, 143.
            Assert.False(pile.ExtractTop(144, out _));

            int layer = pile.LayerStart(16);
            pile.UpdatePoses(0);
            // The 60 taken from cell 15 left a pit beside cell 16, exposing side coins on its
            // layer.
            Assert.True(pile.SideStarts[layer + 1] > pile.SideStarts[layer], "the pit beside it shows its side coins");
            // A side coin's id extracts only through its own layer.
            Assert.False(pile.ExtractExposedCoin(layer + 1, pile.SidePoses[pile.SideStarts[layer]].Id, out _));
            for (int pass = 0; pass < 2; pass++)
            {
                pile.UpdatePoses(0);
                // First a side coin, then a top pose; each layer owns five pose slots.
                GranularCoinPose shown = pass == 0 ? pile.SidePoses[pile.SideStarts[layer]] : pile.Poses[layer * 5 + 2];
                Assert.True(pile.ExtractExposedCoin(layer, shown.Id, out coin));
                Assert.Equal(shown.Position, coin.Position);
                Took(coin);
                Assert.False(pile.ExtractExposedCoin(layer, shown.Id, out _));
            }
            // The ranged coins never passed through Took, so they are subtracted separately.
            Assert.Equal(20000 - ranged - taken.Count, pile.Remaining);

            int remaining = pile.Remaining, pit = pile.Counts[15];
            // Moves 3 coins from the layer into cell 15's pit; the total stays put.
            pile.DislodgeLayer(layer, 15, 3);
            Assert.Equal(pit + 3, pile.Counts[15]);
            Assert.Equal(remaining, pile.Remaining);
            pile.ValidateInventory();

            for (int cell = 0; cell < pile.Counts.Length; cell++)
                while (pile.ExtractTop(cell, out coin)) Took(coin);
            Assert.Equal(0, pile.Remaining);
            Assert.Equal(20000 - ranged, taken.Count);
        }

        [Fact]
        public void FlowSettlesAPitBackWithinTheAngleOfRepose()
        {
            using var pile = SlabModel();
            for (int cell = 0; cell < pile.Counts.Length; cell++)
                Assert.InRange(pile.Center(cell).y, pile.InitialSurfaceHeight - pile.PackedRise, pile.InitialSurfaceHeight + pile.PackedRise);
            // Cells (8, 6), (9, 6) and (8, 7), beside the slab; asking for 10000 drains each top
            // layer.
            foreach (int cell in new[] { 6 * 12 + 8, 6 * 12 + 9, 7 * 12 + 8 })
                pile.ExtractLayerTopRange(pile.LayerEnd(cell) - 1, 10000);
            int remaining = pile.Remaining;
            // The fresh pit walls stand far past any repose angle.
            Assert.True(pile.MaximumSlopeDegrees() > 60f);

            pile.SettleForSpawn();
            // Settling brings the steepest slope down to the repose bound without flattening it
            // below 20°.
            Assert.InRange(pile.MaximumSlopeDegrees(), 20f, ReposeBound(pile));
            Assert.Equal(remaining, pile.Remaining);
            pile.ValidateInventory();

            pile.Tick(1f / 30f);
            for (int layer = 0; layer < pile.LayerCount; layer++)
            {
                GranularCoinPose shown = pile.Poses[layer * 5];
                // An empty layer shows -1 in its first pose slot.
                if (pile.LayerCounts[layer] == 0) { Assert.Equal(-1, shown.Id); continue; }
                // A shown coin sits .45 rise under its layer's centre, give or take half a rise.
                Assert.Equal(pile.LayerCenter(layer).y - pile.PackedRise * .45f, shown.Position.y, pile.PackedRise * .5f);
            }
        }

        [Fact]
        public void CoinFieldManagerHandsOutTheVaultPileThroughItsGranularPaths()
        {
            using var game = new Game(start: false);
            Engine.Reset();
            // A box whose top is at 10 + .3 / 2 = 10.15, the base of a second layer over the
            // columns beneath it.
            var landing = new GameObject("Buried landing").AddComponent<BoxCollider>();
            landing.transform.position = new Vector3(3f, 10f, -3f);
            landing.size = new Vector3(3f, .3f, 3f);
            var (pile, field) = VaultPile();
            GranularPileModel model = pile.Model;
            Assert.Equal(Million, field.TotalRemaining);
            Assert.NotEmpty(pile.GetComponent<MeshCollider>().sharedMesh.vertices);
            // (3, -3) lies under the landing.
            model.TryCell(new Vector3(3f, 0, -3f), out int under);
            Assert.Equal(new[] { 0f, 10.15f }, new[] { model.LayerBase(model.LayerStart(under)), model.LayerBase(model.LayerEnd(under) - 1) });
            Assert.Equal(model.InitialSurfaceHeight, model.Center(under).y, .06f);

            var ids = new HashSet<int>();
            var feedback = new List<GranularCoinPose>();
            int remaining = Million;
            void Took(int got, int expected)
            {
                Assert.Equal(expected, got);
                Assert.Equal(remaining -= got, field.TotalRemaining);
                foreach (GranularCoinPose coin in feedback) Assert.True(ids.Add(coin.Id), $"coin {coin.Id} twice");
            }
            Vector3 surface = Vector3.up * model.InitialSurfaceHeight;
            Took(field.ExtractGranular(surface, 1f, 200, feedback), 200);
            Took(field.ExtractGranularRay(new Ray(surface + new Vector3(3, 2, 3), Vector3.down), 6f, .5f, 50, feedback), 50);
            Took(field.ExtractWallCoins(new Vector3(0, 0, model.Depth * .5f), 0, 30, 30, feedback), 30);
            Assert.True(field.TryGetColumn(new Vector3(-2, 0, 2), out int x, out int z));
            Assert.True(Vector3.Distance(field.GetColumnSurfacePosition(x, z), new Vector3(-2, model.InitialSurfaceHeight, 2)) < model.Pitch);
            Assert.Equal(field.GetColumnSurfacePosition(x, z).y, field.SampleLocalSurface(-2, 2, out _), .06f);
            int column = field.GetRemainingCoins(x, z);
            feedback.Clear();
            Took(field.RemoveSingleCoin(x, z), 1);
            Assert.Equal(column - 1, field.GetRemainingCoins(x, z));

            Engine.Frames(3);
            Assert.Equal(remaining, field.TotalRemaining);
            field.MigrateToCarpet(Million - remaining);
            Assert.Equal(remaining, field.TotalRemaining);
            model.ValidateInventory();

            GranularCoinPile refill = pile.CreateEndingRefill(pile.transform);
            Assert.Equal(0, refill.Model.Remaining);
            // The refill is its own model: filling it leaves the field's total untouched.
            refill.SetEndingFill(.5f, 2f);
            Assert.InRange(refill.Model.Remaining, Million / 2 - 5000, Million / 2 + 5000);
            Assert.True(refill.EndingRainCount > 0);
            refill.SetEndingFill(1f, 5f);
            Assert.Equal(Million, refill.Model.Remaining);
            refill.Model.ValidateInventory();
            Assert.Equal(remaining, field.TotalRemaining);
        }

        [Fact]
        public void SaveManagerLoadsAPileSaveAndMigratesALegacyDensitySave()
        {
            using var game = new Game();
            string path = Path.Combine(game.Data, "bunker-save.json");
            (GameProgressManager progress, CoinFieldManager field, SaveManager saves) Vault()
            {
                var progress = new GameObject("Progress").AddComponent<GameProgressManager>();
                CoinFieldManager field = VaultPile().field;
                var saves = new GameObject("Saves").AddComponent<SaveManager>();
                saves.Initialize(field, progress, path);
                return (progress, field, saves);
            }

            var (progress, field, saves) = Vault();
            var feedback = new List<GranularCoinPose>();
            int collected = field.ExtractGranular(Vector3.up * field.Granular.Model.InitialSurfaceHeight, 1.2f, 500, feedback);
            progress.BankWorldCoins(collected);
            // The capture compared after the restart is taken from the settled pile.
            field.Granular.Model.SettleForSpawn();
            string pile = field.Granular.Model.Capture();
            Assert.True(saves.Save());

            game.Restart();
            (progress, field, saves) = Vault();
            Assert.Equal(collected, progress.CollectedCoins);
            Assert.Equal(Million - collected, field.TotalRemaining);
            Assert.Equal(pile, field.Granular.Model.Capture());

            collected = 123457;
            var density = new int[32 * 32];
            // 876543 coins over 1024 cells: 855 each with 1023 left over, so every cell but the
            // last holds 856.
            for (int i = 0; i < density.Length; i++) density[i] = (Million - collected) / density.Length + (i < (Million - collected) % density.Length ? 1 : 0);
            var bytes = new byte[density.Length * 4];
            // Four bytes per int, in the machine's byte order.
            Buffer.BlockCopy(density, 0, bytes, 0, bytes.Length);
            // A version 4 save holds a density grid instead of a pile.
            File.WriteAllText(path, JsonUtility.ToJson(new GameSaveData { version = 4, levelId = "vault", collectedCoins = collected, money = collected,
                coinDensityBase64 = Convert.ToBase64String(bytes) }));
            // Leaves the legacy file as the only thing to load.
            File.Delete(path + ".bak");
            game.Restart();
            (progress, field, saves) = Vault();
            Assert.Equal(collected, progress.CollectedCoins);
            Assert.Equal(Million - collected, field.TotalRemaining);
            field.Granular.Model.ValidateInventory();
            // Migration leaves a .pre-granular file beside the save.
            Assert.True(File.Exists(path + ".pre-granular"));
            Assert.True(saves.Save());
        }
    }
}
