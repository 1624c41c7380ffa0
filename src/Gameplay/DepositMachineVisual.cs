/*
 * Animates the deposit station: a seven-digit counter showing the total banked, a lamp that pulses
 * while depositing or during a gold rush, a looping clip sampled by hand onto the model, and up to
 * six coin copies travelling a five-point path. Bind subscribes the counter to progress changes
 * and coin spawning to the machine's CoinsTransferred event. AdvancePresentation then moves the
 * clip phase, the lamp and the coins, all scaled by the machine's presentation speed. Configure
 * supplies the model, segments, materials and path points.
 */
using UnityEngine;

namespace GoldDigger
{
    /// <summary>
    /// Deposit presentation: seven-digit total counter, activity lamp, looping machine animation and a
    /// small pool of coins travelling through the machine in lanes 0.25 m apart.
    /// </summary>
    public sealed class DepositMachineVisual : MonoBehaviour
    {
        public const float CoinLaneSpacing = 0.25f;
        /// <summary>
        /// Base gap between spawned coins; it is divided by presentation speed when spawns are
        /// throttled.
        /// </summary>
        [SerializeField][Min(0.1f)] float coinInterval = 0.2f;
        /// <summary>
        /// Base time for the full path; coin age advances at presentation speed.
        /// </summary>
        [SerializeField][Min(0.2f)] float coinDuration = 1.1f;
        [SerializeField] DepositMachine machine;
        [SerializeField] GameObject model;
        [SerializeField] AnimationClip depositLoop;
        [SerializeField] Renderer[] segments;
        [SerializeField] Material segmentOn;
        [SerializeField] Material segmentOff;
        [SerializeField] Renderer activityLamp;
        [SerializeField] GameObject gameCoinPrefab;
        [SerializeField] Transform drop, tray, intake, throat, hidden;
        GameProgressManager _progress;
        float _phase;
        bool _wasActive;
        /// <summary>
        /// Starts at 1 second so that, with the default interval, the first transfer spawns a coin
        /// at once.
        /// </summary>
        float _sinceCoin = 1f;
        int _lane;
        MaterialPropertyBlock _lampBlock;
        Animator _samplingAnimator;
        /// <summary>
        /// Built lazily on the first transfer; stays null while there is no prefab.
        /// </summary>
        Coin[] _coins;

        public GameObject Model => model;
        public GameObject GameCoinPrefab => gameCoinPrefab;
        /// <summary>
        /// The value -1 means nothing has been drawn, which forces the next SetCounter to repaint.
        /// </summary>
        public int DisplayedTotal { get; private set; } = -1;

        void EnsureCoins()
        {
            if (_coins != null || gameCoinPrefab == null) return;
            Mesh mesh = gameCoinPrefab.GetComponent<MeshFilter>().sharedMesh;
            MeshRenderer source = gameCoinPrefab.GetComponent<MeshRenderer>();
            // Six copies cap how many coins can be in flight at once.
            _coins = new Coin[6];
            for (int i = 0; i < _coins.Length; i++)
            {
                Transform pose = new GameObject("Deposit Coin " + i).transform;
                pose.SetParent(transform, false);
                Transform mesh_holder = new GameObject("Original Game Coin Mesh").transform;
                mesh_holder.SetParent(pose, false);
                mesh_holder.localRotation = gameCoinPrefab.transform.localRotation;
                mesh_holder.localScale = gameCoinPrefab.transform.localScale;
                // Offsets the mesh so its bounds centre sits on the pose origin after the prefab's
                // rotation and scale, so path points and lanes place the coin's middle.
                mesh_holder.localPosition = -(mesh_holder.localRotation * Vector3.Scale(mesh.bounds.center, mesh_holder.localScale));
                mesh_holder.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = mesh_holder.gameObject.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = source.sharedMaterials;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Hidden until OnCoinsTransferred claims it.
                pose.gameObject.SetActive(false);
                _coins[i] = new Coin { pose = pose };
            }
        }

        public void Configure(DepositMachine owner, GameObject visual, AnimationClip loop,
            Renderer[] digitSegments, Material on, Material off, Renderer lamp,
            GameObject coin, Transform[] path)
        {
            machine = owner;
            model = visual;
            depositLoop = loop;
            segments = digitSegments;
            segmentOn = on;
            segmentOff = off;
            activityLamp = lamp;
            gameCoinPrefab = coin;
            // The path order is drop, tray, intake, throat, hidden; at least five entries are
            // needed.
            drop = path[0]; tray = path[1]; intake = path[2]; throat = path[3]; hidden = path[4];
            // The reset makes SetCounter repaint every segment even if the total is unchanged.
            DisplayedTotal = -1;
            SetCounter(0);
        }

        public void Bind(GameProgressManager progress)
        {
            // Unsubscribing first keeps repeated binds from adding handlers twice.
            Unsubscribe();
            // Snaps the model to the clip's first frame before anything plays.
            SampleDepositLoop(0f);
            _progress = progress;
            if (_progress != null) _progress.ProgressChanged += RefreshCounter;
            if (machine != null) machine.CoinsTransferred += OnCoinsTransferred;
            RefreshCounter();
        }

        void OnEnable()
        {
            // Rebinds after OnDisable unsubscribed, but only if a progress manager was bound
            // before.
            if (Application.isPlaying && _progress != null) Bind(_progress);
        }

        void RefreshCounter()
        {
            SetCounter(_progress != null ? _progress.TotalDepositedCoins : 0);
        }

        void SetCounter(int total)
        {
            // Clamped to 0 through 1,000,000; the top value shows as 1000000.
            total = Mathf.Clamp(total, 0, 1000000);
            // Needs exactly 49 renderers, seven per digit in digit order; any other count leaves
            // the display untouched.
            if (DisplayedTotal == total || segments == null || segments.Length != 49) return;
            DisplayedTotal = total;
            // Digit 0 is the millions place and leading zeros are drawn, so 4521 shows 0004521.
            int divisor = 1000000;
            for (int digit = 0; digit < 7; digit++)
            {
                // Each table entry lists the letters of the lit segments; segment i is lit when
                // the letter 'A' + i appears.
                string active = DigitSegments[(total / divisor) % 10];
                for (int segment = 0; segment < 7; segment++)
                    if (segments[digit * 7 + segment] != null)
                        segments[digit * 7 + segment].sharedMaterial = active.IndexOf((char)('A' + segment)) >= 0 ? segmentOn : segmentOff;
                divisor /= 10;
            }
        }

        static readonly string[] DigitSegments = { "ABCDEF", "BC", "ABGED", "ABGCD", "FGBC", "AFGCD", "AFGECD", "ABC", "ABCDEFG", "ABCFGD" };

        void OnCoinsTransferred(int count)
        {
            float presentationSpeed = machine != null ? machine.PresentationSpeedMultiplier : 1f;
            // At most one coin spawns per scaled interval: 0.2 seconds at speed 2.5 becomes 0.08
            // seconds.
            if (count <= 0 || _sinceCoin < coinInterval / presentationSpeed) return;
            EnsureCoins();
            if (_coins == null) return;
            // If all six coins are in flight, the transfer spawns nothing.
            foreach (Coin coin in _coins)
                if (!coin.active)
                {
                    coin.age = 0f;
                    // Cycles the offsets -0.25, 0 and 0.25.
                    coin.lane = ((_lane++ % 3) - 1) * CoinLaneSpacing;
                    coin.active = true;
                    coin.pose.gameObject.SetActive(true);
                    PlaceCoin(coin);
                    _sinceCoin = 0f;
                    break;
                }
        }

        void Update() { AdvancePresentation(Time.deltaTime); }

        /// <summary>Deterministic test entry point; Update supplies the frame delta time in play mode.</summary>
        public void AdvancePresentation(float deltaTime)
        {
            if (deltaTime <= 0f || model == null) return;
            _sinceCoin += deltaTime;
            // Active during a deposit session or a working gold rush.
            bool active = machine != null && (machine.IsDepositing || machine.GoldRushWorking);
            float speedMultiplier = machine != null ? machine.PresentationSpeedMultiplier : 1f;
            if (active)
            {
                // The phase advances at presentation speed and is wrapped to the clip length when
                // sampled.
                _phase += deltaTime * speedMultiplier;
                if (depositLoop != null && depositLoop.length > 0f) SampleDepositLoop(_phase % depositLoop.length);
            }
            else if (_wasActive)
            {
                // On the first inactive frame the model returns to the clip's start once.
                _phase = 0f;
                SampleDepositLoop(0f);
            }
            _wasActive = active;
            if (activityLamp != null)
            {
                if (_lampBlock == null) _lampBlock = new MaterialPropertyBlock();
                // Orange during a gold rush, green otherwise; while active, brightness pulses from
                // 0.6 to 1.4 once per phase unit, and it holds 0.35 when idle.
                _lampBlock.SetColor("_EmissionColor", (machine != null && machine.GoldRushWorking
                    ? new Color(1f, 0.55f, 0.08f) : new Color(0.2f, 0.72f, 0.39f)) * (active
                    ? 0.6f + 0.8f * (0.5f + 0.5f * Mathf.Sin(_phase * Mathf.PI * 2f)) : 0.35f));
                activityLamp.SetPropertyBlock(_lampBlock);
            }
            if (_coins == null) return;
            foreach (Coin coin in _coins)
                if (coin.active)
                {
                    // At speed 2 the 1.1 second path takes 0.55 seconds.
                    coin.age += deltaTime * speedMultiplier;
                    if (coin.age >= coinDuration) coin.active = false;
                    else PlaceCoin(coin);
                    if (!coin.active) coin.pose.gameObject.SetActive(false);
                }
        }

        /// <summary>Cash path: drop, tray, machine intake, throat, hidden collector.</summary>
        public void EvaluateCoinPath(float fraction, float lane, out Vector3 position, out Quaternion rotation)
        {
            // Example: fraction 0.5 lands about 68% of the way from tray to intake.
            float f = Mathf.Clamp01(fraction);
            Vector3 travel = (intake.position - tray.position).normalized;
            rotation = Quaternion.LookRotation(travel, model.transform.up);
            // Below 0.25 the coin drops to the tray; up to 0.62 it runs from tray to intake; up to
            // 0.78 from intake to throat; then from throat to hidden, eased. The orientation
            // follows the tray-to-intake direction throughout.
            if (f < CoinLaneSpacing)
            {
                float t = f / CoinLaneSpacing;
                position = Vector3.Lerp(drop.position, tray.position, t * t);
                // The drop eases in with t squared and turns from an 8 and 25 degree tilt to the
                // travel direction.
                rotation = Quaternion.Slerp(Quaternion.LookRotation(travel, model.transform.up) * Quaternion.Euler(8f, 25f, 0f), rotation, t);
            }
            else if (f < 0.62f) position = Vector3.Lerp(tray.position, intake.position, (f - CoinLaneSpacing) / (0.62f - CoinLaneSpacing));
            else if (f < 0.78f) position = Vector3.Lerp(intake.position, throat.position, (f - 0.62f) / (0.78f - 0.62f));
            else
            {
                float t = (f - 0.78f) / (1f - 0.78f);
                position = Vector3.Lerp(throat.position, hidden.position, t * t);
            }
            // The lane slides the whole path sideways along the model's right axis.
            position += model.transform.right * lane;
        }

        void PlaceCoin(Coin coin)
        {
            EvaluateCoinPath(coin.age / coinDuration, coin.lane, out Vector3 position, out Quaternion rotation);
            coin.pose.SetPositionAndRotation(position, rotation);
        }

        void Unsubscribe()
        {
            if (_progress != null) _progress.ProgressChanged -= RefreshCounter;
            if (machine != null) machine.CoinsTransferred -= OnCoinsTransferred;
        }

        void SampleDepositLoop(float time, bool prepareAnimator = true)
        {
            if (model == null || depositLoop == null) return;
            // Non-legacy clips sampled in play mode get an Animator added to the model, left
            // disabled so it does not drive the model.
            if (Application.isPlaying && !depositLoop.legacy && _samplingAnimator == null && !model.TryGetComponent(out _samplingAnimator))
            {
                // When adding one is not allowed, the sample is skipped.
                if (!prepareAnimator) return;
                _samplingAnimator = model.AddComponent<Animator>();
                _samplingAnimator.enabled = false;
            }
            depositLoop.SampleAnimation(model, time);
        }

        void OnDisable()
        {
            Unsubscribe();
            // Returns the model to frame 0 without adding an Animator, and hides every coin.
            _phase = 0f; _wasActive = false; SampleDepositLoop(0f, false);
            if (_coins != null) foreach (Coin coin in _coins) { coin.active = false; if (coin.pose != null) coin.pose.gameObject.SetActive(false); }
        }

        sealed class Coin { public Transform pose; public float age; public float lane; public bool active; }
    }
}
