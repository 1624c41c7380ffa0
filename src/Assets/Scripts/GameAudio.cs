/*
 * Plays the game's sound effects through a set of shared one-shot AudioSources, plus its own
 * lazily created sources for a suction motor and twelve positional lightning voices. Most cues go
 * through Play, which picks a voice and scales the cue's base volume by the effects setting;
 * Initialize runs lazily from these paths. Volume changes go to the listener, GameMusic and live
 * sources, and are saved to PlayerPrefs in one batch shortly after the last change.
 * Coin-collection sounds are summed and released from LateUpdate at a capped rate.
 */
using System;
using UnityEngine;

namespace GoldDigger
{
    public sealed class GameAudio : MonoBehaviour
    {
        private const string MasterVolumeKey    = "audio.masterVolume";
        private const string MusicVolumeKey     = "audio.musicVolume";
        private const string EffectsVolumeKey   = "audio.effectsVolume";
        private const float  DefaultMasterVolume = 0.7f;
        private const float  DefaultMusicVolume  = 0.18f;
        private const float  DefaultEffectsVolume = 0.8f;

        /// <summary>
        /// These are the shared one-shot voices; if left empty, Initialize uses the child
        /// AudioSources, inactive ones included.
        /// </summary>
        [SerializeField] private AudioSource[] oneShotSources;
        [SerializeField] private AudioClip coinPickedUp;
        [SerializeField] private AudioClip coinBurst;
        [SerializeField] private AudioClip droppingCoinPile;
        [SerializeField] private AudioClip shopBuy;
        [SerializeField] private AudioClip vacuumStart;
        [SerializeField] private AudioClip vacuumActive;
        [SerializeField] private AudioClip vacuumEnd;
        [SerializeField] private AudioClip magnetActive;

        private AudioClip  _proficiencyPoint;
        private AudioClip  _coinFootstep;
        private AudioClip[] _stoneFootsteps;
        private AudioClip[] _magneticShoeClips;
        /// <summary>
        /// Holds the last index played from each clip set, or -1 before the first pick, so the next
        /// pick can avoid an immediate repeat.
        /// </summary>
        private int  _lastStoneFootstep          = -1;
        private int  _lastMagneticShoeClip       = -1;
        private const float LightningVolume = 0.10f;
        /// <summary>
        /// Lightning voices are reused round-robin, and each keeps the world position it must hold
        /// while playing.
        /// </summary>
        private readonly AudioSource[]   _lightningVoices    = new AudioSource[12];
        private readonly Vector3[]       _lightningPositions = new Vector3[12];
        private AudioClip[]              _lightningClips;
        private readonly System.Random   _lightningRandom    = new System.Random();
        private int _nextLightningVoice;
        private int _lastLightningClip = -1;
        private AudioSource _vacuumSource;
        /// <summary>
        /// _vacuumLoopPending means the vacuum start clip is playing and Update should switch to
        /// the looping body once it ends.
        /// </summary>
        private bool _vacuumRunning, _vacuumLoopPending;
        private ToolId _activeSuctionTool = ToolId.Hands;
        /// <summary>
        /// Holds the collections summed since the last collection sound, and the tool whose sound
        /// the batch will use.
        /// </summary>
        private int    _pendingCollectionAmount;
        private ToolId _pendingCollectionTool;
        /// <summary>
        /// Synthesized tool report clips are cached by the ToolId's integer value and destroyed in
        /// OnDestroy.
        /// </summary>
        private readonly AudioClip[] _toolReports = new AudioClip[37];

        /// <summary>
        /// Allows at most one report every 0.10 s of unscaled time across all tools. Hands and
        /// unlisted tools return before the throttle is set, so they never delay another tool's
        /// report.
        /// </summary>
        public void PlayToolAction(ToolId tool)
        {
            if (Time.unscaledTime < _nextToolReport) return;
            float frequency, duration, noise, volume;
            switch (tool)
            {
                case ToolId.Hands:       return;
                case ToolId.TinyMagnet:  frequency = 680f;  duration = 0.09f; noise = 0.12f; volume = 0.16f; break;
                case ToolId.CoinRake:    frequency = 180f;  duration = 0.10f; noise = 0.80f; volume = 0.12f; break;
                case ToolId.CoinRailgun: frequency = 1100f; duration = 0.14f; noise = 0.25f; volume = 0.22f; break;
                case ToolId.CoinShotgun: frequency = 95f;   duration = 0.19f; noise = 0.85f; volume = 0.30f; break;
                case ToolId.TeslaFork:   frequency = 430f;  duration = 0.13f; noise = 0.65f; volume = 0.22f; break;
                case ToolId.PrismRail:   frequency = 920f;  duration = 0.16f; noise = 0.08f; volume = 0.20f; break;
                case ToolId.GravityAnchor:frequency = 260f; duration = 0.22f; noise = 0.18f; volume = 0.24f; break;
                default:                 return;
            }
            _nextToolReport = Time.unscaledTime + 0.10f;
            int key = (int)tool;
            if (_toolReports[key] == null)
            {
                // Each clip is built once per tool at 22050 Hz mono: CoinShotgun's 0.19 s gives
                // CeilToInt(4189.5) = 4190 samples. The noise generator is seeded from the tool
                // value, so a rebuilt clip is identical.
                int samples = Mathf.CeilToInt(22050f * duration);
                float[] data = new float[samples]; var random = new System.Random(key * 137);
                float phase = 0f;
                for (int i = 0; i < samples; i++)
                {
                    float progress = (float)i / samples;
                    // Pitch sweeps down to a quarter of the start frequency, for example from 1100
                    // Hz to 275 Hz for CoinRailgun; accumulating the phase keeps the wave
                    // continuous.
                    phase += 2f * Mathf.PI * Mathf.Lerp(frequency, frequency * 0.25f, progress) / 22050f;
                    // A 32-sample linear attack avoids a click, followed by a cubic decay: halfway
                    // through, the factor is 0.5³ = 0.125.
                    float envelope = Mathf.Min(1f, i / 32f) * Mathf.Pow(1f - progress, 3f);
                    data[i] = envelope * (Mathf.Sin(phase) * (1f - noise) + (((float)random.NextDouble() * 2f - 1f) * noise));
                }
                AudioClip clip = AudioClip.Create(tool + " mechanical report", samples, 1, 22050, false);
                clip.SetData(data, 0); _toolReports[key] = clip;
            }
            Play(_toolReports[key], UnityEngine.Random.Range(0.97f, 1.03f), volume);
        }

        private void OnDestroy()
        {
            // DestroyImmediate is used outside play mode, where Destroy cannot be called.
            foreach (AudioClip clip in _toolReports) if (clip != null) if (Application.isPlaying) Destroy(clip); else DestroyImmediate(clip);
        }

        private void Update()
        {
            // Saves are debounced: each StoreVolume pushes the save time 0.35 s ahead, so a slider
            // drag writes PlayerPrefs to disk only once, after the last change.
            if (_settingsDirty && Time.unscaledTime >= _settingsSaveTime)
            {
                PlayerPrefs.Save();
                _settingsDirty = false;
            }

            // When the vacuum start one-shot ends, the looping active clip takes over on the same
            // source. The flag clears even if vacuumActive is missing, so this runs once per
            // start.
            if (_vacuumRunning && _vacuumLoopPending && !_vacuumSource.isPlaying)
            {
                _vacuumLoopPending = false;
                _vacuumSource.clip = vacuumActive;
                _vacuumSource.loop = true;
                if (vacuumActive != null) _vacuumSource.Play();
            }
        }

        private void LateUpdate()
        {
            // Lightning voices are children of this object, so each playing one is pinned back to
            // its stored world position every frame.
            for (int i = 0; i < _lightningVoices.Length; i++)
                if (_lightningVoices[i] != null && _lightningVoices[i].isPlaying)
                    _lightningVoices[i].transform.position = _lightningPositions[i];

            // At most one collection sound plays per 0.085 s; coins collected in between are
            // played together as one cue.
            if (_pendingCollectionAmount <= 0 || Time.unscaledTime < _nextCollectionSound) return;
            _nextCollectionSound = Time.unscaledTime + 0.085f;
            int amount = _pendingCollectionAmount; ToolId tool = _pendingCollectionTool;
            _pendingCollectionAmount = 0;
            // Shovel batches use the burst clip if it is set; everything else uses the pickup
            // clip.
            AudioClip clip = tool == ToolId.Shovel && coinBurst != null ? coinBurst : coinPickedUp;
            // Pitch rises with batch size on a log scale: 1 coin adds nothing, while 100 coins add
            // 2 × 0.035 = 0.07. Vacuum batches play quieter.
            Play(clip,
                 UnityEngine.Random.Range(0.92f, 1.12f) + Mathf.Log10(Mathf.Max(1, amount)) * 0.035f,
                 tool == ToolId.Vacuum ? 0.30f : 0.52f);
        }

        private void OnDisable()
        {
            // Flushes a pending debounced save, since Update does not run while the component is
            // disabled.
            if (_settingsDirty)
            {
                PlayerPrefs.Save();
                _settingsDirty = false;
            }

            // Resets the suction state so the next SetSuctionRunning call starts cleanly; any
            // collection batch not yet played is dropped.
            _vacuumRunning     = false;
            _vacuumLoopPending = false;
            _activeSuctionTool = ToolId.Hands;
            _pendingCollectionAmount = 0;
            if (_vacuumSource != null) _vacuumSource.Stop();
            foreach (AudioSource source in _lightningVoices) if (source != null) source.Stop();
        }

        public float MasterVolume  => _masterVolume;
        public float MusicVolume   => _musicVolume;
        public float EffectsVolume => _effectsVolume;

        public void Configure(AudioSource[] sources, AudioClip pickedUp, AudioClip burst,
                              AudioClip pileDrop, AudioClip buy)
        {
            oneShotSources   = sources;
            coinPickedUp      = pickedUp;
            coinBurst         = burst;
            droppingCoinPile  = pileDrop;
            shopBuy           = buy;
        }

        public void Initialize()
        {
            // Initialize is idempotent, and Play calls it itself. Stored volumes are clamped to
            // 0..1, and the defaults are used when a key is absent.
            if (_initialized) return;
            _initialized = true;

            if (oneShotSources == null || oneShotSources.Length == 0)
                oneShotSources = GetComponentsInChildren<AudioSource>(true);
            // Stores the base volume of each voice's last cue, which SetEffectsVolume rescales for
            // sounds that are still playing.
            _voiceVolumes = new float[oneShotSources != null ? oneShotSources.Length : 0];

            _masterVolume  = Mathf.Clamp01(PlayerPrefs.GetFloat(MasterVolumeKey,  DefaultMasterVolume));
            _musicVolume   = Mathf.Clamp01(PlayerPrefs.GetFloat(MusicVolumeKey,   DefaultMusicVolume));
            _effectsVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(EffectsVolumeKey, DefaultEffectsVolume));

            if (magnetActive == null) magnetActive = Resources.Load<AudioClip>("Sounds/Magnet");
            _proficiencyPoint = Resources.Load<AudioClip>("Sounds/NewSounds/Notification_2");
            _lightningClips = Resources.LoadAll<AudioClip>("Sounds/Lightning");
            LoadFootsteps();
            _magneticShoeClips = new[]
            {
                Resources.Load<AudioClip>("Sounds/MagneticShoes1"),
                Resources.Load<AudioClip>("Sounds/MagneticShoes2"),
                Resources.Load<AudioClip>("Sounds/MagneticShoes3"),
                Resources.Load<AudioClip>("Sounds/MagneticShoes4"),
            };
            ApplyVolumes();
        }

        public void SetMasterVolume(float volume)
        {
            _masterVolume = Mathf.Clamp01(volume);
            // The listener volume scales all audio, music included.
            AudioListener.volume = _masterVolume;
            StoreVolume(MasterVolumeKey, _masterVolume);
        }

        public void SetMusicVolume(float volume)
        {
            _musicVolume = Mathf.Clamp01(volume);
            GameMusic.SetVolume(_musicVolume);
            StoreVolume(MusicVolumeKey, _musicVolume);
        }

        public void SetEffectsVolume(float volume)
        {
            _effectsVolume = Mathf.Clamp01(volume);
            // Rescales every live source: one-shot voices by their stored base volume, the suction
            // motor at 0.50 and lightning voices at 0.10, each multiplied by the new setting.
            if (oneShotSources != null && _voiceVolumes != null)
                for (int i = 0; i < oneShotSources.Length; i++)
                    if (oneShotSources[i] != null)
                        oneShotSources[i].volume = _voiceVolumes[i] * _effectsVolume;
            if (_vacuumSource != null) _vacuumSource.volume = 0.50f * _effectsVolume;
            foreach (AudioSource source in _lightningVoices)
                if (source != null) source.volume = LightningVolume * _effectsVolume;
            StoreVolume(EffectsVolumeKey, _effectsVolume);
        }

        public void ResetVolumeSettings()
        {
            SetMasterVolume(DefaultMasterVolume);
            SetMusicVolume(DefaultMusicVolume);
            SetEffectsVolume(DefaultEffectsVolume);
        }

        public void PlayCollection(int amount, ToolId tool)
        {
            if (amount <= 0) return;
            _pendingCollectionAmount += amount;
            // This method only accumulates; LateUpdate plays the sound. The batch keeps its first
            // tool unless a Shovel collection arrives: Vacuum 3 then Shovel 2 gives one Shovel cue
            // for 5 coins, while Vacuum 3 then Hands 2 stays Vacuum.
            if (_pendingCollectionAmount == amount || tool == ToolId.Shovel) _pendingCollectionTool = tool;
        }

        public void PlayPileImpact(float speed)
        {
            // Speeds from 2 to 12 map the burst pitch from 0.82 to 1.05, so a speed of 7 gives
            // 0.935; speeds outside that range clamp to the ends. DefaultMasterVolume serves only
            // as the cue's base level here, and Play still applies the effects setting.
            Play(coinBurst, Mathf.Lerp(0.82f, 1.05f, Mathf.InverseLerp(2f, 12f, speed)), DefaultMasterVolume);
            Play(droppingCoinPile, UnityEngine.Random.Range(0.9f, 1.05f), 0.42f);
        }

        public void PlayLandingImpact(float speed)
        {
            // Heavier landings play lower and louder: a speed of 15 or more gives pitch 0.9 at
            // volume 0.48, and a speed of 4 or less gives pitch 1.08 at volume 0.20.
            float heaviness = Mathf.InverseLerp(4f, 15f, speed);
            Play(droppingCoinPile, Mathf.Lerp(1.08f, 0.9f, heaviness), Mathf.Lerp(0.20f, 0.48f, heaviness));
        }

        public void PlayShopBuy() => Play(shopBuy, 1f, DefaultMasterVolume);

        public void PlayProficiencyPoint() => Play(_proficiencyPoint, 1f, DefaultEffectsVolume);

        public void PlayDeposit(float presentationSpeed = 1f)
        {
            // A presentationSpeed of 1 to 3.25 maps to 0..1; at 3.25 the random pitch is
            // multiplied by 1.18 and the volume drops to 0.12.
            float acceleration = Mathf.InverseLerp(1f, 3.25f, Mathf.Clamp(presentationSpeed, 1f, 3.25f));
            float pitch = Mathf.Lerp(1f, 1.18f, acceleration);
            float volume = Mathf.Lerp(0.18f, 0.12f, acceleration);
            Play(coinPickedUp, UnityEngine.Random.Range(0.75f, 0.85f) * pitch, volume);
        }

        public void PlayMagneticShoeCollection()
        {
            Initialize();
            int clip = UnityEngine.Random.Range(0, _magneticShoeClips.Length);
            // A repeat of the last clip is shifted by 1 to Length-1 places modulo Length, which
            // always lands on a different clip when there are several.
            if (clip == _lastMagneticShoeClip)
                clip = (clip + UnityEngine.Random.Range(1, _magneticShoeClips.Length)) % _magneticShoeClips.Length;
            _lastMagneticShoeClip = clip;
            Play(_magneticShoeClips[clip], 1f, 0.45f * 0.5f);
        }

        public void PlayLightningBounce(Vector3 position)
        {
            Initialize();
            // Returns early while the component is disabled, so no voice is created then.
            if (!isActiveAndEnabled || _lightningClips == null || _lightningClips.Length == 0) return;
            int eligible = _lightningClips.Length;
            // Avoids a repeat without retries by drawing from one fewer clip and stepping over the
            // last index. With 5 clips and last = 2, Next(4) gives 0..3, and 2 and 3 become 3 and
            // 4.
            int clip = _lightningRandom.Next(eligible > 1 && _lastLightningClip >= 0 ? eligible - 1 : eligible);
            if (eligible > 1 && _lastLightningClip >= 0 && clip >= _lastLightningClip) ++clip;
            _lastLightningClip = clip;
            int voice = _nextLightningVoice;
            // Voices are taken in strict round-robin, so a thirteenth rapid bounce stops and
            // reuses the oldest voice even if it is still playing.
            _nextLightningVoice = (voice + 1) % _lightningVoices.Length;
            AudioSource source = _lightningVoices[voice];
            if (source == null)
            {
                GameObject child = new GameObject("Lightning bounce audio");
                child.transform.SetParent(transform, false);
                source = _lightningVoices[voice] = child.AddComponent<AudioSource>();
                source.playOnAwake = false; source.loop = false; source.spatialBlend = 1f;
                source.dopplerLevel = 0f; source.rolloffMode = AudioRolloffMode.Logarithmic;
                source.minDistance = 1.5f; source.maxDistance = 18f; source.priority = 170;
            }
            source.Stop();
            _lightningPositions[voice] = position;
            source.transform.position = position;
            source.clip = _lightningClips[clip];
            source.pitch = 0.97f + (float)_lightningRandom.NextDouble() * 0.06f;
            source.volume = LightningVolume * _effectsVolume;
            source.Play();
        }

        public void PlayFootstep(bool onCoinPile, bool landing = false)
        {
            Initialize();
            AudioClip clip;
            float pitch, volume;

            if (onCoinPile)
            {
                clip   = _coinFootstep;
                pitch  = UnityEngine.Random.Range(0.94f, 1.07f);
                volume = landing ? 0.92f : 0.68f;
            }
            else
            {
                // Stone steps are skipped if no clips were loaded, and a repeat is shifted to
                // another clip in the same way as for magnetic shoes.
                if (_stoneFootsteps == null || _stoneFootsteps.Length == 0) return;
                int selected = UnityEngine.Random.Range(0, _stoneFootsteps.Length);
                if (_stoneFootsteps.Length > 1 && selected == _lastStoneFootstep)
                    selected = (selected + UnityEngine.Random.Range(1, _stoneFootsteps.Length))
                               % _stoneFootsteps.Length;
                _lastStoneFootstep = selected;
                clip   = _stoneFootsteps[selected];
                pitch  = UnityEngine.Random.Range(0.92f, 1.08f);
                volume = landing ? 0.76f : 0.56f;
            }

            Play(clip, pitch, volume);
        }

        private void Play(AudioClip clip, float pitch, float volume)
        {
            Initialize();
            if (clip == null || oneShotSources == null || oneShotSources.Length == 0) return;
            // Every cue owns a voice. If it is not already free, the cue that
            // has played longest without interruption yields to the new event.
            int selected = -1;
            // The first pass takes the first idle voice, searching from _nextSource so that cues
            // rotate through the voices.
            for (int i = 0; i < oneShotSources.Length; i++)
            {
                int c = (_nextSource + i) % oneShotSources.Length;
                if (oneShotSources[c] != null && !oneShotSources[c].isPlaying) { selected = c; break; }
            }
            // If every voice is busy, the first non-null voice from _nextSource is taken and
            // stopped, which cuts its cue short.
            if (selected < 0)
                for (int i = 0; i < oneShotSources.Length; i++)
                {
                    int c = (_nextSource + i) % oneShotSources.Length;
                    if (oneShotSources[c] != null) { selected = c; break; }
                }
            if (selected < 0) return;
            // The chosen voice becomes the last candidate in the next search: with 4 voices,
            // choosing voice 1 starts the next search at 2.
            _nextSource = (selected + 1) % oneShotSources.Length;
            AudioSource source = oneShotSources[selected];
            source.Stop();
            source.pitch  = pitch;
            _voiceVolumes[selected] = volume;
            source.volume = volume * _effectsVolume;
            source.PlayOneShot(clip);
        }

        private void LoadFootsteps()
        {
            _coinFootstep     = Resources.Load<AudioClip>("Sounds/FootStepCoins");
            _stoneFootsteps   = new[]
            {
                Resources.Load<AudioClip>("Sounds/FootstepStone1"),
                Resources.Load<AudioClip>("Sounds/FootstepStone2"),
                Resources.Load<AudioClip>("Sounds/FootstepStone3"),
            };
        }

        private void ApplyVolumes()
        {
            AudioListener.volume = _masterVolume;
            if (_vacuumSource != null) _vacuumSource.volume = 0.50f * _effectsVolume;
            GameMusic.SetVolume(_musicVolume);
        }

        private void StoreVolume(string key, float value)
        {
            PlayerPrefs.SetFloat(key, value);
            _settingsDirty = true;
            _settingsSaveTime = Time.unscaledTime + 0.35f;
        }

        public void ConfigureVacuum(AudioClip start, AudioClip active, AudioClip end)
        { vacuumStart = start; vacuumActive = active; vacuumEnd = end; }

        public void SetVacuumRunning(bool running) => SetSuctionRunning(ToolId.Vacuum, running);

        /// <summary>
        /// Vacuum-like tools share one start/loop/end motor sound on a 2D source, while Magnet
        /// loops its own clip. wasMagnet is read before the state changes because the stop clip
        /// depends on it.
        /// </summary>
        public void SetSuctionRunning(ToolId tool, bool running)
        {
            bool wasMagnet = _activeSuctionTool == ToolId.Magnet;
            // A short vacuum start one-shot must not prevent an unrelated
            // magnet deactivation fade from being heard.
            bool sameSuctionSound = _activeSuctionTool == tool || (_activeSuctionTool != ToolId.Magnet && tool != ToolId.Magnet);
            // Ignores repeated calls, such as stopping while already stopped or starting while the
            // same sound family is running. Switching between Magnet and another tool while
            // running falls through and restarts the source with the other clip.
            if (_vacuumRunning == running && (!running || sameSuctionSound)) return;
            _vacuumRunning = running;
            if (_vacuumSource == null)
            {
                GameObject child = new GameObject("Vacuum Motor Audio"); child.transform.SetParent(transform, false);
                _vacuumSource = child.AddComponent<AudioSource>();
                _vacuumSource.playOnAwake = false; _vacuumSource.spatialBlend = 0f; _vacuumSource.volume = 0.50f * _effectsVolume;
            }
            _vacuumSource.Stop(); _vacuumSource.loop = false;
            bool isMagnet = tool == ToolId.Magnet;
            // A steady short start cue becomes an unbroken body for either tool.
            _activeSuctionTool = running ? tool : ToolId.Hands;
            // Only vacuum-like starts wait for Update to switch to the loop; Magnet loops at once.
            // Stopping after Magnet plays nothing, while stopping another tool plays vacuumEnd
            // once.
            _vacuumLoopPending = running && !isMagnet;
            _vacuumSource.clip = running
                ? (isMagnet ? magnetActive : vacuumStart)
                : (wasMagnet ? null : vacuumEnd);
            _vacuumSource.loop = running && isMagnet;
            if (_vacuumSource.clip != null) _vacuumSource.Play();
        }

        /// <summary>
        /// Maps power 0..1 to pitch 0.86..1.08, so 0.5 gives 0.97. It also bends the magnet loop,
        /// and does nothing before the source exists.
        /// </summary>
        public void SetVacuumPower(float power)
        { if (_vacuumSource != null) _vacuumSource.pitch = Mathf.Lerp(0.86f, 1.08f, Mathf.Clamp01(power)); }

        private float _masterVolume;
        private float _musicVolume;
        private float _effectsVolume;
        private bool _initialized;
        private bool _settingsDirty;
        private float _settingsSaveTime;
        private int _nextSource;
        private float _nextCollectionSound;
        private float[] _voiceVolumes;
        private float _nextToolReport;
    }
}
