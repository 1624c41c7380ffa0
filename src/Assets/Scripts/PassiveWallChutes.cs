/*
 * Two automation components move coins without the player digging. PassiveWallChutes builds one
 * chute mount per floor height on the pile's back wall in Initialize. Each frame it accrues drain
 * through the progress manager and pulls the earned coins out of the wall floor by floor, banking
 * them and flying cosmetic coins to each intake. The same rank and overdrive state drives a
 * looping hum, a periodic ready beep and the lamp colours. SalvageAutomation measures the player's
 * horizontal travel to trigger magnetic-shoe pickups on a timer, and runs a bag pump that moves
 * carried coins out gradually over a fixed cycle. Both expect Initialize before they run, and both
 * subscribe to RunRestored to clear their per-run state.
 */
using UnityEngine;

namespace GoldDigger
{
    /// <summary>
    /// Wall-mounted chutes, one per floor, placed along the pile's back wall. While the
    /// coin-chute upgrade is owned they drain coins from their floor into the bank, hum
    /// while working, beep when overdrive is ready and light up while it runs.
    /// </summary>
    public sealed class PassiveWallChutes : MonoBehaviour
    {
        /// <summary>
        /// Hum loudness is this base scaled by the effects volume, the fade and the floor falloff,
        /// and by the overdrive multiplier while overdrive runs; HumRange is both the source's max
        /// distance and a hard cutoff.
        /// </summary>
        public const float HumVolume = 0.08f;
        public const float OverdriveHumMultiplier = 2.5f;
        public const float HumRange = 28f;
        /// <summary>
        /// The ready beep repeats every ReadyBeepInterval seconds from a single intake, audible out
        /// to ReadyBeepRange.
        /// </summary>
        public const float ReadyBeepInterval = 3f;
        public const float ReadyBeepRange = 30f;
        public const float ReadyBeepVolume = 0.175f;

        GameProgressManager _progress;
        GranularCoinPile _pile;
        CoinFieldManager _field;
        CosmeticCoinPool _flights;
        GoldDiggerHUD _hud;
        /// <summary>
        /// _floors, _mounts and _intakes are parallel arrays in ascending height order, and they
        /// hold only floors whose mount was placed.
        /// </summary>
        float[] _floors;
        Transform[] _mounts;
        Transform[] _intakes;
        /// <summary>
        /// -1 is never a real rank, so the next Refresh always applies the mount visibility.
        /// </summary>
        int _rank = -1;
        /// <summary>
        /// Fractional coin credit and flush progress for the legacy drain path, carried between
        /// frames.
        /// </summary>
        float _legacyCredit, _legacyFlushProgress;
        AudioSource[] _humSources;
        AudioSource[] _readyBeepSources;
        Renderer[] _overdriveLamps;
        MaterialPropertyBlock _lampProperties;
        GameAudio _audio;
        Transform _listener;
        /// <summary>
        /// Shared 0..1 fade applied to every hum source.
        /// </summary>
        float _humFade;
        float _readyBeepTimer;

        static readonly Unity.Profiling.ProfilerMarker DrainMarker =
            new Unity.Profiling.ProfilerMarker("GoldDigger.Chutes.Drain");

        public void Initialize(GameProgressManager progress, GranularCoinPile pile, CoinFieldManager field,
                               CosmeticCoinPool flights, GoldDiggerHUD hud, float[] floors,
                               GameAudio audio = null, Transform listener = null)
        {
            // A second call is ignored once a progress manager is set, so mounts and audio sources
            // are never built twice.
            if (_progress != null) return;
            _progress = progress; _pile = pile; _field = field; _flights = flights; _hud = hud;
            _audio = audio; _listener = listener;

            // Sorting a clone leaves the caller's array untouched; index 0 is then the lowest
            // floor.
            var sorted = (float[])floors.Clone(); System.Array.Sort(sorted);
            var usedFloors = new System.Collections.Generic.List<float>();
            var usedMounts = new System.Collections.Generic.List<Transform>();
            var usedIntakes = new System.Collections.Generic.List<Transform>();
            var mountPlacement = new WallChutePlacement(pile.gameObject.scene);
            // Local z of half the model depth marks the centre of the pile's back wall.
            var wallCenter = pile.transform.TransformPoint(new Vector3(0f, 0f, pile.Model.Depth * 0.5f));
            float initialSurface = pile.transform.TransformPoint(Vector3.up * pile.Model.InitialSurfaceHeight).y;
            var mountPrefab = Resources.Load<GameObject>("Infrastructure/WallChute");
            if (mountPrefab == null) Debug.LogError("Missing Resources/Infrastructure/WallChute prefab.");
            for (int floorIndex = 0; floorIndex < sorted.Length; floorIndex++)
            {
                // Each floor's band reaches up to the next floor height; the top floor is
                // unbounded.
                float floorCeiling = floorIndex + 1 < sorted.Length ? sorted[floorIndex + 1] : float.PositiveInfinity;
                // When placement fails, the floor is dropped from every array, so later indices
                // refer only to placed floors.
                if (!mountPlacement.TryPlace(
                    wallCenter,
                    pile.transform.rotation,
                    sorted[floorIndex],
                    floorCeiling,
                    initialSurface,
                    pile.Model.Width * Mathf.Abs(pile.transform.lossyScale.x) * 0.5f,
                    out Vector3 spawnPosition))
                {
                    continue;
                }
                // Without the prefab an empty object stands in, so the floor still drains, just
                // with no visual.
                var mount = mountPrefab != null
                    ? Instantiate(mountPrefab, transform)
                    : new GameObject("Wall chute");
                mount.transform.SetParent(transform, true);
                mount.transform.SetPositionAndRotation(spawnPosition, pile.transform.rotation);
                // Names count down from the top: with three floors, the lowest gets "02" and the
                // highest "00".
                mount.name = "Wall chute - floor " + ((sorted.Length - 1) - floorIndex).ToString("00");
                usedFloors.Add(sorted[floorIndex]);
                usedMounts.Add(mount.transform);
                // The mount itself serves as the intake when it has no "Intake" child.
                usedIntakes.Add(mount.transform.Find("Intake") ?? mount.transform);
            }

            _floors = usedFloors.ToArray();
            _mounts = usedMounts.ToArray();
            _intakes = usedIntakes.ToArray();
            _humSources = new AudioSource[_mounts.Length];
            _readyBeepSources = new AudioSource[_mounts.Length];
            _overdriveLamps = new Renderer[_mounts.Length];
            var humClip = Resources.Load<AudioClip>("Sounds/VacuumActive");
            var beepClip = Resources.Load<AudioClip>("Sounds/Beep");
            // Each intake gets its own looping hum source and one-shot beep source, fully 3D with
            // linear rolloff and starting silent.
            for (int source = 0; source < _mounts.Length; source++)
            {
                var hum = _intakes[source].gameObject.AddComponent<AudioSource>();
                hum.clip = humClip; hum.loop = true; hum.playOnAwake = false;
                hum.spatialBlend = 1f; hum.dopplerLevel = 0f; hum.spread = 0f;
                hum.rolloffMode = AudioRolloffMode.Linear;
                hum.minDistance = 4f; hum.maxDistance = HumRange; hum.volume = 0f;
                hum.priority = 180;
                _humSources[source] = hum;
                var beep = _intakes[source].gameObject.AddComponent<AudioSource>();
                beep.clip = beepClip; beep.loop = false; beep.playOnAwake = false;
                beep.spatialBlend = 1f; beep.dopplerLevel = 0f; beep.spread = 0f;
                beep.rolloffMode = AudioRolloffMode.Linear;
                beep.minDistance = 3f; beep.maxDistance = ReadyBeepRange; beep.volume = 0f;
                beep.priority = 160;
                _readyBeepSources[source] = beep;
                // The lamp may be missing; UpdateOverdriveLamps skips null entries.
                _overdriveLamps[source] = _mounts[source].Find("Open tapered hopper")?.GetComponent<Renderer>();
            }
            // Refresh runs at once so the current chute rank applies without waiting for a
            // progress change.
            _progress.ProgressChanged += Refresh;
            _progress.RunRestored += ResetRun;
            Refresh();
        }

        /// <summary>
        /// Setting _rank to -1 before Refresh forces mount visibility to be reapplied for the
        /// restored run.
        /// </summary>
        void ResetRun() { _legacyCredit = _legacyFlushProgress = 0f; _humFade = 0f; StopHum(); StopReadyBeep(); _rank = -1; Refresh(); }
        void Refresh()
        {
            // Work happens only when the rank changes; rank 0 or below hides every mount, which
            // also silences its hum through the activeInHierarchy check.
            int rank = _progress.CoinChuteRank; if (_rank == rank) return; _rank = rank;
            foreach (var mount in _mounts) mount.gameObject.SetActive(rank > 0);
        }

        void Update()
        {
            // Drain stops when the window loses focus, time is paused or the HUD blocks
            // simulation; a HUD that only blocks gameplay stops the overdrive key but not the
            // drain.
            bool blocked = !Application.isFocused || Time.timeScale <= 0f ||
                (_hud != null && _hud.BlocksSimulation);
            bool blocksGameplay = blocked || (_hud != null && _hud.BlocksGameplay);
            if (!blocksGameplay &&
                GameInput.Pressed("Overdrive") &&
                !GameInput.QuickBuyConsumesOverdrive &&
                _progress.ChuteOverdriveUnlocked)
            {
                // An error sound plays only while the cooldown is running; other failed
                // activations are silent.
                if (_progress.TryActivateChuteOverdrive()) MenuAudio.Click();
                else if (_progress.ChuteOverdriveCooldownRemaining > 0f) MenuAudio.Error();
            }
            // The 0.25 s cap keeps one long frame from draining a large batch; audio uses unscaled
            // time so fades still finish while timeScale is 0.
            Tick(Mathf.Min(Time.deltaTime, 0.25f), blocked);
            UpdateHum(Time.unscaledDeltaTime, blocked);
            UpdateReadyBeep(Time.unscaledDeltaTime, blocked);
            UpdateOverdriveLamps();
        }

        void UpdateOverdriveLamps()
        {
            if (_overdriveLamps == null || _progress == null) return;
            if (_lampProperties == null) _lampProperties = new MaterialPropertyBlock();
            bool active = _progress.ChuteOverdriveActive;
            bool ready = _progress.ChuteOverdriveReady;
            // Two pulse rates make “armed” and “firing” readable without text.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * (active ? 16f : 8f));
            // Emission ranges from 3.5 to 6 while active, from 0.15 to 3 while ready, and is 0
            // otherwise.
            float emission = active ? Mathf.Lerp(3.5f, 6f, pulse)
                : ready ? Mathf.Lerp(0.15f, 3f, pulse)
                    : 0f;
            _lampProperties.SetColor("_BaseColor", active
                ? new Color(1f, 0.22f, 0.035f)
                : ready
                    ? new Color(0.9f, 0.025f, 0.012f) * Mathf.Lerp(0.35f, 1f, pulse)
                    : new Color(0.12f, 0.015f, 0.008f));
            _lampProperties.SetColor("_EmissionColor", new Color(1f, active ? 0.18f : 0.025f, 0.008f) * emission);
            // The first block is set on material slot 1 of each lamp renderer.
            foreach (var lamp in _overdriveLamps)
            {
                if (lamp != null) lamp.SetPropertyBlock(_lampProperties, 1);
            }
            // The block is reused and overwritten for material slot 2, which glows only while
            // overdrive is active.
            _lampProperties.SetColor("_BaseColor", active
                ? new Color(1f, 0.16f, 0.02f)
                : new Color(HumVolume, 0.012f, 0.005f));
            _lampProperties.SetColor("_EmissionColor", active
                ? new Color(1f, 0.12f, 0.01f) * Mathf.Lerp(OverdriveHumMultiplier, 4f, pulse)
                : Color.black);
            foreach (var lamp in _overdriveLamps)
            {
                if (lamp != null) lamp.SetPropertyBlock(_lampProperties, 2);
            }
        }

        public void UpdateHum(float seconds, bool blocked)
        {
            if (_humSources == null) return;
            // The hum plays while the chutes can still drain coins, fades with the listener's
            // vertical distance from each intake, and fades out while the game is blocked.
            bool active = !blocked && _rank > 0 && !_progress.IsComplete &&
                _pile.Model.Remaining > 0 && _progress.UnclaimedWorldCoins > 0;
            // The fade moves at seconds/0.25 per call, so a full fade in or out takes a quarter
            // second.
            _humFade = Mathf.MoveTowards(_humFade, active ? 1f : 0f, Mathf.Max(0f, seconds) / 0.25f);
            // Without a GameAudio, the saved effects volume is read and clamped, defaulting to
            // 0.8.
            float audioVolume = _audio != null ? _audio.EffectsVolume : Mathf.Clamp01(PlayerPrefs.GetFloat("audio.effectsVolume", 0.8f));
            foreach (var hum in _humSources)
            {
                // Volume stays full within 1.75 units of the intake's height and falls by exp(-2
                // per extra unit); 2.75 units away gives exp(-2), about 0.135. With no listener
                // the factor is 0.
                float floorFalloff = _listener == null ? 0f :
                    Mathf.Exp(-2f * Mathf.Max(0f, Mathf.Abs(_listener.position.y - hum.transform.position.y) - 1.75f));
                bool audibleByListener = _listener != null &&
                    Vector3.Distance(_listener.position, hum.transform.position) < HumRange;
                hum.pitch = _progress.ChuteOverdriveActive ? 1.55f : 1f;
                // Example: overdrive on, effects 0.8, full fade and same floor gives 0.08 × 2.5 ×
                // 0.8 = 0.16.
                hum.volume = audibleByListener && hum.gameObject.activeInHierarchy
                    ? HumVolume * (_progress.ChuteOverdriveActive ? OverdriveHumMultiplier : 1f) *
                        audioVolume * _humFade * floorFalloff
                    : 0f;
                // Near-silent sources are stopped to free the voice; playback starts only in play
                // mode and only with a clip.
                if (hum.volume <= 0.0001f) { if (hum.isPlaying) hum.Stop(); }
                else if (Application.isPlaying && !hum.isPlaying && hum.clip != null) hum.Play();
            }
        }

        /// <summary>
        /// Returns true only on the call that actually plays a beep.
        /// </summary>
        public bool UpdateReadyBeep(float seconds, bool blocked)
        {
            if (_readyBeepSources == null || _progress == null) return false;
            bool ready = !blocked && _rank > 0 && !_progress.IsComplete &&
                _progress.ChuteOverdriveReady && _pile.Model.Remaining > 0 && _listener != null;
            int selected = -1;
            float selectedStrength = 0f;
            float selectedFloorFalloff = 0f;
            if (ready)
            {
                // Only the single strongest intake beeps, scored as floor falloff × (1 −
                // distance/30); an intake 15 units away on the listener's floor scores 0.5.
                for (int source = 0; source < _readyBeepSources.Length; source++)
                {
                    var beep = _readyBeepSources[source];
                    if (beep == null || beep.clip == null || !beep.gameObject.activeInHierarchy) continue;
                    float distance = Vector3.Distance(_listener.position, beep.transform.position);
                    if (distance >= ReadyBeepRange) continue;
                    float floorFalloff = Mathf.Exp(-2f * Mathf.Max(0f,
                        Mathf.Abs(_listener.position.y - beep.transform.position.y) - 1.75f));
                    float strength = floorFalloff * (1f - distance / ReadyBeepRange);
                    // With a strict comparison a tie keeps the earlier, lower floor.
                    if (strength <= selectedStrength) continue;
                    selected = source;
                    selectedStrength = strength;
                    selectedFloorFalloff = floorFalloff;
                }
            }
            // When no intake qualifies, StopReadyBeep zeroes the timer, so the next qualifying
            // frame beeps at once.
            if (selected < 0) { StopReadyBeep(); return false; }

            _readyBeepTimer -= Mathf.Max(0f, seconds);
            if (_readyBeepTimer > 0f) return false;

            var selectedBeep = _readyBeepSources[selected];
            float audioVolume = _audio != null ? _audio.EffectsVolume : Mathf.Clamp01(PlayerPrefs.GetFloat("audio.effectsVolume", 0.8f));
            // Only the floor falloff is applied here; horizontal distance is left to the source's
            // linear rolloff.
            selectedBeep.volume = ReadyBeepVolume * audioVolume * selectedFloorFalloff;
            if (Application.isPlaying) selectedBeep.Play();
            _readyBeepTimer = ReadyBeepInterval;
            return true;
        }

        void StopReadyBeep()
        {
            // A zero timer makes the next ready beep sound immediately.
            _readyBeepTimer = 0f;
            if (_readyBeepSources == null) return;
            foreach (var beep in _readyBeepSources)
            {
                if (beep == null) continue;
                beep.volume = 0f;
                if (beep.isPlaying) beep.Stop();
            }
        }
        void StopHum()
        {
            if (_humSources == null) return;
            foreach (var hum in _humSources) { if (hum == null) continue; hum.volume = 0f; hum.Stop(); }
        }
        /// <summary>
        /// Disabling the component silences everything and resets the fade, so re-enabling fades
        /// the hum back in.
        /// </summary>
        void OnDisable() { _humFade = 0f; StopHum(); StopReadyBeep(); }

        /// <summary>
        /// Legacy drain builds credit from CurrentChuteRate × seconds and adds flush batches when a
        /// flush is unlocked.
        /// </summary>
        int TickLegacy(float seconds, bool blocked = false)
        {
            if (_progress == null || blocked || seconds <= 0f || _rank <= 0 || _progress.IsComplete) return 0;
            _legacyCredit += seconds * _progress.CurrentChuteRate;
            if (_progress.ChuteFlushUnlocked)
            {
                _legacyFlushProgress += seconds / _progress.ChuteFlushInterval;
                // Example: a 4 s flush interval at 0.25 s per frame reaches 1 after 16 frames and
                // adds one ChuteFlushBatch.
                int flushes = Mathf.FloorToInt(_legacyFlushProgress);
                _legacyFlushProgress -= flushes;
                _legacyCredit += flushes * _progress.ChuteFlushBatch;
            }
            int banked = Mathf.FloorToInt(_legacyCredit);
            if (banked <= 0) return 0;
            // Only the fraction is kept; whole coins beyond what can be claimed this frame are not
            // carried over.
            _legacyCredit -= Mathf.Floor(_legacyCredit);
            int toClaim = Mathf.Min(banked, _progress.UnclaimedWorldCoins);
            if (toClaim <= 0) return 0;
            int moved = 0;
            // Floors are drained from the top down; the lowest band extends to negative infinity
            // and the top to positive infinity, so every height belongs to some floor.
            for (int floorIndex = _floors.Length - 1; floorIndex >= 0 && moved < toClaim; floorIndex--)
            {
                float floor = floorIndex == 0 ? float.NegativeInfinity : _floors[floorIndex];
                float ceiling = floorIndex == _floors.Length - 1 ? float.PositiveInfinity : _floors[floorIndex + 1];
                int removed = _field != null
                    ? _field.ExtractWallCoins(_intakes[floorIndex].position, floor, ceiling, toClaim - moved, _feedback)
                    : _pile.ExtractWallCoins(_intakes[floorIndex].position, floor, ceiling, toClaim - moved, _feedback);
                if (removed == 0) continue;
                _progress.BankWorldCoins(removed); moved += removed;
                if (_flights != null) foreach (var pose in _feedback)
                    { _flights.FlyCoin(pose.Position, pose.Rotation, _intakes[floorIndex], ToolId.Hands,
                        0.65f, null, true, new Vector3(0f, 0.36f, -0.95f)); }
            }
            return moved;
        }

        /// <summary>
        /// Shared pose list handed to each extract call and then read to launch the coin flights.
        /// </summary>
        readonly System.Collections.Generic.List<GranularCoinPose> _feedback = new System.Collections.Generic.List<GranularCoinPose>(8);

        /// <summary>Accrues chute drain for the elapsed time and pulls the earned coins out
        /// of the wall, topmost floor first, banking them and flying them to the intakes.</summary>
        public int Tick(float seconds, bool blocked = false)
        {
            using (DrainMarker.Auto())
            {
            // Non-finite or non-positive time, no rank, a finished run, no placed intakes or an
            // empty pile all return 0 before any drain accrues.
            if (_progress == null || blocked || !float.IsFinite(seconds) || seconds <= 0f ||
                _rank <= 0 || _progress.IsComplete ||
                _intakes.Length == 0 || _pile.Model.Remaining <= 0) return 0;
            // Blocked was already checked, so the legacy path is called without it.
            if (_progress.UsesLegacySkillTree) return TickLegacy(seconds);

            // The manager accrues the drain; the claim is capped by coins still unclaimed in the
            // world.
            _progress.AccrueChuteDrain(seconds);
            int toClaim = Mathf.Min(_progress.EarnedChuteCoins, _progress.UnclaimedWorldCoins);
            int moved = 0;
            for (int floorIndex = _floors.Length - 1; floorIndex >= 0 && moved < toClaim; floorIndex--)
            {
                float floor = floorIndex == 0 ? float.NegativeInfinity : _floors[floorIndex];
                float ceiling = floorIndex == _floors.Length - 1 ? float.PositiveInfinity : _floors[floorIndex + 1];
                var intake = _intakes[floorIndex];
                int removed = _field != null
                    ? _field.ExtractWallCoins(intake.position, floor, ceiling, toClaim - moved, _feedback)
                    : _pile.ExtractWallCoins(intake.position, floor, ceiling, toClaim - moved, _feedback);
                if (removed <= 0) continue;
                // Coins are banked per floor as soon as they are removed, so a shortfall on a
                // later floor keeps the earlier banking.
                _progress.BankChuteCoins(removed);
                moved += removed;
                if (_flights != null) foreach (var pose in _feedback)
                {
                    // Flight time is distance/18 clamped to 0.45..1.2 s: 9 units takes 0.5 s, and
                    // 30 units takes 1.2 s.
                    _flights.FlyCoin(pose.Position, pose.Rotation, intake, ToolId.Hands,
                        Mathf.Clamp(Vector3.Distance(pose.Position, intake.position) / 18f, 0.45f, 1.2f),
                        soundLocalPitch: true, trajectoryHorizontalOffset: new Vector3(0f, 0.36f, -0.95f),
                        trajectoryVerticalOffset: null);
                }
            }
            return moved;
            }
        }

        /// <summary>
        /// Unsubscribes both progress events; nothing to undo if Initialize never ran.
        /// </summary>
        void OnDestroy() { if (_progress == null) return; _progress.ProgressChanged -= Refresh; _progress.RunRestored -= ResetRun; }
    }

    /// <summary>Magnetic shoes that collect nearby coins while the player walks on the
    /// ground, plus a bag pump that deposits carried coins in timed batches.</summary>
    public sealed class SalvageAutomation : MonoBehaviour
    {
        GameProgressManager _progress;
        GranularCoinPile _pile;
        CoinFieldManager _field;
        Transform _player, _shoeTarget;
        GoldDiggerHUD _hud;
        GameAudio _audio;
        CosmeticCoinPool _flights;
        CharacterController _body;
        /// <summary>
        /// _shoeClock counts toward ShoeInterval, _distance is travel since the last shoe check,
        /// _pumpClock counts toward the pump interval, and _pumpElapsed is time within the current
        /// cycle.
        /// </summary>
        float _shoeClock, _distance, _pumpClock, _pumpElapsed, _overflowCooldown;
        float _receiptLeft;
        /// <summary>
        /// A positive _pumpGoal marks a running pump cycle; _pumpTransferred is how much of it has
        /// moved so far.
        /// </summary>
        int _pumpGoal, _pumpTransferred;
        Vector3 _lastPosition;
        public bool PumpCycleActive { get { return _pumpGoal > 0; } }
        public float PumpCycleProgress { get { return Mathf.Clamp01(_pumpElapsed / GameProgressManager.BagPumpCycleSeconds); } }
        /// <summary>
        /// Seconds left before the timed pump starts another cycle.
        /// </summary>
        public float PumpNextCycleSeconds { get { return Mathf.Max(0f, _progress.BagPumpInterval - _pumpClock); } }
        public int PumpCycleAmount { get { return _pumpGoal; } }
        public int LastPumpDeposited { get; private set; }
        public bool PumpReceiptVisible { get { return _receiptLeft > 0f; } }

        public void Initialize(GameProgressManager progress, GranularCoinPile pile, CoinFieldManager field, Transform player, GoldDiggerHUD hud, CosmeticCoinPool flights, GameAudio audio = null)
        {
            _progress = progress; _pile = pile; _field = field; _player = player; _hud = hud; _flights = flights; _audio = audio;
            _body = player.GetComponent<CharacterController>();
            _lastPosition = player.position;
            // The shoe intake sits 0.12 units above the player's origin; pickups are centred there
            // and coins fly to it.
            _shoeTarget = new GameObject("Magnetic shoe intake").transform;
            _shoeTarget.SetParent(player, false);
            _shoeTarget.localPosition = Vector3.up * 0.12f;
            _hud?.SetSalvageAutomation(this);
            _progress.RunRestored += ResetRun;
        }

        void ResetRun()
        {
            _shoeClock = _distance = _pumpClock = _overflowCooldown = 0f;
            _receiptLeft = 0f;
            LastPumpDeposited = 0;
            CancelPump();
            _lastPosition = _player.position;
        }

        void CancelPump() { _pumpGoal = _pumpTransferred = 0; _pumpElapsed = 0f; }
        /// <summary>
        /// Clears accumulated travel without touching the timers, for example after the player is
        /// moved directly.
        /// </summary>
        public void ResetTravelTracking() { _distance = 0f; _lastPosition = _player.position; }
        void Update()
        {
            // Shoes run at most every frame with a 0.1 s delta cap; without a CharacterController
            // the player always counts as grounded.
            Tick(Mathf.Min(Time.deltaTime, 0.1f), !Application.isFocused || (_hud != null && _hud.BlocksSimulation),
                 _body == null || _body.isGrounded);
        }
        public void Tick(float seconds, bool blocked, bool grounded)
        {
            if (_progress == null) return;
            // _lastPosition updates even while blocked, so movement during a block never counts
            // later.
            Vector3 horizontal = _player.position - _lastPosition; horizontal.y = 0f;
            _lastPosition = _player.position;
            if (blocked || seconds <= 0f) { _distance = 0f; return; }
            if (horizontal.sqrMagnitude < 1e-6f || !_progress.MagneticShoesUnlocked) _distance = 0f;
            else _distance += Mathf.Min(horizontal.magnitude, 0.5f);
            if (_progress.MagneticShoesUnlocked)
            {
                _shoeClock += seconds;
                // The clock resets to zero rather than subtracting the interval, so any overshoot
                // is dropped.
                if (_shoeClock >= _progress.ShoeInterval)
                {
                    _shoeClock = 0f;
                    // A pickup needs at least 0.1 units of travel since the last check, unless the
                    // stationary upgrade is owned.
                    if (grounded && (_distance >= 0.1f || _progress.ShoesWhileStationary)) CollectShoes();
                    _distance = 0f;
                }
            }
            TickPump(seconds);
        }

        void TickPump(float seconds)
        {
            // Receipt and overflow timers count down even when no pump can run.
            _receiptLeft = Mathf.Max(0f, _receiptLeft - seconds);
            _overflowCooldown = Mathf.Max(0f, _overflowCooldown - seconds);
            if (!_progress.BagPumpUnlocked) { CancelPump(); _pumpClock = 0f; return; }
            // A manual deposit in progress or an empty bag cancels the current pump cycle.
            if (_progress.ActiveDeposit != null) { CancelPump(); _pumpClock = 0f; return; }
            if (_progress.CarriedCoins == 0) { CancelPump(); _pumpClock = 0f; return; }
            _pumpClock += seconds;
            if (PumpCycleActive)
            {
                _pumpElapsed = Mathf.Min(GameProgressManager.BagPumpCycleSeconds, _pumpElapsed + seconds);
                // Coins due so far follow the cycle's progress: a 20-coin goal at 55% progress
                // targets 11 in total. The 0.0001 nudge stops float error from losing a coin at
                // exact steps.
                int due = Mathf.FloorToInt(_pumpGoal * PumpCycleProgress + 0.0001f) - _pumpTransferred;
                // The manager returns the amount it actually moved, which may be less than due.
                _pumpTransferred += _progress.PumpCarriedCoins(due);
                // A cycle ends when its time is up or the bag empties, and shows its total in a
                // 1.6 s receipt.
                if (PumpCycleProgress >= 1f || _progress.CarriedCoins == 0)
                {
                    LastPumpDeposited = _pumpTransferred;
                    _receiptLeft = 1.6f;
                    CancelPump();
                }
                return;
            }
            // Overflow starts a cycle as soon as the bag is full, limited by its own cooldown, and
            // leaves the timed pump clock running.
            bool overflow = _progress.OverflowPumpUnlocked && _progress.CarriedCoins >= _progress.CarryCapacity && _overflowCooldown <= 0f;
            if (!overflow && _pumpClock < _progress.BagPumpInterval) return;
            _pumpGoal = Mathf.Min(_progress.CarriedCoins, _progress.BagPumpBatch);
            _pumpElapsed = 0f; _pumpTransferred = 0;
            if (overflow) _overflowCooldown = GameProgressManager.OverflowPumpCooldown; else _pumpClock = 0f;
        }

        void CollectShoes()
        {
            // Carry space is reserved first, and only the amount actually extracted is committed,
            // so the bag never overfills.
            int allowed = _progress.ReserveCarrySpace(_progress.ShoeBatch);
            if (allowed == 0) return;
            int removed = _field != null
                ? _field.ExtractGranular(_shoeTarget.position, _progress.ShoeRadius, allowed, _feedback)
                : _pile.Extract(_shoeTarget.position, _progress.ShoeRadius, allowed, _feedback);
            int committed = _progress.CommitCarryReservation(allowed, removed);
            if (committed <= 0) return;
            _audio?.PlayMagneticShoeCollection();
            if (_flights != null) foreach (var pose in _feedback) _flights.FlyCoin(pose.Position, pose.Rotation, _shoeTarget, ToolId.Hands, 0.25f, soundLocalPitch: false);
        }
        void OnDisable() { _distance = 0f; }
        /// <summary>
        /// The shoe intake object is destroyed with the component, immediately when not in play
        /// mode.
        /// </summary>
        void OnDestroy() { if (_progress != null) _progress.RunRestored -= ResetRun; if (_shoeTarget != null) { if (Application.isPlaying) Destroy(_shoeTarget.gameObject); else DestroyImmediate(_shoeTarget.gameObject); } }

        readonly System.Collections.Generic.List<GranularCoinPose> _feedback = new System.Collections.Generic.List<GranularCoinPose>(16);
    }
}
