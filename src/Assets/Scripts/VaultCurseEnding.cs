/*
 * Plays a timed ending cutscene once the run is complete: it takes over the camera, disables
 * player-control behaviours and the renderers under the camera, and advances an Elapsed clock that
 * drives three phases. Up to CounterHoldSeconds the camera holds the pose captured in Begin. Until
 * RefillStartsAt, a procedurally built sigil and light grow around the podium coin while the
 * camera closes in on it. After that, a refill pile made from the source pile fills by
 * RefillFraction while the camera pulls back; at Duration the stored continuation runs, or the
 * game saves and shows results, and ReleaseView undoes the takeover.
 */
using UnityEngine;

namespace GoldDigger
{
    public sealed class VaultCurseEnding : MonoBehaviour
    {
        /// <summary>
        /// Timeline in seconds of Elapsed: hold until 1, curse build from 1 to 3.2, refill growth
        /// from 3.2 to 7.2, and the end at 8.8.
        /// </summary>
        public const float CounterHoldSeconds = 1f;
        public const float RefillStartsAt = 3.2f;
        public const float RefillEndsAt = 7.2f;
        public const float Duration = 8.8f;

        GameProgressManager _progress;
        GranularCoinPile _source;
        GranularCoinPile _refill;
        FinalCoinSequence _podium;
        GoldDiggerHUD _hud;
        SaveManager _saves;
        GameAudio _audio;
        Camera _view;
        Transform _player;
        Vector3 _deliveryPosition;
        Vector3 _originalLocalPosition;
        Vector3 _origin;
        Quaternion _deliveryRotation;
        Quaternion _originalLocalRotation;
        float _originalFov;
        /// <summary>
        /// Reference height above the pile origin for the refill shot, never below 4.
        /// </summary>
        float _height;
        /// <summary>
        /// Kept true from Begin until ReleaseView, so a Replay keeps the first captured pose
        /// instead of capturing the cutscene's own camera pose.
        /// </summary>
        bool _captured;
        bool _soundStarted;
        /// <summary>
        /// Last seen pause state, so the audio sources are paused or unpaused only when that state
        /// changes.
        /// </summary>
        bool _externallyPaused;
        Transform _sigil;
        Light _glow;
        Material _magic;
        AudioSource _voice;
        AudioClip _curseSound;
        AudioSource _refillClicks;
        AudioClip _coinClick;
        float _nextCoinClick;
        System.Action _afterRefill;
        /// <summary>
        /// Records only what Begin turned off, so ReleaseView re-enables those and leaves alone
        /// anything that was already disabled.
        /// </summary>
        readonly System.Collections.Generic.List<Behaviour> _disabled = new System.Collections.Generic.List<Behaviour>();
        readonly System.Collections.Generic.List<Renderer> _hidden = new System.Collections.Generic.List<Renderer>();

        public bool IsPlaying { get; private set; }
        public bool OwnsView { get; private set; }
        public float Elapsed { get; private set; }
        /// <summary>
        /// Smoothed 0..1 progress over the refill window: 0 before 3.2 and 1 from 7.2 on. For
        /// example, Elapsed 4.2 gives InverseLerp 0.25, and SmoothStep turns that into about 0.156.
        /// </summary>
        public float RefillFraction
        {
            get { return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(RefillStartsAt, RefillEndsAt, Elapsed)); }
        }
        public GranularCoinPile RefillPile { get { return _refill; } }

        /// <summary>
        /// Must run before any playback: it stores the collaborators and subscribes to completion
        /// and restore events. The height is the model's initial surface height times the world Y
        /// scale, for example 3 × 2 = 6, with a floor of 4. If the run is already complete, results
        /// show at once.
        /// </summary>
        public void Initialize(GameProgressManager progress, GranularCoinPile source, FinalCoinSequence podium,
            Camera view, Transform player, GoldDiggerHUD hud, SaveManager saves, GameAudio audio)
        {
            _progress = progress;
            _source = source;
            _podium = podium;
            _view = view;
            _player = player;
            _hud = hud;
            _saves = saves;
            _audio = audio;
            _origin = source.transform.position;
            _height = Mathf.Max(4f, source.Model.InitialSurfaceHeight * source.transform.lossyScale.y);
            hud?.SetEnding(this);
            _progress.GameCompleted += OnCompleted;
            _progress.RunRestored += OnRunRestored;
            if (_progress.IsComplete) ResumeCompletedRun();
        }

        /// <summary>
        /// Completion alone only saves and shows results; the cutscene starts only through Begin,
        /// Replay or BeginContinuation.
        /// </summary>
        void OnCompleted() { _saves?.Save(); _hud?.ShowCompletionResults(); }

        /// <summary>
        /// A restored run drops any playback and camera takeover. It deactivates the refill before
        /// disposing of it, because Destroy is deferred in play mode, and nulls the field so
        /// EnsureRefill builds a fresh one next time.
        /// </summary>
        void OnRunRestored()
        {
            ReleaseView();
            _hud?.BeginEndingPresentation();
            if (_refill != null)
            {
                _refill.gameObject.SetActive(false);
                _refill.Shutdown();
                DisposeObject(_refill.gameObject);
                _refill = null;
            }
            if (_progress.IsComplete) ResumeCompletedRun();
        }

        void ResumeCompletedRun()
        {
            _hud?.ShowCompletionResults();
        }

        /// <summary>
        /// Succeeds only with a callback and a save manager that accepts continuing the completed
        /// run; the callback then replaces the save-and-results step at the end of Tick.
        /// </summary>
        public bool BeginContinuation(System.Action afterRefill)
        {
            if (_progress == null || !_progress.IsComplete || IsPlaying || _view == null || afterRefill == null)
                return false;
            if (_saves == null || !_saves.ContinueCompletedRun()) return false;

            _afterRefill = afterRefill;
            return Begin();
        }

        /// <summary>
        /// Returns false unless the run is complete, nothing is playing and a camera exists. The
        /// world pose feeds the hold phase, and the local pose is what ReleaseView restores.
        /// </summary>
        public bool Begin()
        {
            if (_progress == null || !_progress.IsComplete || IsPlaying || _view == null) return false;
            if (!_captured)
            {
                _deliveryPosition = _view.transform.position;
                _deliveryRotation = _view.transform.rotation;
                _originalLocalPosition = _view.transform.localPosition;
                _originalLocalRotation = _view.transform.localRotation;
                _originalFov = _view.fieldOfView;
                _captured = true;
            }
            OwnsView = true;
            IsPlaying = true;
            Elapsed = 0f;
            _soundStarted = false;
            _hud?.BeginEndingPresentation();
            if (_player != null)
            {
                MonoBehaviour[] behaviours = _player.GetComponentsInChildren<MonoBehaviour>();
                for (int i = 0; i < behaviours.Length; i++)
                {
                    // Only enabled instances of the three player types are switched off and
                    // recorded.
                    if (!behaviours[i].enabled || !(behaviours[i] is FirstPersonController || behaviours[i] is ToolController ||
                        behaviours[i] is PlayerInteraction)) continue;
                    behaviours[i].enabled = false;
                    _disabled.Add(behaviours[i]);
                }
            }
            Renderer[] renderers = _view.GetComponentsInChildren<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                if (!renderers[i].enabled) continue;
                renderers[i].enabled = false;
                _hidden.Add(renderers[i]);
            }
            _audio?.SetVacuumRunning(false);
            // Saves at the start; ApplyShot at Elapsed 0 then snaps the camera to the captured
            // pose on this same frame.
            _saves?.Save();
            ApplyShot();
            return true;
        }

        /// <summary>
        /// Hides the refill and sigil left from the last playback; Begin and ApplyShot reuse and
        /// re-activate them when their phases come back.
        /// </summary>
        public void Replay()
        {
            if (IsPlaying || !_progress.IsComplete) return;
            if (_refill != null) _refill.gameObject.SetActive(false);
            if (_sigil != null) _sigil.gameObject.SetActive(false);
            Begin();
        }

        void LateUpdate()
        {
            if (!IsPlaying) return;
            // Playback freezes while the app is unfocused or the Steam overlay is open.
            bool paused = !Application.isFocused || SteamService.Instance != null && SteamService.Instance.OverlayOpen;
            if (_externallyPaused != paused)
            {
                _externallyPaused = paused;
                if (_voice != null)
                {
                    if (paused) _voice.Pause();
                    else _voice.UnPause();
                }
                if (_refillClicks != null)
                {
                    if (paused) _refillClicks.Pause();
                    else _refillClicks.UnPause();
                }
            }
            // Unscaled time keeps the cutscene independent of Time.timeScale, and the 0.1 s cap
            // stops a long hitch from skipping a phase.
            if (!paused) Tick(Mathf.Min(Time.unscaledDeltaTime, 0.1f));
        }

        /// <summary>
        /// Public stepping entry; Elapsed is clamped at Duration, so the last frame renders exactly
        /// at the end pose before finishing.
        /// </summary>
        public void Tick(float seconds)
        {
            if (!IsPlaying || seconds <= 0f) return;
            Elapsed = Mathf.Min(Duration, Elapsed + seconds);
            ApplyShot();
            UpdateRefillClicks();
            if (Elapsed < Duration) return;
            IsPlaying = false;
            if (_sigil != null) _sigil.gameObject.SetActive(false);
            // Resets the podium's curse display to 0 once the sequence is done.
            _podium.ShowCurse(0f);
            _voice?.Stop();
            _progress.MarkEndingCurseSeen();
            // Cleared before the call, so the continuation runs only once even if it starts
            // another playback.
            System.Action continuation = _afterRefill;
            _afterRefill = null;
            if (continuation != null) continuation();
            else
            {
                _saves?.Save();
                _hud?.ShowCompletionResults();
            }
        }

        /// <summary>
        /// Stops the clicks outside the refill window and resets the schedule, so the next window
        /// clicks at once.
        /// </summary>
        void UpdateRefillClicks()
        {
            if (Elapsed < RefillStartsAt || Elapsed >= RefillEndsAt)
            {
                _refillClicks?.Stop();
                _nextCoinClick = 0f;
                return;
            }
            // In edit mode no audio components are created.
            if (!Application.isPlaying) return;
            if (_refillClicks == null)
            {
                _refillClicks = gameObject.AddComponent<AudioSource>();
                _refillClicks.playOnAwake = false;
                _refillClicks.spatialBlend = 0f;
                _coinClick = Resources.Load<AudioClip>("Sounds/CoinPickedUp");
            }
            // Volume is a quarter of master × effects, or 0.125 without a GameAudio.
            _refillClicks.volume = (_audio != null ? _audio.MasterVolume * _audio.EffectsVolume : .5f) * .25f;
            if (Elapsed < _nextCoinClick || _coinClick == null) return;
            // At most one click per 0.085 s of Elapsed, which is about 47 clicks over the 4 s
            // window, each with a random pitch.
            _nextCoinClick = Elapsed + .085f;
            _refillClicks.pitch = Random.Range(.92f, 1.12f);
            _refillClicks.PlayOneShot(_coinClick);
        }

        /// <summary>
        /// Sets the camera, sigil, light and refill from Elapsed alone, so any Elapsed value yields
        /// the same frame.
        /// </summary>
        void ApplyShot()
        {
            if (Elapsed <= CounterHoldSeconds)
            {
                _view.transform.SetPositionAndRotation(_deliveryPosition, _deliveryRotation);
                _view.fieldOfView = _originalFov;
                return;
            }
            EnsureCurse();
            _sigil.gameObject.SetActive(true);
            // Curse progress runs 0..1 from 1 s to 3.2 s. At Elapsed 2.1, curse is 0.5, the podium
            // shows 0.6 because of the ×1.2 (full from curse 0.833), and the sigil scale is 0.625.
            float curse = Mathf.InverseLerp(CounterHoldSeconds, RefillStartsAt, Elapsed);
            _podium.ShowCurse(Mathf.Clamp01(curse * 1.2f));
            _sigil.localScale = Vector3.one * Mathf.Lerp(.2f, 1.05f, curse);
            _sigil.rotation = Quaternion.Euler(0f, Elapsed * 55f, 0f);
            // Glow rises from 3 to 13 with a ±15% flicker at 9 rad/s.
            _glow.intensity = (3f + curse * 10f) * (1f + Mathf.Sin(Elapsed * 9f) * .15f);
            if (Elapsed < RefillStartsAt)
            {
                Vector3 target = _podium.CoinDisplayPosition;
                // World-axis offset from the coin, moving from (2.2, 1, -3.6) to (1.4, 0.5, -2.7)
                // as the curse builds.
                _view.transform.position = target + Vector3.Lerp(new Vector3(2.2f, 1f, -3.6f), new Vector3(1.4f, .5f, -2.7f), curse);
                _view.transform.LookAt(target);
                _view.fieldOfView = 52f;
                return;
            }
            EnsureRefill();
            _refill.gameObject.SetActive(true);
            _refill.SetEndingFill(RefillFraction, Elapsed - RefillStartsAt);
            // The pullback spans 3.2–8.8 s, so the camera keeps moving after the refill has
            // finished.
            float pullback = Mathf.InverseLerp(RefillStartsAt, Duration, Elapsed);
            // X eases from 4.5 to 3.2 (the RefillStartsAt value) and Z from -4.5 to -3.2, at 2.3
            // above the reference height.
            _view.transform.position = _origin + new Vector3(Mathf.Lerp(4.5f, RefillStartsAt, pullback), _height + 2.3f,
                Mathf.Lerp(-4.5f, -3.2f, pullback));
            // The aim rises from 40% of the height to 1 below it as the fill grows, 3 units ahead
            // in Z.
            _view.transform.LookAt(_origin + new Vector3(0f, Mathf.Lerp(_height * .4f, _height - 1f, RefillFraction), 3f));
            _view.fieldOfView = 68f;
        }

        /// <summary>
        /// Created lazily under this object and reused until OnRunRestored disposes of it.
        /// </summary>
        void EnsureRefill()
        {
            if (_refill != null) return;
            _refill = _source.CreateEndingRefill(transform);
        }

        /// <summary>
        /// Builds the sigil only once, at the podium coin position of that moment. The sound starts
        /// once per playback, because Begin resets _soundStarted, and the generated clip is cached.
        /// </summary>
        void EnsureCurse()
        {
            if (_sigil == null)
            {
                GameObject go = new GameObject("Awakening curse sigil");
                go.transform.SetParent(transform, false);
                _sigil = go.transform;
                _sigil.position = _podium.CoinDisplayPosition;
                Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
                _magic = new Material(shader) { name = "Curse jade glow" };
                _magic.SetColor("_BaseColor", new Color(.2f, 2.4f, 1.25f));
                for (int ring = 0; ring < 3; ring++)
                {
                    // 65 points over 64 segments; the last point repeats the first to close the
                    // ring. The three rings have radii 0.6, 0.9 and 1.2, and the Y values are
                    // scaled too, giving -0.18, -0.018 and 0.312.
                    Vector3[] points = new Vector3[65];
                    for (int i = 0; i < points.Length; i++)
                    {
                        float a = i * Mathf.PI * 2f / 64f;
                        points[i] = new Vector3(Mathf.Cos(a), ring * .28f - .3f, Mathf.Sin(a)) * (.6f + ring * .3f);
                    }
                    Line("Orbiting curse ring", points, .025f);
                }
                // Twelve runes at 30° steps on radius 1.05: each is a closed diamond in the
                // vertical tangent plane plus a spark line curving up and inward.
                for (int i = 0; i < 12; i++)
                {
                    float angle = i * Mathf.PI / 6f;
                    Vector3 a = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 1.05f;
                    Vector3 t = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * .12f;
                    Line("Curse rune", new[] { a + Vector3.up * .22f, a + t, a - Vector3.up * .22f, a - t, a + Vector3.up * .22f }, .02f);
                    Line("Rising curse spark", new[] { a * .55f + Vector3.down * .45f, a + Vector3.up * .3f, a * .65f + Vector3.up * 1.1f }, .012f);
                }
                // The light sits on the sigil object, so it follows the sigil's position.
                _glow = go.AddComponent<Light>();
                _glow.color = new Color(.1f, 1f, .55f);
                _glow.range = 14f;
                _glow.shadows = LightShadows.None;
            }
            if (!_soundStarted && Application.isPlaying)
            {
                _soundStarted = true;
                if (_voice == null)
                {
                    _voice = gameObject.AddComponent<AudioSource>();
                    _voice.playOnAwake = false;
                    _voice.spatialBlend = 0f;
                }
                if (_curseSound == null) _curseSound = CreateCurseSound();
                _voice.clip = _curseSound;
                _voice.volume = _audio != null ? _audio.MasterVolume * _audio.EffectsVolume * .55f : .25f;
                _voice.Play();
            }
        }

        /// <summary>
        /// Lines use local space under the sigil, so the scale and spin set in ApplyShot carry
        /// them. All of them share the one generated material.
        /// </summary>
        void Line(string label, Vector3[] points, float width)
        {
            GameObject go = new GameObject(label);
            go.transform.SetParent(_sigil, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.sharedMaterial = _magic;
            line.widthMultiplier = width;
            line.positionCount = points.Length;
            line.SetPositions(points);
            line.numCapVertices = 3;
        }

        /// <summary>
        /// Builds a 7.8 s mono clip at 22050 Hz (171990 samples). The base frequency climbs from 47
        /// to 101 Hz between 2.2 s and 6.2 s. Accumulating the phase per sample keeps the wave
        /// continuous while the frequency changes.
        /// </summary>
        static AudioClip CreateCurseSound()
        {
            int sampleRate = 22050;
            int n = Mathf.CeilToInt(sampleRate * 7.8f);
            float[] data = new float[n];
            double phase = 0.0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)sampleRate;
                float rise = Mathf.Clamp01((t - 2.2f) / 4f);
                phase += 2.0 * System.Math.PI * (47f + rise * 54f) / sampleRate;
                // Fades in over the first 0.5 s and out over the last ≈0.71 s.
                float envelope = Mathf.Min(1f, t * 2f) * Mathf.Clamp01((7.8f - t) * 1.4f);
                // Three partials at 1, 1.013 and 2.91 times the base. Their amplitudes plus the
                // 0.08 tremolo sum to 0.85, so samples stay inside ±1.
                float grit = (float)(System.Math.Sin(phase) * .42 + System.Math.Sin(phase * 1.013) * .23 + System.Math.Sin(phase * 2.91) * .12);
                float tremolo = Mathf.Sin(t * (900f + rise * 1400f)) * Mathf.Sin(t * 17f) * .08f;
                data[i] = (grit + tremolo) * envelope;
            }
            AudioClip clip = AudioClip.Create("Vault curse — rising rumble", n, 1, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Draws letterbox bars of 8.5% of the screen height, top and bottom, after the hold phase.
        /// The identity matrix makes the bars cover the full screen whatever GUI scaling is active,
        /// and the old matrix and colour are restored afterwards.
        /// </summary>
        void OnGUI()
        {
            if (!IsPlaying || Elapsed <= CounterHoldSeconds) return;
            Color old = GUI.color;
            Matrix4x4 oldMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.identity;
            GUI.color = Color.black;
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height * .085f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(0f, Screen.height * .915f, Screen.width, Screen.height * .085f), Texture2D.whiteTexture);
            GUI.color = old;
            GUI.matrix = oldMatrix;
        }

        /// <summary>
        /// Restores the local pose, which stays correct if the camera's parent moved, and
        /// re-enables only what Begin recorded. Clearing _captured makes the next Begin capture a
        /// fresh pose.
        /// </summary>
        void ReleaseView()
        {
            _afterRefill = null;
            IsPlaying = OwnsView = false;
            if (_captured && _view != null)
            {
                _view.transform.localPosition = _originalLocalPosition;
                _view.transform.localRotation = _originalLocalRotation;
                _view.fieldOfView = _originalFov;
            }
            foreach (Behaviour behaviour in _disabled) if (behaviour != null) behaviour.enabled = true;
            foreach (Renderer renderer in _hidden) if (renderer != null) renderer.enabled = true;
            _disabled.Clear(); _hidden.Clear();
            _captured = false;
            if (_sigil != null) _sigil.gameObject.SetActive(false);
            _voice?.Stop();
            _refillClicks?.Stop();
            _nextCoinClick = 0f;
        }

        /// <summary>
        /// Destroy is for play mode; in edit mode DestroyImmediate is used instead.
        /// </summary>
        static void DisposeObject(Object value)
        {
            if (Application.isPlaying) Destroy(value); else DestroyImmediate(value);
        }

        /// <summary>
        /// Unsubscribes, undoes any takeover, and frees the generated material and clip, which no
        /// scene object owns.
        /// </summary>
        void OnDestroy()
        {
            if (_progress != null)
            {
                _progress.GameCompleted -= OnCompleted;
                _progress.RunRestored -= OnRunRestored;
            }
            ReleaseView();
            if (_magic != null) DisposeObject(_magic);
            if (_curseSound != null) DisposeObject(_curseSound);
        }
    }
}
