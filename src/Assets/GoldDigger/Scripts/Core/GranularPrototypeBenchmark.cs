/*
 * Runs a fixed 24-second stress test of the granular coin pile, writes timing results and
 * screenshots to disk, then quits. Start drives the timeline: it points the camera, redirects it
 * to an offscreen texture, waits 3 seconds, then extracts coins from one spot every 0.12 seconds
 * while recording. LateUpdate renders each frame and, while _record is set, adds that frame's
 * render, pile update and pickup cost to _work. At the end the samples are sorted into mean and
 * 95th-percentile figures, the pile is settled so its slope can be compared, and the render
 * texture is released.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace GoldDigger
{
    public sealed class GranularPrototypeBenchmark : MonoBehaviour
    {
        public GranularPrototypeGame game;
        private RenderTexture _render;
        private readonly List<float> _work = new();
        private bool _record;
        /// <summary>
        /// The cost of this frame's pickup, reset to zero on each loop pass so that frames without
        /// a pickup add nothing in LateUpdate.
        /// </summary>
        private float _pickupMilliseconds;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void EnableBackgroundBenchmark()
        {
            // The player keeps running without window focus only when launched with
            // -granularBenchmark.
            if (Environment.GetCommandLineArgs().Contains("-granularBenchmark"))
                Application.runInBackground = true;
        }

        private IEnumerator Start()
        {
            // Turning vsync off and setting targetFrameRate to -1 leaves the frame rate uncapped,
            // so timings are not padded by waits.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            // Results go to a GranularBenchmark folder two directories above the data path, and
            // CreateDirectory does nothing if that folder already exists.
            string output = Path.Combine(Application.dataPath, "..", "..", "GranularBenchmark");
            Directory.CreateDirectory(output);
            game.view.transform.position = new Vector3(3f, game.pile.WorkshopHeight + 1.5f, -1);
            game.view.transform.LookAt(new Vector3(3f, game.pile.FirstLandingHeight, -3f));
            _render = new RenderTexture(1600, 1000, 24);
            // The camera is disabled so that it only renders when LateUpdate calls Render, and it
            // draws into the 1600x1000 texture.
            game.view.enabled = false; game.view.targetTexture = _render;
            // The pile likewise only draws through the explicit Draw call in LateUpdate.
            game.pile.ManualRendering = true;
            var frame = new List<float>(); var update = new List<float>();
            var feedback = new List<GranularCoinPose>();
            var progress = game.progress;
            // Progress starts from a save holding only the pouch item.
            progress.Restore(new GameSaveData { ownedItems = new[] { ItemId.Pouch } });
            float start = Time.realtimeSinceStartup, next = 0;
            bool initial = false, after = false;

            while (Time.realtimeSinceStartup - start < 24)
            {
                float elapsed = Time.realtimeSinceStartup - start;
                _pickupMilliseconds = 0;
                // The first 3 seconds are a warm-up with nothing recorded.
                if (elapsed > 3)
                {
                    _record = true; update.Add(game.pile.LastUpdateMilliseconds);
                    if (!initial) { Capture(Path.Combine(output, "initial.png")); initial = true; }
                    if (elapsed >= next)
                    {
                        // Pickups are spaced 0.12 seconds apart and take at most 360 coins each,
                        // which gives the 3000 coins per second named in the scope text.
                        next = elapsed + 0.12f;
                        var pickupTimer = Stopwatch.StartNew();
                        game.pile.Model.TryCell(new Vector3(3f, 0, -3f), out int pickupCell);
                        // Carry space is reserved first and the extraction is capped at that
                        // reservation. The reservation is then committed with the count actually
                        // collected, and that count is deposited.
                        int pickupReservation = progress.ReserveCarrySpace(360);
                        int collected = game.pile.Extract(game.pile.Model.Center(pickupCell), 5f, pickupReservation, feedback,
                            followSlope: false);
                        progress.CommitCarryReservation(pickupReservation, collected);
                        progress.DepositCoins(collected, true);
                        _pickupMilliseconds = (float)pickupTimer.Elapsed.TotalMilliseconds;
                    }
                }
                // A second screenshot is taken once, after 22 seconds.
                if (elapsed > 22 && !after) { Capture(Path.Combine(output, "excavated.png")); after = true; }
                yield return null;
            }

            game.pile.Model.ValidateInventory();
            // Sorting puts percentiles at fixed indexes: with 1000 samples, the p95 entry is index
            // 950.
            frame.AddRange(_work); frame.Sort(); update.Sort();
            var result = new Result {
                device = SystemInfo.graphicsDeviceName, cpu = SystemInfo.processorType,
                scope = "1600x1000 offscreen standalone: pile update + pickup + camera render with a 1-pixel GPU completion readback. Work timings exclude window idle, GUI, travel and banking. Fixed-position 3000/sec stress excavation; not a progression playtest or presented-FPS claim.",
                frames = frame.Count, collected = GameProgressManager.TotalCoinGoal - game.pile.Model.Remaining,
                remaining = game.pile.Model.Remaining, instances = game.pile.RenderedInstances,
                batches = game.pile.RenderedBatches, meanWorkMs = frame.Average(),
                p95WorkMs = frame[(int)(frame.Count * 0.95f)],
                meanPileUpdateMs = update.Average(), p95PileUpdateMs = update[(int)(update.Count * 0.95f)],
                activeSlopeDegrees = game.pile.Model.MaximumSlopeDegrees()
            };
            // Recording stops before the 600 ticks of 1/30 second, which add up to 20 simulated
            // seconds, so the settling time is not recorded and only the final slope is kept.
            _record = false;
            for (int i = 0; i < 600; i++) game.pile.Model.Tick(1f / 30f);
            result.settledSlopeDegrees = game.pile.Model.MaximumSlopeDegrees();
            File.WriteAllText(Path.Combine(output, "results.json"), JsonUtility.ToJson(result, true));
            Debug.Log("GRANULAR_BENCHMARK_SUCCESS " + JsonUtility.ToJson(result));
            ReleaseRender();
            yield return null;
            yield return null;
            Application.Quit();
        }

        private void LateUpdate()
        {
            // Does nothing before Start creates the texture or after ReleaseRender clears it.
            if (_render == null) return;
            var check = Stopwatch.StartNew();
            game.pile.Draw(game.view); game.view.Render();
            // Waiting on a one-pixel readback blocks until the GPU has finished the frame, so the
            // stopwatch also covers GPU work.
            var readback = AsyncGPUReadback.Request(_render, 0, 0, 1, 0, 1, 0, 1);
            readback.WaitForCompletion();
            if (readback.hasError) throw new InvalidOperationException("Benchmark GPU readback failed.");
            // A frame's work is its render time plus the pile's own update time plus any pickup
            // made in that frame.
            if (_record) _work.Add((float)check.Elapsed.TotalMilliseconds + game.pile.LastUpdateMilliseconds + _pickupMilliseconds);
        }
        private void Capture(string path)
        {
            // ReadPixels reads from the active render texture, so the benchmark texture is made
            // active and the previous one restored afterward, and the temporary texture is
            // destroyed after encoding.
            var previous = RenderTexture.active; RenderTexture.active = _render;
            var image = new Texture2D(_render.width, _render.height, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, _render.width, _render.height), 0, 0); image.Apply();
            File.WriteAllBytes(path, image.EncodeToPNG());
            Destroy(image); RenderTexture.active = previous;
        }

        private void ReleaseRender()
        {
            if (_render == null) return;
            // The camera is detached from the texture before it is released, and the null check
            // makes a second call, from Start and then OnDestroy, return early.
            if (game != null && game.view != null) game.view.targetTexture = null;
            _render.Release(); Destroy(_render); _render = null;
        }

        private void OnDestroy() => ReleaseRender();

        [Serializable] private sealed class Result
        {
            public string device, cpu, scope;
            public int frames, collected, remaining, instances, batches;
            public float meanWorkMs, p95WorkMs, meanPileUpdateMs, p95PileUpdateMs, activeSlopeDegrees, settledSlopeDegrees;
        }
    }
}
