/*
 * Keeps a single live run's progress for the level in play: coins collected, carried, reserved,
 * banked as Money, stored in a trap or spilled, the final-coin sequence, learned skills, the play
 * clock, and ranking and achievement eligibility. Gold usually moves in two steps:
 * ReserveCarrySpace or its two-handed variant holds bag room, then CommitCarryReservation adds the
 * coins to CarriedCoins and CollectedCoins. DepositCoins or PumpCarriedCoins later moves them into
 * Money, while BankWorldCoins and BankChuteCoins credit Money directly. Skill points are
 * recomputed from CollectedCoins by RefreshSkillProgress, and each learned skill adds its bonuses
 * into one summed SkillBonuses value that most stat properties read. Capture and Restore convert
 * this state to and from GameSaveData, migrating older save versions on the way in. Mutators raise
 * ProgressChanged, and RaiseProgressAndCompletion raises GameCompleted once per run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Vector3 = UnityEngine.Vector3;

namespace GoldDigger
{
    /// <summary>
    /// Owns cross-scene progress: the active level, earned coins and learned skills.
    /// </summary>
    public sealed class GameProgressManager : MonoBehaviour
    {
        /// <summary>
        /// Bag pump timing is BagPumpCycleSeconds × 20 minus the skill reduction, floored at 1 s,
        /// so the unskilled pump fires every 20 s.
        /// </summary>
        public const float BagPumpCycleSeconds = 1f;
        public const float OverflowPumpCooldown = 60f;
        public const float BaseChuteRate = 1f;
        /// <summary>
        /// Fractional chute income, kept as a double so small per-frame accruals are not lost; only
        /// whole coins are banked, and the value is capped at OrdinaryCoinGoal, saved in Capture
        /// and zeroed by RestoreSkills.
        /// </summary>
        private double _pendingChuteCoins;
        /// <summary>
        /// Overdrive end time and next-ready time, both on the Time.time clock; they are not saved
        /// and reset to 0 when skills are rebuilt.
        /// </summary>
        private float _chuteOverdriveUntil;
        private float _chuteOverdriveReady;
        public const float GhostGrabInterval = 0.6f;
        public const float JackhammerLeapRange = 25f;
        public const float JackhammerTargetRange = 100f;
        public const float BaseTwoHandedSweetStart = 0.68f;
        public const float BaseTwoHandedSweetWindow = 0.14f;
        public const float TwoHandedTimingTail = 0.3f;
        public const float TwoHandedStreakWindow = 7f;
        public const float MasterGripWindowReductionPerLevel = 0.01f;
        /// <summary>
        /// Consecutive Master Grip successes, capped at MasterGripMaximumLevel; each level narrows
        /// the two-handed sweet window and raises MasterGripMultiplier, and it is saved only while
        /// PersistentMasterGrip holds.
        /// </summary>
        private int _masterGripSuccesses;
        public const int MaximumHandRhythmStacks = 20;
        public const float HandRhythmSpeedPerStack = 0.03f;
        public const float HandFlowBatchPerStack = 0.05f;
        public const float HandFlowRadiusPerStack = 0.01f;
        /// <summary>
        /// Hand rhythm stack count, valid only until _handRhythmUntil; HandRhythmStacksAt reports 0
        /// after that time without clearing the field.
        /// </summary>
        private int _handRhythmStacks;
        private float _handRhythmUntil;
        /// <summary>
        /// End of the banked-charge window opened by OnSkillDeposit; while it lasts,
        /// ChainRecoveryForStats halves chain recovery.
        /// </summary>
        private float _bankedChargeUntil;
        /// <summary>
        /// The run ends at TotalCoinGoal, but world, chute and trap collection stop at
        /// OrdinaryCoinGoal; the single remaining coin enters only through CollectFinalCoin.
        /// </summary>
        public const int TotalCoinGoal = 1000000;
        public const int OrdinaryCoinGoal = 999999;
        public const int BaseCarryCapacity = 25;
        public const int TestingSkillPoints = 1000;
        public const int UnstuckPenaltyPerUse = 60;

        /// <summary>
        /// Inspector-assigned level; when set, it overrides the scene-based lookup in Level, and
        /// ConfigureLevel writes it for fresh runs.
        /// </summary>
        [SerializeField] private LevelDefinition level;
        /// <summary>
        /// Cached scene lookup, tied to the scene it was resolved for so that moving the object to
        /// another scene resolves again.
        /// </summary>
        private LevelDefinition _resolvedLevel;
        private Scene _resolvedLevelScene;
        private bool _legacyRuleset;
        /// <summary>
        /// Leaderboard name fixed for this run by Restore; while null, ExpectedLeaderboardName is
        /// used.
        /// </summary>
        private string _runLeaderboardName;
        /// <summary>
        /// Ensures GameCompleted fires once; Restore sets it to IsComplete so loading a finished
        /// run does not raise completion again.
        /// </summary>
        private bool _completionRaised;
        /// <summary>
        /// Bag room promised to coins still in flight; it counts against AvailableCarrySpace until
        /// each reservation is committed or cancelled, and Restore zeroes it.
        /// </summary>
        private int _reservedCarryCoins;
        /// <summary>
        /// Running sum of every learned skill's bonuses, built by ApplyLearnedReward and cleared by
        /// RestoreSkills; growth fields are exponentiated by the stat properties.
        /// </summary>
        private SkillBonuses _skillBonuses;
        /// <summary>
        /// Extra skill points granted on top of the coin curve, used when a migrated save holds
        /// more spent points than its coins would earn.
        /// </summary>
        private int _legacySkillPointCredit;
        /// <summary>
        /// True when the player pinned the Quick Buy target, as opposed to TrackNextUpgrade
        /// choosing it; this decides whether learning the target clears the pin or picks a
        /// follow-up.
        /// </summary>
        private bool _explicitQuickBuyDestination;
        public const int ToolTrialPointBudget = 12;
        private float _rushUntil;
        private float _rushReady;
        /// <summary>
        /// Coins deposited at stations since the bag was last empty; OnSkillDeposit compares it
        /// with 10% of capacity to trigger Gold Rush and banked charge.
        /// </summary>
        private int _bankedSinceEmpty;

        public int EarnedAchievementMask { get; private set; }

        /// <summary>
        /// Adds only bits inside AchievementRules.All, and only for eligible, non-testing,
        /// non-prototype runs; bits are ORed in, so nothing here removes one already earned.
        /// </summary>
        public void RecordAchievements(int mask)
        {
            if (AchievementsEligible && !TestingLoadoutActive && !Level.prototype)
                EarnedAchievementMask |= mask & AchievementRules.All;
        }

        /// <summary>
        /// Counts learned ranks 1 to 8 of one track, regardless of order; with ranks 1, 2 and 5
        /// learned it returns 3.
        /// </summary>
        private int LearnedRanks(int branch, int track)
        {
            int ranks = 0;
            for (int rank = 1; rank <= 8; rank++)
                if (HasSkill(SkillCatalog.NodeId(branch, track, rank))) ranks++;
            return ranks;
        }

        private float NodeBonus(int branch, int track, int rank, float value)
            => HasSkill(SkillCatalog.NodeId(branch, track, rank)) ? value : 0f;

        public static GameProgressManager Instance { get; private set; }

        public LevelDefinition Level
        {
            // The inspector field wins; otherwise the level comes from the scene path, falling
            // back to Vault when the catalog has no match, and the result is cached per scene.
            get
            {
                if (level != null) return level;
                Scene scene = gameObject.scene;
                if (_resolvedLevel != null && _resolvedLevelScene == scene) return _resolvedLevel;
                _resolvedLevelScene = scene;
                _resolvedLevel = LevelCatalog.ForScene(scene.path) ?? LevelCatalog.Vault;
                return _resolvedLevel;
            }
        }

        /// <summary>
        /// The legacy tree applies only to the vault level with the legacy flag; V11 balance is the
        /// vault without it, so non-vault levels use neither.
        /// </summary>
        public bool UsesLegacySkillTree => Level.id == "vault" && _legacyRuleset;
        public bool UsesV11Balance => Level.id == "vault" && !UsesLegacySkillTree;
        public string VaultRulesetId => UsesLegacySkillTree ? "vault-1.0" : "vault-1.1";
        public SkillTreeDefinition SkillTree => UsesLegacySkillTree ? SkillTreeDefinition.LegacyVault : Level.skillTree;
        public string ExpectedLeaderboardName => UsesLegacySkillTree ? "speedruns" : Level.leaderboardName;

        /// <summary>Configures an unstarted Vault run. Existing progress cannot change ruleset silently.</summary>
        public void ConfigureVaultRuleset(string ruleset)
        {
            // Only an empty run may switch ruleset; skill points are recomputed afterwards because
            // SkillTree, and therefore its point curve, may have changed.
            if (!VaultRulesets.IsKnown(ruleset))
                throw new ArgumentException("Unknown Vault ruleset.");
            if (CollectedCoins != 0 || _learnedSkills.Count != 0)
                throw new InvalidOperationException("Cannot change an active run's ruleset.");
            _legacyRuleset = ruleset == "vault-1.0";
            RefreshSkillProgress(false);
        }

        /// <summary>Configures a fresh run for a micro test or custom level. Active progress cannot be retargeted.</summary>
        public void ConfigureLevel(LevelDefinition definition)
        {
            // A level without a skill tree is refused, because SkillTree and the point curve
            // depend on it; the run must still be empty.
            if (definition == null || definition.skillTree == null) throw new ArgumentException("A level requires a skill tree.");
            if (CollectedCoins != 0 || _learnedSkills.Count != 0) throw new InvalidOperationException("Cannot change the level of an active run.");
            level = definition;
            RefreshSkillProgress(false);
        }

        public int CollectedCoins { get; private set; }
        public int Money { get; private set; }
        public int CarriedCoins { get; private set; }

        /// <summary>
        /// Collected coins not yet in the bank: those in the bag, a trap or a spill are subtracted.
        /// Collected 500, carried 120, trap 30, spilled 50 gives 300.
        /// </summary>
        public int TotalDepositedCoins => Mathf.Max(0, CollectedCoins - CarriedCoins - TrapCoins - SpilledCoins);

        public int TrapCoins { get; private set; }
        public bool TrapDeployed { get; private set; }
        public Vector3 TrapPosition { get; private set; }
        public ToolId TrapTool { get; private set; }
        public bool StationDeployed { get; private set; }
        public Vector3 StationPosition { get; private set; }

        public bool ShovelUnlocked { get; private set; }
        public bool MagnetUnlocked { get; private set; }
        public bool VacuumUnlocked { get; private set; }
        public bool TinyMagnetUnlocked => OwnsItem(ItemId.TinyMagnet);
        public ToolId EquippedTool { get; private set; }
        public bool TestingLoadoutActive { get; private set; }

        /// <summary>
        /// Turning the loadout off rebuilds the skill set with point cost and coin minimums
        /// enforced again and without the 1000 testing points, so skills that no longer fit are
        /// dropped. Turning it on clears ranking and achievement eligibility, and turning it off
        /// does not restore them.
        /// </summary>
        public void SetTestingLoadout(bool active)
        {
            if (TestingLoadoutActive == active) return;
            TestingLoadoutActive = active;
            // Skill experiments must not be mistaken for an intended ranked run, even when saved.
            if (active) { RankingEligible = false; AchievementsEligible = false; }
            if (!active)
                RestoreSkills(CaptureSkills(), preserveToolUnlocks: false);
            // The equipped tool may have come from a dropped skill reward, so it falls back to
            // Hands when it is no longer unlocked.
            if (!IsToolUnlocked(EquippedTool))
                EquippedTool = ToolId.Hands;
            ProgressChanged?.Invoke();
        }
        public bool ShopDiscovered { get; private set; }
        public bool PowerRoomDiscovered { get; private set; }
        public float PlayTimeSeconds => (float)ExactPlayTimeSeconds;
        public double ExactPlayTimeSeconds { get; private set; }
        public int UnstuckUses { get; private set; }
        /// <summary>
        /// Each Unstuck use adds 60 s to the clock, and ActivePlayTimeSeconds subtracts those
        /// seconds again; with 3 uses and 1000 s on the clock, the penalty is 180 s and active time
        /// is 820 s.
        /// </summary>
        public double UnstuckPenaltySeconds => UnstuckUses * (double)UnstuckPenaltyPerUse;
        public double ActivePlayTimeSeconds => Math.Max(0d, ExactPlayTimeSeconds - UnstuckPenaltySeconds);
        public bool CanUseUnstuck => !IsComplete && UnstuckUses < int.MaxValue && double.IsFinite(ExactPlayTimeSeconds);

        /// <summary>
        /// Refused once the run is complete, when the use counter would overflow, or when the clock
        /// is not finite; otherwise the penalty goes straight onto ExactPlayTimeSeconds.
        /// </summary>
        public bool RecordUnstuck()
        {
            if (!CanUseUnstuck) return false;
            UnstuckUses++;
            ExactPlayTimeSeconds += UnstuckPenaltyPerUse;
            ProgressChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Saves older than version 37 carry no unstuck data and pass; newer ones need a
        /// non-negative count and a clock holding at least the penalty, so 2 uses require 120 s or
        /// more.
        /// </summary>
        public static bool ValidUnstuckPenalty(GameSaveData data)
            => data != null && (data.version < 37 || (data.unstuckUses >= 0 && data.exactPlayTimeSeconds >= data.unstuckUses * (double)UnstuckPenaltyPerUse));
        public string RunLeaderboardName => _runLeaderboardName ?? ExpectedLeaderboardName;
        /// <summary>
        /// Ranking needs an eligible, non-freeplay, non-testing, non-prototype run whose stored
        /// leaderboard name still matches the one this ruleset expects.
        /// </summary>
        public bool CurrentLeaderboardEligible => RankingEligible && !IsFreeplay && !TestingLoadoutActive
            && !Level.prototype && RunLeaderboardName == ExpectedLeaderboardName;
        /// <summary>Number of ranked loop completions saved on this profile.</summary>
        public int CompletedVaults { get; private set; }
        /// <summary>A new run after completing at least one Vault. It remains visibly outside ranking.</summary>
        public bool IsFreeplay => CompletedVaults > 0;
        public double FirstCompletionSeconds { get; private set; }

        /// <summary>
        /// Computed in long so many completions cannot overflow int; 2 completions plus 5000
        /// current coins give 2,005,000.
        /// </summary>
        public long LifetimeCollectedCoins => CompletedVaults * (long)TotalCoinGoal + CollectedCoins;
        public bool IsComplete => TotalDepositedCoins >= TotalCoinGoal;

        public int StorageBonus
        {
            get
            {
                // Sums the carry bonus of every owned item; the item multiplier below takes the
                // largest value instead.
                int bonus = 0;
                foreach (ItemDefinition item in ItemCatalog.All)
                    if (OwnsItem(item.Id)) bonus += item.CarryBonus;
                return bonus;
            }
        }

        public float ItemDepositMultiplier
        {
            get
            {
                // The best owned multiplier applies, never a product, and the result is at least
                // 1.
                float multiplier = 1f;
                foreach (ItemDefinition item in ItemCatalog.All)
                    if (OwnsItem(item.Id)) multiplier = Mathf.Max(multiplier, item.DepositMultiplier);
                return multiplier;
            }
        }

        /// <summary>
        /// Base 25 plus item storage, raised 20% per carry upgrade level, times the exponentiated
        /// skill growth, then rounded. With no items or upgrades and CarryGrowth 1, 25 × e ≈ 67.96
        /// gives 68.
        /// </summary>
        public int CarryCapacity => Mathf.RoundToInt((BaseCarryCapacity + StorageBonus) * (1f + GetUpgradeLevel(UpgradeId.CarryCapacity) * 0.2f) * SkillCarryMultiplier);
        public int ReservedCarryCoins => _reservedCarryCoins;
        /// <summary>
        /// The smaller of free bag room and world coins left below OrdinaryCoinGoal, both net of
        /// reservations. Capacity 100, carried 60, reserved 10 gives 30; if 999,990 are already
        /// collected, 999,999 − 999,990 − 10 = −1 clamps to 0.
        /// </summary>
        public int AvailableCarrySpace => Mathf.Max(0, Mathf.Min(CarryCapacity - CarriedCoins - _reservedCarryCoins, OrdinaryCoinGoal - CollectedCoins - _reservedCarryCoins));
        public bool IsCarryFull => AvailableCarrySpace <= 0;
        /// <summary>
        /// Checks the bag alone; IsCarryFull also becomes true when the world has no ordinary coins
        /// left.
        /// </summary>
        public bool IsBagFull => CarriedCoins + _reservedCarryCoins >= CarryCapacity;

        public float MovementSpeedMultiplier => (1f + SkillMovementBonus) * SkillTravelMultiplier;
        public float JumpHeightMultiplier => 1f + _skillBonuses.Jump;
        public float PickupRadiusMultiplier => 1f + GetUpgradeLevel(UpgradeId.PickupRadius) * 0.06f;
        public float ToolSpeedMultiplier => 1f + GetUpgradeLevel(UpgradeId.ToolSpeed) * 0.1f;
        public float ToolCapacityMultiplier => 1f + GetUpgradeLevel(UpgradeId.ToolCapacity) * 0.15f;
        public float ToolRangeMultiplier => 1f + GetUpgradeLevel(UpgradeId.ToolRange) * 0.08f;
        public float DepositSpeedMultiplier => (1f + GetUpgradeLevel(UpgradeId.DepositSpeed) * 0.15f) * SkillDepositMultiplier;

        public int DepositStationTier
        {
            get
            {
                // Rank 6 of branch 2 track 0 gives tier 3 and rank 3 gives tier 2; the higher rank
                // is checked first so that having both reports 3.
                if (HasSkill(SkillCatalog.NodeId(2, 0, 6))) return 3;
                if (HasSkill(SkillCatalog.NodeId(2, 0, 3))) return 2;
                return 1;
            }
        }
        public float DepositInfrastructureMultiplier => 1f;
        public float DepositIntakeRadius
            => 4f + GetInfrastructureLevel(InfrastructureUpgradeId.DepositStation) * 1.5f + Bonus(SkillId.WideHopper, 3f)
            + _skillBonuses.Intake;
        public bool AutoDepositEnabled => HasSkill(SkillCatalog.NodeId(2, 1, 7));
        public int AdditionalDepositStationCount => Mathf.RoundToInt(_skillBonuses.Relay);
        public int ConveyorRank => 0;
        /// <summary>
        /// Zero without the branch 6 root; otherwise 1 for the root plus the learned ranks, read
        /// from track 0 under the legacy tree and through ProficiencyBrowser on track 1 otherwise.
        /// </summary>
        public int CoinChuteRank => HasSkill(SkillCatalog.RootId(6)) ? 1
            + (UsesLegacySkillTree ? LearnedRanks(6, 0) : ProficiencyBrowser.LearnedRanks(this, 6, 1)) : 0;
        public static float ChuteRateForRank(int rank)
        {
            // Adds the ChuteGrowth of the first rank − 1 nodes on the development route and
            // exponentiates the total. The post-decrement in the loop means rank 1 adds none and
            // yields BaseChuteRate, while rank 3 adds the first two nodes.
            if (rank <= 0) return 0f;
            float growth = 0f; int remaining = rank - 1;
            foreach (SkillDefinition node in SkillCatalog.DevelopmentRoute(6, 1))
            { if (remaining-- <= 0) break; growth += node.Bonuses.ChuteGrowth; }
            return BaseChuteRate * Mathf.Exp(growth);
        }
        public float PassiveChuteRate => CoinChuteRank <= 0 ? 0f
            : (UsesLegacySkillTree ? 2f : BaseChuteRate) * Mathf.Exp(_skillBonuses.ChuteGrowth);
        public int UnclaimedWorldCoins => Mathf.Max(0, OrdinaryCoinGoal - CollectedCoins - _reservedCarryCoins);
        public float InfrastructureThroughputMultiplier => 1f;
        public bool CargoElevatorUnlocked => true;

        public bool IsDepositStationUnlocked(int rank)
        {
            // Rank 0 needs nothing; rank 1 maps to node 1 and ranks 2 to 5 map to nodes 3 to 6 of
            // branch 2 track 1, so rank 3 checks node 4; other ranks are refused.
            if (rank == 0) return true;
            return rank >= 1 && rank <= 5 && HasSkill(SkillCatalog.NodeId(2, 1, rank == 1 ? 1 : rank + 1));
        }
        /// <summary>The station currently moving the carried load, if one is being examined.</summary>
        public DepositMachine ActiveDeposit { get; private set; }

        /// <summary>Allows exactly one delivery session at a time.</summary>
        public bool TryBeginDeposit(DepositMachine machine)
        {
            // Re-entry by the machine already in session succeeds; a second machine is refused
            // until the first calls EndDeposit.
            if (machine == null || (ActiveDeposit != null && ActiveDeposit != machine)) return false;
            ActiveDeposit = machine;
            return true;
        }

        public void EndDeposit(DepositMachine machine)
        {
            // Only the owning machine can end the session, so a stale call from another machine
            // leaves the active one in place.
            if (ActiveDeposit == machine) ActiveDeposit = null;
        }

        public event Action ProgressChanged;
        public event Action RunRestored;
        public event Action<string> DiscoveryMade;
        public event Action GameCompleted;

        private void Awake()
        {
            // Keeps a single instance: a later copy destroys its whole GameObject, and the first
            // one stays in Instance until it is destroyed.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            RefreshSkillProgress(notify: false);
        }

        // The play clock stops on completion, while unfocused, while loading and behind the Steam overlay.
        private void Update()
        {
            // The clock is held while the run is complete, the window is unfocused or a scene is
            // loading, so only active time reaches ExactPlayTimeSeconds.
            if (IsComplete || !Application.isFocused || GameNavigation.IsLoading) return;
            if (SteamService.Instance != null && SteamService.Instance.OverlayOpen) return;
            ExactPlayTimeSeconds += Time.deltaTime;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        // --- Two-phase carry checkout: a hit reserves space up front, but the coin only moves
        // into the carried total when the debris actually reaches the collector, so flying
        // gold can neither vanish into a full pile nor count toward bank completion early.
        public int ReserveCarrySpace(int requested)
        {
            // Negative requests reserve nothing and large ones are cut to AvailableCarrySpace;
            // every non-zero reservation must later go to CommitCarryReservation or
            // CancelCarryReservation, or the room stays blocked until Restore clears it.
            int reserved = Mathf.Clamp(requested, 0, AvailableCarrySpace);
            _reservedCarryCoins += reserved;
            return reserved;
        }

        public int ReserveTwoHandedCarrySpace(int requested)
        {
            // With persistent Master Grip, a grab may fill the bag to 1.5× capacity, but only
            // while ordinary room remains. Capacity 100 and carried 90 leaves 10 of normal room,
            // yet up to 60 can be reserved.
            if (!PersistentMasterGrip) return ReserveCarrySpace(requested);
            if (AvailableCarrySpace <= 0) return 0;
            int limit = Mathf.Min(
                MasterGripCarryLimit - CarriedCoins - _reservedCarryCoins,
                OrdinaryCoinGoal - CollectedCoins - _reservedCarryCoins);
            int reserved = Mathf.Clamp(requested, 0, Mathf.Max(0, limit));
            _reservedCarryCoins += reserved;
            return reserved;
        }

        /// <summary>
        /// Negative values release nothing, and the total cannot go below 0 when more is cancelled
        /// than was held.
        /// </summary>
        public void CancelCarryReservation(int reserved)
            => _reservedCarryCoins = Mathf.Max(0, _reservedCarryCoins - Mathf.Max(0, reserved));

        public int CommitCarryReservation(int reserved, int collected)
        {
            // The whole reservation is released first, then the moved amount is capped by both the
            // reservation and the ordinary goal left. Reserved 10 and collected 12 moves 10;
            // collected 4 moves 4, and the other 6 of room returns to the pool.
            reserved = Mathf.Clamp(reserved, 0, _reservedCarryCoins);
            _reservedCarryCoins -= reserved;
            int moved = Mathf.Clamp(collected, 0, Mathf.Max(0, Mathf.Min(reserved, OrdinaryCoinGoal - CollectedCoins)));
            if (moved <= 0) return 0;
            CarriedCoins += moved;
            CollectedCoins += moved;
            // Skill points follow CollectedCoins, so they are refreshed with notification before
            // listeners and completion run.
            RefreshSkillProgress(notify: true);
            RaiseProgressAndCompletion();
            return moved;
        }
        public int CollectCoinsImmediately(int amount)
        {
            // Reserve and commit in one step, for coins that do not fly.
            int reserved = ReserveCarrySpace(amount);
            return CommitCarryReservation(reserved, reserved);
        }

        public int DepositCoins(int amount, bool manualDelivery = true)
            => TransferCarriedCoins(amount, true, manualDelivery);

        /// <summary>Moves carried coins into the bank without station bonuses.</summary>
        public int PumpCarriedCoins(int amount)
            => TransferCarriedCoins(amount, false, false);

        private int TransferCarriedCoins(int amount, bool stationBonuses, bool manualDelivery)
        {
            // Bankable coins leave out the protected final coin when it must stay in the bag, so a
            // pump or an early delivery cannot bank it.
            int transferred = Mathf.Clamp(amount, 0, BankableCarriedCoins(manualDelivery));
            if (transferred <= 0) return 0;
            CarriedCoins -= transferred;
            // A manual delivery that empties the bag while it holds the final coin moves the
            // sequence to Delivered.
            if (manualDelivery && FinalCoinStage == FinalCoinStage.Carried && CarriedCoins == 0)
                FinalCoinStage = FinalCoinStage.Delivered;
            Money += transferred;
            // Station deposits feed the Gold Rush and banked-charge counter; pumped coins do not,
            // and an emptied bag resets that counter so pumped runs cannot accumulate toward the
            // threshold.
            if (stationBonuses) OnSkillDeposit(transferred);
            else if (CarriedCoins == 0) _bankedSinceEmpty = 0;
            RaiseProgressAndCompletion();
            return transferred;
        }

        public bool PlacePocketBank(Vector3 position)
        {
            // One pocket bank at a time, and only when the Cyclone item is owned.
            if (StationDeployed || !OwnsItem(ItemId.Cyclone)) return false;
            StationDeployed = true; StationPosition = position;
            ProgressChanged?.Invoke(); return true;
        }

        public void PackPocketBank()
        {
            StationDeployed = false;
            ProgressChanged?.Invoke();
        }

        public int BankWorldCoins(int amount)
        {
            // World coins bypass the bag: they enter Money and CollectedCoins together, capped by
            // the unclaimed ordinary coins.
            int banked = Mathf.Clamp(amount, 0, UnclaimedWorldCoins);
            Money += banked;
            CollectedCoins += banked;
            if (banked > 0)
            {
                RefreshSkillProgress(notify: true);
                RaiseProgressAndCompletion();
            }
            return banked;
        }

        public int GetUpgradeLevel(UpgradeId id)
        {
            // The array is resized to the catalog first; an id outside it reads as level 0.
            EnsureUpgradeLevels();
            int index = (int)id;
            return index < 0 || index >= _upgradeLevels.Length ? 0 : _upgradeLevels[index];
        }

        public bool CanPurchaseUpgrade(UpgradeDefinition upgrade) => false;
        public bool TryPurchaseUpgrade(UpgradeDefinition upgrade) => false;

        public int GetInfrastructureLevel(InfrastructureUpgradeId id)
        {
            // Every infrastructure level is derived from skills or fixed values rather than read
            // from _infrastructureLevels; the station level is the tier minus 1, so tier 1 reads
            // 0.
            return id switch
            {
                InfrastructureUpgradeId.DepositStation => DepositStationTier - 1,
                InfrastructureUpgradeId.AdditionalDepositStations => AdditionalDepositStationCount,
                InfrastructureUpgradeId.CargoElevator => CargoElevatorUnlocked ? 5 : 0,
                InfrastructureUpgradeId.ConveyorBelts => ConveyorRank,
                InfrastructureUpgradeId.CoinChutes => CoinChuteRank,
                _ => 0,
            };
        }

        public bool CanPurchaseInfrastructure(InfrastructureDefinition upgrade) => false;
        public bool TryPurchaseInfrastructure(InfrastructureDefinition upgrade) => false;

        // Completion is reported once, whichever collection path — immediate or flown — crosses the finish.
        private void RaiseProgressAndCompletion()
        {
            ProgressChanged?.Invoke();
            // Any path that may finish the run calls this, so completion fires on the first call
            // that sees IsComplete.
            if (IsComplete && !_completionRaised) { _completionRaised = true; GameCompleted?.Invoke(); }
        }

        // Compatibility surface: purchases are disabled.
        public bool TryPurchaseShovel(int price) => TryPurchaseItem(ItemId.Shovel, price);
        public bool IsToolUnlocked(ToolId tool)
        {
            // Passive items are owned but cannot be equipped; a tool with no catalog item counts
            // as locked.
            ItemDefinition item = ItemCatalog.Get(tool);
            return item != null && !item.IsPassive && OwnsItem(item.Id);
        }

        /// <summary>
        /// Hands are owned from the start; the three legacy flags are checked along with the
        /// skill-reward item set.
        /// </summary>
        public bool OwnsItem(ItemId id) => id == ItemId.Hands || (id == ItemId.Shovel && ShovelUnlocked) || (id == ItemId.Magnet && MagnetUnlocked) || (id == ItemId.Vacuum && VacuumUnlocked) || _ownedItems.Contains(id);

        public bool TryEquipTool(ToolId tool)
        {
            // The Cyclone cannot be equipped while its pocket bank is placed in the world.
            if (!IsToolUnlocked(tool) || (tool == ToolId.Cyclone && StationDeployed)) return false;
            EquippedTool = tool;
            return true;
        }

        public bool CanPurchaseItem(ItemId id, int price) => false;
        public bool TryPurchaseItem(ItemId id, int price) => false;
        public bool CanPurchaseTool(ToolId tool, int price) => ItemCatalog.Get(tool) is ItemDefinition item && !item.IsPassive && CanPurchaseItem((ItemId)tool, price);
        public bool TryPurchaseTool(ToolId tool, int price) => CanPurchaseTool(tool, price) && TryPurchaseItem((ItemId)tool, price);
        public bool TryPurchaseVacuum(int price) => TryPurchaseItem(ItemId.Vacuum, price);
        public bool TryPurchaseMagnet(int price) => TryPurchaseItem(ItemId.Magnet, price);

        public void DiscoverShop()
        {
            if (ShopDiscovered) return;
            ShopDiscovered = true;
            ProgressChanged?.Invoke();
        }

        public bool DeployTrap(ToolId tool, Vector3 position)
        {
            // Only one trap at a time, and only from an unlocked grenade-pattern tool; coins from
            // any earlier trap are reset to 0.
            if (TrapDeployed || !IsToolUnlocked(tool) || ItemCatalog.Get(tool).Pattern != CollectorPattern.Grenade) return false;
            TrapTool = tool; TrapPosition = position; TrapDeployed = true; TrapCoins = 0;
            ProgressChanged?.Invoke();
            return true;
        }

        public int StoreTrapCoins(int amount)
        {
            if (!TrapDeployed) return 0;
            // Trap coins count as collected right away but stay outside the deposited total, so
            // completion is not checked here.
            int stored = Mathf.Clamp(amount, 0, UnclaimedWorldCoins);
            TrapCoins += stored;
            CollectedCoins += stored;
            if (stored > 0)
            {
                RefreshSkillProgress(notify: true);
                ProgressChanged?.Invoke();
            }
            return stored;
        }

        public int RetrieveTrapCoins()
        {
            if (!TrapDeployed) return 0;
            // Moves as much as fits in the bag after reservations; the trap stays deployed until
            // it is empty. Trap 80, capacity 100, carried 50 moves 50 and leaves 30 deployed.
            int retrieved = Mathf.Min(TrapCoins, Mathf.Max(0, CarryCapacity - CarriedCoins - _reservedCarryCoins));
            TrapCoins -= retrieved; CarriedCoins += retrieved;
            if (TrapCoins == 0) TrapDeployed = false;
            RaiseProgressAndCompletion();
            return retrieved;
        }

        public void MoveReturningTrap(Vector3 position)
        {
            if (TrapDeployed) TrapPosition = position;
        }

        public void DiscoverPowerRoom()
        {
            if (PowerRoomDiscovered) return;
            PowerRoomDiscovered = true;
            ProgressChanged?.Invoke();
            DiscoveryMade?.Invoke("POWER RESTORED");
        }

        /// <summary>
        /// Both arrays are resized before cloning, so the save holds copies of the right length
        /// that later changes here will not alter.
        /// </summary>
        public GameSaveData Capture(string fieldData)
        {
            EnsureUpgradeLevels();
            EnsureInfrastructureLevels();
            var data = new GameSaveData { levelId = Level.id };
            data.vaultRulesetId = Level.id == "vault" ? VaultRulesetId : null;
            data.skillTreeId = SkillTree.Id;
            data.runLeaderboardName = RunLeaderboardName;
            data.collectedCoins = CollectedCoins;
            data.completedVaults = CompletedVaults;
            data.firstCompletionSeconds = FirstCompletionSeconds;
            data.money = Money;
            data.carriedCoins = CarriedCoins;
            // Master Grip progress is written only while it persists, so a run without it saves 0.
            data.masterGripSuccesses = PersistentMasterGrip ? _masterGripSuccesses : 0;
            data.pendingChuteCoins = _pendingChuteCoins;
            data.finalCoinStage = FinalCoinStage;
            data.endingCurseSeen = EndingCurseSeen;
            data.spilledGold = _spills.ToArray();
            data.trapCoins = TrapCoins;
            data.trapDeployed = TrapDeployed;
            data.trapPosition = TrapPosition;
            data.trapTool = TrapTool;
            data.stationDeployed = StationDeployed;
            data.stationPosition = StationPosition;
            data.learnedSkills = CaptureSkills();
            data.legacySkillPointCredit = _legacySkillPointCredit;
            data.pinnedSkillId = PinnedSkill.HasValue ? (int)PinnedSkill.Value : -1;
            data.upgradeLevels = (int[])_upgradeLevels.Clone();
            data.infrastructureLevels = (int[])_infrastructureLevels.Clone();
            data.shovelUnlocked = ShovelUnlocked;
            data.magnetUnlocked = MagnetUnlocked;
            data.vacuumUnlocked = VacuumUnlocked;
            data.ownedItems = new List<ItemId>(_ownedItems).ToArray();
            data.equippedTool = EquippedTool;
            data.shopDiscovered = ShopDiscovered;
            data.powerRoomDiscovered = PowerRoomDiscovered;
            data.playTimeSeconds = PlayTimeSeconds;
            data.exactPlayTimeSeconds = ExactPlayTimeSeconds;
            data.unstuckUses = UnstuckUses;
            // Eligibility is saved as false for testing and prototype runs, so a later load cannot
            // restore it.
            data.rankingEligible = RankingEligible && !TestingLoadoutActive && !Level.prototype;
            data.achievementsEligible = AchievementsEligible && !TestingLoadoutActive && !Level.prototype;
            data.earnedAchievementMask = EarnedAchievementMask;
            data.coinDensityBase64 = fieldData;
            return data;
        }

        public void Restore(GameSaveData data)
        {
            // A save for another level or tree is ignored without changing anything; the ruleset
            // is read before SkillTree is used below.
            if (!LevelCatalog.MatchesSave(data, Level)) return;
            _legacyRuleset = Level.id == "vault" && VaultRulesets.ForSave(data) == "vault-1.0";
            EnsureUpgradeLevels();
            Array.Clear(_upgradeLevels, 0, _upgradeLevels.Length);
            if (data.upgradeLevels != null)
                for (int i = 0, count = Mathf.Min(data.upgradeLevels.Length, _upgradeLevels.Length); i < count; i++)
                    _upgradeLevels[i] = Mathf.Clamp(data.upgradeLevels[i], 0, UpgradeCatalog.Defaults[i].MaximumRank);
            EnsureInfrastructureLevels();
            Array.Clear(_infrastructureLevels, 0, _infrastructureLevels.Length);
            if (data.infrastructureLevels != null)
                for (int i = 0, count = Mathf.Min(data.infrastructureLevels.Length, _infrastructureLevels.Length); i < count; i++)
                    _infrastructureLevels[i] = Mathf.Clamp(data.infrastructureLevels[i], 0, InfrastructureCatalog.Defaults[i].MaximumRank);

            // Clamps are applied in order: collected to the goal, carried to collected, and trap
            // coins to what remains, so no store can exceed the coins dug.
            CollectedCoins = Mathf.Clamp(data.collectedCoins, 0, TotalCoinGoal);
            CompletedVaults = data.version >= 24 ? Mathf.Max(0, data.completedVaults) : 0;
            FirstCompletionSeconds = data.version >= 24 ? Math.Max(0d, data.firstCompletionSeconds) : 0d;
            Money = Mathf.Max(0, data.money);
            CarriedCoins = data.version >= 3 ? Mathf.Max(0, data.carriedCoins) : 0;
            CarriedCoins = Mathf.Min(CarriedCoins, CollectedCoins);
            TrapCoins = Mathf.Clamp(data.trapCoins, 0, CollectedCoins - CarriedCoins);
            TrapDeployed = data.trapDeployed;
            TrapPosition = data.trapPosition;
            TrapTool = data.trapTool;
            StationDeployed = data.stationDeployed;
            StationPosition = data.stationPosition;
            // Without a deployed trap, any stored trap coins go back into the bag.
            if (!TrapDeployed)
            {
                CarriedCoins += TrapCoins;
                TrapCoins = 0;
            }
            // Spills are rebuilt before the final coin, because spilled coins change
            // TotalDepositedCoins, which the final-coin restore reads.
            RestoreSpills(data);
            RestoreFinalCoin(data);

            long refund = 0L;
            // Saves before version 6 get back the price of every saved upgrade rank, added to
            // Money but capped so Money cannot exceed collected minus carried coins.
            if (data.version < 6)
                for (int i = 0; i < _upgradeLevels.Length; i++)
                    for (int rank = 0; rank < _upgradeLevels[i]; rank++)
                        refund += UpgradeCatalog.Defaults[i].PriceForRank(rank);
            Money += (int)Math.Min(refund, Math.Max(0, CollectedCoins - CarriedCoins - Money));
            // Purchased upgrades, items and infrastructure do not carry over; items come back only
            // as rewards of the restored skills below.
            Array.Clear(_upgradeLevels, 0, _upgradeLevels.Length);
            _reservedCarryCoins = 0;
            _ownedItems.Clear();
            ShovelUnlocked = MagnetUnlocked = VacuumUnlocked = false;
            Array.Clear(_infrastructureLevels, 0, _infrastructureLevels.Length);
            // Any remaining trap coins fold into the bag and the trap is cleared; the station is
            // cleared here too and re-evaluated after skills return its item.
            CarriedCoins += TrapCoins;
            TrapCoins = 0;
            TrapDeployed = false;
            StationDeployed = false;
            ShopDiscovered = data.shopDiscovered;
            PowerRoomDiscovered = data.powerRoomDiscovered;
            // Version 8 added the double-precision clock; earlier saves fall back to the float
            // value.
            ExactPlayTimeSeconds = data.version >= 8 ? Math.Max(0d, data.exactPlayTimeSeconds) : Mathf.Max(0f, data.playTimeSeconds);
            UnstuckUses = data.version >= 37 ? Math.Max(0, data.unstuckUses) : 0;
            RankingEligible = data.version >= 8 && data.rankingEligible && !TestingLoadoutActive && !IsFreeplay && !Level.prototype;
            // From version 30 the saved achievement flag is used; versions 19 to 29 derive it from
            // ranking eligibility, or from the freeplay bit test on the saved mask.
            AchievementsEligible = data.version >= 19 && !TestingLoadoutActive && !Level.prototype
                && (data.version >= 30 ? data.achievementsEligible : data.rankingEligible || IsFreeplay && (data.earnedAchievementMask & 32) != 0);
            // Older or empty saves take the level's original leaderboard name, which can differ
            // from ExpectedLeaderboardName and so keep the run off the current board.
            _runLeaderboardName = data.version >= 29 && !string.IsNullOrEmpty(data.runLeaderboardName) ? data.runLeaderboardName : Level.OriginalLeaderboardName;
            _completionRaised = IsComplete;

            SkillId[] skills = data.version >= 14 ? data.learnedSkills : null;
            if (SkillTree.IsVault && data.version < 15 && skills != null)
                skills = Array.FindAll(skills, id => (int)id < 1321 || (int)id > 1328);
            _legacySkillPointCredit = data.version >= 16 ? Mathf.Clamp(data.legacySkillPointCredit, 0, SkillTree.TotalPointCost) : 0;
            // Pre-19 vault saves pass through the signature-allocation migration of whichever tree
            // this ruleset uses, with the extra pre-18 step requested by the second argument.
            if (SkillTree.IsVault && data.version < 19)
                skills = UsesLegacySkillTree
                    ? LegacySkillCatalog.MigrateSignatureAllocation(skills, data.version < 18)
                    : SkillCatalog.MigrateSignatureAllocation(skills, data.version < 18);
            if (SkillTree.IsVault && !UsesLegacySkillTree && data.version < 34 && skills != null)
                skills = Array.FindAll(skills, id => !SkillCatalog.IsRetiredChuteAllocation(id));
            // Coin minimums are skipped for restored skills; vault saves before version 27 also
            // skip point cost and turn any overspend into legacy credit.
            RestoreSkills(skills, true, SkillTree.IsVault && data.version < 27);
            // Read after skills are restored, because the cap depends on whether Master Grip and
            // Ghost Net were learned.
            _masterGripSuccesses = PersistentMasterGrip && data.version >= 36 ? Mathf.Clamp(data.masterGripSuccesses, 0, MasterGripMaximumLevel) : 0;
            // NaN or infinite values load as 0; otherwise the amount is clamped to 0 through
            // OrdinaryCoinGoal, and it is kept only when chutes are learned.
            _pendingChuteCoins = data.version >= 31 && CoinChuteRank > 0 && !double.IsNaN(data.pendingChuteCoins) && !double.IsInfinity(data.pendingChuteCoins)
                ? Math.Max(0d, Math.Min(OrdinaryCoinGoal, data.pendingChuteCoins)) : 0d;

            SkillId pinned = (SkillId)data.pinnedSkillId;
            if (SkillTree.IsVault && !UsesLegacySkillTree && data.version < 34 && SkillCatalog.IsRetiredChuteAllocation(pinned))
                pinned = SkillId.CoinChutes;
            // A pin survives only if the skill exists in this tree and is still unlearned; a
            // restored pin counts as an explicit Quick Buy choice.
            PinnedSkill = SkillTree.Get(pinned) == null || HasSkill(pinned) ? (SkillId?)null : pinned;
            _explicitQuickBuyDestination = PinnedSkill.HasValue;
            EquippedTool = IsToolUnlocked(data.equippedTool) ? data.equippedTool : ToolId.Hands;
            // Saves before version 12 rebuild Money as collected minus carried minus spilled, and
            // lose ranking.
            if (data.version < 12)
            {
                RankingEligible = false;
                Money = Mathf.Max(0, CollectedCoins - CarriedCoins - SpilledCoins);
            }
            if (data.version < 19) RankingEligible = false;
            // The station returns only for saves from version 19 on whose restored skills still
            // provide the Cyclone, and then the Cyclone cannot stay equipped.
            StationDeployed = data.version >= 19 && data.stationDeployed && OwnsItem(ItemId.Cyclone);
            if (StationDeployed && EquippedTool == ToolId.Cyclone) EquippedTool = ToolId.Hands;
            EarnedAchievementMask = data.version >= 22 && AchievementsEligible ? data.earnedAchievementMask & AchievementRules.All : 0;
            // Set again after the final-coin and spill changes above, which can change IsComplete.
            _completionRaised = IsComplete;
            ProgressChanged?.Invoke();
            RunRestored?.Invoke();
        }

        private void EnsureUpgradeLevels()
        {
            // A length mismatch allocates a fresh zeroed array, discarding previous levels.
            if (_upgradeLevels == null || _upgradeLevels.Length != UpgradeCatalog.Defaults.Length)
                _upgradeLevels = new int[UpgradeCatalog.Defaults.Length];
        }

        private void EnsureInfrastructureLevels()
        {
            if (_infrastructureLevels == null || _infrastructureLevels.Length != InfrastructureCatalog.Defaults.Length)
                _infrastructureLevels = new int[InfrastructureCatalog.Defaults.Length];
        }

        // Player-facing text reports the skill's effect under the currently equipped tool, cached per tool.
        public string SkillDescription(SkillDefinition skill, bool preview = true)
        {
            string N(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);
            // Plain descriptions are returned for other rulesets, for non-previews and for learned
            // skills; only V11 previews get the stat rows.
            if (!UsesV11Balance || !preview || HasSkill(skill.Id)) return skill.Description;
            // Only the shovel and magnet have their own numbers; every other tool previews as
            // Hands.
            ToolId tool = EquippedTool == ToolId.Shovel || EquippedTool == ToolId.Magnet ? EquippedTool : ToolId.Hands;
            var key = (skill.Id, tool);
            if (_skillDescriptionCache.TryGetValue(key, out string cached)) return cached;
            SkillBonuses b = skill.Bonuses;
            ToolDefinition before = default;
            foreach (ToolDefinition candidate in ItemCatalog.CreateToolTuning())
                if (candidate.id == tool) { before = candidate; break; }
            // Both versions use zero rhythm stacks and no temporary bonuses, so the rows compare
            // skill effect alone.
            ToolDefinition standard = ApplyToolSkills(before, 0, false, false);
            ToolDefinition tooltip = ApplyToolSkills(before, 0, false, false, skill);
            var lines = new StringBuilder();
            int notes = 0;
            void Row(string label, float oldValue, float newValue, string unit)
            {
                // A row appears only when the change is visible at three decimals, and at most two
                // rows are written.
                if (Mathf.Approximately(oldValue, newValue) || N(oldValue) == N(newValue)) return;
                if (notes++ >= 2) return;
                lines.Append('\n').Append(label).Append(": ").Append(N(oldValue)).Append(" → ").Append(N(newValue)).Append(unit);
                lines.Append('.');
            }
            // Rows are added only when the previewed stat reaches a limit, such as the 0.02 s
            // interval floor, the radius cap, 5 m shovel reach or the 75% chance cap.
            if (b.HandSpeedGrowth + b.ShovelSpeedGrowth + b.MagnetSpeedGrowth + b.HandlingGrowth != 0f && tooltip.interval <= .02f)
                Row("Pickups per second", 1f / standard.interval, 1f / tooltip.interval, "");
            float radiusLimit = tool == ToolId.Shovel ? 1.5f + _skillBonuses.ShovelRadiusCap + b.ShovelRadiusCap : 12f;
            if ((b.HandRadiusGrowth + b.ShovelRadius + b.PoweredRadius + b.ShovelRadiusCap != 0f || skill.Id == SkillId.PoweredMagnet || skill.Id == SkillId.GhostHands || skill.Id == SkillId.GhostSearch)
                && tooltip.radius >= radiusLimit)
                Row("Pickup radius", standard.radius, tooltip.radius, " m");
            if ((b.Reach + b.HandReach != 0f || skill.Id == SkillId.PoweredMagnet || skill.Id == SkillId.MagneticLeash) && tool == ToolId.Shovel && tooltip.reach >= 5f)
                Row("Reach", standard.reach, tooltip.reach, " m");
            float heavyChance = HeavyStrikeBaseChance(tool);
            if (b.HeavyChance + b.EffectChance != 0f && HeavyStrikeUnlocked && heavyChance + b.HeavyChance + b.EffectChance > .75f)
                Row("Heavy Strike base chance", heavyChance * 100f, Mathf.Min(.75f, heavyChance + b.HeavyChance + b.EffectChance) * 100f, "%");
            if (b.ChainChance + b.EffectChance != 0f && StaticDischargeUnlocked && LightningChance + b.ChainChance + b.EffectChance > .75f)
                Row("Lightning base chance", LightningChance * 100f, Mathf.Clamp(.32f + _skillBonuses.ChainChance + _skillBonuses.EffectChance + b.ChainChance + b.EffectChance, 0f, .75f) * 100f, "%");
            string result = skill.Description + (lines.Length > 0
                ? "\nUpgrade effect on " + tool + ":" + lines : "");
            // Cleared whenever skills change, since the text depends on bonuses already learned.
            _skillDescriptionCache[key] = result;
            return result;
        }

        public SkillId? PinnedSkill { get; private set; }

        public event Action<int> SkillPointsEarned;
        public event Action<SkillId> SkillLearned;
        public bool HasSkill(SkillId id) => _learnedSkills.Contains(id);
        public static SkillId[] ToolTrialSkills(ToolId tool)
        {
            // Hands, shovel and magnet map to branches 0, 4 and 5; any other tool gets no trial.
            int branch = tool == ToolId.Hands ? 0 : tool == ToolId.Shovel ? 4 : tool == ToolId.Magnet ? 5 : -1;
            if (branch < 0) return Array.Empty<SkillId>();
            // Six shared bag and deposit nodes; the result adds six from the tool branch, twelve
            // ids in all.
            var ids = new[] { SkillId.BagTraining, SkillCatalog.NodeId(1, 0, 1), SkillCatalog.NodeId(1, 0, 2),
                              SkillId.DepositTraining, SkillCatalog.NodeId(2, 0, 1), SkillCatalog.NodeId(2, 0, 2) };
            if (branch == 0)
                return ids.Concat(new[] { SkillCatalog.RootId(0), SkillCatalog.NodeId(0, 0, 1), SkillCatalog.NodeId(0, 0, 3), SkillCatalog.NodeId(0, 0, 5), SkillCatalog.NodeId(0, 1, 1), SkillCatalog.NodeId(0, 2, 1) }).ToArray();
            return ids.Concat(new[] { SkillCatalog.RootId(branch), SkillCatalog.NodeId(branch, 0, 1), SkillCatalog.NodeId(branch, 0, 2), SkillCatalog.NodeId(branch, 1, 1), SkillCatalog.NodeId(branch, 1, 2), SkillCatalog.NodeId(branch, 2, 1) }).ToArray();
        }

        public bool TryApplyToolTrial(ToolId tool)
        {
            // Trials need testing mode and an empty bag with no coins in flight, because
            // rebuilding skills can change capacity.
            if (!TestingLoadoutActive || CarriedCoins != 0 || ReservedCarryCoins != 0) return false;
            SkillId[] ids = ToolTrialSkills(tool);
            if (ids.Length == 0) return false;
            // Coin minimums are skipped, and the legacy ids are expanded before rebuilding.
            RestoreSkills(SkillCatalog.ExpandLegacyAllocation(ids), preserveToolUnlocks: true);
            EquippedTool = tool;
            RunRestored?.Invoke();
            ProgressChanged?.Invoke();
            return true;
        }

        public static SkillId[] HybridTrialSkills(bool lateGame)
        {
            var ids = new System.Collections.Generic.List<SkillId>();
            foreach (int branch in new[] { 0, 4, 5, 1, 2 })
            {
                ids.Add(SkillCatalog.RootId(branch));
                int track0Ranks = lateGame ? 8 : 2;
                // Early builds take the root and two track-0 ranks per branch; late builds take
                // all eight, then per-branch track-1 counts and five track-2 ranks for branches 0,
                // 4 and 5, so late branch 4 yields 1 + 8 + 7 + 5 = 21 ids.
                for (int rank = 1; rank <= track0Ranks; rank++) ids.Add(SkillCatalog.NodeId(branch, 0, rank));
                if (!lateGame) continue;
                int track1Ranks = branch == 5 ? 2 : branch == 4 ? 7 : branch == 2 ? 0 : branch == 1 ? 8 : 5;
                for (int rank = 1; rank <= track1Ranks; rank++) ids.Add(SkillCatalog.NodeId(branch, 1, rank));
                if (branch is 0 or 4 or 5)
                    for (int rank = 1; rank <= 5; rank++) ids.Add(SkillCatalog.NodeId(branch, 2, rank));
            }
            return ids.ToArray();
        }

        public bool TryApplyHybridTrial(bool lateGame)
        {
            if (!TestingLoadoutActive || CarriedCoins != 0 || ReservedCarryCoins != 0) return false;
            RestoreSkills(SkillCatalog.ExpandLegacyAllocation(HybridTrialSkills(lateGame)), true);
            EquippedTool = ToolId.Hands;
            RunRestored?.Invoke();
            ProgressChanged?.Invoke();
            return true;
        }

        public bool IsSkillDiscovered(SkillId id)
        {
            // Discovery ignores point cost and coin minimums; a skill shows once it is learned, or
            // once it is not excluded and its requirements, branch root and parent or linked
            // junction are learned.
            SkillDefinition skill = SkillTree.Get(id);
            if (skill == null) return false;
            if (HasSkill(id)) return true;
            if (skill.Excludes.HasValue && HasSkill(skill.Excludes.Value)) return false;
            foreach (SkillId prerequisite in skill.Requires) if (!HasSkill(prerequisite)) return false;
            if (!skill.Parent.HasValue) return true;
            if (!HasSkill(SkillTree.RootId(skill.Branch))) return false;
            return HasSkill(skill.Parent.Value) || skill.Connections.Any(HasSkill);
        }

        private float Bonus(SkillId id, float amount) => HasSkill(id) ? amount : 0f;

        public SkillAvailability GetSkillAvailability(SkillId id)
        {
            if (HasSkill(id)) return SkillAvailability.Learned;
            // Lock reasons are checked without point cost, so Locked means structural gaps or coin
            // minimums and Unaffordable means only points are missing.
            if (SkillLockReason(id, includePointCost: false) != null) return SkillAvailability.Locked;
            return AvailableSkillPoints >= SkillTree.Get(id).Cost ? SkillAvailability.Affordable : SkillAvailability.Unaffordable;
        }

        public string SkillLockReason(SkillId id) => SkillLockReason(id, includePointCost: true);

        /// <summary>
        /// Extra parents accepted for the listed ids, used only when restoring a vault tree.
        /// </summary>
        private static SkillId? FormerHandParent(SkillId id) => (int)id switch
        { 1002 => SkillId.QuickHands, 1007 => SkillId.DoubleDive, 1012 => SkillId.GhostDebut,
          1014 => SkillId.GhostGang, 1016 => SkillId.DeepProbe, _ => null };

        private string SkillLockReason(SkillId id, bool includePointCost, bool preserveToolUnlock = false, bool allowFormerHandParent = false)
        {
            // The checks run in a fixed order and the first failure is returned: unknown, learned,
            // excluded, required, root, parent, coin minimum, then points; null means learnable.
            SkillDefinition skill = SkillTree.Get(id);
            if (skill == null) return "Unknown skill";
            if (HasSkill(id)) return "Learned";
            if (skill.Excludes.HasValue && HasSkill(skill.Excludes.Value)) return "Locked by " + SkillTree.Get(skill.Excludes.Value).Name;
            foreach (SkillId prerequisite in skill.Requires)
                if (!HasSkill(prerequisite)) return "Requires " + SkillTree.Get(prerequisite).Name;
            if (skill.Parent.HasValue)
            {
                if (!HasSkill(SkillTree.RootId(skill.Branch))) return "Requires " + SkillTree.Get(SkillTree.RootId(skill.Branch)).Name;
                bool parent = HasSkill(skill.Parent.Value);
                foreach (SkillId connection in skill.Connections) parent |= HasSkill(connection);
                // Older parent links, and the Power Circuit and Dig Erupt links, count only during
                // restore, so existing saves keep skills whose parent changed.
                if (!parent && allowFormerHandParent)
                {
                    parent |= FormerHandParent(id) is SkillId former && HasSkill(former);
                    if (UsesV11Balance && id == SkillId.OverloadSurge) parent |= HasSkill(SkillId.PowerCircuit);
                    if (id == SkillId.FlowState) parent |= HasSkill(SkillId.DigErupt);
                }
                if (!parent) return "Requires " + SkillTree.Get(skill.Parent.Value).Name + (skill.Connections.Length > 0 ? " or a linked junction" : "");
            }
            // Minimum coin requirements are skipped while testing or preserving tool unlocks.
            if (!TestingLoadoutActive && !preserveToolUnlock && LifetimeCollectedCoins < skill.MinimumCoins)
                return $"Collect {skill.MinimumCoins - CollectedCoins:N0} more coins ({CollectedCoins:N0}/{skill.MinimumCoins:N0})";
            if (includePointCost && AvailableSkillPoints < skill.Cost) return $"Need {skill.Cost - AvailableSkillPoints} more skill point{(skill.Cost - AvailableSkillPoints == 1 ? "" : "s")}";
            return null;
        }

        public bool TryLearnSkill(SkillId id)
        {
            if (SkillLockReason(id) != null) return false;
            // The skill is recorded before its reward is applied and the next pin chosen, so
            // listeners already see it as learned.
            _learnedSkills.Add(id);
            SpentSkillPoints += SkillTree.Get(id).Cost;
            ApplyLearnedReward(SkillTree.Get(id));
            TrackNextUpgrade(id);
            SkillLearned?.Invoke(id);
            ProgressChanged?.Invoke();
            return true;
        }

        public bool SelectQuickBuy(SkillId id)
        {
            SkillDefinition skill = SkillTree.Get(id);
            // Locked skills can be pinned; only learned or excluded skills are refused, and the
            // queue walks the player to the pinned one.
            if (skill == null || HasSkill(id) || (skill.Excludes.HasValue && HasSkill(skill.Excludes.Value))) return false;
            PinnedSkill = id;
            _explicitQuickBuyDestination = true;
            ProgressChanged?.Invoke();
            return true;
        }

        public SkillId? MissingPrerequisite(SkillId id)
        {
            SkillDefinition skill = SkillTree.Get(id);
            if (skill == null || HasSkill(id)) return null;
            // Returns the first gap in the order requirements, branch root, then parent, and null
            // when any linked junction stands in for the parent.
            foreach (SkillId prerequisite in skill.Requires) if (!HasSkill(prerequisite)) return prerequisite;
            if (!skill.Parent.HasValue) return null;
            if (!HasSkill(SkillTree.RootId(skill.Branch))) return SkillTree.RootId(skill.Branch);
            bool parent = HasSkill(skill.Parent.Value);
            foreach (SkillId connection in skill.Connections) parent |= HasSkill(connection);
            return parent ? null : skill.Parent.Value;
        }

        // Explicit Quick Buy follows its saved prerequisite queue. Passive branching still
        // uses the old compact default: another incomplete same-parent node in that lane.
        private void TrackNextUpgrade(SkillId id)
        {
            if (PinnedSkill.HasValue)
            {
                // An unlearned pin is kept. Once it is learned, an explicit pin is simply cleared,
                // while an automatic one is replaced by the next child below.
                if (!HasSkill(PinnedSkill.Value)) return;
                PinnedSkill = null;
                if (_explicitQuickBuyDestination) { _explicitQuickBuyDestination = false; return; }
            }
            _explicitQuickBuyDestination = false;
            PinnedSkill = null;
            SkillDefinition skill = SkillTree.Get(id);
            // The automatic pick is the first unlearned, non-excluded child of the skill just
            // learned in the same branch: children with lane −1 under a tier-0 skill, otherwise
            // the same lane.
            foreach (SkillDefinition candidate in SkillTree.All)
                if (candidate.Parent == id && candidate.Branch == skill.Branch && !HasSkill(candidate.Id)
                    && (skill.Tier == 0 ? candidate.Lane == -1 : candidate.Lane == skill.Lane)
                    && (!candidate.Excludes.HasValue || !HasSkill(candidate.Excludes.Value)))
                { PinnedSkill = candidate.Id; return; }
        }

        public List<SkillId> QuickBuyQueue()
            => PinnedSkill.HasValue ? SkillLearningQueue(PinnedSkill.Value) : new List<SkillId>();

        public List<SkillId> SkillLearningQueue(SkillId target)
        {
            // Depth-first, prerequisites first: requirements, then the branch root, then the
            // parent when no junction is learned, then the skill itself. If C's parent is B under
            // root R and none are learned, the queue is R, B, C.
            var queue = new List<SkillId>(); var visited = new HashSet<SkillId>();
            void Visit(SkillId id)
            {
                // Learned skills and ones already visited are skipped, which also ends any cycle.
                if (HasSkill(id) || !visited.Add(id)) return;
                SkillDefinition skill = SkillTree.Get(id); if (skill == null) return;
                foreach (SkillId prerequisite in skill.Requires) Visit(prerequisite);
                if (skill.Parent.HasValue)
                {
                    Visit(SkillTree.RootId(skill.Branch));
                    bool connected = HasSkill(skill.Parent.Value);
                    foreach (SkillId connection in skill.Connections) connected |= HasSkill(connection);
                    if (!connected) Visit(skill.Parent.Value);
                }
                queue.Add(id);
            }
            Visit(target);
            return queue;
        }

        public bool TryLearnPinnedSkill()
        {
            var queue = QuickBuyQueue();
            // Only the first queued step is attempted, so each call learns at most one skill.
            return queue.Count > 0 && TryLearnSkill(queue[0]);
        }
        public int EarnedSkillPoints { get; private set; }
        public int SpentSkillPoints { get; private set; }
        /// <summary>
        /// Testing adds 1000 points on top of the earned ones without changing EarnedSkillPoints.
        /// </summary>
        public int AvailableSkillPoints => EarnedSkillPoints + (TestingLoadoutActive ? TestingSkillPoints : 0)
            - SpentSkillPoints;
        public int SkillProgressCoins { get; private set; }
        public int NextSkillPointCost { get; private set; } = SkillCatalog.CoinsForNextPoint(0);
        /// <summary>
        /// Normal runs top out at the tree's final-point coin count; freeplay runs top out once
        /// earned points reach the tree's total cost.
        /// </summary>
        public bool SkillPointsMaxed => SkillTree.All.Length == 0 || (!IsFreeplay
            ? CollectedCoins >= SkillTree.FinalPointCoins : EarnedSkillPoints >= SkillTree.TotalPointCost);
        public float SkillPointProgress => SkillPointsMaxed ? 1f : (float)SkillProgressCoins / NextSkillPointCost;

        private void RefreshSkillProgress(bool notify)
        {
            int previous = EarnedSkillPoints;
            // The coin curve gives points, progress and next cost from CollectedCoins; the legacy
            // credit is then added.
            EarnedSkillPoints = SkillTree.PointsAt(CollectedCoins, out int progress, out int nextCost) + _legacySkillPointCredit;
            if (IsFreeplay)
            {
                // Freeplay pays one point per MaximumPointCost lifetime coins beyond the first
                // vault, on top of the run budget, capped at the tree's total. With one completion
                // and a maximum cost of 100,000, 250,000 current coins give 2 extra points and
                // 50,000 progress.
                long lifetimeExcess = LifetimeCollectedCoins - TotalCoinGoal;
                nextCost = SkillTree.MaximumPointCost;
                EarnedSkillPoints = (int)Math.Min(SkillTree.TotalPointCost, (long)SkillTree.RunPointBudget + _legacySkillPointCredit + lifetimeExcess / nextCost);
                progress = (int)(lifetimeExcess % nextCost);
            }
            SkillProgressCoins = progress;
            NextSkillPointCost = nextCost;
            // The event carries how many points were gained, and fires only on gains.
            if (notify && EarnedSkillPoints > previous) SkillPointsEarned?.Invoke(EarnedSkillPoints - previous);
        }

        private SkillId[] CaptureSkills()
        {
            var skills = new System.Collections.Generic.List<SkillId>();
            // Returned in tree order and only for skills in the current tree.
            foreach (SkillDefinition skill in SkillTree.All)
                if (HasSkill(skill.Id)) skills.Add(skill.Id);
            return skills.ToArray();
        }

        private void RestoreSkills(SkillId[] ids, bool preserveToolUnlocks = true, bool preserveOwnedAllocation = false)
        {
            // Every skill-driven state is reset, including items, timers, rhythm, Master Grip and
            // pending chute coins, so a rebuild begins from nothing.
            _learnedSkills.Clear(); _skillBonuses = default; _skillDescriptionCache.Clear(); _ownedItems.Clear(); ShovelUnlocked = MagnetUnlocked = VacuumUnlocked = false; SpentSkillPoints = 0;
            _rushUntil = _rushReady = 0f; _bankedSinceEmpty = 0; ResetHandRhythm(); ResetMasterGrip(); _bankedChargeUntil = 0f;
            _chuteOverdriveUntil = _chuteOverdriveReady = 0f; _pendingChuteCoins = 0d;
            RefreshSkillProgress(notify: false);
            if (ids == null) return;
            var saved = new HashSet<SkillId>(ids);
            // Each pass learns every saved skill whose lock check now passes, so children learned
            // after their parents succeed on a later pass; this stops when a pass adds nothing or
            // after one pass per tree node. Skills that never pass are dropped.
            for (int guard = 0; guard < SkillTree.All.Length; guard++)
            {
                bool progressed = false;
                foreach (SkillDefinition skill in SkillTree.All)
                {
                    // Point cost is enforced unless the owned allocation is preserved; coin
                    // minimums are skipped while tool unlocks are preserved; former parents are
                    // accepted on vault trees.
                    if (!saved.Contains(skill.Id) || SkillLockReason(skill.Id, !preserveOwnedAllocation, preserveToolUnlocks, SkillTree.IsVault) != null) continue;
                    _learnedSkills.Add(skill.Id); SpentSkillPoints += skill.Cost; ApplyLearnedReward(skill); progressed = true;
                }
                if (!progressed) break;
            }
            if (preserveOwnedAllocation)
            {
                // Overspend becomes credit: 40 points spent against 35 earned on the coin curve
                // raises the credit to at least 5.
                _legacySkillPointCredit = Math.Max(_legacySkillPointCredit, Math.Max(0, SpentSkillPoints - SkillTree.PointsAt(CollectedCoins, out _, out _)));
                RefreshSkillProgress(false);
            }
        }

        private void ApplyLearnedReward(SkillDefinition skill)
        {
            // Bonuses add up across skills; reward items switch the shovel and magnet flags from
            // the item set.
            _skillBonuses.Add(skill.Bonuses);
            _skillDescriptionCache.Clear();
            if (skill.Reward.HasValue) _ownedItems.Add(skill.Reward.Value);
            ShovelUnlocked = _ownedItems.Contains(ItemId.Shovel);
            MagnetUnlocked = _ownedItems.Contains(ItemId.Magnet);
        }

        /// <summary>
        /// Growth values add before exponentiation, so two skills with growth 0.1 multiply capacity
        /// by e^0.2 ≈ 1.22.
        /// </summary>
        public float SkillCarryMultiplier => Mathf.Exp(_skillBonuses.CarryGrowth);
        public float ShovelScoopRadiusCap => 1.5f + (UsesV11Balance ? _skillBonuses.ShovelRadiusCap : 0f);
        public float SkillTravelMultiplier => 1f;
        public bool SkillDoubleJump => false;
        private float SkillMovementBonus => _skillBonuses.Movement;

        private float SkillDepositMultiplier => Mathf.Exp(_skillBonuses.DepositGrowth);
        public event Action GoldRushStarted;
        /// <summary>
        /// Rush needs the rank-8 branch 2 track 0 skill; losing the skill ends it even before its
        /// time runs out.
        /// </summary>
        public bool GoldRushActive => HasSkill(SkillCatalog.NodeId(2, 0, 8)) && Time.time < _rushUntil;
        public float GoldRushSeconds => GoldRushActive ? _rushUntil - Time.time : 0f;
        public float GoldRushDuration => 20f + _skillBonuses.RushDuration;

        private void OnSkillDeposit(int deposited)
        {
            // Triggers are checked only when a deposit empties the bag; until then deposits
            // accumulate.
            _bankedSinceEmpty += deposited;
            if (CarriedCoins != 0) return;
            // Rush starts when its 40 s cooldown has passed and at least 10% of capacity, rounded
            // up, was banked since the bag was last empty; capacity 95 needs 10 coins. The
            // cooldown is counted from the start of the rush.
            if (HasSkill(SkillCatalog.NodeId(2, 0, 8)) && Time.time >= _rushReady
                && _bankedSinceEmpty >= Mathf.CeilToInt(CarryCapacity * 0.1f))
            {
                _rushUntil = Time.time + GoldRushDuration;
                _rushReady = Time.time + 40f;
                GoldRushStarted?.Invoke();
            }
            // Banked charge uses the same threshold but no cooldown, and it lasts 8 s.
            if (HasSkill(SkillCatalog.NodeId(5, 2, 6)) && _bankedSinceEmpty >= Mathf.CeilToInt(CarryCapacity * 0.1f))
                _bankedChargeUntil = Time.time + 8f;
            _bankedSinceEmpty = 0;
        }

        public ToolDefinition ApplyToolSkills(ToolDefinition tool)
        { return ApplyToolSkills(tool, HandRhythmStacks, false, CarriedCoins >= CarryCapacity * .5f); }

        public ToolDefinition ToolForStats(ToolDefinition tool, bool fullStreak)
            => ApplyToolSkills(tool, fullStreak && FlowStateUnlocked ? MaximumHandRhythmStacks : 0, false, false);
        private ToolDefinition ApplyToolSkills(ToolDefinition tool, int stacks, bool goldRush, bool halfFull, SkillDefinition preview = null)
        {
            bool Own(SkillId id) => HasSkill(id) || preview != null && preview.Id == id;
            SkillBonuses b = _skillBonuses;
            // The preview skill's bonuses are added to a local copy, so the learned bonuses are
            // not changed.
            if (preview != null && !HasSkill(preview.Id)) b.Add(preview.Bonuses);
            // The Cyclone's stats come from the pocket bank and skip every tool skill below.
            if (tool.id == ToolId.Cyclone)
            {
                tool.radius = PocketBankRange;
                tool.strength = PocketBankRate;
                tool.interval = 1f; tool.reach = 8f;
                return tool;
            }
            if (tool.id == ToolId.Shovel) { tool.reach = 2.8f; tool.radius = 1.25f; }
            if (tool.id == ToolId.Magnet) { tool.reach = 5.5f; tool.radius = 1.1f; }
            // Speed growths add before exponentiation: a total of ln 2 doubles speed, halving a 1
            // s hand interval to 0.5 s.
            float speed = Mathf.Exp(b.HandSpeedGrowth + b.ShovelSpeedGrowth + b.MagnetSpeedGrowth + b.HandlingGrowth);
            float coins = Mathf.Exp((tool.id == ToolId.Hands ? b.HandCoinGrowth : 0f) + b.ToolCoinGrowth + b.ShovelCoinGrowth + b.MagnetCoinGrowth);
            float areaGrowth = Mathf.Exp(b.HandRadiusGrowth) * (1f + b.ShovelRadius + b.PoweredRadius);
            if (tool.id == ToolId.Hands)
            { tool.strength = 1; tool.interval = 1f; tool.radius = .22f + (Own(SkillId.GhostHands) ? .28f : 0f) + (Own(SkillId.GhostSearch) ? TwoHandedTimingTail : 0f); }
            else if (tool.id == ToolId.Shovel)
            { tool.strength = 4; tool.interval = 1.2f; }
            else if (tool.id == ToolId.Magnet)
            { tool.strength = 3; tool.interval = .7f; }
            // V11 uses FlowSpeedBonus, which gives half scale to non-hand tools; the legacy path
            // gives them one third. A full 20-stack Flow State streak with hands makes speed ×1.6.
            speed *= UsesV11Balance ? 1f + FlowSpeedBonus(tool.id, stacks) : 1f + stacks * CurrentHandRhythmSpeedPerStack * (tool.id == ToolId.Hands ? 1f : 1f / 3f);
            if (Own(SkillCatalog.NodeId(0, 0, 8))) { coins *= 1f + stacks * HandFlowBatchPerStack; areaGrowth *= 1f + stacks * HandFlowRadiusPerStack; }
            if (Own(SkillCatalog.NodeId(5, 1, 8))) { areaGrowth *= .45f; tool.reach *= 1.7f; }
            if (Own(SkillCatalog.NodeId(5, 2, 8))) tool.reach *= .65f;
            if (Own(SkillCatalog.NodeId(0, 2, 6)) && stacks > 0 && halfFull) speed *= 1.25f;
            if (goldRush) speed *= 1.8f;
            // Coins scale the base strength before flat coins are added, then the value is rounded
            // and clamped to 1 through TotalCoinGoal; hands with growth 0 and 2 flat coins give 3.
            tool.strength = Mathf.RoundToInt(Mathf.Clamp(tool.strength * coins + b.ToolFlatCoins, 1, TotalCoinGoal));
            float floor = tool.id is ToolId.Hands or ToolId.Shovel or ToolId.Magnet ? 0.02f : 0.02f;
            tool.interval = Mathf.Max(floor, tool.interval / speed);
            // Flight time shrinks with the square root of speed, so doubling speed cuts it by
            // about 29%, down to 0.08 s.
            tool.flightDuration = Mathf.Max(.08f, tool.flightDuration / Mathf.Sqrt(speed));
            tool.radius = Mathf.Min(12f, tool.radius * areaGrowth);
            tool.reach *= 1 + b.Reach + b.HandReach;
            // The shovel is held to 5 m reach and its scoop cap, applied after every multiplier
            // above.
            if (tool.id == ToolId.Shovel) { tool.reach = Mathf.Min(tool.reach, 5f); tool.radius = Mathf.Min(tool.radius, 1.5f + (UsesV11Balance ? b.ShovelRadiusCap : 0f)); }
            return tool;
        }

        public IReadOnlyList<SpilledGold> Spills => _spills;
        public int SpilledCoins { get { int total = 0; foreach (SpilledGold spill in _spills) total += spill.coins; return total;} }
        public int SpillCarriedCoins(Vector3 position)
        {
            if (CarriedCoins <= 0 || !Finite(position)) return 0;
            // Everything in the bag spills except a protected final coin; reservations stay in
            // place.
            int spilled = CarriedCoins - ProtectedFinalCoinCount;
            if (spilled <= 0) return 0;
            // A spill within 1 m, compared by squared distance, absorbs the new coins instead of
            // adding a second pile.
            int existing = _spills.FindIndex(s => (s.position - position).sqrMagnitude < 1f);
            if (existing >= 0) { SpilledGold spill = _spills[existing]; spill.coins += spilled; _spills[existing]=spill; }
            else _spills.Add(new SpilledGold(position, spilled));
            CarriedCoins -= spilled;
            ProgressChanged?.Invoke(); return spilled;
        }

        public int RecoverSpilledCoins(int index, int maximum)
        {
            if (index < 0 || index >= _spills.Count) return 0;
            SpilledGold spill = _spills[index];
            // Limited by the pile, the caller's maximum and free bag room; emptied piles are
            // removed, which shifts later indices down.
            int amount = Mathf.Min(spill.coins, Mathf.Max(0, maximum), Mathf.Max(0, CarryCapacity - CarriedCoins - _reservedCarryCoins));
            if (amount <= 0) return 0;
            CarriedCoins += amount; spill.coins -= amount;
            if (spill.coins == 0) _spills.RemoveAt(index); else _spills[index] = spill;
            RaiseProgressAndCompletion();
            return amount;
        }

        private static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);

        public static bool ValidSpills(GameSaveData data)
        {
            // Summed in long so large saved values cannot overflow; every spill must be positive
            // and finite, and everything placed must fit within the coins collected.
            long placed = (long)data.money + data.carriedCoins + data.trapCoins;
            if (data.spilledGold != null)
                foreach (SpilledGold spill in data.spilledGold)
                {
                    if (spill.coins <= 0 || !Finite(spill.position)) return false;
                    placed += spill.coins;
                }
            return placed <= data.collectedCoins;
        }

        private void RestoreSpills(GameSaveData data)
        {
            _spills.Clear();
            // Restored piles share only the coins not accounted for elsewhere, and earlier entries
            // claim first: 50 unplaced coins with piles of 30 and 40 restore 30 and 20.
            int dug = Mathf.Max(0, CollectedCoins - CarriedCoins - TrapCoins - Money);
            if (data.spilledGold == null) return;
            foreach (SpilledGold spill in data.spilledGold)
            {
                if (!Finite(spill.position) || spill.coins <= 0) continue;
                int restored = Mathf.Min(dug, spill.coins);
                if (restored > 0) _spills.Add(new SpilledGold(spill.position, restored));
                dug -= restored;
            }
        }

        public static readonly string[] LateTestingBuildNames = {
            "Late hands", "Late shovel", "Late magnet", "Late chutes", "Late hybrid" };

        public static SkillId[] LateTestingBuildSkills(LateTestingBuild build)
        {
            int[] preferred;
            int[] secondary;
            int[] branchOrder;
            switch (build)
            {
                case LateTestingBuild.Hands:
                    preferred = new[] { 20002, 30012, 30023 };
                    secondary = new[] { 1106, 1217, 1225, 1321, 1108, 1304 };
                    branchOrder = new[] { 1, 2, 3, 0 };
                    break;
                case LateTestingBuild.Shovel:
                    preferred = new[] { 20402, 30412, 30423 };
                    secondary = new[] { 1106, 1217, 1225, 1321, 1304, 1108 };
                    branchOrder = new[] { 1, 2, 3, 4 };
                    break;
                case LateTestingBuild.Magnet:
                    preferred = new[] { 20502, 30523, 1517 };
                    secondary = new[] { 1106, 1217, 1225, 1321, 1304, 1108 };
                    branchOrder = new[] { 1, 2, 3, 5 };
                    break;
                case LateTestingBuild.Chutes:
                    preferred = new[] { 30602, 1208, 1502, 1522 };
                    secondary = new[] { 1104, 1217, 1321, 1222 };
                    branchOrder = new[] { 1, 2, 3, 6, 5 };
                    break;
                case LateTestingBuild.Hybrid:
                    preferred = new[] { 1018, 1408, 1508, 1028, 1412, 1522 };
                    secondary = new[] { 1104, 1203, 1321, 1222, 1217 };
                    branchOrder = new[] { 1, 2, 3, 0, 4, 5, 6 };
                    break;
                default: return Array.Empty<SkillId>();
            }
            // Skills are added by closure: each candidate brings its unchosen roots, parents and
            // requirements, and the whole group is accepted only if it fits the run point budget.
            var chosen = new HashSet<SkillId>(); var ordered = new List<SkillId>(); int spent = 0;
            bool Add(int value)
            {
                var pending = new List<SkillId>();
                if (!Close((SkillId)value, pending, new HashSet<SkillId>())) return false;
                int cost = 0; foreach (SkillId id in pending) cost += SkillCatalog.Get(id).Cost;
                if (spent + cost > SkillCatalog.RunPointBudget) return false;
                foreach (SkillId id in pending) { chosen.Add(id); ordered.Add(id); }
                spent += cost; return true;
            }
            // Collects an ordered, dependencies-first set into pending; a cycle, unknown id or
            // exclusion against chosen or pending skills rejects the whole closure.
            bool Close(SkillId id, List<SkillId> pending, HashSet<SkillId> visiting)
            {
                if (chosen.Contains(id) || pending.Contains(id)) return true;
                if (!visiting.Add(id)) return false;
                SkillDefinition skill = SkillCatalog.Get(id);
                if (skill == null) return false;
                if (skill.Parent.HasValue && (!Close(SkillCatalog.RootId(skill.Branch), pending, visiting) || !Close(skill.Parent.Value, pending, visiting))) return false;
                foreach (SkillId prerequisite in skill.Requires) if (!Close(prerequisite, pending, visiting)) return false;
                if (skill.Excludes.HasValue && (chosen.Contains(skill.Excludes.Value) || pending.Contains(skill.Excludes.Value))) return false;
                if (chosen.Any(x => SkillCatalog.Get(x).Excludes is SkillId e && e == id)) return false;
                if (pending.Any(x => SkillCatalog.Get(x).Excludes is SkillId e && e == id)) return false;
                pending.Add(id); visiting.Remove(id); return true;
            }
            // Every preferred pick must fit or the build returns empty; secondary picks are
            // best-effort, and the remainder fills tier by tier in the build's branch order.
            foreach (int id in preferred) if (!Add(id)) return Array.Empty<SkillId>();
            foreach (int id in secondary) Add(id);
            for (int tier = 0; tier <= SkillCatalog.PurchasesPerLane; tier++)
                foreach (int branch in branchOrder) foreach (SkillDefinition node in SkillCatalog.All)
                    if (node.Branch == branch && node.Tier == tier && !chosen.Contains(node.Id)) Add((int)node.Id);
            return ordered.ToArray();
        }

        public bool TryApplyLateTestingBuild(LateTestingBuild build)
        {
            if (!TestingLoadoutActive || CarriedCoins != 0 || ReservedCarryCoins != 0) return false;
            SkillId[] ids = LateTestingBuildSkills(build);
            if (ids.Length == 0) return false;
            var previous = CaptureSkills();
            ToolId previousTool = EquippedTool;
            // Rebuilt with point cost enforced but coin minimums skipped; any requested skill that
            // fails rolls back to the previous set and tool.
            RestoreSkills(ids);
            foreach (SkillId id in ids) if (!HasSkill(id))
                { RestoreSkills(previous); EquippedTool = previousTool; return false; }
            PinnedSkill = null;
            _explicitQuickBuyDestination = false;
            // Each build equips its matching tool; the chute build uses the magnet.
            EquippedTool = build == LateTestingBuild.Shovel ? ToolId.Shovel
                : build == LateTestingBuild.Magnet || build == LateTestingBuild.Chutes ? ToolId.Magnet : ToolId.Hands;
            RunRestored?.Invoke(); ProgressChanged?.Invoke(); return true;
        }

        public static float JackhammerFallMultiplier(float drop)
            => 1f + 2f * Mathf.Log(1f + Mathf.Max(0f, drop - 3f) / 20f) / Mathf.Log(3f);

        public int JackhammerCoinBudget(ToolDefinition tool, float drop = 0f)
        {
            // Heavy Strike raises the base to its heavy coin count when larger. Strength 5, power
            // 20 and no drop give 100, capped at TotalCoinGoal.
            float basePower = HeavyStrikeUnlocked ? Mathf.Max(tool.strength, PickupEffectsForStats(tool).HeavyCoins) : tool.strength;
            return Mathf.RoundToInt(Mathf.Min(TotalCoinGoal, basePower * JackhammerPower * JackhammerFallMultiplier(drop)));
        }
        public float JackhammerRadius(ToolDefinition tool, float drop = 0f)
        {
            // At least 1.25 m of tool radius times the width, then clamped to 2.5 through 12 and
            // grown by the fifth root of the fall factor; 2.5 m at a 43 m drop becomes about 3.1
            // m, with 15 m as the limit.
            float baseRadius = Mathf.Max(1.25f, tool.radius) * JackhammerWidth;
            if (HeavyStrikeUnlocked) baseRadius = Mathf.Max(baseRadius, PickupEffectsForStats(tool).HeavyRadius * 1.5f);
            return Mathf.Min(15f, Mathf.Clamp(baseRadius, 2.5f, 12f) * Mathf.Pow(JackhammerFallMultiplier(drop), 0.2f));
        }
        public float JackhammerDepth(float drop = 0f)
            => Mathf.Min(4.5f, JackhammerLayerDepth * Mathf.Sqrt(JackhammerFallMultiplier(drop)));

        public float ExpectedMagnetPulseCoins(ToolDefinition tool)
        {
            PickupEffectStats stats = MagnetPulseEffects(tool);
            float p = ChainContinueChance;
            // Guaranteed jumps plus a geometric series of further jumps up to 32 in total; 8 jumps
            // at p = 0.25 give about 8.33.
            float expectedJumps = stats.ChainJumps + p * (1 - Mathf.Pow(p, 32 - stats.ChainJumps)) / (1 - p);
            return stats.ChainCoins * expectedJumps;
        }

        public PickupEffectStats MagnetPulseEffects(ToolDefinition tool)
        {
            PickupEffectStats stats = PickupEffectsForStats(tool);
            // Pulses take the larger of strength per batch and the boosted chain count, with at
            // least 3 forks and 8 jumps.
            stats.ChainCoins = Mathf.Max(tool.strength * MagnetPulseBatches, Mathf.RoundToInt(stats.ChainCoins * (2f + MagnetPulseBatches * .1f)));
            stats.ChainForks = Mathf.Max(3, stats.ChainForks);
            stats.ChainJumps = Mathf.Max(8, stats.ChainJumps);
            stats.ChainRadius = Mathf.Clamp(stats.ChainRadius * MagnetPulseRadius, 1.5f, UsesV11Balance && HasSkill(SkillId.MagneticAnchor) ? 5.625f : 4.5f);
            stats.ChainRange *= 1.75f;
            return stats;
        }

        // Pass -1 for the current stateful stacks.
        public PickupEffectStats PickupEffectsForStats(ToolDefinition tool, int stacks = -1, bool temporaryBonuses = true)
        {
            if (stacks < 0) stacks = HandRhythmStacks;
            float powerGrowth = 1f;
            float recoveryScale = 1f;
            // Heavy multiplier tiers are 3, 4.5 and 6 with coin floors 12, 48 and 96; under V11
            // the growth multiplies after the floor, so the floor scales too.
            float heavyPowerGrowth = (WorldBreakerUnlocked ? 6f : DeepImpactUnlocked ? 4.5f : 3f) * Mathf.Exp(_skillBonuses.HeavyPowerGrowth);
            if (temporaryBonuses && HasSkill(SkillId.StolenShift) && CarriedCoins >= CarryCapacity * .5f) heavyPowerGrowth *= 1.5f;
            float heavyCoins = Mathf.Max(WorldBreakerUnlocked ? 96 : DeepImpactUnlocked ? 48 : 12,
                tool.strength * heavyPowerGrowth * powerGrowth);
            if (UsesV11Balance)
            {
                heavyCoins = Mathf.Max(WorldBreakerUnlocked ? 96 : DeepImpactUnlocked ? 48 : 12,
                    tool.strength * (WorldBreakerUnlocked ? 6f : DeepImpactUnlocked ? 4.5f : 3f)) * Mathf.Exp(_skillBonuses.HeavyPowerGrowth);
                if (temporaryBonuses && HasSkill(SkillId.StolenShift) && CarriedCoins >= CarryCapacity * .5f)
                    heavyCoins *= 1.5f;
            }
            return new PickupEffectStats
            {
                HeavyRadius = Mathf.Clamp(Mathf.Max(WorldBreakerUnlocked ? 4 : 1, tool.radius * (DeepImpactUnlocked ? 2.4f : 1.6f)) * HeavyStrikeRadiusMultiplier, 1f, 8f),
                HeavyCoins = Mathf.RoundToInt(Mathf.Min(TotalCoinGoal, heavyCoins * (tool.id == ToolId.Shovel ? UsesV11Balance ? 1.5f : 1f : .7f))),
                HeavyRecovery = HeavyStrikeRecovery * recoveryScale,
                ChainRadius = Mathf.Clamp(tool.radius * .65f, SuperconductorUnlocked ? 1f : .45f, 2.2f),
                ChainRange = (ChainStormUnlocked ? 5 : 3) * ChainRangeMultiplier,
                ChainCoins = Mathf.Min(TotalCoinGoal, Mathf.RoundToInt(Mathf.Max(4, tool.strength) * (SuperconductorUnlocked ? 1.5f : 1f) * powerGrowth * ChainBatchMultiplier * (tool.id == ToolId.Magnet ? 1 : .7f))),
                ChainJumps = ChainJumps, ChainForks = ChainForks,
                ChainRecovery = ChainRecoveryForStats(temporaryBonuses) * recoveryScale
            };
        }

        public bool MagneticShoesUnlocked => HasSkill(SkillCatalog.NodeId(3, 0, 8));
        public int ShoeBatch
        {
            get
            {
                // Estimates one fifth of the equipped tool's coins per second over one shoe
                // interval, at least 1; strength 3 every 0.5 s over 0.75 s gives 0.9, which rounds
                // up to the minimum of 1.
                ToolDefinition tool = ApplyToolSkills(Array.Find(ItemCatalog.CreateToolTuning(), t => t.id == EquippedTool));
                return Mathf.Max(1, Mathf.FloorToInt(tool.strength / Mathf.Max(.02f, tool.interval) * .2f * ShoeInterval));
            }
        }
        public float ShoeInterval => .75f * Mathf.Exp(-_skillBonuses.ShoeSpeedGrowth);
        public float ShoeRadius => 1.2f;
        public bool ShoesWhileStationary => false;
        public bool BagPumpUnlocked => HasSkill(SkillCatalog.NodeId(3, 2, 1));
        public float BagPumpFraction => HandFlowBatchPerStack + _skillBonuses.PumpFraction;
        /// <summary>
        /// The tiny epsilon keeps float error from losing a coin at exact fractions; capacity 100
        /// at 0.05 gives 5.
        /// </summary>
        public int BagPumpBatch => Mathf.Max(1, Mathf.FloorToInt(CarryCapacity * BagPumpFraction + 0.0001f));
        public float BagPumpInterval => Mathf.Max(1f, BagPumpCycleSeconds * 20f - _skillBonuses.PumpIntervalReduction);
        public bool OverflowPumpUnlocked => HasSkill(SkillCatalog.NodeId(3, 2, 8));
        public double PendingChuteCoins => _pendingChuteCoins;
        /// <summary>
        /// Whole coins only, with a 1e-7 tolerance so 2.9999999 counts as 3.
        /// </summary>
        public int EarnedChuteCoins => (int)Math.Min(OrdinaryCoinGoal, Math.Floor(_pendingChuteCoins + 1e-07));

        public void AccrueChuteDrain(float seconds)
        {
            // Nothing accrues without chutes, after completion, once the world is empty, or for
            // non-finite or non-positive time.
            if (CoinChuteRank <= 0 || IsComplete || UnclaimedWorldCoins <= 0 || !float.IsFinite(seconds) || seconds <= 0f) return;
            _pendingChuteCoins = Math.Min(OrdinaryCoinGoal, _pendingChuteCoins + (double)seconds * CurrentChuteRate);
        }
        private void ConsumeEarnedChuteCoins(int coins)
            => _pendingChuteCoins = Math.Max(0d, _pendingChuteCoins - Mathf.Max(0, coins));
        public int BankChuteCoins(int coins)
        {
            // Only accrued whole coins are bankable.
            int requested = Mathf.Clamp(coins, 0, Mathf.Min(EarnedChuteCoins, UnclaimedWorldCoins));
            // Whole coins are removed from the pending pool before banking, which caps again at
            // the unclaimed world coins.
            ConsumeEarnedChuteCoins(Mathf.Min(requested, EarnedChuteCoins));
            return BankWorldCoins(requested);
        }

        public bool ChuteFlushUnlocked => UsesLegacySkillTree && HasSkill(SkillId.ChuteFlush);
        public int ChuteFlushBatch => UsesLegacySkillTree ? Mathf.RoundToInt(20f * Mathf.Exp(_skillBonuses.FlushGrowth)) : 0;

        public float NormalChuteFlushInterval => 15f * Mathf.Exp(-_skillBonuses.FlushSpeedGrowth);
        public float ChuteFlushInterval
        { get {
            // A 15 s base shortened exponentially by flush growth, further during overdrive, and
            // halved during Gold Rush.
            float interval = 15f * Mathf.Exp(-_skillBonuses.FlushSpeedGrowth - (ChuteOverdriveActive ? _skillBonuses.OverdriveFlushGrowth : 0f));
            return interval / (GoldRushActive ? 2 : 1);
        } }
        public float ChuteOverdriveDuration => 8f + _skillBonuses.OverdriveSeconds;
        public float ChuteOverdriveCooldown => 45f;
        public float ChuteOverdriveMultiplier => 3f + _skillBonuses.OverdrivePower;
        public bool ChuteOverdriveUnlocked => HasSkill(SkillCatalog.NodeId(6, 2, 1));
        public bool ChuteOverdriveActive => ChuteOverdriveUnlocked && Time.time < _chuteOverdriveUntil;
        public bool ChuteOverdriveReady => ChuteOverdriveUnlocked && Time.time >= _chuteOverdriveReady;
        public float ChuteOverdriveCooldownRemaining => Mathf.Max(0f, _chuteOverdriveReady - Time.time);
        /// <summary>
        /// Overdrive and Gold Rush stack: rate 1 with a 3× overdrive during rush gives 6 coins per
        /// second.
        /// </summary>
        public float CurrentChuteRate => PassiveChuteRate
            * (ChuteOverdriveActive ? ChuteOverdriveMultiplier : 1f) * (GoldRushActive ? 2f : 1f);
        public bool TryActivateChuteOverdrive()
        {
            // The 45 s cooldown starts at activation, so it includes the active seconds.
            if (!ChuteOverdriveReady || CoinChuteRank <= 0 || IsComplete) return false;
            _chuteOverdriveUntil = Time.time + ChuteOverdriveDuration; _chuteOverdriveReady = Time.time + ChuteOverdriveCooldown;
            ProgressChanged?.Invoke(); return true;
        }
        public FinalCoinStage FinalCoinStage { get; private set; }
        public bool EndingCurseSeen { get; private set; }
        public void MarkEndingCurseSeen()
        {
            // Records the ending only after completion, and only once.
            if (!IsComplete || EndingCurseSeen) return;
            EndingCurseSeen = true; ProgressChanged?.Invoke();
        }
        /// <summary>
        /// Presenting the final coin needs 999,999 coins deposited, with no coins left in bags,
        /// traps or spills.
        /// </summary>
        public bool FinalCoinReady => TotalDepositedCoins >= OrdinaryCoinGoal;
        public int ProtectedFinalCoinCount => FinalCoinStage == FinalCoinStage.Carried ? 1 : 0;
        /// <summary>
        /// The final coin waits when trap or spilled gold keeps deposits plus the bag below the
        /// goal; manual deliveries hold it back until then.
        /// </summary>
        public bool FinalDeliveryWaitingForGold => ProtectedFinalCoinCount > 0 && TotalDepositedCoins + CarriedCoins < TotalCoinGoal;
        /// <summary>
        /// Pumps and other automatic transfers never move a carried final coin; manual delivery
        /// moves it once nothing else is missing.
        /// </summary>
        public int BankableCarriedCoins(bool manual) => Mathf.Max(0, CarriedCoins - (!manual || FinalDeliveryWaitingForGold ? ProtectedFinalCoinCount : 0));
        public int PodiumCoinCount => FinalCoinStage == FinalCoinStage.Presented || FinalCoinStage == FinalCoinStage.Open ? 1 : 0;
        public bool PresentFinalCoin()
        {
            // The stages run Locked, Presented, Open, Carried, Delivered; each step accepts only
            // its predecessor.
            if (!FinalCoinReady || FinalCoinStage != FinalCoinStage.Locked) return false;
            FinalCoinStage = FinalCoinStage.Presented; ProgressChanged?.Invoke(); return true;
        }
        public bool OpenFinalCoinLid()
        {
            if (FinalCoinStage != FinalCoinStage.Presented) return false;
            FinalCoinStage = FinalCoinStage.Open; ProgressChanged?.Invoke(); return true;
        }
        public bool CollectFinalCoin()
        {
            // Needs exactly 999,999 collected and bag room for one coin; the coin counts as both
            // collected and carried.
            if (FinalCoinStage != FinalCoinStage.Open || CollectedCoins != OrdinaryCoinGoal || CarriedCoins + _reservedCarryCoins >= CarryCapacity) return false;
            FinalCoinStage = FinalCoinStage.Carried; CollectedCoins++; CarriedCoins++;
            RefreshSkillProgress(true);
            RaiseProgressAndCompletion(); return true;
        }
        private void RestoreFinalCoin(GameSaveData data)
        {
            EndingCurseSeen = data.endingCurseSeen && TotalDepositedCoins >= TotalCoinGoal;
            // Saves before version 20 had no stage, so full runs infer Carried or Delivered from
            // the bag.
            FinalCoinStage = data.version < 20 && CollectedCoins == TotalCoinGoal ? CarriedCoins > 0 ? FinalCoinStage.Carried : FinalCoinStage.Delivered : data.finalCoinStage;
        }
        public static int PodiumCoinsInSave(GameSaveData data) { return data.version < 20 || (data.finalCoinStage != FinalCoinStage.Presented && data.finalCoinStage != FinalCoinStage.Open) ? 0 : 1; }
        public static bool ValidFinalCoin(GameSaveData data)
        {
            if (data.version < 20) return true;
            // Each stage must match its coin totals, so a save cannot present the coin early or
            // carry it without a full count.
            return data.finalCoinStage switch { FinalCoinStage.Locked => data.collectedCoins <= OrdinaryCoinGoal,
                FinalCoinStage.Presented or FinalCoinStage.Open => data.collectedCoins == OrdinaryCoinGoal,
                FinalCoinStage.Carried => data.collectedCoins == TotalCoinGoal && data.carriedCoins >= 1,
                FinalCoinStage.Delivered => data.collectedCoins == TotalCoinGoal, _ => false };
        }
        public bool GhostHandsUnlocked => HasSkill(SkillId.GhostHands);
        public bool GhostHandsSearch => HasSkill(SkillId.GhostSearch);
        /// <summary>
        /// A full rhythm streak with Ghost Crew gives 6 hands; otherwise Search gives 5, Squad 3,
        /// and the base skill 1.
        /// </summary>
        public int GhostHandCount => !GhostHandsUnlocked ? 0
            : HasSkill(SkillId.GhostCrew) && HandRhythmStacks == MaximumHandRhythmStacks ? 6
            : GhostHandsSearch ? 5 : HasSkill(SkillId.GhostSquad) ? 3 : 1;
        public int GhostCoinsPerGrab(ToolDefinition hands)
            => Mathf.Max(1, Mathf.FloorToInt(hands.strength * 1.2f * (hands.id == ToolId.Hands ? 1 : .7f)
                * Mathf.Exp(_skillBonuses.GhostPowerGrowth) * GhostGrabInterval / Mathf.Sqrt(hands.interval)));
        public bool JackhammerUnlocked => HasSkill(SkillId.JackhammerPass);
        public float JackhammerInterval => HasSkill(SkillId.HeavyPiston) ? .8f : 1f;
        public float MinimumJackhammerInterval => HasSkill(SkillId.HeavyPiston) ? .16f : .2f;
        public float JackhammerCooldown => HasSkill(SkillId.EruptionProtocol) ? 9f : HasSkill(SkillId.HeavyPiston) ? 11f : 14f;
        public float JackhammerPower => HasSkill(SkillId.EruptionProtocol) ? 120f : HasSkill(SkillId.Tectonic) ? 80f : HasSkill(SkillId.HeavyPiston) ? 40f : 20f;
        public float JackhammerWidth => HasSkill(SkillId.Wrecking) ? 3f : 2f;
        public float JackhammerLayerDepth => HasSkill(SkillId.EruptionProtocol) ? 3f : HasSkill(SkillId.Tectonic) ? 2.25f : HasSkill(SkillId.HeavyPiston) ? 1.5f : .8f;

        public bool FlowStateUnlocked => HasSkill(SkillId.FlowState);
        public bool PocketBankDeposits => HasSkill(SkillId.ImmaculateBags);
        public float PocketBankRange => PocketBankDeposits ? 16f : 12f;
        public int PocketBankRate => Mathf.RoundToInt(Mathf.Clamp(30f + CarryCapacity * .003f, 30f, 150f) * Mathf.Exp(_skillBonuses.PocketBankGrowth));
        public bool WorkingDepositUnlocked => HasSkill(SkillId.WorkingDeposit);

        public bool TwoHandedTechniqueUnlocked => HasSkill(SkillId.TwoHandedTechnique);
        /// <summary>
        /// The sweet spot cannot start before 0.3 of the charge.
        /// </summary>
        public float TwoHandedSweetStart => Mathf.Max(TwoHandedTimingTail, BaseTwoHandedSweetStart - _skillBonuses.TwoHandedChargeSpeed);
        /// <summary>
        /// Each Master Grip level narrows the window by 0.01, so three successes turn 0.14 into
        /// 0.11.
        /// </summary>
        public float TwoHandedSweetWindow => PersistentMasterGrip
            ? BaseTwoHandedSweetWindow + _skillBonuses.TwoHandedWindow - MasterGripBonusLevel * MasterGripWindowReductionPerLevel
            : BaseTwoHandedSweetWindow + _skillBonuses.TwoHandedWindow;
        public float TwoHandedSweetEnd => TwoHandedSweetStart + TwoHandedSweetWindow;
        public float TwoHandedGrabMultiplier => 8f + _skillBonuses.TwoHandedPower;
        public float TwoHandedBagFraction => TwoHandedTechniqueUnlocked
            ? (UsesV11Balance ? .025f : .25f) + _skillBonuses.TwoHandedBagFraction : 0f;
        public float TwoHandedRadiusMultiplier => 10f * Mathf.Exp(_skillBonuses.TwoHandedRadiusGrowth);
        public float TwoHandedRecovery => Mathf.Max(.15f, .8f - _skillBonuses.TwoHandedRecovery);
        /// <summary>
        /// Cooldowns shorten with half the purchased speed growth, clamped to at most 1.5×, so 4.5
        /// s goes no lower than 3 s.
        /// </summary>
        private float PurchasedSpeedCooldownScale => Mathf.Clamp(Mathf.Exp(.5f * (_skillBonuses.HandSpeedGrowth + _skillBonuses.ShovelSpeedGrowth + _skillBonuses.MagnetSpeedGrowth + _skillBonuses.HandlingGrowth)), 1f, 1.5f);
        public float TwoHandedCooldown => 4.5f / PurchasedSpeedCooldownScale;
        public float TwoHandedFumbleCooldown => 1.5f / PurchasedSpeedCooldownScale;
        public bool PersistentMasterGrip => UsesV11Balance && HasSkill(SkillId.MasterGrip);
        public int MasterGripMaximumLevel => !PersistentMasterGrip ? 0 : HasSkill(SkillId.GhostNet) ? 6 : 3;
        public int MasterGripBonusLevel => !PersistentMasterGrip ? 0 : _masterGripSuccesses;
        public float MasterGripMultiplier => 1f + MasterGripBonusLevel * TwoHandedComboBonus;
        public void RecordMasterGripSuccess()
        {
            if (PersistentMasterGrip) _masterGripSuccesses = Mathf.Min(MasterGripMaximumLevel, _masterGripSuccesses + 1);
        }
        public void ResetMasterGrip() => _masterGripSuccesses = 0;
        public float TwoHandedComboBonus => Mathf.Max(0f, _skillBonuses.TwoHandedCombo);
        public int MasterGripCarryLimit => Mathf.Min(TotalCoinGoal, Mathf.FloorToInt(CarryCapacity * 1.5f));
        public int TwoHandedCoinBudget(ToolDefinition hands, int streak = 0)
        {
            // The larger of strength × grab multiplier and the bag share, raised by the streak and
            // capped at 1.5× capacity under Master Grip. Strength 2 gives 16; a streak of 2 at 0.1
            // combo gives 19.
            float baseline = hands.strength * TwoHandedGrabMultiplier;
            float bag = CarryCapacity * TwoHandedBagFraction;
            float budget = Mathf.Max(baseline, bag);
            if (streak > 0) budget *= 1f + streak * TwoHandedComboBonus;
            if (PersistentMasterGrip) budget = Mathf.Min(budget, MasterGripCarryLimit);
            return Mathf.Clamp(Mathf.RoundToInt(budget), 0, TotalCoinGoal);
        }

        public float ChainContinueChance => HasSkill(SkillId.StormEnjoyer) ? .8f
            : ChainStormUnlocked ? .65f : ExtendedChainUnlocked ? .45f : .25f;
        /// <summary>
        /// Same series as the pulse estimate, using the current jump count and continue chance.
        /// </summary>
        public float ExpectedChainJumps => ChainJumps + ChainContinueChance
            * (1 - Mathf.Pow(ChainContinueChance, 32 - ChainJumps)) / (1 - ChainContinueChance);
        public bool GhostDelivery => HasSkill(SkillId.GhostMail);
        public float BonusEffectChance => _skillBonuses.EffectChance;
        public float HeavyStrikeChance => Mathf.Clamp(.22f + _skillBonuses.HeavyChance + BonusEffectChance, 0f, .75f);
        /// <summary>
        /// V11 shovels start from 40% instead of 22%, and the result is capped at 75%.
        /// </summary>
        public float HeavyStrikeBaseChance(ToolId tool) => Mathf.Clamp((UsesV11Balance && tool == ToolId.Shovel ? .4f : .22f) + _skillBonuses.HeavyChance + BonusEffectChance, 0f, .75f);
        public float HeavyStrikeRollChance(ToolDefinition tool) => EffectRollChance(HeavyStrikeBaseChance(tool.id), tool, partialSpeed: UsesV11Balance && tool.id == ToolId.Shovel);
        public int HeavyStrikeReadyCollections(ToolDefinition tool)
            => EffectGuarantee(UsesV11Balance && tool.id == ToolId.Shovel ? HeavyStrikeGuarantee / 2 : HeavyStrikeGuarantee, tool, partialSpeed: UsesV11Balance && tool.id == ToolId.Shovel);
        public float LightningChance => Mathf.Clamp(.32f + _skillBonuses.ChainChance + BonusEffectChance, 0f, .75f);

        private static float ProcCadence(ToolDefinition tool) => tool.id switch
        { ToolId.Shovel => 1.2f, ToolId.Magnet => .7f, _ => 1f };
        private static float EffectCadenceRatio(ToolDefinition tool, bool lightning)
        {
            // The tool's interval over its usual proc cadence; lightning and partial speed soften
            // it with a square root.
            float ratio = Mathf.Max(.0001f, tool.interval / ProcCadence(tool));
            return lightning ? Mathf.Sqrt(ratio) : ratio;
        }
        public static float EffectRollChance(float chance, ToolDefinition tool, bool lightning = false, bool partialSpeed = false)
            => 1f - Mathf.Pow(1f - chance, EffectCadenceRatio(tool, lightning || partialSpeed));
        public static int EffectGuarantee(int uses, ToolDefinition tool, bool lightning = false, bool partialSpeed = false)
            => Mathf.Max(1, Mathf.CeilToInt(uses / EffectCadenceRatio(tool, lightning || partialSpeed)));

        public float CurrentHandRhythmSpeedPerStack => FlowStateUnlocked ? HandRhythmSpeedPerStack : 0f;
        public float FlowSpeedBonus(ToolId tool, int stacks)
        {
            if (tool == ToolId.Cyclone) return 0f;
            float scale = tool == ToolId.Hands ? 1 : UsesV11Balance ? .5f : 1f / 3f;
            // Stacks clamp to 0 through 20 and do nothing without Flow State; hands get full
            // scale, while other tools get half under V11 and one third otherwise.
            return Mathf.Clamp(stacks, 0, MaximumHandRhythmStacks) * CurrentHandRhythmSpeedPerStack * scale;
        }
        public int HandRhythmStacks => HandRhythmStacksAt(Time.time);
        public bool KeepRollingUnlocked => HasSkill(SkillCatalog.NodeId(0, 0, 6));
        public float HandRhythmGrace => KeepRollingUnlocked ? 1.5f : .5f;
        public int HandRhythmStacksAt(float now)
            => now >= _handRhythmUntil ? 0 : _handRhythmStacks;
        public void ResetHandRhythm()
        {
            _handRhythmStacks = 0;
            _handRhythmUntil = 0f;
        }
        public void InterruptHandRhythm()
        {
            if (!KeepRollingUnlocked) ResetHandRhythm();
        }
        public void RecordHandPickup(int amount, float now, float pickupInterval = 0f)
        {
            // Without Flow State rhythm is cleared; an empty pickup interrupts it, which Keep
            // Rolling resists.
            if (!FlowStateUnlocked) { ResetHandRhythm(); return; }
            if (amount <= 0) { InterruptHandRhythm(); return; }
            // Each pickup adds a stack up to 20 and extends expiry by the pickup interval plus
            // grace; at t = 10 with a 0.3 s interval and 0.5 s grace, stacks last until 10.8.
            _handRhythmStacks = Mathf.Min(MaximumHandRhythmStacks, HandRhythmStacksAt(now) + 1);
            _handRhythmUntil = now + Mathf.Max(0f, pickupInterval) + HandRhythmGrace;
        }
        public float ToolProcPower(ToolId tool) => 1f;
        public float ToolProcRecovery(ToolId tool) => 1f;
        public bool PowerScoopUnlocked => HasSkill(SkillId.PowerScoop);
        public float PowerScoopChargeTime => .65f;
        public float PowerScoopCooldown => 6f;
        public float PowerScoopRecovery => 1f;
        public float PowerScoopWidth => 1.5f;
        public float PowerScoopCoins => 3f;

        public bool MagnetPulseUnlocked => HasSkill(SkillId.ElectromagnetModule);
        /// <summary>
        /// The highest learned magnet skill sets the batches: Triangulation 20, Tesla 14,
        /// Ferromagnetic 10, otherwise 4.
        /// </summary>
        public int MagnetPulseBatches => HasSkill(SkillId.Triangulation) ? MaximumHandRhythmStacks
            : HasSkill(SkillId.Tesla) ? 14 : HasSkill(SkillId.Ferromagnetic) ? 10 : 4;
        public bool MagneticAnchorUnlocked => false;
        public float MagnetPulseRadius => (HasSkill(SkillId.Ferromagnetic) ? 2.5f : 2)
            * (HasSkill(SkillId.MagneticAnchor) ? 1.25f : 1);
        public bool BankedChargeActive => HasSkill(SkillCatalog.NodeId(5, 2, 6)) && Time.time < _bankedChargeUntil;
        public float MagnetPulseCooldown => HasSkill(SkillId.Triangulation) ? 3f
            : HasSkill(SkillId.PulseCapacitor) ? 4f : 6f;

        public bool HeavyStrikeUnlocked => HasSkill(SkillCatalog.NodeId(4, 0, 2));
        public bool AftershockUnlocked => HasSkill(SkillCatalog.NodeId(4, 0, 4));
        public bool DeepImpactUnlocked => HasSkill(SkillCatalog.NodeId(4, 0, 6));
        public bool WorldBreakerUnlocked => HasSkill(SkillCatalog.NodeId(4, 0, 8));
        public int HeavyStrikeGuarantee => WorldBreakerUnlocked ? 4 : 8;
        public float HeavyStrikeRecovery
            => (WorldBreakerUnlocked ? .85f : 1.2f) * Mathf.Exp(-_skillBonuses.EffectRecoveryGrowth);
        public float HeavyStrikeRadiusMultiplier => Mathf.Exp(_skillBonuses.HeavyRadiusGrowth);
        public float ChainRangeMultiplier => Mathf.Exp(_skillBonuses.ChainRangeGrowth);
        public float ChainBatchMultiplier => Mathf.Exp(_skillBonuses.ChainBatchGrowth);
        public float HeavyStrikeMultiplier => (WorldBreakerUnlocked ? 6 : DeepImpactUnlocked ? 4.5f : 3)
            * Mathf.Exp(_skillBonuses.HeavyPowerGrowth)
            * (HasSkill(SkillCatalog.NodeId(4, 2, 6)) && CarriedCoins >= CarryCapacity * .5f ? 1.5f : 1);

        public bool StaticDischargeUnlocked => HasSkill(SkillCatalog.NodeId(5, 0, 2));
        public bool ExtendedChainUnlocked => HasSkill(SkillCatalog.NodeId(5, 0, 4));
        public bool SuperconductorUnlocked => HasSkill(SkillCatalog.NodeId(5, 0, 6));
        public bool ChainStormUnlocked => HasSkill(SkillCatalog.NodeId(5, 0, 8));
        public int ChainJumps => ChainStormUnlocked ? 12 : ExtendedChainUnlocked ? 7 : 5;
        public int ChainForks => HasSkill(SkillId.StormEnjoyer) ? 8
            : ChainStormUnlocked ? 6 : SuperconductorUnlocked ? 3 : 1;
        public int ChainGuarantee => ChainStormUnlocked ? 3 : 6;
        public float ChainRecoveryForStats(bool temporaryBonuses = true)
            => (ChainStormUnlocked ? .4f : .85f) * (temporaryBonuses && BankedChargeActive ? .5f : 1f)
            * Mathf.Exp(-_skillBonuses.EffectRecoveryGrowth);
        public float ChainRecovery => ChainRecoveryForStats();

        private readonly HashSet<ItemId> _ownedItems = new HashSet<ItemId>();
        public bool RankingEligible { get; private set; } = true;
        public bool AchievementsEligible { get; private set; } = true;
        /// <summary>
        /// Sized from the catalog at construction; Ensure methods resize it if the catalog length
        /// differs.
        /// </summary>
        private int[] _upgradeLevels = new int[UpgradeCatalog.Defaults.Length];
        private int[] _infrastructureLevels = new int[InfrastructureCatalog.Defaults.Length];
        /// <summary>
        /// Keyed by skill and tool, and cleared whenever learned skills change.
        /// </summary>
        private readonly Dictionary<(SkillId, ToolId), string> _skillDescriptionCache = new Dictionary<(SkillId, ToolId), string>();
        private readonly HashSet<SkillId> _learnedSkills = new HashSet<SkillId>();
        /// <summary>
        /// Piles closer than 1 m are merged on spill, so each entry holds at least one coin at a
        /// distinct spot.
        /// </summary>
        private readonly List<SpilledGold> _spills = new List<SpilledGold>();
    }
}
