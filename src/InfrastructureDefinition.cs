/*
 * Describes purchasable infrastructure lines and prices each next rank. Every definition clamps
 * its rank cap, base price and growth factor, and PriceForRank turns a current rank into the cost
 * of the next step. The static catalog builds the five shipped lines once and looks them up by the
 * numeric value of their id.
 */
using System;
using UnityEngine;

namespace GoldDigger
{
    /// <summary>
    /// Immutable facility line authored in the settlement catalog. Active rank is
    /// carried by progress; this asset describes the next capital investment.
    /// </summary>
    [Serializable]
    public sealed class InfrastructureDefinition
    {
        [SerializeField] InfrastructureUpgradeId id;
        [SerializeField] string displayName;
        [SerializeField, TextArea(1, 2)] string description;
        [SerializeField] string effect;
        /// <summary>
        /// Inspector minimums here mirror the clamps in the constructor.
        /// </summary>
        [SerializeField, Min(1)] int maximumRank;
        [SerializeField, Min(0)] int basePrice;
        [SerializeField, Min(1f)] float priceGrowth;

        public InfrastructureUpgradeId Id => id;
        public string DisplayName => displayName;
        public string Description => description;
        public string Effect => effect;
        /// <summary>
        /// Clamped again on read, so a serialized value below 1 still gives at least one rank.
        /// </summary>
        public int MaximumRank => Mathf.Max(1, maximumRank);

        public InfrastructureDefinition(InfrastructureUpgradeId id, string displayName,
            string description, string effect, int maximumRank, int basePrice,
            float priceGrowth)
        {
            this.id = id;
            this.displayName = displayName;
            this.description = description;
            this.effect = effect;
            this.maximumRank = Mathf.Max(1, maximumRank);
            this.basePrice = Mathf.Max(0, basePrice);
            this.priceGrowth = Mathf.Max(1f, priceGrowth);
        }

        /// <summary>
        /// Cost of the step from currentRank: basePrice times priceGrowth to the power of the rank,
        /// rounded. The rank is clamped to 0 through MaximumRank - 1, so any rank beyond that range
        /// is priced as the first or last step; e.g. REFINERY HEART (650, 3.2, cap 2) costs 650 at
        /// rank 0 and 2,080 at rank 1 or higher.
        /// </summary>
        public int PriceForRank(int currentRank)
        {
            currentRank = Mathf.Clamp(currentRank, 0, MaximumRank - 1);
            return Mathf.Max(0, Mathf.RoundToInt(
                basePrice * Mathf.Pow(priceGrowth, currentRank)));
        }
    }

    /// <summary>
    /// Single production definition for the settlement's long infrastructure
    /// lines. Rank counters are intentionally capped here rather than in UI or
    /// save data so progress cannot escape the shipped rule.
    /// </summary>
    public static class InfrastructureCatalog
    {
        /// <summary>
        /// Built once at type initialization; CreateDefaults returns a new array on each call.
        /// </summary>
        public static readonly InfrastructureDefinition[] Defaults =
            CreateDefaults();

        public static InfrastructureDefinition[] CreateDefaults()
        {
            return new[]
            {
                new InfrastructureDefinition(
                    InfrastructureUpgradeId.DepositStation,
                    "REFINERY HEART",
                    "Advance Deposit Station I through III.",
                    "Faster intake; Tier III auto-deposits nearby gold",
                    2, 650, 3.2f),
                new InfrastructureDefinition(
                    InfrastructureUpgradeId.AdditionalDepositStations,
                    "DEEP RELAY NETWORK",
                    "Bring deposit machinery online on lower layers.",
                    "Unlocks one deeper station per rank",
                    5, 900, 1.8f),
                new InfrastructureDefinition(
                    InfrastructureUpgradeId.ConveyorBelts,
                    "OREFLOW CONVEYORS",
                    "Activate belt lines around cleared processing floors.",
                    "Extends belts and boosts network throughput",
                    3, 1250, 2f),
                new InfrastructureDefinition(
                    InfrastructureUpgradeId.CoinChutes,
                    "GRAVITY VEINS",
                    "Open armored chutes between bunker layers.",
                    "Adds vertical routes and boosts network throughput",
                    3, 1600, 2.45f),
                new InfrastructureDefinition(
                    InfrastructureUpgradeId.CargoElevator,
                    "ATLAS CARGO LIFT",
                    "Authorize one deeper numbered stop per rank.",
                    "Then excavate its shaft and landing to run the lift",
                    5, 1200, 2.15f)
            };
        }

        public static InfrastructureDefinition Get(InfrastructureUpgradeId id)
        {
            // Indexes Defaults by the enum's integer value, so entry order must follow
            // InfrastructureUpgradeId's values; ids outside the array give null.
            int index = (int)id;
            return index >= 0 && index < Defaults.Length
                ? Defaults[index] : null;
        }
    }
}
