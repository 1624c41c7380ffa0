/*
 * Builds a display snapshot of the player's tool and upgrade numbers, with each stat compared
 * against its starting baseline. Capture picks a base tool from the catalog tuning and asks the
 * progress manager for the upgraded tool and pickup effects at the chosen streak. It then calls
 * Add once per stat, and Add formats the value, turns the percent change into words and flags
 * improvement. Rows keep the order they were added in, and Find looks one up by id.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace GoldDigger
{
    /// <summary>Read-only proficiency calculations used by scores and history.</summary>
    public sealed class ProficiencyStats
    {
        public ToolDefinition SelectedTool;
        public ToolDefinition StartingTool;
        public bool FullStreak;
        public readonly List<ProficiencyStat> Rows = new List<ProficiencyStat>();
        /// <summary>
        /// "#,0.##" gives thousands separators and at most two decimals, so 1234.567 becomes
        /// "1,234.57". The invariant culture keeps the separators the same on every locale.
        /// </summary>
        public static string Number(float n) => n.ToString("#,0.##", CultureInfo.InvariantCulture);
        /// <summary>
        /// An empty string means there is no positive baseline to compare against. A ratio within
        /// 0.00005 of 1 counts as unchanged. For example, current 3 and starting 2 give a ratio of
        /// 1.5, which shows as "+50%". A drop keeps the minus sign that ToString produces, so only
        /// gains get an explicit "+".
        /// </summary>
        public static string PercentChange(float current, float starting)
            => starting <= 0f ? ""
                : Mathf.Abs(current / starting - 1f) < .00005f ? "Starting value"
                : (current >= starting ? "+" : "")
                  + ((current / starting - 1f) * 100).ToString("#,0", CultureInfo.InvariantCulture) + "%";
        /// <summary>
        /// Returns the first row whose id matches.
        /// </summary>
        public ProficiencyStat Find(string id) => Rows.Find(r => r.Id == id);
        private void Add(string id, string name, float value, float baseline, string unit, string benefit, string note, bool learned = true)
        {
            string change = PercentChange(value, baseline);
            // Turns the sign into words, so "+50%" becomes "50% faster" and "-20%" becomes "20%
            // below starting value". "Starting value" and the empty string pass through unchanged.
            if (change.StartsWith("+")) change = change.Substring(1) + " " + benefit;
            else if (change.StartsWith("-")) change = change.Substring(1) + " below starting value";
            // A locked stat shows "Not unlocked" with no change text and is never marked as
            // improved.
            Rows.Add(new ProficiencyStat { Id = id, Name = name, Number = value, StartingValue = baseline,
                Value = learned ? Number(value) + " " + unit : "Not unlocked",
                Change = learned ? change : "", Note = note, Learned = learned,
                Improved = learned && baseline > 0 && value > baseline });
        }

        /// <summary>
        /// Only Hands, Shovel and Magnet can be starting tools, and any other id falls back to
        /// Hands. The full streak applies only when both the caller asks for it and flow state is
        /// unlocked. In that case the effects are computed at the maximum hand-rhythm stack count.
        /// </summary>
        public static ProficiencyStats Capture(GameProgressManager p, ToolId selected, bool fullStreak = true)
        {
            var s = new ProficiencyStats { FullStreak = fullStreak && p.FlowStateUnlocked };
            var basic = ItemCatalog.CreateToolTuning();
            if (selected != ToolId.Hands && selected != ToolId.Shovel && selected != ToolId.Magnet)
                selected = ToolId.Hands;
            s.StartingTool = basic.First(t => t.id == selected);
            s.SelectedTool = p.ToolForStats(s.StartingTool, s.FullStreak);
            var tool = s.SelectedTool; var start = s.StartingTool;
            int streak = s.FullStreak ? GameProgressManager.MaximumHandRhythmStacks : 0;
            var effects = p.PickupEffectsForStats(tool, streak);
            // Speed is the reciprocal of the use interval, so an interval of 0.25 s shows as 4 per
            // second.
            s.Add("tool.speed", "Tool speed", 1f / tool.interval, 1f / start.interval, "/ second", "faster",
                "How many times your tool collects per second.");
            s.Add("tool.coins", "Coins per use", tool.strength, start.strength,
                tool.strength == 1 ? "coin" : "coins", "more coins", "Up to this many in one pickup.");
            s.Add("tool.reach", "Reach", tool.reach, start.reach, "m", "farther",
                selected == ToolId.Shovel ? "Aimed shovel pickups have a hard maximum reach of 5 m. Jackhammer has its own 25 m leap range." : "How far away you can collect.");
            // The radius is doubled so the stat shows the full width of the pickup area.
            s.Add("tool.width", "Pickup width", tool.radius * 2f, start.radius * 2f, "m", "wider", "Width of the area you collect from.");
            s.Add("bag.capacity", "Bag capacity", p.CarryCapacity, GameProgressManager.BaseCarryCapacity, "coins", "larger", "How much you can carry.");
            // The base rate is 6 coins per second times four multipliers. For example, 6 × 1.5 × 1
            // × 1 × 1 = 9, which shows as "50% faster".
            float depositRate = 6f * p.DepositSpeedMultiplier * p.DepositInfrastructureMultiplier
                                * p.ItemDepositMultiplier * p.InfrastructureThroughputMultiplier;
            s.Add("deposit.rate", "Deposit speed", depositRate, 6f, "coins / sec", "faster", "How fast a station empties your bag.");
            s.Add("movement.speed", "Movement speed", FirstPersonController.BaseMoveSpeed * p.MovementSpeedMultiplier, FirstPersonController.BaseMoveSpeed, "m / sec", "faster", "How fast you move.");
            // The heavy-strike baseline is max(12, 3 × strength), scaled by 0.7 for any tool other
            // than the shovel and then rounded. For example, strength 2 gives 12, then 8.4 for
            // hands, which rounds to 8.
            s.Add("heavy.coins", "Heavy-strike strength", effects.HeavyCoins,
                Mathf.RoundToInt(Mathf.Max(12, start.strength * 3) * (selected == ToolId.Shovel ? 1f : .7f)), "coins", "more coins",
                "Maximum coins per impact with this tool; shovel has full heavy-strike strength.", p.HeavyStrikeUnlocked);
            // The lightning baseline is max(4, strength), scaled by 0.7 for any tool other than
            // the magnet. For example, strength 2 gives 4, then 2.8, which rounds to 3.
            s.Add("chain.coins", "Lightning strength", effects.ChainCoins,
                Mathf.RoundToInt(Mathf.Max(4, start.strength) * (selected == ToolId.Magnet ? 1f : .7f)), "coins", "more coins",
                "Coin budget per bounce, shared across simultaneous chains; magnet has full lightning strength.", p.StaticDischargeUnlocked);
            return s;
        }
    }
}
