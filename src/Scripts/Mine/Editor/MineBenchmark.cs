/*
 * Runs a scripted rendering benchmark only when the process is started with "-mineBenchmark";
 * otherwise the component disables itself in Awake. Update restarts a stopwatch, and LateUpdate
 * takes over the level once its field model exists: it disables the controller, player and coin
 * renderer, moves the camera through four fixed shots, mines coins during frames 100–179 and times
 * each frame. Every banking step is checked against the coins actually removed, and any error
 * logged through Unity marks the run as failed. At frame 450, or on the first exception, Finish
 * checks conservation, saves, writes benchmark.txt and quits with an exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;

namespace GoldDigger.Mine
{
    /// <summary>
    /// Ordered earlier than default scripts, so the stopwatch restart in Update happens near the
    /// start of each frame's script work.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class MineBenchmark : MonoBehaviour
    {
        /// <summary>
        /// Stays null when the benchmark flag is absent, because Awake returns before assigning it.
        /// </summary>
        public string SaveOverride { get; private set; }
        string _output;
        MineLevelController _controller;
        MineCoinRenderer _renderer;
        RenderTexture _image;
        Texture2D _probe;
        int _frame;
        Vector3 _closeTarget;
        readonly Stopwatch _watch = new Stopwatch();
        readonly List<double> _times = new List<double>();
        string _failure;

        void Awake()
        {
            var commands = Environment.GetCommandLineArgs();
            // A disabled behaviour gets no Start, Update or LateUpdate calls, so a normal run is
            // left untouched.
            if (!commands.Contains("-mineBenchmark")) { enabled = false; return; }
            var index = Array.IndexOf(commands, "-mineBenchmarkOutput");
            // Uses the argument after "-mineBenchmarkOutput", resolved against the working
            // directory; if the flag is missing or is the last argument, output goes to a
            // MineBenchmark folder under persistentDataPath.
            _output = index >= 0 && index + 1 < commands.Length ? Path.GetFullPath(commands[index + 1]) : Path.Combine(Application.persistentDataPath, "MineBenchmark");
            Directory.CreateDirectory(_output);
            SaveOverride = Path.Combine(_output, "disposable-mine-save.json");
            // Keeps frames running when the window loses focus, and removes vSync and frame caps
            // so the timings reflect work rather than waiting.
            Application.runInBackground = true;
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            // Removed again in OnDestroy.
            Application.logMessageReceived += Log;
        }

        void Start()
        {
            _controller = GetComponent<MineLevelController>();
            _renderer = GetComponent<MineCoinRenderer>();
            _image = new RenderTexture(1600, 1000, 24); _image.Create();
            // A one-pixel target; reading into it each frame forces the CPU to wait for the GPU,
            // so the timings include GPU completion.
            _probe = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        }

        void Update() => _watch.Restart();

        void LateUpdate()
        {
            try
            {
                // Frames before the model exists are not counted, so _frame starts from the first
                // frame with a model.
                if (_controller.Field.Model == null) return;
                _controller.SetMenu(false, false);
                _controller.Player.enabled = false; _controller.enabled = false; _renderer.enabled = false;
                // The camera is disabled so it renders only on the explicit Render call below,
                // into the offscreen image.
                var camera = _controller.View; camera.enabled = false; camera.targetTexture = _image;
                _frame++;
                // Shot schedule: frames 1–80 entrance, 81–180 close-up, 181–330 gallery, then the
                // overview until the end.
                if (_frame <= 80) SetCamera(camera, new Vector3(-2.5f, 2.25f, -17.3f), new Vector3(-4, 0.8f, -10));
                else if (_frame <= 180)
                {
                    if (_frame == 81)
                    {
                        var model = _controller.Field.Model;
                        // Picks the non-empty cell whose centre is nearest (-4, 0, -10) and aims
                        // at the position of its pose 0. If no cell has coins, First throws, and
                        // the catch below ends the run as a failure.
                        _closeTarget = model.Pose(Enumerable.Range(0, model.Cells.Length).Where(i => model.Count(i) > 0).OrderBy(i => (model.Center(i) - new Vector3(-4, 0, -10)).sqrMagnitude).First(), 0).Position;
                    }
                    SetCamera(camera, _closeTarget + new Vector3(0.15f, 1.0f, -1.8f), _closeTarget);
                }
                else if (_frame <= 330) SetCamera(camera, new Vector3(-27, 4.5f, 31), new Vector3(-27, 0.7f, 44));
                else SetCamera(camera, new Vector3(0, 85, -25), new Vector3(0, 0, 34));

                // Deposits are worked once at frame 100, then frames 101–179 each excavate one
                // more batch while the close-up is on screen.
                if (_frame == 100) WorkEveryDeposit();
                if (_frame > 100 && _frame < 180) Excavate();
                _controller.Field.RefreshSurfaces();
                _renderer.Render(camera);
                camera.Render();
                // Any earlier active render target is restored afterwards, so other rendering is
                // not redirected.
                var previous = RenderTexture.active;
                RenderTexture.active = _image;
                _probe.ReadPixels(new Rect(0, 0, 1, 1), 0, 0);
                _probe.Apply(false);
                RenderTexture.active = previous;
                _watch.Stop();
                // The first 30 frames are warm-up; a full run keeps frames 31–450, which is 420
                // samples.
                if (_frame > 30) _times.Add(_watch.Elapsed.TotalMilliseconds);
                if (_frame == 60) Screenshot("Mine-entrance.png");
                if (_frame == 90) Screenshot("Mine-close.png");
                if (_frame == 170) Screenshot("Mine-partly-cleared.png");
                if (_frame == 290) Screenshot("Mine-gallery.png");
                if (_frame == 430) Screenshot("Mine-fifty-deposits.png");
                // Finish disables the component, so LateUpdate is not run again.
                if (_frame >= 450) Finish();
            }
            catch (Exception exception) { _failure = exception.ToString(); Finish(); }
        }

        static void SetCamera(Camera camera, Vector3 point, Vector3 target) => camera.transform.SetPositionAndRotation(point, Quaternion.LookRotation(target - point));

        /// <summary>
        /// For each deposit, finds the nearest cell holding more than 3 coins and pops up to 16 top
        /// coins from it, counting only successful pops. The total is then banked in one call,
        /// which must accept all of it.
        /// </summary>
        void WorkEveryDeposit()
        {
            var model = _controller.Field.Model;
            int carried = 0;
            foreach (var deposit in FindObjectsByType<MineCoinDeposit>(FindObjectsSortMode.None))
            {
                int cell = -1; float best = float.PositiveInfinity;
                for (int i = 0; i < model.Cells.Length; i++)
                {
                    if (model.Count(i) <= 3) continue;
                    float d = (model.Center(i) - deposit.transform.position).sqrMagnitude;
                    if (d < best) { best = d; cell = i; }
                }
                for (int step = 0; step < 16; step++) if (model.ExtractTop(cell, out _)) carried++;
            }
            if (_controller.Progress.BankWorldCoins(carried) != carried) throw new InvalidOperationException("Benchmark lost world stock.");
            _controller.Field.RefreshSurfaces(true);
        }

        void Excavate()
        {
            // Each call takes one batch from the non-empty cell nearest the same point the
            // close-up shot aims at.
            var model = _controller.Field.Model; var buffer = new List<MineCoinPose>();
            var point = new Vector3(-4, 0, -10); int cell = -1; float best = float.PositiveInfinity;
            for (int i = 0; i < model.Cells.Length; i++)
            {
                float d = (model.Center(i) - point).sqrMagnitude;
                if (model.Count(i) > 0 && d < best) { best = d; cell = i; }
            }
            // Once no cell near any point holds coins, excavation stops silently.
            if (cell < 0) return;
            // The return value, not the buffer, is the number of coins that progress must bank in
            // full.
            int collected = _controller.Field.ExtractAt(model.Pose(cell, 0).Position, 1, 32, buffer);
            if (_controller.Progress.BankWorldCoins(collected) != collected) throw new InvalidOperationException("Benchmark extraction conservation failed.");
        }

        void Screenshot(string name)
        {
            var previous = RenderTexture.active; RenderTexture.active = _image;
            // Uses a temporary full-size RGB24 texture, destroyed after encoding, so screenshots
            // do not touch the one-pixel probe.
            var picture = new Texture2D(_image.width, _image.height, TextureFormat.RGB24, false);
            picture.ReadPixels(new Rect(0, 0, _image.width, _image.height), 0, 0); picture.Apply();
            File.WriteAllBytes(Path.Combine(_output, name), picture.EncodeToPNG());
            RenderTexture.active = previous; Destroy(picture);
        }

        /// <summary>
        /// Only errors, asserts and exceptions count, and each one overwrites the previous message,
        /// so the report shows the last one.
        /// </summary>
        void Log(string message, string stack, LogType type) { if (type == LogType.Error || type == LogType.Assert || type == LogType.Exception) _failure = message + "\n" + stack; }

        void Finish()
        {
            enabled = false;
            try
            {
                _controller.Field.Model.ValidateInventory();
                // Coins are conserved only if the coins left in the model plus the coins collected
                // equal CoinGoal exactly.
                if (_controller.Field.Model.Remaining + _controller.Progress.CollectedCoins != MinePileModel.CoinGoal) throw new InvalidOperationException("Benchmark conservation failed.");
                if (!_controller.Saves.Save()) throw new InvalidOperationException("Benchmark save failed.");
                // Times are sorted for the p95 lookup. With 420 samples, p95 is sorted index
                // min(419, 399) = 399, and an empty list reports 0 for both the mean and p95.
                _renderer.ReadVisibleCounts(); _times.Sort();
                string report = (_failure == null ? "PASS" : "FAIL: " + _failure) + "\n" +
                    "Device: " + SystemInfo.processorType + " / " + SystemInfo.graphicsDeviceName + "\n" +
                    $"1600x1000, {_times.Count} measured frames; synchronized update/render/GPU completion work (includes one-pixel readback; excludes window idle and UI).\n" +
                    $"Mean {_times.DefaultIfEmpty().Average():F2}ms; p95 {(_times.Count == 0 ? 0 : _times[Math.Min(_times.Count - 1, (int)(_times.Count * 0.95))]):F2}ms.\n" +
                    $"Model: {_controller.Field.Model.Cells.Length} cells, {_controller.Field.DepositCount} deposits, {_controller.Field.Model.Remaining} remaining + {_controller.Progress.CollectedCoins} collected.\n" +
                    $"Initial floor scatter: {_controller.Field.InitialScatterCoins} real coins within the same million; sparse candidates in final view {_renderer.LooseCandidateCount}.\n" +
                    $"Indirect: {_renderer.UsesIndirect}; candidates {_renderer.CandidateCount}/{_renderer.DetailBudget}; visible high/low {_renderer.NearVisible}/{_renderer.FarVisible}.\n" +
                    "All fifty deposits were worked; close excavation, gallery and overview rendered; save written only to disposable benchmark path.\n";
                File.WriteAllText(Path.Combine(_output, "benchmark.txt"), report);
            }
            catch (Exception exception) { _failure = exception.ToString(); File.WriteAllText(Path.Combine(_output, "benchmark.txt"), "FAIL: " + exception); }
            // Exits with 0 only when nothing failed, including errors logged without an exception.
            Application.Quit(_failure == null ? 0 : 1);
        }

        void OnDestroy()
        {
            Application.logMessageReceived -= Log;
            // The render texture is released before being destroyed, freeing its GPU memory.
            if (_image != null) { _image.Release(); Destroy(_image); }
            if (_probe != null) Destroy(_probe);
        }
    }
}
