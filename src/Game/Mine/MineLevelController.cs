/*
 * Runs the Mine session as a MonoBehaviour. Start checks the level definition, sets up the coin
 * field and save store, restores the saved player pose, attaches the HUD and a coin-flight effect
 * aimed at a point in front of the camera, and only then marks the session ready. Each Update,
 * while the HUD does not block play, it picks the nearest cart, casts a camera ray for hand
 * collection, handles tool shortcuts and hold-to-deposit, sets the prompt and autosaves every 30
 * unscaled seconds. Collect reserves bag space before pulling coins from the field, with a
 * separate path for the last coin. Saves also run on focus loss and quit unless PrepareToLeave was
 * called.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GoldDigger.Mine
{
    /// <summary>
    /// Mine-only playable session.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class MineLevelController : MonoBehaviour, IGameplayHudSession
    {
        [SerializeField] private GameProgressManager progress;
        [SerializeField] private MineCoinField field;
        [SerializeField] private MineCoinRenderer coinRenderer;
        [SerializeField] private MineSaveStore saves;
        [SerializeField] private FirstPersonController player;
        [SerializeField] private Camera view;
        [SerializeField] private MineCart[] carts;
        [SerializeField] private Material flightMaterial;

        /// <summary>
        /// Reused buffer that field.Collect fills with the poses of extracted coins; the flight
        /// effect then spawns from those poses.
        /// </summary>
        private readonly List<MineCoinPose> _feedback = new List<MineCoinPose>(24);
        private MineCoinFlights _flights;
        private GoldDiggerHUD _hud;
        private bool _coinTarget;
        /// <summary>
        /// Base hand tool looked up by id in the catalog tuning; HandTuning applies skills on top
        /// of it each time it is read.
        /// </summary>
        private ToolDefinition _baseHands = Array.Find(ItemCatalog.CreateToolTuning(), tool => tool.id == ToolId.Hands);
        private MineCart _nearCart;
        private bool _ready;
        /// <summary>
        /// Set by PrepareToLeave; it stops the autosave, focus-loss save and quit save from
        /// running.
        /// </summary>
        private bool _leaving;
        private bool _depositing;
        private float _nextSave;
        /// <summary>
        /// Scaled game time before which TickHandInput refuses another pickup.
        /// </summary>
        private float _nextUseTime;
        /// <summary>
        /// Fractional coins built up while Interact is held at a cart; only whole coins are
        /// deposited, and the remainder carries to the next frame.
        /// </summary>
        private float _depositCredit;
        /// <summary>
        /// Tool keys that have no function in the Mine; pressing one only shows an unavailable
        /// notice and plays the error sound.
        /// </summary>
        private static readonly (string action, ToolId tool)[] Shortcuts =
        {
            ("Tool2", ToolId.Shovel), ("Tool3", ToolId.Magnet), ("Tool4", ToolId.Cyclone)
        };
        public MineCoinField Field => field;
        public MineSaveStore Saves => saves;
        public GameProgressManager Progress => progress;
        public MineCart[] Carts => carts;
        public Camera View => view;
        public FirstPersonController Player => player;
        public GoldDiggerHUD Hud => _hud;
        public ToolDefinition HandTuning => progress.ApplyToolSkills(_baseHands);
        public string StatusMessage => saves.StatusMessage;
        public string BagFullHint => "Deposit gold at a cart";
        public bool CoinTargetInRange => _coinTarget;
        public bool IsDepositing => _depositing;
        /// <summary>
        /// Product of the base rate and four multipliers, e.g. a base of 10 with multipliers 2 and
        /// 1.5 (others 1) gives 30 coins per second.
        /// </summary>
        private float DepositRate => DepositMachine.DefaultCoinsPerSecond * progress.ItemDepositMultiplier *
            progress.DepositSpeedMultiplier * progress.DepositInfrastructureMultiplier *
            progress.InfrastructureThroughputMultiplier;
        /// <summary>
        /// The rate is floored at 1 to avoid dividing by zero: 300 carried coins at 30 per second
        /// gives 10 s, and a rate of 0.5 is treated as 1.
        /// </summary>
        public float DepositSecondsRemaining =>
            progress.CarriedCoins / Mathf.Max(1f, DepositRate);

        public bool Save() => saves.Save();
        public bool StartNewGame() => saves.StartNewGame();
        public bool ClearCompletedRun() => saves.ClearCompletedRun();
        public bool ContinueCompletedRun() => saves.ContinueCompletedRun();

        public void PrepareToLeave()
        {
            _leaving = true;
        }

        /// <summary>
        /// Wires the serialized references from code; it must run before Start, which uses all of
        /// them.
        /// </summary>
        public void Configure(GameProgressManager state, MineCoinField coins,
            MineCoinRenderer renderer, MineSaveStore store, FirstPersonController actor,
            Camera camera, MineCart[] mineCarts, Material material)
        {
            progress = state; field = coins; coinRenderer = renderer; saves = store;
            player = actor; view = camera; carts = mineCarts; flightMaterial = material;
        }

        private void Start()
        {
            // Start throws unless the level id is "level-2" and the definition is flagged as a
            // prototype.
            if (progress.Level.id != "level-2" || !progress.Level.prototype)
            {
                throw new InvalidOperationException(
                    "The Mine blockout requires its own unranked level definition.");
            }
            GameInput.Ensure();
            field.Initialize();
            // MineBenchmark is optional; without it, the save override passed is null.
            saves.Initialize(progress, field, player.transform, carts,
                GetComponent<MineBenchmark>()?.SaveOverride);
            _hud = GetComponent<GoldDiggerHUD>();
            if (_hud == null) _hud = gameObject.AddComponent<GoldDiggerHUD>();
            _hud.InitializeSession(progress, player.transform, this);
            player.Initialize(view.transform, _hud);
            if (saves.HasRestoredPosition)
            {
                // The CharacterController is disabled while the transform is set so that the
                // enabled controller cannot override the teleport.
                CharacterController controller = player.GetComponent<CharacterController>();
                controller.enabled = false;
                player.transform.SetPositionAndRotation(saves.RestoredPosition,
                    Quaternion.Euler(0f, saves.RestoredYaw, 0f));
                controller.enabled = true;
            }
            // Collection point parented to the camera, slightly low, right and forward; coin
            // flights target it, so it moves with the view.
            Transform intake = new GameObject("Mine collector intake").transform;
            intake.SetParent(view.transform, false);
            intake.localPosition = new Vector3(0.23f, -0.24f, 0.38f);
            _flights = gameObject.AddComponent<MineCoinFlights>();
            _flights.Initialize(intake, view, flightMaterial, coinRenderer.NearMesh);
            // Set only after every setup step; Update, TickHandInput and the focus and quit
            // handlers check this flag.
            _ready = true;
            SetMenu(false, false);
            // Unscaled time keeps the autosave countdown running even when the time scale is zero.
            _nextSave = Time.unscaledTime + 30f;
        }

        private void Update()
        {
            if (!_ready || GameNavigation.IsLoading)
            {
                return;
            }
            // Both flags are cleared every frame, so they are true only in frames where the
            // gameplay branch sets them again.
            _coinTarget = _depositing = false;
            if (!_hud.BlocksGameplay)
            {
                FindCart();
                Ray ray = new Ray(view.transform.position, view.transform.forward);
                _coinTarget = field.HasCoinTarget(ray, HandTuning.reach, HandTuning.radius);
                TickHandInput(Time.time, ray, GameInput.Held("Primary"));
                if (GameInput.Pressed("Tool1")) progress.TryEquipTool(ToolId.Hands);
                foreach ((string action, ToolId tool) shortcut in Shortcuts)
                {
                    // Only Tool1 equips anything; the other shortcuts just report that the tool is
                    // unavailable.
                    if (GameInput.Pressed(shortcut.action)) { _hud.ShowToolUnavailable(shortcut.tool); MenuAudio.Error(); }
                }
                if (_nearCart != null && GameInput.Held("Interact"))
                {
                    // The first hold activates the cart and also deposits in that same frame.
                    if (!_nearCart.Active) _nearCart.SetActive(true);
                    _depositing = progress.CarriedCoins > 0;
                    // Credit is capped at a tenth of a second of rate, minimum 1: at 30 per
                    // second, a 0.5 s frame would add 15 but is capped to 3, so 3 coins are
                    // deposited.
                    _depositCredit = Mathf.Min(_depositCredit + Time.deltaTime * DepositRate,
                        Mathf.Max(1f, DepositRate * 0.1f));
                    int newlyDeposited = Mathf.FloorToInt(_depositCredit);
                    if (newlyDeposited > 0)
                    {
                        progress.DepositCoins(newlyDeposited, true);
                        _depositCredit -= newlyDeposited;
                    }
                }
                else _depositCredit = 0f;
            }
            else { _depositCredit = 0f; progress.InterruptHandRhythm(); }
            // Prompt priority: none once complete, then the cart prompt when near a cart and not
            // blocked, then the bag-full hint; null clears the prompt.
            string prompt = progress.IsComplete ? null :
                _nearCart != null && !_hud.BlocksGameplay
                    ? (_nearCart.Active ? "Hold E · Deposit at cart" : "Press E · Activate cart")
                    : (progress.IsBagFull ? "Bag full · Find a cart to deposit" : null);
            _hud.SetInteractionPrompt(prompt);
            if (!_leaving && saves.CanSave && Time.unscaledTime >= _nextSave)
            {
                saves.Save();
                _nextSave = Time.unscaledTime + 30f;
            }
        }

        /// <summary>Continuous-hold hand collection.</summary>
        public int TickHandInput(float now, Ray ray, bool primaryHeld)
        {
            // Releasing the button resets the rhythm before any other check.
            if (!primaryHeld) { progress.InterruptHandRhythm(); return 0; }
            if (!_ready || _hud.BlocksGameplay || progress.IsBagFull || now < _nextUseTime) return 0;
            ToolDefinition hands = HandTuning;
            // The cooldown is set before collecting, so an attempt that finds nothing still waits
            // the full interval, which is never below the catalog minimum.
            _nextUseTime = now + Mathf.Max(ItemCatalog.MinimumCorePickupInterval, hands.interval);
            int delivered = Collect(ray, hands.radius, hands.strength);
            if (delivered > 0) progress.RecordHandPickup(delivered, now, hands.interval);
            return delivered;
        }

        /// <summary>
        /// Radius and maximum come from the caller, but reach always comes from HandTuning.
        /// </summary>
        public int Collect(Ray ray, float radius, int maximum)
        {
            // Final-coin path: it runs only when exactly one coin remains, the final coin is ready
            // at the Resource stage and the bag has room, and it asks the field for at most one
            // coin.
            if (field.Model.Remaining == 1 && progress.FinalCoinReady &&
                progress.FinalCoinStage == FinalCoinStage.Resource && !progress.IsBagFull)
            {
                int finalNear = field.Collect(ray, HandTuning.reach, radius, 1, _feedback);
                if (finalNear == 1)
                {
                    // Present, open lid and collect must all succeed, in that order; any false
                    // result throws.
                    if (!progress.PresentFinalCoin() || !progress.OpenFinalCoinLid() ||
                        !progress.CollectFinalCoin())
                    {
                        throw new InvalidOperationException("Mine final coin progression failed.");
                    }
                    _flights?.Spawn(_feedback, field.Model.Pitch * 1.5f,
                        HandTuning.flightDuration);
                    _hud?.ShowPickup(finalNear);
                }
                return finalNear;
            }
            // The field is asked for at most the reserved count, and the commit must report
            // exactly the extracted count, otherwise the bag and the field would disagree.
            int reserved = progress.ReserveCarrySpace(maximum);
            int extracted = field.Collect(ray, HandTuning.reach,
                radius, reserved, _feedback);
            if (progress.CommitCarryReservation(reserved, extracted) != extracted)
            {
                throw new InvalidOperationException(
                    "Mine extraction and bag reservation diverged.");
            }
            if (extracted > 0)
            {
                _flights?.Spawn(_feedback, field.Model.Pitch * 1.5f, HandTuning.flightDuration);
                _hud?.ShowPickup(extracted);
            }
            return extracted;
        }

        /// <summary>
        /// Picks the cart nearest by squared distance among those within their own radius; for
        /// example, radius 2 at 1.5 m gives 2.25 ≤ 4, which is in range. On a tie, the earlier cart
        /// is kept.
        /// </summary>
        private void FindCart()
        {
            _nearCart = null;
            float best = float.PositiveInfinity;
            foreach (MineCart cart in carts)
            {
                float distance = (player.transform.position - cart.transform.position).sqrMagnitude;
                if (distance <= cart.radius * cart.radius && distance < best)
                {
                    _nearCart = cart; best = distance;
                }
            }
        }

        /// <summary>
        /// Null-conditional because this can be called before Start has created the HUD.
        /// </summary>
        public void SetMenu(bool pause, bool skills) => _hud?.SetSessionMenu(pause, skills);

        private void OnApplicationFocus(bool focused)
        {
            if (!focused && _ready && !_leaving)
            {
                if (saves.CanSave) saves.Save();
                _hud.PauseSessionForExternalUI();
            }
        }

        private void OnApplicationQuit()
        {
            if (_ready && !_leaving && saves.CanSave) saves.Save();
        }

        private void OnDestroy()
        {
            // Resets the global time scale so that a paused value does not outlive this session.
            if (_ready) Time.timeScale = 1f;
        }
    }
}
