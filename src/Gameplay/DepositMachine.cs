/*
 * Moves the player's carried coins into the bank at a capped pace, started by holding Use or
 * automatically when the player stands within the intake radius. During a gold rush it also pulls
 * buried coins near the station straight into the bank. Each Tick first runs the gold-rush intake,
 * may start a session automatically, then builds up fractional coins and hands whole ones to the
 * progress manager, raising CoinsTransferred for the visuals. A session is claimed through
 * TryBeginDeposit and released by EndDeposit inside StopDeposit. Tick does nothing until
 * Initialize supplies the progress manager.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GoldDigger
{
    /// <summary>
    /// Carried→banked transfer while the player holds Use, or automatically while inside the
    /// station's intake radius. It will not bank a lone final delivery coin while spilled gold remains.
    /// </summary>
    public sealed class DepositMachine : MonoBehaviour
    {
        public const float MaximumPresentationSpeed = 3.25f;
        public const float MinimumFeedbackInterval = 0.095f;
        public const float DefaultCoinsPerSecond = 6f;

        [SerializeField][Min(1f)][Tooltip("Carried coins banked per second before upgrades.")] private float baseCoinsPerSecond = DefaultCoinsPerSecond;
        [SerializeField][Min(0)][Tooltip("Deep Relay Network rank required to use this station.")] private int requiredStationRank;
        [SerializeField] private bool alwaysExposed;
        /// <summary>
        /// The leave range is the larger of this and the intake radius, so a session started inside
        /// the intake radius is not cancelled while the player stays inside it.
        /// </summary>
        [SerializeField][Min(2f)] private float cancelDistance = 4f;
        [SerializeField][Min(MinimumFeedbackInterval)][Tooltip("Sound/coin feedback interval at base deposit speed.")] private float feedbackInterval = 0.15f;

        private GameProgressManager _progress;
        private GoldDiggerHUD _hud;
        private Transform _player;
        /// <summary>
        /// Coins owed but not yet banked, kept across frames: 6 per second at 60 frames per second
        /// banks one coin about every tenth frame.
        /// </summary>
        private float _depositAccumulator;
        /// <summary>
        /// Session size that caps the rate; set from carried coins at start and raised in Tick when
        /// more coins are picked up mid-session.
        /// </summary>
        private int _sessionAmount;
        private int _sessionDeposited;
        private CosmeticCoinPool _feedbackPool;
        private GameAudio _audio;
        private Transform _feedbackOrigin;
        private float _nextFeedback;
        private CoinFieldManager _field;
        private float _rushCredit;
        private bool _interactionHeld;
        /// <summary>
        /// True for sessions begun by proximity; these survive releasing Use and do not block
        /// tools.
        /// </summary>
        private bool _startedAutomatically;
        private DepositMachineVisual _visual;

        public void SetAlwaysExposed(bool exposed)
        {
            alwaysExposed = exposed;
        }

        /// <summary>
        /// A locked or buried station earns nothing from a gold rush.
        /// </summary>
        public bool GoldRushWorking => _progress != null && _progress.GoldRushActive && IsUnlocked && IsExposed;

        /// <summary>
        /// Exposed unless the coin column here rises more than 0.45 above the station: with the
        /// station at y 2, a surface at 2.4 counts as exposed and 2.5 does not. No field or no
        /// column also counts as exposed.
        /// </summary>
        public bool IsExposed => alwaysExposed || _field == null || !_field.TryGetColumn(transform.position, out int lane, out int slot)
            || _field.GetColumnSurfacePosition(lane, slot).y <= transform.position.y + 0.45f;

        public event Action<int> CoinsTransferred;
        public bool IsDepositing { get; private set; }
        public bool BlocksToolUse => IsDepositing && !_startedAutomatically;
        public int RequiredStationRank => requiredStationRank;
        public bool IsUnlocked => _progress != null && _progress.IsDepositStationUnlocked(requiredStationRank);
        /// <summary>
        /// Product of four progress multipliers on the base rate, or the base alone without
        /// progress; base 6 with multipliers 2, 1.5, 1 and 1 gives 18.
        /// </summary>
        public float UncappedCoinsPerSecond => baseCoinsPerSecond * (_progress != null
            ? _progress.ItemDepositMultiplier * _progress.DepositSpeedMultiplier * _progress.DepositInfrastructureMultiplier * _progress.InfrastructureThroughputMultiplier : 1f);
        public const float LargeDepositMinimumSeconds = 1.5f;

        /// <summary>0.35 seconds for small deposits, rising to 1.5 seconds for 1000 or more.</summary>
        public static float MinimumDuration(int coins)
        {
            // Linear over 0 to 1000 coins: 500 coins gives 0.925 seconds, 2000 clamps to 1.5, zero
            // or fewer gives 0.
            return coins <= 0 ? 0f : Mathf.Lerp(0.35f, LargeDepositMinimumSeconds, Mathf.Clamp01(coins / 1000f));
        }

        /// <summary>A deposit cannot complete faster than its size-dependent minimum duration.</summary>
        public static float DurationFor(int coins, float rate)
        {
            // The rate is floored at 1. For 100 coins at 6 per second, about 16.7 seconds wins;
            // for 1000 coins at 2000 per second, 0.5 seconds loses to the 1.5 second minimum.
            return coins <= 0 ? 0f : Mathf.Max(coins / Mathf.Max(1f, rate), MinimumDuration(coins));
        }

        public float CoinsPerSecond
        {
            get
            {
                int amount = IsDepositing ? _sessionAmount : _progress != null ? _progress.CarriedCoins : 0;
                // Caps the rate so the amount takes at least MinimumDuration: 1000 coins with 2000
                // per second uncapped gives 1000 / 1.5, about 667. With nothing to deposit, the
                // uncapped rate is returned.
                return amount > 0 ? Mathf.Min(UncappedCoinsPerSecond, amount / MinimumDuration(amount)) : UncappedCoinsPerSecond;
            }
        }

        /// <summary>Visual animation speed; grows logarithmically with the deposit rate up to a cap.</summary>
        public float PresentationSpeedMultiplier => Mathf.Min(MaximumPresentationSpeed, 1f + Mathf.Log10(Mathf.Max(1f, CoinsPerSecond / baseCoinsPerSecond)) * 0.75f);

        /// <summary>Minimum seconds between coin puffs and sound. Faster presentation shortens this down to a fixed floor.</summary>
        public float FeedbackIntervalSeconds => Mathf.Max(MinimumFeedbackInterval,
            feedbackInterval / Mathf.Lerp(1f, 1.6f, Mathf.InverseLerp(1f, MaximumPresentationSpeed, PresentationSpeedMultiplier)));

        public float SecondsRemaining
        {
            get
            {
                if (_progress == null || CoinsPerSecond <= 0f) return 0f;
                // Uses coins carried now over the capped rate; 120 carried at 6 per second reads
                // 20 seconds.
                return _progress.CarriedCoins / CoinsPerSecond;
            }
        }

        public void Configure(float coinsPerSecond, int requiredRank = 0)
        {
            baseCoinsPerSecond = Mathf.Max(1f, coinsPerSecond);
            requiredStationRank = Mathf.Max(0, requiredRank);
        }

        public void Initialize(GameProgressManager progress, Transform player, GoldDiggerHUD hud = null)
        {
            _progress = progress;
            _player = player;
            _hud = hud;
            // A visual on the same object is bound here, and its presence stops Tick from flying
            // pool coins.
            _visual = GetComponent<DepositMachineVisual>();
            _visual?.Bind(progress);
        }

        public void SetFeedback(CosmeticCoinPool pool, GameAudio audio, Transform origin, CoinFieldManager field = null)
        {
            _feedbackPool = pool;
            _audio = audio;
            _feedbackOrigin = origin;
            // Without a field the station always counts as exposed and the gold-rush intake does
            // nothing.
            _field = field;
        }

        public void SetInteractionHeld(bool held)
        {
            // A repeated press while idle retries the start, so holding Use through the end of one
            // session begins another once coins are carried again.
            if (_interactionHeld == held)
            {
                if (held && !IsDepositing && _progress != null && _progress.ActiveDeposit == null
                    && IsUnlocked && IsExposed && _progress.CarriedCoins > 0)
                    TryStartDeposit(false);
                return;
            }
            _interactionHeld = held;
            // Pressing during an automatic session turns it manual, so it now blocks tools and
            // stops on release.
            if (held && IsDepositing) _startedAutomatically = false;
            // Releasing stops only manual sessions; automatic ones run until empty or out of
            // range.
            if (held) TryStartDeposit(false);
            else if (IsDepositing && !_startedAutomatically) StopDeposit();
        }

        /// <summary>
        /// This only presses; the release must come through SetInteractionHeld(false) or
        /// CancelDeposit, or a manual session keeps running.
        /// </summary>
        public void Interact() { SetInteractionHeld(true); }

        void TryStartDeposit(bool automatically)
        {
            if (_progress == null) _progress = GameProgressManager.Instance;
            if (_progress == null) return;
            // Tick checks lock and cover before starting automatically, so in practice these
            // notices reach only manual presses.
            if (!IsUnlocked) { _hud?.ShowNotification($"DEPOSIT RELAY OFFLINE  •  REQUIRES NETWORK RANK {requiredStationRank}", 2f); return; }
            if (!IsExposed) { _hud?.ShowNotification("UNCOVER THE HOPPER CONSOLE FIRST", 2f); return; }
            if (IsDepositing) return;
            // A lone final coin is held back while spilled gold remains; the notice is shown only
            // for manual presses.
            if (_progress.FinalDeliveryWaitingForGold && _progress.CarriedCoins == 1)
            {
                if (!automatically) _hud?.ShowNotification("Recover the remaining spilled gold before delivering the final coin", 4f);
                return;
            }
            if (_progress.CarriedCoins <= 0) return;
            // If the progress manager refuses the session, no state here changes.
            if (!_progress.TryBeginDeposit(this)) { return; }
            _startedAutomatically = automatically;
            _depositAccumulator = 0f;
            _sessionAmount = _progress.CarriedCoins; _sessionDeposited = 0;
            IsDepositing = true;
            _hud?.SetActiveDeposit(this);
        }

        void Update()
        {
            // Frame time is capped at 0.1 seconds so a hitch cannot bank a burst, and the
            // simulation pauses while unfocused or while the HUD blocks it.
            Tick(Mathf.Min(Time.deltaTime, 0.1f), !Application.isFocused || (_hud != null && _hud.BlocksSimulation));
        }

        public void Tick(float seconds, bool blocked = false)
        {
            if (_progress == null || blocked || seconds <= 0f) return;
            TickGoldRush(seconds);
            // With no player the distance is infinite, so nothing starts automatically and any
            // running session stops.
            float playerDistance = _player != null ? Vector3.Distance(_player.position, transform.position) : float.MaxValue;
            // Requires more carried coins than the protected final count, so protected coins alone
            // never start a session.
            if (!IsDepositing && _progress.ActiveDeposit == null && IsUnlocked && IsExposed && _progress.AutoDepositEnabled && _progress.CarriedCoins > _progress.ProtectedFinalCoinCount && playerDistance <= _progress.DepositIntakeRadius)
                TryStartDeposit(true);
            if (!IsDepositing) return;
            if (!IsUnlocked) { StopDeposit(); return; }
            float leaveRange = Mathf.Max(cancelDistance, _progress.DepositIntakeRadius);
            // Checked before transferring, so a frame spent out of range banks nothing.
            if (playerDistance > leaveRange) { StopDeposit(); return; }
            // Example: started at 100, 40 banked, now carrying 80, so the size becomes 120.
            _sessionAmount = Mathf.Max(_sessionAmount, _progress.CarriedCoins + _sessionDeposited);
            _depositAccumulator += CoinsPerSecond * seconds;
            int transfer = Mathf.FloorToInt(_depositAccumulator);
            if (transfer > 0)
            {
                // The flag is true only for a held manual session; the manager may bank fewer
                // coins than asked.
                int transferred = _progress.DepositCoins(transfer, !_startedAutomatically && _interactionHeld);
                _sessionDeposited += transferred;
                // Only banked coins are subtracted, so unbanked ones stay owed.
                _depositAccumulator -= transferred;
                if (transferred > 0)
                {
                    CoinsTransferred?.Invoke(transferred);
                    // At base speed the interval is 0.15 seconds; near top speed it reaches the
                    // 0.095 floor.
                    if (Time.time >= _nextFeedback)
                    {
                        _nextFeedback = Time.time + FeedbackIntervalSeconds;
                        // The presentation speed rises 0.75 per tenfold rate over base, so 100
                        // times base gives 2.5, capped at 3.25.
                        _audio?.PlayDeposit(PresentationSpeedMultiplier);
                        // Pool coins fly only when there is no visual component and more than 16
                        // pool coins are free.
                        if (_visual == null && _feedbackPool != null && _feedbackOrigin != null && _feedbackPool.AvailableCount > 16)
                            _feedbackPool.FlyCoin(_feedbackOrigin.position + _feedbackOrigin.forward * 0.6f - Vector3.up * 0.35f, Quaternion.identity, transform, ToolId.Vacuum, 0.25f);
                    }
                }
            }
            // Ends the session once nothing bankable remains; manual sessions query with true.
            if (_progress.BankableCarriedCoins(!_startedAutomatically) == 0) StopDeposit();
        }

        readonly List<GranularCoinPose> _rushFeedback = new List<GranularCoinPose>(12);

        /// <summary>
        /// Unattended intake that does not require the player nearby: elapsed seconds × a
        /// capacity-scaled rate accrue credit that is spent on buried coins around the station.
        /// </summary>
        public int TickGoldRush(float seconds)
        {
            // Any failing condition clears the credit, so it cannot carry across a pause in the
            // rush.
            if (!GoldRushWorking || _field == null || seconds <= 0f || _progress.IsComplete)
            {
                _rushCredit = 0f;
                return 0;
            }
            // Each call counts at most 0.25 seconds. The rate is 2% of carry capacity, clamped to
            // 6 to 120 per second: capacity 1000 gives 20, so 0.1 seconds adds 2.
            _rushCredit += Mathf.Min(seconds, 0.25f) * Mathf.Clamp(_progress.CarryCapacity * 0.02f, 6f, 120f);
            int amount = Mathf.Min(Mathf.FloorToInt(_rushCredit), _progress.UnclaimedWorldCoins);
            if (amount <= 0) return 0;
            // Drops the whole part even when fewer world coins were available, so surplus credit
            // is discarded.
            _rushCredit -= Mathf.Floor(_rushCredit);
            // Searches a 3 m radius around a point 0.25 above the station and may capture fewer
            // coins than asked.
            int captured = _field.ExtractGranular(transform.position + Vector3.up * 0.25f, 3f,
                amount, _rushFeedback, false);
            int banked = _progress.BankWorldCoins(captured);
            if (banked > 0)
            {
                CoinsTransferred?.Invoke(banked);
                if (_feedbackPool != null)
                    foreach (GranularCoinPose pose in _rushFeedback)
                        _feedbackPool.FlyCoin(pose.Position, pose.Rotation, transform, ToolId.Magnet, 0.4f);
            }
            return banked;
        }

        public void CancelDeposit()
        {
            // Clearing the flag lets the next press count as a change rather than a repeat.
            _interactionHeld = false;
            StopDeposit();
        }

        void StopDeposit()
        {
            IsDepositing = false; _startedAutomatically = false; _depositAccumulator = 0f;
            _progress?.EndDeposit(this);
            _hud?.SetActiveDeposit(null);
        }

        void OnDisable()
        {
            _interactionHeld = false;
            // Disabling mid-session releases the claim held in the progress manager.
            if (IsDepositing) StopDeposit();
        }
    }
}
