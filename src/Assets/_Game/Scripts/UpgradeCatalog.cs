/*
 * Holds the save ruleset identifiers and the upgrade price data. VaultRulesets decides whether a
 * save is legacy or current from its ruleset id, skill tree id and version. It also checks that
 * those ids agree with each other and with the level's skill tree. UpgradeDefinition stores one
 * upgrade's text and pricing and computes geometric rank prices. UpgradeCatalog builds the default
 * list and looks entries up by enum value.
 */
using System;
using UnityEngine;

namespace GoldDigger
{
    public static class VaultRulesets
    {
        public const string CurrentId = "vault-1.1";
        public const string LegacyId = "vault-1.0";
        public const string LegacyTreeId = "vault-release-1.0";
        public const string LegacyBoard = "speedruns";
        public const int ReleaseSaveVersion = 27;
        public const string SnapshotCommit = "152ead2";

        public static bool IsKnown(string id) => id == CurrentId || id == LegacyId;
        public static string Label(string id) => id == LegacyId ? "v1.0" : "v1.1";
        /// <summary>
        /// A save is legacy if it names the legacy ruleset or tree, or if it has no ruleset id and
        /// a version of 27 or lower; a null save counts as current.
        /// </summary>
        public static string ForSave(GameSaveData data) => data != null && (data.vaultRulesetId == LegacyId ||
                data.skillTreeId == LegacyTreeId || (string.IsNullOrEmpty(data.vaultRulesetId) && data.version <= ReleaseSaveVersion)) ? LegacyId : CurrentId;
        /// <summary>
        /// data must be non-null, because its fields are read directly after the ForSave call.
        /// </summary>
        public static bool ValidSaveIdentity(GameSaveData data, LevelDefinition level)
        {
            // Any non-empty ruleset id other than the two known ones is rejected.
            if (!string.IsNullOrEmpty(data.vaultRulesetId) && !IsKnown(data.vaultRulesetId)) return false;
            bool release = ForSave(data) == LegacyId;
            if (data.vaultRulesetId == CurrentId && data.skillTreeId == LegacyTreeId) return false;
            if (data.vaultRulesetId == LegacyId && data.skillTreeId != LegacyTreeId) return false;
            // An empty tree id is accepted, and the legacy tree passes only for saves classed as
            // legacy.
            return string.IsNullOrEmpty(data.skillTreeId) || data.skillTreeId == level.skillTree.Id ||
                (release && data.skillTreeId == LegacyTreeId);
        }
    }

    [Serializable]
    public sealed class UpgradeDefinition
    {
        [SerializeField] private UpgradeId id;
        [SerializeField] private string displayName;
        [SerializeField, TextArea(1,2)] private string description;
        [SerializeField] private string effectPerRank;
        [SerializeField, Min(1)] private int maximumRank = 12;
        [SerializeField, Min(0)] private int basePrice = 100;
        [SerializeField, Min(1)] private float priceGrowth = 1.72f;

        public UpgradeId Id => id;
        public string DisplayName => displayName;
        public string Description => description;
        public string EffectPerRank => effectPerRank;
        /// <summary>
        /// Clamped again on read because the Min attributes only constrain the inspector.
        /// </summary>
        public int MaximumRank => Mathf.Max(1, maximumRank);

        public UpgradeDefinition(UpgradeId id, string displayName, string description, string effectPerRank, int maximumRank, int basePrice, float priceGrowth)
        {
            this.id = id;
            this.displayName = displayName;
            this.description = description;
            this.effectPerRank = effectPerRank;
            this.maximumRank = Mathf.Max(1, maximumRank);
            this.basePrice = Mathf.Max(0, basePrice);
            this.priceGrowth = Mathf.Max(1f, priceGrowth);
        }

        /// <summary>
        /// Price is basePrice × growth^rank with the rank clamped to 0..max−1, so ranks past the
        /// cap repeat the last price. For example, 180 × 1.70² = 520.2 rounds to 520.
        /// </summary>
        public int PriceForRank(int currentRank)
        {
            currentRank = Mathf.Clamp(currentRank, 0, MaximumRank - 1);
            return Mathf.Max(0, Mathf.RoundToInt(basePrice * Mathf.Pow(priceGrowth, currentRank)));
        }
    }

    public static class UpgradeCatalog
    {
        /// <summary>
        /// A single shared array built once; CreateDefaults makes fresh copies when needed.
        /// </summary>
        public static readonly UpgradeDefinition[] Defaults = CreateDefaults();

        public static UpgradeDefinition[] CreateDefaults() => new[]
        {
            new UpgradeDefinition(UpgradeId.MovementSpeed, "TUNNEL STRIDER", "Walk faster through the vault.", "+8% movement speed", 12, 180, 1.70f),
            new UpgradeDefinition(UpgradeId.CarryCapacity, "PACKING KNOW-HOW", "Improve your pockets and all owned bags.", "+20% of pockets + bags per rank", 12, 250, 1.60f),
            new UpgradeDefinition(UpgradeId.PickupRadius, "GILDED GRAVITY", "Gather coins across a wider area.", "+6% pickup radius", 12, 220, 1.72f),
            new UpgradeDefinition(UpgradeId.ToolSpeed, "CLOCKWORK FRENZY", "Make every tool cycle faster.", "+10% tool speed", 12, 300, 1.74f),
            new UpgradeDefinition(UpgradeId.ToolCapacity, "TITAN HOPPER", "Move more coins with every tool cycle.", "+15% tool capacity", 12, 260, 1.72f),
            new UpgradeDefinition(UpgradeId.ToolRange, "LONGARM ARRAY", "Reach deeper gold from farther away.", "+8% tool range", 12, 340, 1.75f),
            new UpgradeDefinition(UpgradeId.DepositSpeed, "MOLTEN EXPRESS", "Feed carried gold into the bank faster.", "+15% deposit speed", 12, 140, 1.68f)
        };

        /// <summary>
        /// The enum's numeric value is used as the array index, so lookups stay correct only while
        /// Defaults keeps UpgradeId's order; out-of-range values return null.
        /// </summary>
        public static UpgradeDefinition Get(UpgradeId id)
        {
            int index = (int)id;
            return index >= 0 && index < Defaults.Length ? Defaults[index] : null;
        }
    }
}
