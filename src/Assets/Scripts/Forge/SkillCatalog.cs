/*
 * Builds the whole skill catalog once, when the class is first used. A grid of six branches, each
 * with a root and three eight-rank tracks, is authored in code and adjusted by three refinement
 * passes. It is then split into one-point milestone steps and repacked into cards costing at most
 * three points. Further passes rename, re-cost and extend those cards, a chutes branch is
 * appended, and a final rebalancing pass runs. The result is exposed through All, the ById index
 * behind Get, and lazily cached lane routes. Static helpers convert between collected coins and
 * skill points through a cumulative threshold table. They also translate saved milestone-era
 * allocations into card ids, using the step-to-card mapping recorded while packing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace GoldDigger
{
    /// <summary>
    /// Field initializers run in declaration order, so PointCoinThresholds is filled before All =
    /// Build() runs, and ById is indexed only after All exists. An exception thrown while building,
    /// such as the empty-description check in ExpandMilestones, reaches callers as a
    /// TypeInitializationException on first use of the class.
    /// </summary>
    public static class SkillCatalog
    {
        /// <summary>
        /// Cache for DevelopmentRoute, built on first call. The key is branch × 3 + lane + 1, which
        /// is the Build track number (0–20 across seven branches). Each value is that lane's tiered
        /// cards sorted by Tier.
        /// </summary>
        private static Dictionary<int, SkillDefinition[]> _developmentRoutes;
        /// <summary>
        /// Displayed purchases per lane. EqualizeLaneLengths marks a card as keystone when its
        /// displayed tier reaches this value, and gives the late card at this rank its keystone
        /// flag.
        /// </summary>
        public const int PurchasesPerLane = 12;
        /// <summary>
        /// Milestone steps produced by ExpandMilestones, stored by AuthorSignatureTree.
        /// MigrateSignatureAllocation uses them to expand an owned source id into all of its
        /// individual steps.
        /// </summary>
        private static SkillDefinition[] _legacyDevelopment;
        /// <summary>
        /// Maps each packed card id to the ordered step ids it absorbed. During migration a card
        /// counts as owned when every listed step is owned. Cards added after packing (late
        /// specialties, lane extensions, chutes) have no entry.
        /// </summary>
        private static Dictionary<SkillId, SkillId[]> _signatureSources;
        public const int MaxTooltipWords = 35;
        public const int MaxTooltipCharacters = 220;
        /// <summary>
        /// Highest point count. CoinThreshold clamps its index into 0..RunPointBudget and PointsAt
        /// stops counting here, so the threshold table needs an entry at index 125.
        /// </summary>
        public const int RunPointBudget = 125;
        /// <summary>
        /// Same value as the last entry of PointCoinThresholds, the cumulative coins at which the
        /// 125th point is earned.
        /// </summary>
        public const int FinalPointCoins = 900000;
        /// <summary>
        /// Value CoinsForNextPoint reports once every point of the budget has been earned, in place
        /// of a threshold gap.
        /// </summary>
        public const int MaximumPointCost = 25704;
        /// <summary>
        /// Coin gate on the shovel root, stored as its MinimumCoins and quoted in its tooltip. It
        /// is also reused as the first chute card's coin cost.
        /// </summary>
        public const int ShovelUnlockCoins = 1500;
        /// <summary>
        /// Coin gate on the magnet root and in its tooltip; also the second chute card's coin cost.
        /// </summary>
        public const int MagnetUnlockCoins = 3000;
        public const SkillId ChuteOverdrive = SkillId.ChuteOverdrive;

        /// <summary>
        /// Rewrites multiplier notation and older wording into plain percentage phrases. Every "x"
        /// that starts a word and is followed by a number becomes a signed percent change. The
        /// phrase replacements then run left to right on the result. BalanceV11 sends regenerated
        /// tooltips through here before ReadableV11Tooltip shortens them further.
        /// </summary>
        internal static string PlainTooltip(string text)
        {
            // The Replace chain is ordered so that longer phrases go before their prefixes. "coin
            // limit per pickup" and "coin limits per patch" must be rewritten before "coin limits"
            // and "coin limit". Otherwise the shorter rule would fire first, and wording such as
            // "coins collected per use" would never be produced.
            return Regex
                .Replace(text, @"\bx([0-9]+(?:\.[0-9]+)?)", match =>
                {
                    // Group 1 holds the multiplier, parsed with the invariant culture so "1.15"
                    // reads the same on every locale. Subtracting 1 and scaling by 100 gives the
                    // signed change: x1.8 → 80, x0.8 → −20.
                    double percent =
                        (double.Parse(
                             match.Groups[1].Value,
                             CultureInfo.InvariantCulture) - 1d) * 100d;
                    // Negative results read "decreases by" with their magnitude; zero counts as an
                    // increase, so x1 gives "increases by 0%". The format "0.##" keeps at most two
                    // decimals: x1.0416 → "increases by 4.16%".
                    return (percent < 0d ? "decreases by " : "increases by ")
                        + Math.Abs(percent).ToString(
                            "0.##",
                            CultureInfo.InvariantCulture) + "%";
                })
                .Replace("All tool reach", "All tools: reach")
                .Replace("pickup speed", "tool speed")
                .Replace("Pickup speed", "Tool speed")
                .Replace("coin limit per pickup", "coins collected per use")
                .Replace("coin limits per patch", "coins collected per patch")
                .Replace("coin limit per patch", "coins collected per patch")
                .Replace("coin limits", "coins collected")
                .Replace("coin limit", "coins collected")
                .Replace("intake radius", "deposit distance")
                .Replace("intake range", "deposit distance")
                .Replace("Deposit intake", "Deposit distance")
                .Replace(" percentage points", "%");
        }

        /// <summary>
        /// Second of the three refinement passes in Build. It runs after RefineToolRoute and before
        /// RefineGlobalTool, and each pass may overwrite the name, text, bonus and keystone flag
        /// the previous one left for the same cell. Track is Build's 0–2 (lane + 1) and rank runs
        /// 1–8. The early blocks patch single cells in branches 0, 1, 2 and 5. Everything after the
        /// branch-3 guard rewrites the whole of branch 3.
        /// </summary>
        private static void RefineSalvage(
            int branch, int track, int rank,
            ref string name, ref string text,
            ref SkillBonuses bonus, ref bool keystone)
        {
            // Every rank of branch 2 track 2 gets the same ×1.15 deposit and ×1.10 carry. Both are
            // stored as natural logs, so stacked bonuses combine by addition: Log(1.15) ≈ 0.1398.
            if (branch == 2 && track == 2)
            {
                name = "Efficient delivery " + rank;
                bonus = new SkillBonuses
                {
                    DepositGrowth = Mathf.Log(1.15f),
                    CarryGrowth = Mathf.Log(1.10f)
                };
                text = "Deposit speed x1.15.\nBag capacity x1.1.";
            }

            // Build appended station-tier sentences to ranks 3 and 6; here the whole text is
            // replaced by one cumulative sentence per rank. The deposit bonus itself is left as
            // Build set it, Log(2) for rank 3 and Log(3) for rank 6.
            if (branch == 2 && track == 0 && (rank == 3 || rank == 6))
            {
                text = rank == 3
                    ? "Deposit speed increases by 530% in total: this rank adds 260% and upgrades all stations to tier 2 (75% faster than tier 1). Station intake radius increases by 1.5 m."
                    : "Deposit speed increases by 517.14% in total: this rank adds 260% and upgrades all stations from tier 2 to tier 3 (71.43% faster). Station intake radius increases by another 1.5 m. Replaces the tier 2 station bonus.";
            }

            // Branch 1 track 2 arrives with ×1.15 carry plus Movement .06. Movement is zeroed and
            // a 0.15 m Intake is added, keeping the carry growth. Rank 8 gets its own name and
            // text; other ranks become numbered "Easy unloading" cards.
            if (branch == 1 && track == 2)
            {
                bonus.Movement = 0f;
                bonus.Intake = 0.15f;
                name = rank == 8
                    ? "Express bag"
                    : "Easy unloading " + rank;
                text = rank == 8
                    ? "Bag capacity -13.75%.\nStay 0.15 m farther from a station while unloading.\nDeposit speed x1.5."
                    : "Bag capacity x1.15.\nStay 0.15 m farther from a station while unloading.";
            }

            // Only the keystone's wording changes here. Its CarryGrowth stays at Build's per-rank
            // value: Log(2.5) for ranks 3, 5 and 7, otherwise Log(1.65), so rank 8 keeps
            // Log(1.65).
            if (branch == 1 && track == 0 && rank == 8)
            {
                text = "Bag capacity x4.95.\nDeposit speed -20%.";
            }

            // Text-only change for the branch-2 track-0 keystone. Its deposit bonus remains
            // Build's Log(3.5) for rank 8.
            if (branch == 2 && track == 0 && rank == 8)
            {
                text = "Deposit speed x1.8.\nAt a station, empty a bag containing at least 10% of its capacity: pickup speed x1.8 for 20 seconds.";
            }

            if (branch == 0 && track == 0 && rank == 4)
            {
                name = "Reaching rhythm";
                text = "Hand reach +20%.";
                bonus.HandReach = .2f;
            }
            if (branch == 0 && track == 2 && rank == 6)
            {
                name = "Loaded reach";
                text = "Hand reach +25% while your streak is active and your bag is at least half full.";
            }
            if (branch == 5 && track == 2 && rank == 8)
            {
                bonus.PoweredRadius = 0f;
                text = "Magnet pickup radius x2.\nReach +10%.\nMagnet reach -35%.\nMagnet pickup interval -20%.";
            }

            // Everything below concerns branch 3. Its bonus is emptied here; AutomationBonuses in
            // ExpandMilestones later adds the branch-3 numbers per tier, while the text set here
            // becomes the card wording.
            if (branch != 3) return;

            bonus = new SkillBonuses();
            // In branch 3 the keystones are the rank-8 cards of tracks 0 and 2; the rank-8 card of
            // track 1 is not a keystone.
            keystone = rank == 8 && track != 1;
            // Track 0: rank 8 adds collection while walking, ranks 3 and 6 add effect chance,
            // ranks 2 and 5 add a coin bonus, and ranks 1, 4 and 7 add tool speed.
            // AutomationBonuses uses the same rank groups: HandlingGrowth at tiers 1, 4 and 7,
            // ToolCoinGrowth plus one flat coin at 2 and 5, and EffectChance at 3 and 6.
            if (track == 0)
            {
                string[] names =
                {
                    "Light gloves","Grippy gloves","Lucky gloves","Quick gloves",
                    "Reinforced gloves","Fortune gloves","Swift gloves",
                    "Magnetic footsteps"
                };
                string[] effects =
                {
                    "Shoe coin limit per pulse increases by 100%.",
                    "Time between shoe pickups decreases by 20%.",
                    "Shoe coin limit per pulse increases by 100%.",
                    "Time between shoe pickups decreases by 20%.",
                    "Shoe coin limit per pulse increases by 100%.",
                    "Time between shoe pickups decreases by 20%.",
                    "Shoe coin limit per pulse increases by 100%.",
                    "Shoes also collect while standing still. Requires nearby coins and room in your bag."
                };
                // The array is indexed by rank − 1, so rank must lie in 1–8 or the lookup throws
                // IndexOutOfRangeException.
                name = names[rank - 1];
                text = track != 0 ? effects[rank - 1]
                    : rank == 8 ? "While walking on coins, gather an extra 20% of your equipped tool's coins per second. Stops when standing still or your bag is full."
                    : rank == 3 || rank == 6 ? "Effect chance +3%. Improves learned chance-based effects with any tool."
                    : rank == 2 || rank == 5 ? "Every tool collects 15% more coins, plus 1 extra coin per use."
                    : "Tool speed increases by 12% with every tool.";
                return;
            }

            if (track == 1)
            {
                // Every track-1 rank keeps Reach .08 of base. AutomationBonuses later adds
                // HandRadiusGrowth of Log(1.15) on odd tiers and Log(1.30) at tier 8.
                bonus.Reach = .08f;
                // Odd ranks become "Magnetic reach (rank+1)/2" and even ranks "Long reach rank/2":
                // rank 5 → "Magnetic reach 3", rank 4 → "Long reach 2", rank 8 → "Wide soles". The
                // odd ranks also get the shoe-radius sentence.
                name = rank == 8 ? "Wide soles"
                    : rank % 2 == 1 ? "Magnetic reach " + ((rank + 1) / 2)
                    : "Long reach " + (rank / 2);
                text = "All tools: reach increases by 8% of the tool's starting reach."
                    + (rank == 8 ? "\nShoe pickup radius increases by 50%."
                        : rank % 2 == 1 ? "\nShoe pickup radius increases by 0.25 m."
                        : "");
                return;
            }

            // Track 2 is the bag-pump route. Because track is not 0, texts come from pumpEffects
            // by rank − 1. The matching numbers are added by AutomationBonuses: PumpFraction at
            // tiers 2, 4 and 6, and a 3 s PumpIntervalReduction at 3, 5 and 7.
            string[] pumpNames = {
                "Bag pump", "Large pump chamber", "Quick pump",
                "Deep pump chamber", "Rapid pump", "High-capacity pump",
                "Fast pump cycle", "Overflow pump"
            };
            string[] pumpEffects = {
                "Automatically deposit 1% of bag capacity every 30 seconds (minimum 1 coin).\nEach cycle takes 1 second.\nDoes not trigger station bonuses.",
                "Pump transfers 2% of bag capacity per cycle.","Pump interval: 25 seconds.",
                "Pump transfers 3% of bag capacity per cycle.","Pump interval: 20 seconds.",
                "Pump transfers 5% of bag capacity per cycle.","Pump interval: 15 seconds.",
                "A full bag triggers an extra pump cycle.\n60-second cooldown."
            };
            name = pumpNames[rank - 1];
            text = track != 0 ? pumpEffects[rank - 1]
                : rank == 8 ? "While walking on coins, gather an extra 20% of your equipped tool's coins per second. Stops when standing still or your bag is full."
                : rank == 3 || rank == 6 ? "Effect chance +3%. Improves learned chance-based effects with any tool."
                : rank == 2 || rank == 5 ? "Every tool collects 15% more coins, plus 1 extra coin per use."
                : "Tool speed increases by 12% with every tool.";
        }

        /// <summary>
        /// Appends branch 6 after AuthorSignatureTree has packed the other branches. As a result,
        /// no chute id appears in _signatureSources, and ExpandLegacyAllocation handles chutes
        /// separately. Root 1600 sits at tier 0 and is followed by twelve cards on lane 0, tiers
        /// 1–12, each one parented to the previous card. The parallel arrays are all read with the
        /// same index i, so they must match ids in length.
        /// </summary>
        private static void AddChutes(List<SkillDefinition> skills)
        {
            skills.Add(new SkillDefinition(
                RootId(6), "Wall chutes",
                "Automatically drain 1 coin per second into your bank, shared across all wall chutes.",
                1, 6, 0, 0, ItemId.Chute, null));

            int[] ids =
            {
                1601,1602,1603,1604,1621,
                1605,1606,1607,1608,16015,
                30601, 30602
            };
            string[] names =
            {
                "Flow channels","Wider intakes","Smooth lining","Reinforced ducts",
                "Chute overdrive",
                "Pressure valves","Powered pumps",
                "Flow regulator","Suction turbines","Overdrive boost",
                "Heavy flow","Gold river"
            };
            // Each entry becomes the card's point cost (the fourth constructor argument), not its
            // position; the position comes from i + 1.
            int[] tiers = { 1, 2, 1, 3, 2, 2, 3, 1, 3, 1, 2, 3 };
            // Each multiplier becomes ChuteGrowth = Log(strength), which DescribeDevelopment
            // renders as a percentage: 1.25 → "Automatic chute drainage increases by 25%."
            float[] strengths =
                { 1.25f, 1.60f, 1.30f, 2.00f, 1f, 1.50f, 1.90f, 1.35f, 2.10f, 1f, 1.75f, 2.25f };
            // Stored as each card's MinimumCoins. BalanceV11 later clears MinimumCoins on every
            // card except the shovel and magnet unlocks, so these values are dropped there.
            int[] costs =
            {
                ShovelUnlockCoins,MagnetUnlockCoins,6000,10000,15000,
                25000,40000,60000,90000,150000,180000,300000
            };
            for (int i = 0; i < ids.Length; i++)
            {
                // 1621 has no bonus and gets hand-written text. 16015 carries OverdrivePower,
                // which DescribeDevelopment does not print, so it gets a fixed sentence. All other
                // cards describe their chute growth.
                SkillBonuses bonus = ids[i] == 1621
                    ? new SkillBonuses()
                    : ids[i] == 16015
                        ? new SkillBonuses { OverdrivePower = 2f }
                    : new SkillBonuses { ChuteGrowth = Mathf.Log(strengths[i]) };
                string description = ids[i] == 1621
                    ? "Press [R] to triple chute drainage for 8 seconds.\nCooldown: 45 seconds."
                    : ids[i] == 16015
                        ? "Chute overdrive drains five times the normal rate."
                : DescribeDevelopment(bonus);
                // The first card hangs from 1600 and each later card from its predecessor, giving
                // one chain. The last card is flagged keystone, and the trailing boolean is true
                // only for 1621.
                skills.Add(new SkillDefinition(
                    (SkillId)ids[i], names[i], description, tiers[i], 6, i + 1, 0, ItemId.Chute,
                    i == 0 ? (SkillId)1600 : (SkillId)ids[i - 1],
                    null, bonus, null, costs[i], i == ids.Length - 1,
                    null, null, null, ids[i] == 1621));
            }
        }

        /// <summary>
        /// True for ids 1601–1699, 16000–16299 and 30600–30699: 1621 and 30602 → true. 1600 itself
        /// is outside these ranges; MigrateSignatureAllocation keeps it separately.
        /// </summary>
        public static bool IsRetiredChuteAllocation(SkillId id)
        {
            int value = (int)id;
            return (value > 1600 && value < 1700) ||
                   (value >= 16000 && value < 16300) ||
                   (value >= 30600 && value < 30700);
        }

        /// <summary>
        /// Rewrites Tier and Parent for two fixed card sequences in branch 0. Each sequence becomes
        /// a chain rooted at 1000 in list order, with tiers 1 to n; every other field is copied.
        /// Each listed id must be present: FindIndex would return −1 and the list indexer would
        /// throw.
        /// </summary>
        private static void ReorderOpeningHands(List<SkillDefinition> skills)
        {
            void Route(int[] ids)
            {
                for (int rank = 0; rank < ids.Length; rank++)
                {
                    int index = skills.FindIndex(s => (int)s.Id == ids[rank]);
                    var s = skills[index];
                    skills[index] = new SkillDefinition(
                        s.Id, s.Name, s.Description, s.Cost, s.Branch,
                        rank + 1, s.Lane, s.Icon,
                        rank == 0 ? (SkillId)1000 : (SkillId)ids[rank - 1],
                        s.Excludes, s.Bonuses, s.Reward, s.MinimumCoins,
                        s.IsKeystone, s.Connections, s.Requires, s.SourceId);
                }
            }
            // Track-0 cards of branch 0, including the preparatory cards 10015 and 10019. 1002 is
            // fourth in the list, so it gets tier 4 with parent 1005.
            Route(new[] { 1001, 1003, 1005, 1002, 1007, 1004, 1006, 10015, 10019, 1008 });
            // Same rechaining for the track-1 cards of branch 0 (101x ids and preparatory 10115,
            // 10119).
            Route(new[] { 1011, 1013, 1015, 1017, 1012, 10115, 1014, 10119, 1016, 1018 });
        }

        /// <summary>
        /// Forces a cost of 1 for six opening cards; other ids keep the authored cost.
        /// CurateBranches feeds the result into EffectBasedCost.
        /// </summary>
        private static int OpeningHandCost(SkillId id, int authored)
        {
            return (int)id == 1002 || (int)id == 1003 || (int)id == 1005 ||
                   (int)id == 1012 || (int)id == 1013 || (int)id == 1015
                ? 1 : authored;
        }

        /// <summary>
        /// Fixed point-cost table: listed ids get 1, 2, 3 or 4 points, and any other id keeps the
        /// incoming value. BalanceV11 later caps every cost at 3, so the cost-4 entries end at 3.
        /// </summary>
        private static int EffectBasedCost(SkillId id, int authored)
        {
            int value = (int)id;
            return value == 1004 || value == 1026 || value == 1123 || value == 1124 ||
                   value == 1125 || value == 1126 || value == 1223 || value == 1303 ||
                   value == 1306 || value == 1314 || value == 1316 || value == 1324 ||
                   value == 1326 || value == 1426 || value == 1514 || value == 1516 ||
                   value == 1628 || value == 10015 || value == 10019 ||
                   value == 10115 || value == 10119 || value == 10219 ||
                   value == 11115 || value == 11119 || value == 11215 || value == 11219 ||
                   value == 12115 || value == 12119 || value == 12215 || value == 12219 ||
                   value == 13019 || value == 13115 || value == 13219 ||
                   value == 14019 || value == 14115 || value == 14119 ||
                   value == 15115 || value == 15119 || value == 15215 || value == 15219 ||
                   value == 30321 || value == 30422 ? 1
                 : value == 1018 || value == 1025 || value == 1027 || value == 1028 ||
                   value == 1106 || value == 1115 || value == 1116 || value == 1128 ||
                   value == 1215 || value == 1216 || value == 1305 || value == 1315 ||
                   value == 1325 || value == 1415 || value == 1425 || value == 1515 ||
                   value == 1525 || value == 1526 || value == 1605 || value == 1606 ||
                   value == 1615 || value == 1616 || value == 1625 || value == 1626 ||
                   value == 10215 || value == 11019 || value == 13119 || value == 13215 ||
                   value == 14215 || value == 14219 || value == 15019 ||
                   value == 16015 || value == 16019 ||
                   value == 16115 || value == 16215 || value == 16219 ||
                   value == 20001 || value == 20401 ||
                   value == 30011 || value == 30022 || value == 30101 || value == 30102 ||
                   value == 30121 || value == 30122 || value == 30201 || value == 30202 ||
                   value == 30211 || value == 30212 || value == 30301 || value == 30302 ||
                   value == 30311 || value == 30322 || value == 30423 || value == 30601 ||
                   value == 30611 || value == 30621 ? 2
                 : value == 1304 || value == 20002 || value == 20402 || value == 30012 ||
                   value == 30112 || value == 30222 || value == 30312 || value == 30512 ||
                   value == 30602 || value == 30612 ? 3
                 : value == 1006 || value == 1014 || value == 1016 ? 4 : authored;
        }

        /// <summary>
        /// Gives fixed names to twenty listed card ids; any other id keeps the name passed in.
        /// CurateBranches calls it as its last naming step, after RefineFeedbackCard, so these
        /// names win over any set earlier.
        /// </summary>
        private static string CoherentCardName(SkillId id, string authored)
        {
            return (int)id == 1003 ? "Quick fingers 1"
                : (int)id == 1005 ? "Quick fingers 2"
                : (int)id == 1007 ? "Quick fingers 3"
                : (int)id == 1011 ? "Flurry 1"
                : (int)id == 1013 ? "Flurry 2"
                : (int)id == 1015 ? "Flurry 3"
                : (int)id == 1017 ? "Flurry 4"
                : (int)id == 1204 ? "Fast unloading 3"
                : (int)id == 1205 ? "Fast unloading 4"
                : (int)id == 1207 ? "Fast unloading 5"
                : (int)id == 1223 ? "Efficient delivery 2"
                : (int)id == 1227 ? "Efficient delivery 3"
                : (int)id == 1228 ? "Efficient delivery 4"
                : (int)id == 1413 ? "Heaped blade 1"
                : (int)id == 1415 ? "Heaped blade 2"
                : (int)id == 1417 ? "Heaped blade 3"
                : (int)id == 1427 ? "Broad shovel 6"
                : (int)id == 1428 ? "Broad shovel 7"
                : (int)id == 1523 ? "Wider field 2"
                : (int)id == 1525 ? "Wider field 3" : authored;
        }

        /// <summary>
        /// Last pass run by AuthorSignatureTree. For each card it scales growth bonuses down,
        /// decides whether the tooltip is regenerated from numbers, applies per-id text additions,
        /// and recomputes the point cost. The generated flag is computed before scaling, from which
        /// fields are non-zero or positive, so scaling cannot change it.
        /// </summary>
        private static void CurateBranches(List<SkillDefinition> skills)
        {
            for (int i = 0; i < skills.Count; i++)
            {
                SkillDefinition skill = skills[i];
                SkillBonuses bonus = skill.Bonuses;
                // A card counts as generated if it carries any listed speed, coin or heavy-power
                // growth, or hand-coin growth on a card other than HandTraining. Positive carry or
                // deposit growth at tier 4 or higher also counts. Such cards get their text
                // rebuilt from the scaled bonus.
                bool generated =
                    bonus.HandSpeedGrowth != 0f || bonus.ShovelSpeedGrowth != 0f ||
                    bonus.MagnetSpeedGrowth != 0f || bonus.HandlingGrowth != 0f ||
                    bonus.ToolCoinGrowth != 0f || bonus.ShovelCoinGrowth != 0f ||
                    bonus.MagnetCoinGrowth != 0f || bonus.HeavyPowerGrowth != 0f ||
                    (bonus.HandCoinGrowth != 0f &&
                     skill.Id != SkillId.HandTraining) ||
                    (skill.Tier >= 4 &&
                     (bonus.CarryGrowth > 0f || bonus.DepositGrowth > 0f));

                // Growth values are logs, so multiplying by a factor raises the multiplier to that
                // power. Log(1.2) × .45 gives 1.2^0.45 ≈ 1.0855, and Flurry's ×1.12 speed becomes
                // ≈ ×1.0523. Negative hand-speed growth uses .35 instead.
                bonus.HandSpeedGrowth *= bonus.HandSpeedGrowth > 0f ? .45f : .35f;
                bonus.ShovelSpeedGrowth *= .45f;
                bonus.MagnetSpeedGrowth *= .45f;
                bonus.HandlingGrowth *= .6f;
                bonus.ToolCoinGrowth *= .85f;
                bonus.ShovelCoinGrowth *= .85f;
                bonus.MagnetCoinGrowth *= .85f;
                bonus.HeavyPowerGrowth *= .4f;
                // HandTraining keeps its full hand-coin growth. For other cards ×.8 turns a ×1.14
                // coin bonus into 1.14^0.8 ≈ 1.1105, the 11.05% quoted in later tooltips.
                if (skill.Id != SkillId.HandTraining)
                    bonus.HandCoinGrowth *= .8f;
                // Only positive carry and deposit growth on tier-4-and-up cards is scaled, so
                // penalties keep their full size. Log(1.15) × .65 gives ≈ 1.0951 and Log(1.10) ×
                // .85 gives ≈ 1.0844. These are the 9.51% deposit and 8.44% bag figures in later
                // texts.
                if (skill.Tier >= 4)
                {
                    if (bonus.CarryGrowth > 0f) bonus.CarryGrowth *= .85f;
                    if (bonus.DepositGrowth > 0f) bonus.DepositGrowth *= .65f;
                }

                string name = skill.Name;
                string text = generated ? DescribeDevelopment(bonus) : skill.Description;
                // Generated cards go through RefineFeedbackCard a second time, now with the scaled
                // bonus, so any effect lines it appends show post-scaling numbers.
                if (generated) RefineFeedbackCard(skill.Id, skill.SourceId, bonus, ref name, ref text);
                if (skill.Id == (SkillId)1002)
                {
                    name = "Find your rhythm";
                    text = "Collections build Flow: Hands gain up to +60% speed; other tools, +20%. Switching tools or opening menus resets Flow.\n" + DescribeDevelopment(bonus);
                }
                if (skill.Id == (SkillId)1006)
                {
                    name = "Keep rolling";
                    text = "Keep Flow through misses and short pauses: collect within 1.5s of your tool being ready. Switching tools or opening a menu still resets Flow.\n" + DescribeDevelopment(bonus);
                }
                // Ids 1213–1216 map to floors 02–05 through id − 1211 formatted "00": 1214 → floor
                // 03.
                if (generated && (int)skill.Id >= 1213 &&
                    (int)skill.Id <= 1216)
                {
                    text = $"Unlock the deposit station on floor {(int)skill.Id - 1211:00}, usable once uncovered.\n" +
                           DescribeDevelopment(bonus);
                }
                if (generated && skill.Id == (SkillId)1208)
                {
                    text = "Fully empty a bag after depositing at least 10% capacity at a station: uncovered, unlocked stations collect nearby gold for 20s. Cooldown: 40s. Chute drainage doubles during Gold Rush.\n" + DescribeDevelopment(bonus);
                }
                // For 1026, RefineFeedbackCard's replacement starts with this sentence followed by
                // a newline. Removing it leaves only the generated effect lines.
                if (skill.Id == (SkillId)1026)
                {
                    text = text.Replace("Grip recharge is unchanged.\n", "");
                }
                if (skill.Id == (SkillId)1012)
                    text += "\nShovel/magnet helpers collect 30% less.";
                if (skill.Id == (SkillId)20001 || skill.Id == (SkillId)20002)
                    text += "\nGhost hands inherit this bonus while using Hands.";
                if (skill.Id == (SkillId)20501)
                    text += "\nLearned lightning also benefits through your tool's coin strength.";
                if (skill.Id == (SkillId)1402)
                    text += "\nHands/magnet strikes collect 30% less.";
                if (skill.Id == (SkillId)1502)
                    text += "\nHands/shovel lightning collects 30% less.";
                name = CoherentCardName(skill.Id, name);
                // Cost is EffectBasedCost applied to OpeningHandCost's result. Trim removes the
                // leading or trailing newline left when an appended part such as
                // DescribeDevelopment(bonus) is empty.
                skills[i] = new SkillDefinition(skill.Id, name, text.Trim(),
                    EffectBasedCost(skill.Id, OpeningHandCost(skill.Id, skill.Cost)),
                    skill.Branch, skill.Tier, skill.Lane, skill.Icon, skill.Parent,
                    skill.Excludes, bonus, skill.Reward, skill.MinimumCoins,
                    skill.IsKeystone, skill.Connections, skill.Requires, skill.SourceId);
            }
        }

        /// <summary>
        /// Id of a non-final milestone step: 10000 + branch × 1000 + track × 100 + the step count
        /// of all earlier tiers + step. For source 1007 (branch 0, track 0, tier 7),
        /// MilestoneEnd(6) = 12, so its three preparatory steps are 10013, 10014 and 10015; the
        /// fourth step reuses 1007.
        /// </summary>
        private static SkillId DevelopmentId(SkillDefinition source, int step)
        {
            return (SkillId)(10000 + (source.Branch * 1000) + ((source.Lane + 1) * 100)
                + MilestoneEnd(source.Tier - 1) + step);
        }

        /// <summary>
        /// Maps a source id to the id of its first step, reading branch, track and tier from the
        /// decimal digits of a 1xxx id. Tiers with a single step keep the source id. Example: 1415
        /// → branch 4, track 1, tier 5 (three steps) → 14000 + 100 + MilestoneEnd(4) = 6, + 1 =
        /// 14107, which matches DevelopmentId's first step.
        /// </summary>
        private static SkillId FirstDevelopmentId(SkillId source)
        {
            int id = (int)source;
            int branch = (id - 1000) / 100;
            int lane = (id % 100) / 10;
            int tier = id % 10;
            return MilestoneSteps(tier) == 1
                ? source
                : (SkillId)(10000 + branch * 1000 + lane * 100
                    + MilestoneEnd(tier - 1) + 1);
        }

        /// <summary>
        /// Divides every public field of the struct by count. The struct is boxed into object so
        /// FieldInfo.SetValue writes into that one boxed copy, which is then unboxed as the result.
        /// Every field is cast to float, so SkillBonuses fields must all be float. Because growth
        /// fields are logs, equal shares multiply back to the whole: Log(1.25)/2 per step gives
        /// √1.25 ≈ 1.118 twice, 1.25 in total.
        /// </summary>
        private static SkillBonuses Portion(SkillBonuses bonus, int count)
        {
            object values = bonus;
            foreach (var field in typeof(SkillBonuses).GetFields())
                field.SetValue(values, (float)field.GetValue(values) / count);
            return (SkillBonuses)values;
        }

        /// <summary>
        /// Returns the skill's bonuses with branch-3 values added per tier, before the split into
        /// steps. RefineSalvage emptied branch 3, and other branches return unchanged. Track is
        /// recovered as Lane + 1, matching Build's numbering.
        /// </summary>
        private static SkillBonuses AutomationBonuses(SkillDefinition s)
        {
            var b = s.Bonuses;
            int tier = s.Tier;
            int track = s.Lane + 1;
            if (s.Branch == 3 && track == 0 && (tier == 1 || tier == 4 || tier == 7))
            {
                // Handling multipliers by tier: 1 → ×1.5, 4 → ×1.75, 7 → ×2.
                float multiplier = tier == 4 ? 1.75f : tier == 1 ? 1.5f : 2f;
                b.HandlingGrowth = Mathf.Log(multiplier);
            }
            if (s.Branch == 3 && track == 0 && (tier == 2 || tier == 5))
            {
                b.ToolCoinGrowth = Mathf.Log(1.15f);
                b.ToolFlatCoins = 1f;
            }
            if (s.Branch == 3 && track == 0 && (tier == 3 || tier == 6))
                b.EffectChance = .03f;
            if (s.Branch == 3 && track == 2)
            {
                // Pump fraction of bag capacity: .05 at tiers 2 and 4, .10 at tier 6. Tiers 3, 5
                // and 7 instead cut the interval by 3 s.
                if (tier == 2 || tier == 4) b.PumpFraction = .05f;
                if (tier == 6) b.PumpFraction = .10f;
                if (tier == 3 || tier == 5 || tier == 7) b.PumpIntervalReduction = 3f;
            }
            // Odd tiers get ×1.15 radius and tier 8 gets ×1.30; tier 8 is even, so the two rules
            // never both apply.
            if (s.Branch == 3 && track == 1 && tier % 2 == 1)
                b.HandRadiusGrowth = Mathf.Log(1.15f);
            if (s.Branch == 3 && track == 1 && tier == 8)
                b.HandRadiusGrowth = Mathf.Log(1.30f);
            return b;
        }

        /// <summary>
        /// Splits every tiered skill into MilestoneSteps(tier) one-point steps: tiers 1–2 one step,
        /// 3–4 two, 5–6 three, 7–8 four, so 20 per eight-rank lane. Each step gets an equal share
        /// of the bonus and is parented to the previous step. Only the last step keeps the source
        /// id, name and keystone status. Each step records the source id as SourceId, which
        /// AuthorSignatureTree groups on.
        /// </summary>
        private static SkillDefinition[] ExpandMilestones(List<SkillDefinition> original)
        {
            var result = new List<SkillDefinition>();
            foreach (var s in original)
            {
                // Roots (tier 0) pass through with their ids and authored values.
                if (s.Tier == 0) { result.Add(s); continue; }
                int steps = MilestoneSteps(s.Tier);
                var controlled = AutomationBonuses(s);
                var parent = s.Parent;
                for (int step = 1; step <= steps; step++)
                {
                    bool last = step == steps;
                    var id = last ? s.Id : DevelopmentId(s, step);
                    var b = Portion(controlled, steps);
                    string text = "";
                    int source = (int)s.Id;
                    // Non-final steps of the listed sources get extra bonus on top of their share.
                    // For example, each of 1006's two preparatory steps adds Reach .2 and is named
                    // "Long arm n".
                    if (!last && source == 1006) b.Reach += .2f;
                    if (!last && source == 1008)
                        b.HandSpeedGrowth += Mathf.Log(1.05f);
                    if (!last && source == 1404)
                        b.HeavyRadiusGrowth += Mathf.Log(1.10f);
                    if (!last && (source == 1406 || source == 1408))
                        b.HeavyPowerGrowth += Mathf.Log(1.10f);
                    if (!last && source == 1504)
                        b.ChainRangeGrowth += Mathf.Log(1.10f);
                    if (!last && (source == 1506 || source == 1508))
                        b.ChainBatchGrowth += Mathf.Log(1.08f);
                    if (!last && source == 1308)
                        b.HandlingGrowth += Mathf.Log(1.05f);
                    if (!last && source == 1328)
                        b.PumpIntervalReduction += .5f;
                    if (!last && source == 1026)
                        b.HandSpeedGrowth += Mathf.Log(1.04f);
                    if (!last && source == 1426)
                        b.HeavyPowerGrowth += Mathf.Log(1.10f);
                    if (!last && source == 1526)
                        b.EffectRecoveryGrowth += Mathf.Log(1.0416667f);
                    // Last-step additions stack on top of the equal share. The 1108 last step ends
                    // with a quarter of the authored carry growth plus Log(3), and a Log(.8)
                    // deposit penalty.
                    if (last)
                    {
                        if (source == 1018)
                        {
                            b.HandSpeedGrowth += Mathf.Log(2f);
                            text = "Total tool reach decreases by 35%.";
                        }
                        if (source == 1108)
                        {
                            b.CarryGrowth += Mathf.Log(3f);
                            b.DepositGrowth += Mathf.Log(.8f);
                        }
                        if (source == 1128)
                        {
                            b.CarryGrowth += Mathf.Log(.75f);
                            b.DepositGrowth += Mathf.Log(1.5f);
                        }
                        if (source == 1418)
                        {
                            b.ShovelCoinGrowth += Mathf.Log(2f);
                            b.HandlingGrowth += Mathf.Log(.65f);
                        }
                        if (source == 1518)
                        {
                            b.ChainBatchGrowth += Mathf.Log(1.5f);
                            text = "Total tool reach increases by 70%; pickup radius decreases by 55%.";
                        }
                        if (source == 1528)
                        {
                            b.HandRadiusGrowth += Mathf.Log(2f);
                            text = "After adding reach bonuses, total tool reach decreases by 35%.";
                        }
                        if (source == 1203)
                            text = "Stations upgrade to tier 2. Unload from 1.5 m farther away.";
                        if (source == 1206)
                            text = "Stations upgrade to tier 3. Unload from another 1.5 m away.";
                        if (source == 1208)
                            text = "At a station, deposit at least 10% of bag capacity and finish emptying it: pickup speed increases by 80% for 20 seconds.";
                        if (source >= 1212 &&
                            source <= 1216)
                            text = $"Unlock the deposit station on floor {source - 1211:00}. Usable once uncovered.";
                        if (source == 1217)
                            text = "Automatically deposit near uncovered, unlocked stations.";
                        if (source == 1308)
                            text = "While walking on coins, collect an extra 20% of your equipped tool's coins per second. Stops when standing still or your bag is full.";
                        if (source == 1318)
                            text = "";
                        if (source == 1328)
                            text = "A full bag triggers an extra pump cycle. Cooldown: 60 seconds.";
                        // For these sources the last step's extra line is the full authored
                        // description. It replaces any text chosen above and is appended after the
                        // generated share.
                        if (source == 1006 || source == 1008 || source == 1404 ||
                            source == 1406 || source == 1408 || source == 1504 ||
                            source == 1506 || source == 1508 || source == 1026 ||
                            source == 1426 || source == 1526)
                            text = s.Description;
                    }
                    // The Relay share from Portion is discarded: the last step gets the full Relay
                    // value and earlier steps get none.
                    b.Relay = last ? controlled.Relay : 0f;
                    // Single-step tiers keep the authored description. Multi-step tiers print
                    // their numeric share and then append the extra text, if any.
                    string description = steps == 1 ? s.Description : DescribeDevelopment(b);
                    if (steps > 1 && text.Length > 0)
                        description += (description.Length > 0 ? "\n" : "") + text;
                    // A step whose share holds only fields DescribeDevelopment does not print
                    // (Movement, Jump, Relay and others), and that has no extra text, would show
                    // nothing. Building therefore stops with an exception, which surfaces at type
                    // initialization.
                    if (description.Length == 0)
                        throw new InvalidOperationException("Development has no effect: " + s.Name);
                    string name = !last && source == 1006
                        ? "Long arm " + step
                        : last ? s.Name
                        : s.Name + " · " + step;
                    // Cost is 1 per step, or 3 for a keystone's last step, which also needs at
                    // least 150000 coins. Tier is the running step position in the lane,
                    // MilestoneEnd(tier − 1) + step. Excludes is redirected to the excluded
                    // skill's first step, and Connections is dropped.
                    result.Add(new SkillDefinition(
                        id, name, description, last && s.IsKeystone ? 3 : 1,
                        s.Branch, MilestoneEnd(s.Tier - 1) + step, s.Lane, s.Icon, parent,
                        s.Excludes == null ? null : (SkillId?)FirstDevelopmentId(s.Excludes.Value), b,
                        s.Reward, last && s.IsKeystone
                            ? Math.Max(150000, s.MinimumCoins) : s.MinimumCoins,
                        last && s.IsKeystone, null, s.Requires, s.Id));
                    // Each source's last step keeps the source id. So a later skill whose authored
                    // parent names that source attaches to the source's final step.
                    parent = id;
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Renders a bonus as one sentence per non-zero effect, joined by newlines, in a fixed
        /// order; magnitudes below 1e-6 are skipped. Fields with no line here (Movement, Jump,
        /// EmptyMovement, ShovelRadius, PoweredRadius, Relay, OverdrivePower, ShovelRadiusCap)
        /// print nothing. A bonus holding only those yields an empty string, which several callers
        /// test for.
        /// </summary>
        private static string DescribeDevelopment(SkillBonuses b)
        {
            var lines=new List<string>();
            string Text(float value)=>value.ToString("0.##",CultureInfo.InvariantCulture);
            // Growth values are natural logs, so exp(value) − 1 is the percent change: Log(1.25) →
            // "increases by 25%", Log(.8) → "decreases by 20%". With recovery set the sign is
            // flipped first, so Log(1.25) reads "decreases by 20%" (1/1.25 − 1).
            void Add(float value,string label,bool recovery=false)
            {
                if(Mathf.Abs(value)<.000001f)return;
                float percent=(Mathf.Exp(recovery?-value:value)-1f)*100f;
                lines.Add(label+(percent>0f?" increases by ":" decreases by ")+Text(Mathf.Abs(percent))+"%.");
            }
            // Same conversion phrased as more or fewer coins per action. Zero is filtered out
            // above, so the >= 0 test only separates gains from losses.
            void AddMore(float value,string subject,string action,bool singular)
            {
                if(Mathf.Abs(value)<.000001f)return;
                float percent=(Mathf.Exp(value)-1f)*100f;
                lines.Add(subject+(singular?" collects ":" collect ")+Text(Mathf.Abs(percent))+(percent>=0f?"% more coins per ":"% fewer coins per ")+action+".");
            }
            // Linear amounts are printed as given, followed by a unit. Callers scale fractions by
            // 100 first: EffectChance .03 → "increases by 3%".
            void AddAmount(float value,string label,string unit)
            {
                if(Mathf.Abs(value)>.000001f)lines.Add(label+" increases by "+Text(value)+unit+".");
            }
            Add(b.CarryGrowth,"Bag capacity");Add(b.DepositGrowth,"Deposit speed");
            Add(b.HandSpeedGrowth,"Tool speed (all tools)");
            // Shovel, magnet and general handling speed are summed into one line; logs add, so
            // Log(1.25) + Log(1.05) prints 31.25% (1.25 × 1.05 = 1.3125).
            Add(b.ShovelSpeedGrowth+b.MagnetSpeedGrowth+b.HandlingGrowth,"All tools: tool speed");
            AddMore(b.HandCoinGrowth,"Your hands","grab",false);
            AddMore(b.ToolCoinGrowth+b.ShovelCoinGrowth+b.MagnetCoinGrowth,
                "Every tool","use",true);
            if(b.ToolFlatCoins>0)lines.Add("Every tool also collects "+Text(b.ToolFlatCoins)+" extra coin per use.");
            Add(b.HandRadiusGrowth,"All tools: pickup radius");Add(b.EffectRecoveryGrowth,"Passive cooldowns",true);
            AddAmount(b.EffectChance*100,"Heavy Strike and lightning chance","%");
            AddAmount(b.HeavyChance*100,"Heavy-strike chance","%");
            AddAmount(b.ChainChance*100,"Lightning chance","%");
            Add(b.HeavyRadiusGrowth,"Heavy-strike radius");Add(b.HeavyPowerGrowth,"Heavy-strike coin limit");
            Add(b.ChainRangeGrowth,"Lightning jump distance");Add(b.ChainBatchGrowth,"Lightning coin limit per patch");
            // Reach and HandReach are both fractions of base reach and print together: .08 + .2 →
            // "All tools: reach increases by 28% of base."
            AddAmount(b.Reach*100+b.HandReach*100,"All tools: reach","% of base");
            if(b.Intake>0)lines.Add("Unload from "+Text(b.Intake)+" m farther away.");
            Add(b.ShoeCoinGrowth,"Shoe coin limit per pulse");Add(b.ShoeSpeedGrowth,"Shoe pickup speed");
            AddAmount(b.ShoeRadius,"Shoe pickup radius"," m");AddAmount(b.PumpFraction*100,"Bag capacity transferred per pump cycle","%");
            if(b.PumpIntervalReduction>0)lines.Add("Time between pump cycles decreases by "+Text(b.PumpIntervalReduction)+" seconds.");
            Add(b.GhostPowerGrowth,"Ghost-hand coins per grab");Add(b.PocketBankGrowth,"Pocket Bank collection rate");
            AddAmount(b.RushDuration,"Gold Rush duration"," seconds");Add(b.ChuteGrowth,"Automatic chute drainage");
            AddAmount(b.OverdriveSeconds,"Chute overdrive duration"," seconds");
            AddAmount(b.TwoHandedPower,"Two-handed pull strength"," normal grabs");
            AddAmount(b.TwoHandedBagFraction*100,"Two-handed bag-capacity harvest","%");
            AddAmount(b.TwoHandedWindow,"Two-handed sweet-spot duration"," seconds");
            AddAmount(b.TwoHandedChargeSpeed,"Two-handed sweet-spot speed"," seconds sooner");
            AddAmount(b.TwoHandedRecovery,"Hand pickup recovery after Two-handed pull"," seconds sooner");
            Add(b.TwoHandedRadiusGrowth,"Two-handed pull radius");AddAmount(b.TwoHandedCombo*100,"Perfect-grip streak strength","% per level");
            return string.Join("\n",lines);
        }

        /// <summary>
        /// Converts a saved milestone-era allocation into card ids. Owned step or source ids are
        /// expanded to all their steps, and every card whose absorbed steps are all owned is
        /// returned, plus 1600 if present. Chute cards have no _signatureSources entry, so branch-6
        /// ids found in the input are added back as they are. Duplicates are removed; null input
        /// gives null.
        /// </summary>
        public static SkillId[] ExpandLegacyAllocation(SkillId[] ids)
            => ids==null?null:MigrateSignatureAllocation(ids,true).Concat(All.Where(s=>s.Branch==6&&ids!=null&&Array.IndexOf(ids,s.Id)>=0).Select(s=>s.Id)).Distinct().ToArray();

        /// <summary>
        /// Returns a lane's tiered cards in Tier order. The key is branch × 3 + track, with track
        /// 0–2 equal to Lane + 1; for example branch 4, track 1 → key 13, the 141x lane. The
        /// dictionary is built from All on first call, and unknown keys return an empty array.
        /// </summary>
        public static SkillDefinition[] DevelopmentRoute(int branch, int track)
        {
            if(_developmentRoutes==null)_developmentRoutes=All.Where(s=>s.Tier>0)
                .GroupBy(s=>s.Branch*3+s.Lane+1)
                .ToDictionary(g=>g.Key,g=>g.OrderBy(s=>s.Tier).ToArray());
            return _developmentRoutes.TryGetValue(branch*3+track,out var route)?route:Array.Empty<SkillDefinition>();
        }

        /// <summary>
        /// Wording pass for one card. It regenerates numeric text for listed ranges, renames the
        /// 131x reach cards, and substitutes hand-written mechanic descriptions. It then strips
        /// example asides and shortens phrases. AuthorSignatureTree calls it for every card, and
        /// CurateBranches calls it again for generated cards, so it can see text it has already
        /// rewritten.
        /// </summary>
        private static void RefineFeedbackCard(SkillId id, SkillId sourceId, SkillBonuses b, ref string name, ref string text)
        {
            int value=(int)id;
            int source=(int)sourceId;
            // Tests on source use the card's SourceId, so every card packed from those milestones
            // is covered. Tests on value use the card id itself, such as the 1511–1517 lightning
            // cards.
            if((source>=1001&&source<=1002)||source==1004||(source>=1011&&source<=1018)||
               (source>=1201&&source<=1207)||(source>=1301&&source<=1307)||(source>=1311&&source<=1318)||
               (source>=1322&&source<=1327)||source==1203||source==1206||value==1212||(value>=1511&&value<=1517)||(value==15115||value==15119))
                text=DescribeDevelopment(b);
            // For sources 1311–1318, with n = source % 10: odd n → "Wider grip (n+1)/2", even n →
            // "Long reach n/2", and 1318 → "Wide coverage". So 1315 → "Wider grip 3" and 1314 →
            // "Long reach 2".
            if(source>=1311&&source<=1318)
                name=source==1318?"Wide coverage":source%2==1?"Wider grip "+((source%10+1)/2):"Long reach "+(source%10/2);
            if(value==1225)name="Working deposit";
            if(value==1203||value==1206) text+="\nUnload from 1.5 m farther away.";
            // Hand-written text for mechanic cards; a null result leaves the current text in
            // place.
            string replacement=value==1006?"Collect to build Flow: +10% tool speed per use, up to +200%. Keep collecting within 1.5s of your tool being ready. Changing tools or opening a menu resets Flow.":
                value==1008?"At full Flow, collect twice as many coins over a 20% wider area. Scales with Flow. All tools.":
                value==1012?"Ghost hand grabs gold every 0.6s with any tool; can trigger learned passives. Hands grab wider.":
                value==1014?"Ghost hands take turns: a new hand launches every 0.2s instead of 0.6s, with up to three working alongside any tool.":
                value==1016?"Up to five ghost hands take turns grabbing fresh coin patches every 0.12s. Hands grab wider.":
                value==1018?"At full Flow, up to six ghost hands take turns every 0.1s. Otherwise, five launch every 0.12s.":
                value==1026?"Grip recharge is unchanged.":
                value==1027?"A perfect Two-handed pull tears out at least 14 normal grabs or 70% of your bag capacity.":
                value==1028?"A perfect Two-handed pull tears out 80% of your bag capacity instead of 70%.":
                value==1402?"At base speed, Heavy Strike has a 22% chance to collect 3 normal pickups (minimum 12 coins). Guaranteed within 8 successful collections while ready. Cooldown: 1.2s. All tools.":
                value==1404?"Heavy strikes hit a second coin patch.":
                value==1406?"Heavy strikes collect 50% more coins (base minimum 48 before the other-tool penalty) over a 50% wider area.":
                value==1408?"Heavy Strike collects 33% more coins (minimum 96) within at least 4 m. At base speed, guaranteed within 4 successful collections while ready. Cooldown: 0.85s.":
                value==1411?"Hold right mouse 0.65s, then release. Collect 200% more coins across a 50% wider area; normal scoops pause briefly. Cooldown: 6s.":
                value==1412?"Hold right mouse 0.65s: aim, leap 25 m, slam. Harvest 20× the stronger of your scoop or Heavy Strike; falls boost impact. Cooldown: 14s. Replaces Power scoop.":
                value==1414?"Jackhammer power doubles from 20 to 40 times your scoop or learned Heavy Strike strength. Excavation depth: 1.5 m. Cooldown: 11s instead of 14s.":
                value==1416?"Jackhammer radius +50%.":
                value==1502?"At base speed, 32% chance: lightning hits 5 patches, one normal pickup each (minimum 4 coins). Guaranteed within 6 successful collections while ready. Cooldown: 0.85s. All tools.":
                value==1504?"Lightning bounces through 7 coin patches. Chance to keep jumping: 45% instead of 25%.":
                value==1506?"Each discharge splits into 3 simultaneous chains. Total lightning strength +50%, shared across the chains. Each hit covers at least 1 m radius.":
                value==1508?"Each discharge launches 6 chains through 12 patches. Chance to keep jumping: 65%. At base speed, guaranteed within 3 successful collections while ready. Cooldown: 0.4s.":
                value==1522?"Right mouse launches 3 chains through 8 patches, sharing at least 4 normal pickups per bounce. Lightning upgrades improve it. Cooldown: 6s.":
                value==1524?"Magnetic Pulse: minimum shared budget rises from 4 to 10 normal pickups per bounce. Radius +25%. Learned lightning strength also improves the storm.":
                value==1527?"Magnetic Pulse cooldown: 4s instead of 6s.":
                value==1222?"[4] equips Pocket Bank. Hold left mouse to place on green; [F] packs up. Banks 30 coins/s + 3 per 1,000 bag capacity (base cap 150/s) within 12 m.":
                value==1224?"Pocket Bank range: 16 m. Hold [E] within 3 m to unload at half normal speed. No station bonuses.":
                value==1217?"Automatic depositing near uncovered, unlocked stations. Keep using your tool while unloading.":
                value==1225?"Keep using tools while unloading into a Pocket Bank. Manual station deposits still pause collection; automatic deposits let you keep working.":
                value==1226?"Ghost hands send coins straight to a visible Pocket Bank within its range.":
                value==1321?"Automatically bank 5% of bag capacity every 20s (at least 1 coin). Takes 1s. No station bonuses.":null;
            // After a replacement, the generated effect lines follow on a new line. They are left
            // out for 1027 and 1028, or when the bonus prints nothing.
            if(replacement!=null)
                text=replacement+(value==1027||value==1028||DescribeDevelopment(b).Length==0?"":"\n"+DescribeDevelopment(b));
            // Removes " (for example, …)" asides. AuthorSignatureTree appends one to the
            // heavy-strike chance cards just before calling here.
            text=Regex.Replace(text," \\(for example,[^)]*\\)","");
            // Shortens "increases by"/"decreases by" to "+"/"-" and unifies the all-tool speed
            // label. This applies to whatever text reaches this point, generated or hand-written.
            text=text.Replace(" Applies to any chance-based effects you have learned.","")
               .Replace(" Improves learned chance-based effects with any tool.","")
               .Replace("% of starting reach","% of base")
               .Replace(" increases by "," +")
               .Replace(" decreases by "," -")
               .Replace("All tools: tool speed","Tool speed (all tools)");
        }

        /// <summary>
        /// Appends six cards that extend three lane ends: 20001–20002 after 1008, 20401–20402 after
        /// 1408, and 20501–20502 after 1508. Each copies branch, lane and icon from its parent,
        /// takes the parent's tier + 1, and uses the given cost, bonus and coin gate. The parent is
        /// looked up with First, so each second card must be added after its first.
        /// </summary>
        private static void AddLateSpecialties(List<SkillDefinition> skills)
        {
            void Add(int id,int parent,string name,string text,int cost,int coins,SkillBonuses bonuses)
            {
                var source=skills.First(s=>(int)s.Id==parent);
                skills.Add(new SkillDefinition((SkillId)id,name,text,cost,source.Branch,source.Tier+1,
                    source.Lane,source.Icon,source.Id,null,bonuses,null,coins,false));
            }
            Add(20001,1008,"Golden grip","Hands collect 25% more coins per grab. Ghost hands inherit the increase while using Hands.",3,
                180000,new SkillBonuses{HandCoinGrowth=Mathf.Log(1.25f)});
            Add(20002,20001,"A handful of gold","Hands collect 40% more coins per grab.",4,300000,
                new SkillBonuses{HandCoinGrowth=Mathf.Log(1.40f)});
            Add(20401,1408,"Fault line","Heavy strikes collect twice as many coins. All tools.",3,
                180000,new SkillBonuses{HeavyPowerGrowth=Mathf.Log(2f)});
            Add(20402,20401,"Earth mover","Every tool collects 50% more coins. Heavy strikes collect twice as many on top.",4,
                300000,new SkillBonuses{ToolCoinGrowth=Mathf.Log(1.5f),HeavyPowerGrowth=Mathf.Log(2f)});
            Add(20501,1508,"High voltage","Every tool collects 35% more coins. Lightning inherits the increase.",3,
                180000,new SkillBonuses{ToolCoinGrowth=Mathf.Log(1.35f)});
            Add(20502,20501,"Domino storm","Each discharge launches 8 chains instead of 6. Total lightning strength +25%, shared across the chains. Chance to keep jumping: 80% instead of 65%.",4,
                300000,new SkillBonuses{ChainBatchGrowth=Mathf.Log(1.25f)});
        }

        /// <summary>
        /// Third refinement pass, for branches 0, 4 and 5. Branch 0 track 2 becomes the Two-handed
        /// route, and track 1 gets a repeated per-rank bonus. Track 2 except rank 6 gets radius and
        /// reach. Track 0 gets speed or coin growth on odd ranks and mechanic texts on even ranks,
        /// whose empty bonus RefineToolRoute set. Values assigned here replace what the earlier
        /// passes left.
        /// </summary>
        private static void RefineGlobalTool(int branch, int track, int rank,
            ref string name, ref string text, ref SkillBonuses bonus)
        {
            if (branch != 0 && branch != 4 && branch != 5) return;
            if (branch == 0 && track == 2)
            {
                bonus = new SkillBonuses();
                switch (rank)
                {
                    case 1: name = "Two-handed technique"; text = "Hands: hold right mouse on gold; release at the sweet spot. Collect at least 8 grabs or 25% of bag capacity. Cooldown: 4.5s on success, 1.5s on failure; purchased speed shortens both."; break;
                    // TwoHanded values are linear amounts (seconds, grabs, fractions), not logs.
                    // BalanceV11 later multiplies every TwoHandedBagFraction by .1, so Deep grip's
                    // .15 ends as .015, shown there as +1.5 percentage points.
                    case 2: name = "Steady hands"; bonus.TwoHandedWindow = .015f; text = "The Two-handed sweet spot stays open 0.015 seconds longer."; break;
                    case 3: name = "Deep grip"; bonus.TwoHandedPower = 2f; bonus.TwoHandedBagFraction = .15f; text = "A perfect Two-handed pull tears out at least 10 normal grabs or 40% of your bag capacity."; break;
                    case 4: name = "Quick clasp"; bonus.TwoHandedChargeSpeed = .12f; text = "The Two-handed sweet spot begins 0.12 seconds sooner."; break;
                    case 5: name = "Wide grip"; bonus.TwoHandedRadiusGrowth = Mathf.Log(1.5f); text = "Two-handed pulls cover a 50% wider area."; break;
                    case 6: name = "Rhythm grip"; bonus.TwoHandedWindow = .01f; bonus.TwoHandedRecovery = .15f; text = "The Two-handed sweet spot stays open another 0.01 seconds and normal hand pickups resume 0.15 seconds sooner after a pull. Grip recharge is unchanged. Requires Work gloves and Find your rhythm."; break;
                    case 7: name = "Heavy haul"; bonus.TwoHandedPower = 4f; bonus.TwoHandedBagFraction = .30f; text = "A perfect Two-handed pull tears out at least 14 normal grabs or 70% of your bag capacity."; break;
                    case 8: name = "Locked grip"; bonus.TwoHandedBagFraction = .10f; text = "A perfect Two-handed pull tears out 80% of your bag capacity instead of 70%. Releases outside the sweet spot still fail completely."; break;
                }
                return;
            }
            if (track == 1)
            {
                // Every branch-0 track-1 rank gets ×1.12 speed and ×1.14 hand coins; rank 8 is
                // "Blur" and the others "Flurry n".
                if (branch == 0) { bonus = new SkillBonuses {
                    HandSpeedGrowth = Mathf.Log(1.12f),HandCoinGrowth=Mathf.Log(1.14f)}; name = rank==8?"Blur":"Flurry "+rank; text = "Tool speed (all tools) increases by 12%; coin limit per pickup increases by 14%."; }
                else if (branch == 4) { bonus = new SkillBonuses { ShovelCoinGrowth = Mathf.Log(1.22f) }; name = rank == 8 ? "Excavator" : "Heaped blade " + rank; text = "Every tool collects 22% more coins per use."; }
                else { bonus = new SkillBonuses { ChainBatchGrowth = Mathf.Log(1.1f) }; name = rank == 8 ? "Gold lance" : "Conductive current " + rank; text = rank == 8 ? "All tools: lightning coin limits per patch increase by 170%. Total tool reach increases by 70%, but pickup radius decreases by 55%." : "All tools: lightning coin limit per patch increases by 10%. Requires Static discharge to collect lightning coins."; }
            }
            else if (track == 2 && rank != 6)
            {
                if (branch == 0)
                {
                    bool odd = rank % 2 == 1;
                    // Odd ranks add .02 effect chance. Rank 8 adds Reach .6, rank 2 radius ×1.2,
                    // and rank 4 radius ×1.44 (1.2²).
                    bonus = odd ? new SkillBonuses { EffectChance = .02f } : rank == 8 ? new SkillBonuses { Reach = .6f } : new SkillBonuses { HandRadiusGrowth = Mathf.Log(rank == 2 ? 1.2f : 1.44f) };
                    // Examples: rank 3 → "Second wind 2", rank 4 → "Wide sweep 2".
                    name = odd ? "Second wind " + ((rank + 1) / 2) : rank == 8 ? "Long reach" : "Wide sweep " + (rank / 2);
                    text = odd ? "Effect chance +2%. Applies to any chance-based effects you have learned." : rank == 8 ? "All tools: reach increases by 60% of starting reach." : "All tools: pickup radius increases by 20%. Collect from a wider area with each pickup.";
                }
                else if (branch == 4)
                {
                    bonus = new SkillBonuses { HandRadiusGrowth = Mathf.Log(1.25f) };
                    name = "Broad shovel " + rank;
                    text = "All tools: pickup radius x1.25. Heavy strikes also inherit the wider pickup area.";
                }
                else
                {
                    // Branch 5 track 2: radius ×1.12 plus Reach .15. Rank 8 drops the radius
                    // growth and keeps the reach.
                    bonus = new SkillBonuses { HandRadiusGrowth = Mathf.Log(1.12f),Reach=.15f };
                    text = "All tools: reach +15% of base; pickup radius x1.12.";
                    if (rank == 8)
                    {
                        bonus.HandRadiusGrowth=0f;
                        text = "All tools: pickup radius increases by 100%. Reach gains 15% of the tool's starting reach, then the resulting total reach decreases by 35%.";
                    }
                }
            }
            else if (track == 0 && rank % 2 == 1)
            {
                // Rank 1: ×1.5 speed and HandReach .15. Ranks 3, 5 and 7: ×1.2 speed, named "Quick
                // fingers" 2, 3 and 4.
                if (branch == 0)
                { float speed=rank==1?1.5f:1.2f; bonus = new SkillBonuses { HandSpeedGrowth = Mathf.Log(speed),HandReach=rank==1?.15f:0f }; name = rank == 1 ? "Handling basics" : "Quick fingers " + ((rank + 1) / 2); text = rank==1?"Tool speed (all tools) increases by 50%.\nReach increases by 15% of the tool's starting reach.":"Tool speed (all tools) increases by 20%."; }
                else if (rank == 1) { bonus = new SkillBonuses { HandlingGrowth = Mathf.Log(1.05f) }; name = branch == 4 ? "Scoop rhythm" : "Coil tuning"; text = "Tool speed increases by 5% with every tool."; }
                else if (branch == 4)
                { bonus = new SkillBonuses { HeavyRadiusGrowth = Mathf.Log(1.15f), ToolCoinGrowth = Mathf.Log(rank == 5 ? 1.3f : rank == 3 ? 1.2f : 1.4f) }; name = "Impact spread " + ((rank - 1) / 2); text = "Heavy-strike radius +15%.\n" + DescribeDevelopment(new SkillBonuses { ToolCoinGrowth = bonus.ToolCoinGrowth }); }
                else { bonus = new SkillBonuses { ChainRangeGrowth = Mathf.Log(1.15f), ToolCoinGrowth = Mathf.Log(rank == 5 ? 1.4f : rank == 3 ? 1.25f : 1.6f) }; name = "Arcing current " + ((rank - 1) / 2); text = "Lightning jump distance +15%.\n" + DescribeDevelopment(new SkillBonuses { ToolCoinGrowth = bonus.ToolCoinGrowth }); }
            }
            else if (track == 0 && branch == 0)
            {
                // Even ranks here arrive with the empty bonus RefineToolRoute gave them. Rank 2
                // gains ×1.5 speed and ×2.5 hand coins.
                if (rank == 2) { bonus.HandSpeedGrowth=Mathf.Log(1.5f);bonus.HandCoinGrowth=Mathf.Log(2.5f); }
                if (rank == 2) text = "All tools: momentum now adds 10% pickup speed per stack, up from 5%. At 20 stacks, pickup speed increases by 200%. Keep collecting; releasing, missing or switching tools resets the streak. Keep rolling later lets you recover from misses and short pauses.";
                if (rank == 4) { name = "Lucky touch"; bonus = new SkillBonuses { EffectChance = .04f }; text = "Effect chance +4%. Applies to any chance-based effects you have learned."; }
                if (rank == 6) { bonus.HandSpeedGrowth=0f;name = "Keep rolling"; text = "Keep your pickup-speed streak through missed pickups and short pauses. Once your tool is ready, you have 1.5 seconds to collect again. Misses and releasing collect do not restart this timer. Switching tools or opening a menu still ends the streak."; }
                if (rank == 8) { bonus.HandSpeedGrowth=0f;text = "All tools: each momentum stack adds 5% to your coin limit per pickup and 1% to pickup radius. At 20 stacks: 100% more coins and 20% wider radius. If you also learn Chain storm, it reaches 12 patches at full momentum."; }
            }
            else if (track == 0 && branch == 4)
            {
                // Branch 4 even ranks keep RefineToolRoute's empty bonus; only name and text
                // change.
                if (rank == 2) { name = "Heavy strike"; text = "Successful pickups with any tool have a 12% chance to trigger an extra impact. Its coin limit is 200% higher than a normal pickup, with a minimum limit of 12. After triggering, the effect must recover for 0.8 seconds. If it has not triggered by the eighth successful pickup, the next pickup after recovery triggers it. Requires coins in the impact area and room in your bag."; }
                if (rank == 4) { name = "Aftershock"; text = "Heavy strike hits a second pocket farther along your aim. Both impacts collect real coins."; }
                if (rank == 6) { name = "Deep impact"; text = "Heavy-strike coin limits increase by 50%; the minimum limit rises from 12 to 48 coins per impact. Tool-based impact radius increases by 50%. Applies to aftershocks too."; }
                if (rank == 8) { name = "World breaker"; text="Heavy-strike coin limits increase by another 33.33%; the minimum limit rises from 48 to 96 coins per impact. Impact radius starts at at least 4 m before Impact spread bonuses. The trigger guarantee improves from eight to four successful pickups; base recovery decreases from 0.8 to 0.55 seconds. Applies to aftershocks too."; }
            }
            else if (track == 0 && branch == 5)
            {
                // Branch 5 even ranks likewise change only name and text.
                if (rank == 2) { name = "Static discharge"; text = "Successful pickups with any tool have an 18% chance to send lightning through up to 3 nearby coin patches. Each patch can supply one normal pickup (minimum coin limit: 4). After triggering, lightning must recover for 0.6 seconds. If it has not triggered by the sixth successful pickup, the next pickup after recovery triggers it. Requires reachable coins and room in your bag."; }
                if (rank == 4) { name = "Longer chain"; text = "Lightning bounces through 5 coin patches in sequence."; }
                if (rank == 6) { name = "Superconductor"; text="Lightning coin limits per patch increase by 275%, including the minimum limit (4 becomes 15 before other bonuses). Minimum collection radius per patch increases from 0.45 m to 1 m."; }
                if (rank == 8) { name = "Chain storm"; text = "Lightning reaches up to 8 patches instead of 5, with every tool. The trigger guarantee improves from six to three successful pickups. Base recovery decreases from 0.6 to 0.45 seconds. Works with every tool."; }
            }
            if (branch == 0 && track == 2 && rank == 6) name = "Loaded tempo";
            // Rank-6 cards on track 2 are the side cards that RefineToolRoute reparented to rank
            // 3. Branches 4 and 5 get their conditional-effect wording here.
            if (track == 2 && rank == 6)
            {
                text = branch == 4
                    ? "Heavy strike coin limits x1.5 while your bag is at least half full. Works with every tool."
                    : branch == 0
                        ? "Tool speed (all tools) x1.25 while momentum is active and your bag is at least half full."
                        : "Fully empty a bag after depositing at least 10% of its capacity at a station: lightning recovery is halved for 8 seconds, with every tool.";
            }
        }

        /// <summary>
        /// Adds extension cards to the end of named lanes, then renumbers every tiered lane. Late
        /// attaches to the last non-optional card of the lane, ordered by Tier, and sets rank =
        /// count + 1. Rank 10 costs 2 points and 150000 coins, rank 11 costs 3 and 180000, and any
        /// other rank 4 and 300000. Rank 12 becomes keystone. Calls for one lane must run in step
        /// order, since each attaches to the card the previous one added.
        /// </summary>
        private static void EqualizeLaneLengths(List<SkillDefinition> skills)
        {
            float G(float multiplier) => Mathf.Log(multiplier);
            // Id = 30000 + branch × 100 + track × 10 + step: Late(1,2,1) → 30121. Track is Build's
            // 0–2, so the lane is track − 1.
            void Late(int branch,int track,int step,string name,string text,SkillBonuses bonuses=default)
            {
                var laneSkills=skills.Where(s=>s.Branch==branch&&s.Lane==track-1&&s.Tier>0
                    &&!ProficiencyBrowser.IsOptionalSynergy(s)).OrderBy(s=>s.Tier).ToArray();
                var source=laneSkills.Last();int rank=laneSkills.Length+1;
                // Example: a lane holding ten non-optional cards gets its first extension at rank
                // 11 (3 points, 180000 coins) and its second at rank 12 (4 points, 300000,
                // keystone).
                int cost=rank==11?3:rank==10?2:4,reward=rank==11?180000:rank==10?150000:300000;
                skills.Add(new SkillDefinition((SkillId)(30000+branch*100+track*10+step),name,text,cost,branch,
                    source.Tier+1,track-1,source.Icon,source.Id,null,bonuses,null,reward,rank==PurchasesPerLane));
            }
            Late(0,1,1,"Helping crew","Ghost hands collect 25% more coins. All tools.",new SkillBonuses{GhostPowerGrowth=G(1.25f)});
            Late(0,1,2,"Golden helpers","Ghost hands collect 40% more coins. All tools.",new SkillBonuses{GhostPowerGrowth=G(1.40f)});
            Late(0,2,1,"Goldbreaker","A perfect Two-handed pull tears out 90% of your bag capacity instead of 80%, or at least 18 normal grabs.",new SkillBonuses{TwoHandedPower=4f,TwoHandedBagFraction=.10f});
            Late(0,2,2,"Perfect form","The sweet spot begins 0.15 seconds sooner and remains open another 0.01 seconds.",new SkillBonuses{TwoHandedChargeSpeed=.15f,TwoHandedWindow=.01f});
            Late(0,2,3,"Master grip","Second consecutive perfect Two-handed pull within 7s gains +70% strength; each further pull adds +70%, up to +210%. A mistimed release breaks the streak.",new SkillBonuses{TwoHandedCombo=.70f});
            Late(1,0,1,"Vault liner","Bag capacity +40%.",new SkillBonuses{CarryGrowth=G(1.40f)});
            Late(1,0,2,"Bottomless hold","Bag capacity +60%.",new SkillBonuses{CarryGrowth=G(1.60f)});
            Late(1,1,1,"Perfect packing","Bag capacity +60%. Deposit speed +25%.",new SkillBonuses{CarryGrowth=G(1.60f),DepositGrowth=G(1.25f)});
            Late(1,1,2,"Every inch counts","Bag capacity +100%. Deposit speed +25%.",new SkillBonuses{CarryGrowth=G(2.00f),DepositGrowth=G(1.25f)});
            Late(1,2,1,"Quick release","Deposit speed +40%. Bag capacity +25%.",new SkillBonuses{DepositGrowth=G(1.40f),CarryGrowth=G(1.25f)});
            Late(1,2,2,"Rapid unloading","Deposit speed +60%.",new SkillBonuses{DepositGrowth=G(1.60f)});
            Late(2,0,1,"Longer rush","Gold Rush lasts 5s longer. Deposit speed +25%.",new SkillBonuses{RushDuration=5,DepositGrowth=G(1.25f)});
            Late(2,0,2,"Lasting rush","Gold Rush lasts another 5s. Deposit speed +50%.",new SkillBonuses{RushDuration=5,DepositGrowth=G(1.50f)});
            Late(2,1,1,"Fast hoppers","Deposit speed +40%. Unload from 1 m farther away.",new SkillBonuses{DepositGrowth=G(1.40f),Intake=1f});
            Late(2,1,2,"Hopper express","Deposit speed +60%. Unload from 1 m farther away.",new SkillBonuses{DepositGrowth=G(1.60f),Intake=1f});
            Late(2,2,1,"Double returns","Pocket Bank automatically collects twice as many coins per second.",new SkillBonuses{PocketBankGrowth=G(2f)});
            Late(2,2,2,"Branch manager","Pocket Bank automatically collects twice as many coins per second again. Bag capacity +40%.",new SkillBonuses{PocketBankGrowth=G(2f),CarryGrowth=G(1.4f)});
            Late(3,0,1,"Expert gloves","Tool speed +25%. All tools.",new SkillBonuses{HandlingGrowth=G(1.25f)});
            Late(3,0,2,"Masterwork gloves","Tool speed +40%. All tools.",new SkillBonuses{HandlingGrowth=G(1.4f)});
            Late(3,1,1,"Spacious grip","Gathering radius +20%. Reach +20% of base. All tools.",new SkillBonuses{HandRadiusGrowth=G(1.2f),Reach=.2f});
            Late(3,1,2,"Full coverage","Gathering radius +35%. Reach +30% of base. All tools.",new SkillBonuses{HandRadiusGrowth=G(1.35f),Reach=.3f});
            Late(3,2,1,"Deep pump","Each pump cycle banks an extra 5% of your bag capacity.",new SkillBonuses{PumpFraction=.05f});
            Late(3,2,2,"Rapid pump","Time between bag pump cycles -3s.",new SkillBonuses{PumpIntervalReduction=3});
            Late(4,1,1,"Pile driver","Jackhammer power doubles from 40 to 80 times your scoop or learned Heavy Strike strength. Excavates 2.25 m deep.");
            Late(4,1,2,"Seismic slam","Jackhammer power rises from 80 to 120 times your scoop or learned Heavy Strike strength. Excavates 3 m deep. Cooldown: 9s instead of 11s.");
            Late(4,2,1,"Wider swing","Gathering radius +20%. All tools.",new SkillBonuses{HandRadiusGrowth=G(1.2f)});
            Late(4,2,2,"Crushing sweep","Heavy-strike chance +4%. Heavy strikes collect 25% more coins. All tools.",new SkillBonuses{HeavyChance=.04f,HeavyPowerGrowth=G(1.25f)});
            Late(4,2,3,"Rolling thunder","Gathering radius +25%. Heavy strikes collect 40% more coins. All tools.",new SkillBonuses{HandRadiusGrowth=G(1.25f),HeavyPowerGrowth=G(1.4f)});
            Late(5,1,1,"Live wire","Lightning collects 50% more coins at each hit. All tools.",new SkillBonuses{ChainBatchGrowth=G(1.5f)});
            Late(5,1,2,"Overcharged chain","Lightning collects 75% more coins at each hit. All tools.",new SkillBonuses{ChainBatchGrowth=G(1.75f)});
            Late(5,2,1,"Pulse spread","Magnetic Pulse radius +25%.");
            Late(5,2,2,"Pulse overload","Magnetic Pulse: minimum shared budget rises to 14 normal pickups per bounce; lightning scaling also improves.");
            Late(5,2,3,"Magnetic surge","Magnetic Pulse: minimum shared budget rises to 20 normal pickups per bounce; lightning scaling also improves. Cooldown: 3s instead of 4s.");
            // Visits branches 0–6 and tracks 0–2 in current Tier order. displayed counts only
            // non-optional cards, so an optional synergy shares the tier of the card before it. A
            // card reaching 12 becomes keystone, and existing keystones stay keystones. Branch 6
            // is still empty here because AddChutes runs later.
            for (int branch=0;branch<7;branch++)for(int track=0;track<3;track++)
            {
                int displayed=0;
                foreach(var source in skills.Where(s=>s.Branch==branch&&s.Lane==track-1&&s.Tier>0).OrderBy(s=>s.Tier).ToArray())
                {
                    if(!ProficiencyBrowser.IsOptionalSynergy(source))displayed++;
                    int index=skills.IndexOf(source);
                    skills[index]=new SkillDefinition(source.Id,source.Name,source.Description,source.Cost,
                        source.Branch,displayed,source.Lane,source.Icon,source.Parent,source.Excludes,
                        source.Bonuses,source.Reward,source.MinimumCoins,
                        source.IsKeystone||displayed==PurchasesPerLane,source.Connections,source.Requires,source.SourceId);
                }
            }
        }
        /// <summary>
        /// Turns milestone steps into purchasable cards. Steps of each source are packed in order
        /// into cards of at most 3 points; the last step of a pack gives the card its id, tier and
        /// name. A remap from every step id to its card id rewires parents, excludes and requires.
        /// Cards then get displayed tiers and hand-written wording, and the closing passes run in a
        /// fixed order.
        /// </summary>
        private static SkillDefinition[] AuthorSignatureTree(SkillDefinition[] legacy)
        {
            _legacyDevelopment=legacy;
            _signatureSources=new Dictionary<SkillId,SkillId[]>();
            var signatures = new List<SkillDefinition>();
            var remap = new Dictionary<SkillId, SkillId>();
            // GroupBy keeps sources in order of first appearance and keeps their steps in order,
            // so each pack is a run of consecutive steps from one source.
            foreach (var group in legacy.GroupBy(s => s.SourceId))
            {
                var ranks = group.ToArray();
                for (int first = 0; first < ranks.Length; )
                {
                    int start = first; int cost = 0;
                    while (first < ranks.Length && cost + ranks[first].Cost <= 3) cost += ranks[first++].Cost;
                    var final = ranks[first - 1]; var sum = new SkillBonuses();
                    for (int r = start; r < first; r++)
                    { sum.Add(ranks[r].Bonuses); remap[ranks[r].Id] = final.Id; }
                    // A multi-step final description starts with its own generated effect lines.
                    // Stripping that prefix keeps only the extra text, which is appended after the
                    // combined effect of the whole pack.
                    var tail = final.Description; var effect = DescribeDevelopment(final.Bonuses);
                    if (tail.StartsWith(effect) && effect.Length > 0) tail = tail.Substring(effect.Length).Trim();
                    string description = first - start == 1 ? final.Description
                        : DescribeDevelopment(sum) + (tail.Length > 0 ? "\n" + tail : "");
                    signatures.Add(new SkillDefinition(
                        final.Id, final.Name, description, cost, final.Branch,
                        final.Tier, final.Lane, final.Icon, ranks[start].Parent, final.Excludes, sum,
                        final.Reward, final.MinimumCoins, final.IsKeystone, null, final.Requires, final.SourceId));
                    // Records which steps the card absorbed, in order, for
                    // MigrateSignatureAllocation.
                    _signatureSources[final.Id]=ranks.Skip(start).Take(first-start).Select(s=>s.Id).ToArray();
                }
            }
            var displayedCounts=new Dictionary<int,int>();
            for (int i = 0; i < signatures.Count; i++)
            {
                // Displayed tiers count cards per lane key in list order, starting at 1; roots
                // stay 0. Cards arrive lane by lane in ascending tier, so a ten-card lane is
                // numbered 1–10.
                var s = signatures[i]; int track=s.Branch*3+s.Lane+1;
                int displayed=s.Tier==0?0:displayedCounts.TryGetValue(track,out var count)?count+1:1;
                if(displayed>0)displayedCounts[track]=displayed;
                var parent = s.Parent == null ? null : (SkillId?)remap[s.Parent.Value];
                var excludes = s.Excludes == null ? null : (SkillId?)remap[s.Excludes.Value];
                var bonus = s.Bonuses; string name = s.Name; string text = s.Description;
                var reward = s.Reward;int minimum=s.MinimumCoins;
                // Per-card overrides of name, text, reward and coin gate, keyed by the card id
                // after packing.
                switch((int)s.Id)
                {
                case 1300:name="Work gloves";text="Tool speed increases by 10% with every tool.";break;
                case 1211: name="Lower hopper 01";text="Unlock the deposit station on floor 01. Use it once you uncover the area.";break;
                case 1212: name="Hopper access";text="Deposit from farther away and unload faster at every station.";text=DescribeDevelopment(bonus);break;
                case 1000: text="Hands collect 2 coins per grab instead of 1.";break;
                case 1002: name="Nimble fingers";text=DescribeDevelopment(bonus);break;
                case 1006: name="Flow state";text="Keep collecting to build tool speed: +10% per successful use, up to +200%. Collect again within 1.5 seconds after your tool is ready to keep the streak. Switching tools or opening a menu ends it.";break;
                case 1008: name="In the zone";text="Your streak also increases coins collected and pickup width. At 20 stacks: collect 100% more coins across a 20% wider area.";break;
                case 1400:text=string.Format("Equip with [2]. Scoop up to {0} coins every {1:0.#} seconds, within {2:0.#} m. Develop heavy strikes, Jackhammer or wider scoops.",ItemCatalog.InitialShovelStrength,ItemCatalog.InitialShovelInterval,ItemCatalog.InitialShovelReach);break;
                case 1500:text=string.Format("Equip with [3]. Pull up to {0} surface coins every {1:0.#} seconds, within {2:0.#} m. Develop lightning, chain power or Magnetic Pulse.",ItemCatalog.InitialMagnetStrength,ItemCatalog.InitialMagnetInterval,ItemCatalog.InitialMagnetReach);break;
                case 1411:name="Power scoop";text="Hold right mouse for 0.65 seconds, then release a powerful shovel scoop. Collect 200% more coins across a 50% wider area. Cooldown: 6 seconds.";break;
                case 1522:name="Magnetic Pulse";text="Press right mouse to collect a burst where you aim. Collect 100% more coins across twice the normal radius. Cooldown: 6 seconds.";break;
                case 1524:name="Powerful pulse";text="Magnetic Pulse collects up to 3 normal pickups instead of 2. Its radius increases from twice to 2.5 times your normal pickup radius.";break;
                case 1527:name="Rapid recharge";text="Magnetic Pulse cooldown decreases from 6 seconds to 4 seconds.";break;
                case 1402:name="Heavy strike";text="12% chance per collection to smash nearby gold for 200% more coins (at least 12). Guaranteed by the 8th collection when ready. Cooldown: 0.8 seconds. Works with every tool.";break;
                case 1502:name="Static discharge";text="18% chance per collection to jump through 3 coin patches. Each collects your tool's usual amount, at least 4 coins. Guaranteed by the 6th collection when ready. Cooldown: 0.6 seconds. Works with every tool.";break;
                case 1508:text="Lightning reaches 8 patches instead of 5. Guaranteed by collection 3 when ready. Cooldown decreases from 0.6 to 0.45 seconds. Works with every tool.";break;
                case 1012:name="Helping hand";text="While collecting, a ghost glove grabs a random nearby coin patch every 0.6 seconds. It can trigger your learned Heavy Strike and Static Discharge passives. Stronger pickups improve its grabs; speed helps at a reduced rate. Hands also gain a wider grab.";break;
                case 1014:name="Extra pair";text="Two ghost gloves can now appear over nearby coin patches and grab together.";break;
                case 1016:name="Busy hands";text="Your ghost gloves search nearby coin patches when their usual spot is empty. Base hand pickup radius increases from 0.5 m to 0.8 m. Purchased width bonuses apply to this larger base. Keep collecting with bare hands to keep the gloves working.";break;
                // 1018's last step received an extra Log(2) hand speed in ExpandMilestones.
                // Subtracting it here leaves the card with only its share of the authored bonus.
                case 1018:name="All hands on deck";bonus.HandSpeedGrowth-=Mathf.Log(2f);text="At a full 20-stack streak, six ghost gloves collect beside your bare hands instead of two. Lose the streak and the extra four disappear. Switching tools dismisses all helpers.";break;
                case 1412:name="Jackhammer";text="Hold right mouse for 0.65 seconds to leap up to 25 m toward your crosshair and slam on landing. Leap range is independent of shovel reach. Aim down to leap to lower floors. Falls beyond 3 m increase harvest with diminishing returns: about 3x for a full floor 00-to-05 descent, with no fixed fall-distance cutoff. Long drops also enlarge and deepen the impact. Harvest budget: 20 times your scoop or learned Heavy Strike strength, whichever is higher. Excavates 0.8 m deep; Heavy Strike radius also enlarges the slam, up to 12 m. Cooldown: 14 seconds. Works independently; replaces Power scoop if learned.";break;
                case 1414:name="Heavy piston";text="Jackhammer power doubles from 20 to 40 times your scoop or learned Heavy Strike strength. Excavates 1.5 m deep. Cooldown decreases from 14 to 11 seconds.";break;
                case 1416:name="Hammer sweep";text="Jackhammer radius increases by 50%, covering more of the pile with each impact.";break;
                case 1222:name="Pocket Bank";reward=ItemId.Cyclone;minimum=4000;text="Press [4] to equip. Hold left mouse to preview placement on a solid surface; release when green to place. Collects visible gold within 12 m, at 30 coins/sec plus 3 per 1,000 bag capacity (maximum 150/sec). Tool width penalties do not affect its range. Hold [F] nearby to pack it up.";break;
                case 1224:name="Local branch";text="Pocket Bank range grows from 12 to 16 m. Hold E within 3 m to unload your bag at half the speed of a normal deposit. Does not trigger station bonuses.";break;
                case 1226:name="Special delivery";text="Ghost gloves send their coins straight to your deployed Pocket Bank when it is within the bank's collection range and visible. Requires Helping hand to use this effect.";break;
                case 1208:name="Gold Rush";text="Empty a bag containing at least 10% of capacity at a station: uncovered, unlocked stations vacuum nearby gold for 20 seconds. Can start once every 40 seconds. Collected gold is banked directly. Learned chutes drain twice as fast during Gold Rush.";break;
                }
                int sourceNumber=(int)s.SourceId;
                // Final cards of sources 1511, 1513, 1515 and 1517 (odd tiers of branch 5 track 1)
                // gain 8 points of lightning trigger chance.
                if(s.Id==s.SourceId&&sourceNumber>=1511&&sourceNumber<=1517&&sourceNumber%2==1){
                    bonus.ChainChance+=.08f;text+="\nLightning trigger chance +8 percentage points at starting tool speed.";
                }
                // Final cards of sources 1421, 1423, 1425 and 1427 gain 3 points of heavy-strike
                // chance. The "(for example, …)" part is removed again by RefineFeedbackCard a few
                // lines below.
                if(s.Id==s.SourceId&&sourceNumber>=1421&&sourceNumber<=1427&&sourceNumber%2==1){
                    bonus.HeavyChance+=.03f;
                    text+="\nHeavy-strike trigger chance increases by 3% (for example, 12% becomes 15%).";
                }
                // Renamed cards except 1002 keep their hand-written text and gain the numeric
                // effect lines beneath it.
                if(name!=s.Name&&s.Id!=(SkillId)1002)text=text+"\n"+DescribeDevelopment(bonus);
                // Preparatory cards of the 101x and 141x lanes get a shared name. PreparatoryName
                // then overrides listed ids such as 10115 and 14115.
                if(s.Id!=s.SourceId&&sourceNumber>=1011&&sourceNumber<=1018)name="Steady grip";
                if(s.Id!=s.SourceId&&sourceNumber>=1411&&sourceNumber<=1418)name="Heavy blade";
                // Requires are translated to card ids. Three cards gain an extra prerequisite on a
                // card that IsMechanic lists (1502, 1402, 1002).
                var requires = s.Requires.Select(id => remap[id]).ToList();
                if (s.Id == (SkillId)1511)requires.Add((SkillId)1502);
                if (s.Id == (SkillId)1421) requires.Add((SkillId)1402);
                if (s.Id == (SkillId)1018) requires.Add((SkillId)1002);
                RefineFeedbackCard(s.Id,s.SourceId,bonus,ref name,ref text);
                name=PreparatoryName(s.Id,name);
                signatures[i] = new SkillDefinition(s.Id, name, text.Trim(), s.Cost, s.Branch,
                    displayed, s.Lane, s.Icon, parent, excludes, bonus,
                    reward, minimum, s.IsKeystone, null, requires.ToArray(),s.SourceId);
            }
            // AddLateSpecialties runs first so its cards are included in EqualizeLaneLengths'
            // counting and renumbering. ReorderOpeningHands then overrides tiers and parents for
            // two branch-0 lanes, and CurateBranches carries those values forward unchanged.
            AddLateSpecialties(signatures);
            EqualizeLaneLengths(signatures);
            ReorderOpeningHands(signatures);
            CurateBranches(signatures);
            return signatures.ToArray();
        }

        /// <summary>
        /// Names preparatory cards by id. For branch b and track t, 10000 + 1000b + 100t + 15 is
        /// the card packing steps 13–15 before tier 7, and + 19 the card packing steps 17–19 before
        /// tier 8. Any other id returns fallback.
        /// </summary>
        private static string PreparatoryName(SkillId id, string fallback)
        {
            switch ((int)id)
            {
                case 10015: return "Quick wrists";
                case 10019: return "Perfect rhythm";
                case 10115: return "Practiced grip";
                case 10119: return "Golden touch";
                case 10215: return "Palm brace";
                case 10219: return "Knuckle lock";
                case 11015: return "Deep reserves";
                case 11019: return "Reinforced lining";
                case 11115: return "Neat stacks";
                case 11119: return "Packed for delivery";
                case 11215: return "Room to spare";
                case 11219: return "Ready to unload";
                case 12015: return "Open floodgates";
                case 12019: return "Rapid transfer";
                case 12115: return "Extended intake";
                case 12119: return "Smooth handoff";
                case 12215: return "Bulk delivery";
                case 12219: return "Streamlined cargo";
                case 13015: return "Fast reflexes";
                case 13019: return "Light touch";
                case 13115: return "Sweeping reach";
                case 13119: return "Open span";
                case 13215: return "Short cycle";
                case 13219: return "Primed pump";
                case 14015: return "Weight behind it";
                case 14019: return "Crushing force";
                case 14115: return "Loaded scoop";
                case 14119: return "Bountiful haul";
                case 14215: return "Wide arc";
                case 14219: return "Full sweep";
                case 15015: return "Spreading current";
                case 15019: return "Surge capacity";
                case 15115: return "Charged harvest";
                case 15119: return "Concentrated charge";
                case 15215: return "Field expansion";
                case 15219: return "Far attraction";
                case 16015: return "Free flow";
                case 16019: return "Widened pipes";
                case 16115: return "Timed release";
                case 16119: return "Full discharge";
                case 16215: return "Power transmission";
                case 16219: return "Accelerated flushing";
                default: return fallback;
            }
        }

        /// <summary>
        /// Returns every card whose absorbed steps are all owned. Cards without a _signatureSources
        /// entry never appear, except 1600, which is handled separately. Null input gives null.
        /// </summary>
        public static SkillId[] MigrateSignatureAllocation(SkillId[] ids, bool originalMilestones)
        {
            if (ids == null) return null;
            var owned = new HashSet<SkillId>(ids);
            // 1600 is the chute root and has no packing entry, so its presence is remembered here
            // and re-added at the end.
            bool retired = owned.Contains((SkillId)1600);
            // Owning a step or its source counts as owning every step of that source: {1007}
            // becomes {10013, 10014, 10015, 1007}, which yields both card 10015 and card 1007. Ids
            // that are not legacy steps drop out of owned here.
            if (originalMilestones)
                owned = new HashSet<SkillId>(_legacyDevelopment
                    .Where(s => owned.Contains(s.Id) || owned.Contains(s.SourceId))
                    .Select(s => s.Id));
            // Without originalMilestones, {1007} yields only card 1007, since card 10015 needs all
            // three of its steps. Output order follows dictionary enumeration.
            return _signatureSources
                .Where(pair => pair.Value.All(owned.Contains))
                .Select(pair => pair.Key)
                .Concat(retired ? new[] { (SkillId)1600 } : Array.Empty<SkillId>())
                .ToArray();
        }

        /// <summary>
        /// Final tuning over the complete list, chutes included. Per-id cases adjust bonuses, costs
        /// or text, and regenerate marks cards whose tooltip is rebuilt from numbers. Every card
        /// then gets the bag-fraction scaling, the chance-wording rules and ReadableV11Tooltip. Its
        /// cost is capped at 3 and its MinimumCoins cleared unless it is a tool unlock. Finally the
        /// grip cards are rechained.
        /// </summary>
        private static void BalanceV11(List<SkillDefinition> skills)
        {
            for (int i=0;i<skills.Count;i++)
            {
                var s=skills[i]; var b=s.Bonuses; int cost=s.Cost;string text=s.Description;bool regenerate=false;
                switch((int)s.Id)
                {
                case 1007:b.HandSpeedGrowth=Mathf.Log(1.0855f);regenerate=true;break;
                case 1017:b.HandSpeedGrowth=Mathf.Log(1.0523f);b.HandCoinGrowth=Mathf.Log(1.1105f);regenerate=true;break;
                // EffectChance is read from the existing bonus: .03 prints as "+3 percentage
                // points".
                case 1004:case 1303:case 1306:b.HandlingGrowth=Mathf.Log(1.05f);text="All tools: speed +5%. Learned Heavy Strike and lightning: chance +"+(b.EffectChance*100).ToString("0",System.Globalization.CultureInfo.InvariantCulture)+" percentage points.";break;
                case 1012:text="While collecting, a ghost hand grabs every 0.6s; can trigger learned passives. Hands base radius +0.28 m. Tool speed +5.23%; Hands strength +11.05%. Helpers inherit strength and partial speed; other tools yield 30% less.";break;
                case 1016:text="Five ghost hands take turns every 0.12s; search nearby gold without aiming directly at it. Hands base radius +0.3 m. All-tool speed +5.23%; Hands strength +11.05%.";break;
                case 1021:text="Hands: hold right mouse on gold; release in the sweet spot. Harvest up to 8 grabs or 2.5% bag capacity, limited by gold/bag space. Recharge: success 4.5s, failure 1.5s; purchased speed shortens both.";break;
                case 1023:text="Perfect grip strength +2 normal grabs; bag-capacity share +1.5 percentage points.";break;
                case 10215:text="Perfect grip strength +3 normal grabs; bag-capacity share +2.25 percentage points.";break;
                case 10219:text="Perfect grip bag-capacity share +0.75 percentage points.";break;
                case 1027:cost=1;text="Perfect grips harvest up to 14 normal grabs or 7% of normal bag capacity, whichever is greater.";break;
                // Set before the shared ×.1 below, so .075 ends as .0075. That is the 0.75-point
                // step from 7.75% to 8.5% the text states.
                case 1028:cost=1;b.TwoHandedBagFraction=.075f;text="Perfect grips: bag share 7.75% → 8.5%, or 14 normal grabs if greater.";break;
                case 30021:text="Perfect grips: bag share 8.5% → 9.5%; normal-grab minimum 14 → 18. Harvest whichever amount is greater.";break;
                case 30022:b.TwoHandedWindow=-.005f;text="Master grip: max streak 3 → 6 (+60% → +120% coins). Sweet spot starts 0.15s sooner and is 0.005s shorter.";break;
                case 30023:b.TwoHandedCombo=.20f;text="Each perfect grip gives later grips +20% coins and a 0.01s shorter sweet spot (max 3 levels). Missing resets both. Can overfill to 1.5 bags; start below capacity.";break;
                case 1117:case 1118:b.CarryGrowth=Mathf.Log(1.1821f);b.DepositGrowth=Mathf.Log(1.075f);regenerate=true;break;
                case 1127:b.CarryGrowth=Mathf.Log(1.0932f);b.Intake=.1125f;regenerate=true;break;
                case 1128:b.CarryGrowth=0f;regenerate=true;break;
                case 1218:b.DepositGrowth=Mathf.Log(1.0705f);b.Intake=.375f;regenerate=true;break;
                case 1227:case 1228:b.CarryGrowth=Mathf.Log(1.0626f);b.DepositGrowth=Mathf.Log(1.0705f);regenerate=true;break;
                case 1222:text="[4] equips; hold left mouse to place on green. [F] packs up. Banks 30 coins/s +3 per 1,000 bag capacity (base cap 150/s). Radius: 12 m. Bag +10%; deposit speed +15%.";break;
                case 1224:text=text.Replace("Pocket Bank range:","Pocket Bank radius:");break;
                case 1308:cost=2;text="Walking over gold collects 20% of your equipped tool's output into your bag (minimum 1 coin per 0.75s). Stops when stationary or full.";break;
                case 1328:cost=2;break;
                case 1317:b.HandRadiusGrowth=Mathf.Log(1.1105f);b.Reach=.06f;regenerate=true;break;
                case 1318:b.HandRadiusGrowth=Mathf.Log(1.15f);b.Reach=.08f;regenerate=true;break;
                case 1401:case 1501:b.HandlingGrowth=Mathf.Log(1.0855f);regenerate=true;break;
                case 1400:text="Equip [2]: scoop 4 coins every 1.2s, within 2.8 m. Learned Heavy Strikes: +50% strength; 4× tool speed gives 2× trigger opportunities before cooldowns.";break;
                case 1402:text="Heavy Strike: 3 pickups, minimum 12 coins. Shovel: +50% strength. Hands/magnet: −30%. Base-speed chance: 40% shovel, 22% others; guaranteed within 4/8 ready collections. Cooldown: 1.2s.";break;
                case 1417:b.ShovelCoinGrowth=Mathf.Log(1.1352f);regenerate=true;break;
                case 1406:text="Heavy Strike: base strength 3 → 4.5 pickups; base minimum 12 → 48 coins; radius +50%. Strength +7.92%, including the minimum.";break;
                case 1408:text="Heavy Strike: base strength 4.5 → 6 pickups; minimum 48 → 96 coins; radius at least 4 m. Base-speed guarantee: 2 ready shovel collections, 4 with other tools. Cooldown: 0.85s.";break;
                case 1416:text="Jackhammer's tool-radius factor rises from 2 to 3; a larger Heavy Strike area takes precedence. Every tool collects 18.41% more coins per use.";break;
                case 1422:case 1428:b.ShovelRadiusCap=.05f;break;
                case 1424:case 14215:case 14219:case 30421:
                    b.ShovelRadiusCap=.1f;break;
                case 30521:text="Magnetic Pulse radius +25%. Its final radius cap rises from 4.5 m to 5.625 m.";break;
                case 1621:b.ChuteGrowth=Mathf.Log(1.125f);text="Permanent chute drainage +12.5%. Press [R] to triple drainage for 8 seconds. Cooldown: 45 seconds.";break;
                case 30602:b.ChuteGrowth=Mathf.Log(2f);regenerate=true;break;
                case 1026:text="All tools: speed +3.59%; another +25% with active Flow and a half-full bag. Grip sweet spot +0.01s; ordinary hand pickups recover 0.15s sooner after a pull.";break;
                case 1426:text="Learned Heavy Strike: strength +7.92%, including its minimum. Another +50% strength while your bag is at least half full. All tools.";break;
                case 15019:regenerate=true;break;
                case 1508:text="Lightning: 6 chains, 12 bounces; 65% continuation chance. Base jump range: 3 → 5 m. Guaranteed within 3 ready collections at base speed. Cooldown: 0.4s.";break;
                case 1226:text="While collecting near a visible deployed Pocket Bank, learned ghost hands bank directly, bypassing bag space and bank intake rate. Bag capacity +8.44%; deposit speed +9.51%.";break;
                }
                // Runs for every card after its case, so the bag fractions from RefineGlobalTool
                // and EqualizeLaneLengths shrink tenfold: .15 → .015, .10 → .01.
                b.TwoHandedBagFraction*=.1f;
                // Regenerated text comes from the final bonus. For 30602, Log(2) gives "Automatic
                // chute drainage increases by 100%.", which ReadableV11Tooltip turns into "Chute
                // drainage +100%."
                if(regenerate)text=PlainTooltip(DescribeDevelopment(b));
                // Shown as "Shovel radius cap +0.05 m.", which ReadableV11Tooltip renames to
                // "Maximum Shovel radius".
                if(b.ShovelRadiusCap>0)text+=$"\nShovel radius cap +{b.ShovelRadiusCap.ToString("0.##",CultureInfo.InvariantCulture)} m.";
                // "Lightning chance +8%" becomes "Lightning chance +8 percentage points (when
                // learned)", then " chance +" gains "base". Text already reading "trigger chance
                // +" first becomes "base chance +", which the general rule turns into "base base
                // chance +". The third replacement collapses that back to "base chance".
                text=Regex.Replace(text,"(chance)(?: increases by | \\+)([0-9.]+)%","$1 +$2 percentage points (when learned)")
                    .Replace("trigger chance +","base chance +").Replace(" chance +"," base chance +").Replace("base base chance","base chance")
                    .Replace("Tool speed (all tools)","Tool speed").Replace("All-tool speed","Tool speed")
                    .Replace("All tools: tool speed","Tool speed").Replace("All tools: speed","Tool speed");
                text=ReadableV11Tooltip(s.Id,b,text);
                // Coin gates are dropped except for the two tool unlocks. This includes the chute
                // costs AddChutes stored and the 150000 keystone floor from ExpandMilestones.
                int minimumCoins = s.Id==SkillId.UnlockShovel||s.Id==SkillId.UnlockMagnet
                    ? s.MinimumCoins : 0;
                // Mathf.Min caps cost at 3, so the cost-4 values from EffectBasedCost, the late
                // specialties and the lane extensions end at 3.
                skills[i]=new SkillDefinition(s.Id,s.Name,text,Mathf.Min(3,cost),s.Branch,s.Tier,s.Lane,s.Icon,s.Parent,s.Excludes,b,s.Reward,
                    minimumCoins,s.IsKeystone,s.Connections,s.Requires,s.SourceId,false,true);
            }
            // Grip route of branch 0: twelve cards chained from root 1000 in this order, tiers
            // 1–12, replacing the tiers and parents they had before.
            int[] gripRoute={1021,1022,1023,1024,30023,1025,10215,1027,10219,1028,30021,30022};
            for(int rank=0;rank<gripRoute.Length;rank++)
            {
                int i=skills.FindIndex(s=>(int)s.Id==gripRoute[rank]);var s=skills[i];
                skills[i]=new SkillDefinition(s.Id,s.Name,s.Description,s.Cost,s.Branch,rank+1,s.Lane,s.Icon,
                    rank==0?(SkillId)1000:(SkillId)gripRoute[rank-1],s.Excludes,s.Bonuses,s.Reward,
                    s.MinimumCoins,s.IsKeystone,s.Connections,s.Requires,s.SourceId,false,true);
            }
        }

        /// <summary>
        /// Last wording pass: replaces the copy for listed ids, then normalises phrasing for every
        /// card. hands is built from the card's own growth values. With HandSpeedGrowth =
        /// Log(1.0523) and HandCoinGrowth = Log(1.1105) it reads "Tool speed +5.23%; Hands coins
        /// per grab +11.05%."
        /// </summary>
        private static string ReadableV11Tooltip(SkillId id,SkillBonuses b,string copy)
        {
            string N(float n)=>n.ToString("0.##",CultureInfo.InvariantCulture);
            string hands="Tool speed +"+N((Mathf.Exp(b.HandSpeedGrowth)-1)*100)+"%; Hands coins per grab +"+N((Mathf.Exp(b.HandCoinGrowth)-1)*100)+"%.";
            switch((int)id)
            {
            case 1002:copy="Collect steadily to build Flow: up to +60% Hands speed or +30% with other tools. "+hands;break;
            case 1006:copy="Keep Flow through missed grabs and pauses up to 1.5s after your tool is ready. Tool reach +40% of base.";break;
            case 1008:copy="Flow increases coins per pickup and pickup radius, reaching +100% coins and +20% radius at full Flow.";break;
            case 1012:copy="While collecting, a ghost grabs every 0.6s; stronger/faster tools improve it. Can trigger learned passives. "
                +"Shovel/Magnet helpers: −30% coins. Hands base radius +0.28 m; coins +11.05%. Tool speed +5.23%.";break;
            case 1014:copy="Three ghost hands alternate every 0.2s while you collect. "+hands;break;
            case 1016:copy="Five ghost hands alternate every 0.12s and find nearby gold without direct aiming. Hands base radius +0.3 m. "+hands;break;
            case 1018:copy="At full Flow: six ghost hands, one grab every 0.1s. Otherwise: five hands, every 0.12s. "+hands;break;
            case 1021:copy="Hands: hold right mouse; release in the sweet spot. Harvest the larger of 8 grabs or 2.5% bag capacity, across 10× pickup radius. Recharge: 4.5s (failed: 1.5s); speed upgrades shorten it.";break;
            case 1022:copy="Grip sweet spot lasts 0.015s longer.";break;
            case 1023:copy="Grip base harvest: +2 normal grabs; bag share +1.5 percentage points.";break;
            case 1024:copy="Grip sweet spot starts 0.12s sooner.";break;
            case 1025:copy="Grip collection radius +50%.";break;
            case 1026:copy="Tool speed +3.59%; another +25% with Flow and a bag at least half full. Grip sweet spot lasts 0.01s longer; normal grabs resume 0.15s sooner after a grip.";break;
            case 10215:copy="Grip base harvest: +3 normal grabs; bag share +2.25 percentage points.";break;
            case 10219:copy="Grip base harvest gains another 0.75% of bag capacity.";break;
            case 1027:copy="Grip base harvest: 13 → 14 normal grabs; bag share 6.25% → 7%.";break;
            case 1028:copy="Grip bag share: 7.75% → 8.5%.";break;
            case 30021:copy="Grip base harvest: 8.5% → 9.5% of bag capacity; 14 → 18 normal grabs.";break;
            case 1208:copy="Empty your bag at a station (at least 10% capacity): exposed, unlocked stations bank nearby gold for 20s. Chutes drain twice as fast. Cooldown: 40s. Deposit speed +22.58%.";break;
            case 1225:copy="Keep using tools while unloading into Pocket Bank. Bag capacity +8.44%; deposit speed +9.51%.";break;
            case 1226:copy="Learned ghost hands send gold to a visible Pocket Bank within range, bypassing your bag and the bank's collection limit. Bag capacity +8.44%; deposit speed +9.51%.";break;
            case 1308:
                copy="Walking over gold adds 20% of your tool's coin collection rate. Goes into your bag every 0.75s (minimum 1 coin). Stops when stationary or full.";break;
            case 1321:copy="Automatically transfer carried coins to your bank: 5% of bag capacity every 20s (minimum 1 coin). Transfer takes 1s. Does not trigger station bonuses.";break;
            case 1322:case 1324:case 1326:case 30321:
                // The pump cards read their own PumpFraction: .05 → "an extra 5% of bag capacity".
                copy="Each pump cycle transfers an extra "+N(b.PumpFraction*100)+"% of bag capacity from your bag to the bank.";break;
            case 1400:copy="Shovel [2]: 4 coins per scoop, every 1.2s; reach 2.8 m. Learned Heavy Strikes collect 50% more coins. Faster scooping improves their frequency, with diminishing returns.";break;
            case 1402:copy="Shovel: 40% chance, guaranteed within 4 ready pickups; others: 22%, within 8 (base speed). Harvest: 3 pickups, minimum 12 coins; Shovel +50%, others −30%. Cooldown: 1.2s.";break;
            case 1406:copy="Heavy Strike base harvest: 3 → 4.5 pickups; minimum 12 → 48 coins. Strike radius +50%. Strike coins +7.92%, including the minimum.";break;
            case 1408:copy="Heavy Strike base harvest: 4.5 → 6 pickups; minimum 48 → 96 coins. Radius at least 4 m. Base-speed guarantee: 2 ready Shovel pickups, 4 for other tools. Cooldown: 0.85s.";break;
            case 1411:copy="Hold right mouse 0.65s, then release: 3× scoop coins, +50% radius. Cooldown: 6s. Coins per pickup +18.41%.";break;
            case 1412:copy="Hold right mouse 0.65s to leap up to 25 m and slam: 20× scoop or learned Heavy Strike coins, whichever is greater. Falls boost impact. Replaces Power scoop. Cooldown: 14s. Pickup coins +18.41%.";break;
            case 1414:copy="Jackhammer power: 20× → 40×. Base digging depth: 0.8 → 1.5 m. Cooldown: 14s → 11s. Coins per pickup +18.41%.";break;
            case 1416:copy="Jackhammer's scoop-based radius grows by 50%; a larger Heavy Strike area can still determine its size. Coins per pickup +18.41%.";break;
            case 30411:copy="Jackhammer power: 40× → 80×. Base digging depth: 1.5 → 2.25 m.";break;
            case 30412:copy="Jackhammer power: 80× → 120×. Base digging depth: 2.25 → 3 m. Cooldown: 11s → 9s.";break;
            case 1422:copy=copy.Replace(" Heavy strikes also inherit the wider pickup area.","");break;
            case 1426:copy="Learned Heavy Strikes collect 7.92% more coins, including their minimum. Another +50% while your bag is at least half full.";break;
            case 1500:copy="Magnet [3]: pull up to 3 surface coins every 0.7s, within 5.5 m.";break;
            case 1502:copy="Lightning: 32% chance; guaranteed within 6 ready pickups at base speed. 5 bounces; 25% chance to continue. Coins/bounce: 1 pickup (minimum 4); Hands/Shovel −30%. Cooldown: 0.85s.";break;
            case 1504:copy="Lightning bounces: 5 → 7. Chance to keep bouncing: 25% → 45%. Jump distance +10%.";break;
            case 1506:copy="Lightning splits into 3 chains sharing the coin budget. Base coins per bounce +50%, then another +16.64%. Each hit covers at least 1 m radius.";break;
            case 1508:copy="Lightning: 6 chains sharing coins across 12 bounces; 65% chance to continue. Base jump distance: 3 → 5 m. Guaranteed within 3 ready pickups at base speed. Cooldown: 0.4s.";break;
            case 1518:copy="Lightning coins per bounce +53.62%. Tool reach +70%; pickup radius −55%.";break;
            case 1522:copy="Magnet right mouse: 3+ chains, 8+ bounces. Coins/bounce: greater of 4 pickups or 2.4× lightning, shared. Lightning jump range +75%; blast radius ×2. Cooldown: 6s. Pickup radius +12%; reach +15% of base.";break;
            case 1524:copy="Pulse coins per bounce: 10 pickups or 3× lightning coins, whichever is greater. Pulse radius +25%. Pickup radius +12%; tool reach +15% of base.";break;
            case 1526:copy="Heavy Strike and lightning cooldowns −7.84%. Empty your bag at a station after depositing at least 10% capacity: lightning cooldown is halved for 8s.";break;
            case 1528:copy="Pickup radius +100%. Tool reach gains +3.75% of base, then total reach is reduced by 35%.";break;
            case 30522:copy="Pulse coins per bounce: 14 pickups or 3.4× lightning coins, whichever is greater.";break;
            case 30523:copy="Pulse coins per bounce: 20 pickups or 4× lightning coins, whichever is greater. Cooldown: 4s → 3s.";break;
            case 20502:copy="Lightning chains: 6 → 8, sharing +25% more coins per bounce. Chance to keep bouncing: 65% → 80%.";break;
            }
            // Long forms are shortened after the switch, so hand-written and generated text end up
            // alike. " decreases by " becomes a minus sign, which the return line turns into a
            // hyphen.
            copy=copy.Replace(" increases by "," +").Replace(" decreases by "," −")
                .Replace("All tools: pickup radius","Pickup radius").Replace("All tools: reach","Tool reach")
                .Replace("Gathering radius","Pickup radius").Replace(" All tools.","")
                .Replace("Heavy-strike coins collected","Heavy Strike coins").Replace("Heavy-strike coin limit","Heavy Strike coins").Replace("Heavy-strike","Heavy Strike")
                .Replace("Lightning coins collected per patch","Lightning coins per bounce").Replace("Lightning coin limit per patch","Lightning coins per bounce")
                .Replace("Time between pump cycles","Pump interval").Replace("Time between bag pump cycles","Pump interval")
                .Replace("Automatic chute drainage","Chute drainage").Replace("Shovel radius cap","Maximum Shovel radius")
                .Replace("Ghost hands inherit this bonus while using Hands.","").Replace("Learned lightning also benefits through your tool's coin strength.","");
            // These patterns rewrite DescribeDevelopment sentences, e.g. "Every tool collects 15%
            // more coins per use." → "Coins per pickup +15%."
            copy=Regex.Replace(copy,"Your hands collect ([0-9.]+)% more coins per grab\\.","Hands coins per grab +$1%.");
            copy=Regex.Replace(copy,"Every tool collects ([0-9.]+)% more coins per use\\.","Coins per pickup +$1%.");
            copy=Regex.Replace(copy,"Every tool also collects ([0-9.]+) extra coin per use\\.","Then +$1 coin per pickup.");
            copy=Regex.Replace(copy,"Stay ([0-9.]+) m farther from a station while unloading\\.","Unload from $1 m farther away.");
            return copy.Replace("−","-").Trim();
        }

        public static int RankCost(int rank) => 1;
        /// <summary>
        /// Steps per tier: 1 up to tier 2, 2 for tiers 3–4, 3 for 5–6, and 4 for anything higher.
        /// </summary>
        public static int MilestoneSteps(int rank)
            => rank <= 2 ? 1 : rank <= 4 ? 2 : rank <= 6 ? 3 : 4;
        /// <summary>
        /// Total steps in tiers 1..rank: MilestoneEnd(3) = 1 + 1 + 2 = 4, MilestoneEnd(8) = 20;
        /// rank 0 or less gives 0.
        /// </summary>
        public static int MilestoneEnd(int rank)
        {
            int end = 0;
            for (int r = 1; r <= rank; r++) end += MilestoneSteps(r);
            return end;
        }

        /// <summary>
        /// Sums the point cost of every card in All each time it is read.
        /// </summary>
        public static int TotalPointCost
        {
            get
            {
                int total = 0;
                foreach (var skill in All) total += skill.Cost;
                return total;
            }
        }

        /// <summary>
        /// Root of branch b is 1000 + 100b: branch 4 → 1400, chutes (6) → 1600.
        /// </summary>
        public static SkillId RootId(int branch) => (SkillId)(1000 + branch * 100);

        /// <summary>
        /// 1000 + 100 × branch + 10 × track + rank: branch 2, track 1, rank 3 → 1213. Track 0–2 and
        /// rank 1–8 each fit in one decimal digit, which FirstDevelopmentId relies on when
        /// decoding.
        /// </summary>
        public static SkillId NodeId(int branch, int track, int rank)
            => (SkillId)(1000 + branch * 100 + track * 10 + rank);

        /// <summary>
        /// Returns null for ids not in the catalog.
        /// </summary>
        public static SkillDefinition Get(SkillId id)
        {
            return ById.TryGetValue(id, out var skill) ? skill : null;
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated id, so every card id in All must be unique or type
        /// initialization fails.
        /// </summary>
        private static Dictionary<SkillId, SkillDefinition> Index()
        {
            var index = new Dictionary<SkillId, SkillDefinition>();
            foreach (var skill in All) index.Add(skill.Id, skill);
            return index;
        }

        /// <summary>
        /// Authors the base grid and runs the pipeline: base values, then RefineToolRoute,
        /// RefineSalvage and RefineGlobalTool per cell. After that come ExpandMilestones,
        /// AuthorSignatureTree, AddChutes and BalanceV11. Each stage reads what the previous one
        /// produced, so reordering them changes ids, costs and texts.
        /// </summary>
        private static SkillDefinition[] Build()
        {
            var skills = new List<SkillDefinition>();
            // Icon per branch index 0–5. The Hands icon serves both branch 0 and branch 3.
            ItemId[] icons = { ItemId.Hands, ItemId.Backpack, ItemId.QuickDump, ItemId.Hands, ItemId.Shovel, ItemId.Magnet };
            string[] rootNames = { "Two at a time", "Your first bag", "Quick deposit", "Work gloves", "Unlock shovel", "Unlock magnet" };
            string[] rootTexts =
            {
                "All tools: your coin limit per pickup increases by 100%. Hold collect to build momentum: each stack adds 5% pickup speed, up to 20 stacks. Releasing, missing or switching tools resets the streak. Keep rolling later lets you recover from misses and short pauses.\n\nWhen using hands, full momentum also increases heavy-strike and lightning coin limits by 150% and reduces their recovery time by 35%. Learn those effects in Excavation and Attraction. All purchased upgrades in the three tool branches work with every tool.",
                "Bag capacity x2.",
                "Deposit speed x2.",
                "Walking collects up to 4 coins every 0.75 seconds within 0.9 m of your feet.\nCoins go into your bag; stops when full.",
                string.Format("Available at {0:N0} collected coins. Base shovel: up to {1} coins per scoop, one scoop every {2:0.##} seconds, {3:0.#} m reach. Your learned bonuses also apply. Equip with 2.\n\nHold right mouse for 0.65 seconds, then release: the charged scoop's coin limit increases by 200% and its width by 50% compared with a normal scoop. Cooldown: 6 seconds. Normal scooping pauses while charging and for one pickup interval after release. Excavation upgrades work with every tool.", ShovelUnlockCoins, ItemCatalog.InitialShovelStrength, ItemCatalog.InitialShovelInterval, ItemCatalog.InitialShovelReach),
                string.Format("Available at {0:N0} collected coins. Base magnet: up to 4 surface coins per pull, one pull every 0.45 seconds, 5.5 m reach. Your learned bonuses also apply. Equip with 3; no shovel required.\n\nRight mouse releases a pulse: the coin limit and pickup radius each increase by 100% compared with a normal pull. Cooldown: 6 seconds. Aim at a visible surface within reach. Attraction upgrades work with every tool.", MagnetUnlockCoins)
            };
            SkillBonuses[] rootBonuses =
            {
                new SkillBonuses { HandCoinGrowth = Mathf.Log(2f) },
                new SkillBonuses { CarryGrowth = Mathf.Log(2f) },
                new SkillBonuses { DepositGrowth = Mathf.Log(2f) },
                new SkillBonuses { HandlingGrowth = Mathf.Log(1.1f) },
                new SkillBonuses(),
                new SkillBonuses()
            };
            string[,] trackNames =
            {
                { "Quick fingers", "Handful", "Gathering reach" },
                { "Deeper bag", "Tight packing", "Hauling stride" },
                { "Fast unloading", "Hopper network", "Efficient delivery" },
                { "Fleet feet", "Spring step", "Return journey" },
                { "Scoop rhythm", "Heaped blade", "Broad shovel" },
                { "Magnetic pulse", "Stronger pull", "Wider field" }
            };
            // Each branch adds its root first, so every rank-1 parent exists in the list before
            // the ranks that point at it.
            for (int branch = 0; branch < 6; branch++)
            {
                // Roots cost 1 point at tier 0 on lane 0. Branches 4 and 5 grant the shovel or
                // magnet item and are gated by the unlock coin constants; other roots have no
                // reward and no gate.
                skills.Add(new SkillDefinition(
                    RootId(branch), rootNames[branch], rootTexts[branch], 1, branch, 0, 0, icons[branch],
                    null, null, rootBonuses[branch],
                    branch == 5 ? ItemId.Magnet : branch == 4 ? ItemId.Shovel : (ItemId?)null,
                    branch == 5 ? MagnetUnlockCoins : branch == 4 ? ShovelUnlockCoins : 0, false));
                for (int track = 0; track < 3; track++)
                {
                    for (int rank = 1; rank <= 8; rank++)
                    {
                        string text;
                        var bonus = new SkillBonuses();
                        // The key branch × 3 + track picks one of 18 tracks; for example branch 2,
                        // track 1 → 7, the hopper track. default covers key 17, branch 5 track 2.
                        switch (branch * 3 + track)
                        {
                            case 0:
                                bonus.HandSpeedGrowth = Mathf.Log(1.25f);
                                text = "Time between hand pickups -20%.";
                                // Rank 1 moves the speed bonus from hands to all-tool handling,
                                // and ranks 1 and 3 add 15% hand reach.
                                if (rank == 1)
                                {
                                    bonus.HandSpeedGrowth = 0f;
                                    bonus.HandlingGrowth = Mathf.Log(1.25f);
                                    text = "Time between hand pickups, shovel scoops and magnet pulls -20%.";
                                }
                                if (rank == 1 || rank == 3)
                                {
                                    bonus.HandReach = .15f;
                                    text += "\nHand reach +15% of base.";
                                }
                                break;
                            case 1:
                                bonus.HandCoinGrowth = Mathf.Log(2f);
                                text = "Coins per hand pickup x2.";
                                break;
                            case 2:
                                bonus.HandRadiusGrowth = Mathf.Log(1.25f);
                                bonus.Reach = .08f;
                                bonus.HandReach = .2f;
                                text = "Hand pickup radius x1.25.\nAll tool reach +8% of base.\nHand reach gains another +20% of base.";
                                break;
                            case 3:
                                // Carry multipliers: ranks 3, 5 and 7 get ×2.5, the rest ×1.65.
                                float carry = rank == 3 || rank == 5 || rank == 7 ? 2.5f : 1.65f;
                                bonus.CarryGrowth = Mathf.Log(carry);
                                text = carry == 2.5f ? "Bag capacity x2.5." : "Bag capacity x1.65.";
                                break;
                            case 4:
                                bonus.CarryGrowth = Mathf.Log(1.3f);
                                bonus.DepositGrowth = Mathf.Log(1.16f);
                                text = "Bag capacity x1.3.\nDeposit speed x1.16.";
                                break;
                            case 5:
                                bonus.CarryGrowth = Mathf.Log(1.15f);
                                bonus.Movement = .06f;
                                text = "Bag capacity x1.15.\nMovement speed +6% of base.";
                                break;
                            case 6:
                                // Deposit multipliers: ranks 1–2 ×1.8, 3 ×2, 4 ×2.3, 5 ×2.6, 6 ×3,
                                // 7–8 ×3.5. The text rounds (deposit − 1) × 100, so 2.3 → 130%.
                                float deposit = rank <= 2 ? 1.8f : rank == 3 ? 2f : rank == 4 ? 2.3f
                                    : rank == 5 ? 2.6f : rank == 6 ? 3f : 3.5f;
                                bonus.DepositGrowth = Mathf.Log(deposit);
                                text = "Deposit speed increases by " + Mathf.RoundToInt((deposit - 1f) * 100f) + "%.";
                                break;
                            case 7:
                                bonus.Intake = .5f;
                                bonus.DepositGrowth = Mathf.Log(1.15f);
                                // Relay is set on ranks 2–6, the ranks that add stations on floors
                                // 01–05. ExpandMilestones keeps it on the last step only.
                                if (rank >= 2 && rank <= 6) bonus.Relay = 1f;
                                text = "Deposit intake range +0.5 m.\nDeposit speed x1.15."
                                    + (rank == 1 ? "\nActivate the elevator. Stops require a clear shaft and landing."
                                        : rank <= 6 ? "\nAdd a deposit station on floor " + (rank - 1).ToString("00") + ". Usable when uncovered."
                                        : rank == 7 ? "\nAutomatically deposit within range of uncovered, unlocked stations."
                                        : "");
                                break;
                            case 8:
                                bonus.DepositGrowth = Mathf.Log(1.15f);
                                bonus.CarryGrowth = Mathf.Log(1.1f);
                                text = "Deposit speed x1.15.\nBag capacity x1.1.";
                                break;
                            case 9:
                                bonus.Movement = .1f;
                                text = "Movement speed +10% of base.";
                                break;
                            case 10:
                                bonus.Jump = .08f;
                                bonus.Reach = .08f;
                                text = "Jump height +8% of base.\nAll tool reach +8% of base.";
                                break;
                            case 11:
                                bonus.EmptyMovement = .12f;
                                bonus.DepositGrowth = Mathf.Log(1.12f);
                                text = "Movement speed +12% of base while the bag is less than half full.\nDeposit speed x1.12.";
                                break;
                            case 12:
                                bonus.ShovelSpeedGrowth = Mathf.Log(1.25f);
                                text = "Time between shovel scoops -20%.";
                                break;
                            case 13:
                                bonus.ShovelCoinGrowth = Mathf.Log(1.8f);
                                text = "Coins per shovel scoop x1.8.";
                                break;
                            case 14:
                                bonus.ShovelRadius = .3f;
                                bonus.Reach = .1f;
                                text = "Shovel pickup radius +30% of base.\nAll tool reach +10% of base.";
                                break;
                            case 15:
                                bonus.MagnetSpeedGrowth = Mathf.Log(1.25f);
                                text = "Time between magnet pulls -20%.";
                                break;
                            case 16:
                                bonus.MagnetCoinGrowth = Mathf.Log(1.8f);
                                text = "Coins per magnet pull x1.8.";
                                break;
                            default:
                                bonus.PoweredRadius = .3f;
                                bonus.Reach = .1f;
                                text = "Magnet pickup radius +30% of base.\nAll tool reach +10% of base.";
                                break;
                        }

                        string name = trackNames[branch, track] + " " + rank;
                        if (branch == 0 && track == 0 && rank == 1) name = "Handling basics";
                        if (branch == 2 && track == 1)
                        {
                            // Rank 1 → "Activate elevator", ranks 2–6 → "Lower hopper 01"…"05" via
                            // (rank − 1) formatted "00", rank 7 → "Vault valet", rank 8 → "Hopper
                            // mastery".
                            name = rank == 1 ? "Activate elevator"
                                : rank <= 6 ? "Lower hopper " + (rank - 1).ToString("00")
                                : rank == 7 ? "Vault valet" : "Hopper mastery";
                        }
                        if (branch == 2 && track == 0 && (rank == 3 || rank == 6))
                        {
                            name = rank == 3 ? "Station upgrade I" : "Station upgrade II";
                            text += rank == 3
                                ? "\nUpgrade all stations to tier 2: station bonus becomes x1.75 deposit speed and +1.5 m intake range."
                                : "\nUpgrade all stations to tier 3: station bonus becomes x3 deposit speed and +3 m intake range. Replaces the tier 2 bonus.";
                        }

                        bool keystone = false;
                        // At this stage only the listed track keys mark rank 8 as keystone.
                        // RefineToolRoute and RefineSalvage reset the flag for the tracks they
                        // rewrite.
                        if (rank == 8)
                        {
                            keystone = true;
                            switch (branch * 3 + track)
                            {
                                case 1:
                                    name = "Midas touch";
                                    text = "Coins per hand pickup x6.\nHand reach -35%.";
                                    break;
                                case 3:
                                    name = "Walking vault";
                                    text = "Bag capacity x4.95.\nMovement speed -20%.";
                                    break;
                                case 5:
                                    name = "Courier";
                                    text = "Bag capacity -13.75%.\nMovement speed +6% of base.\nMovement speed x1.5 while the bag is less than half full.";
                                    break;
                                case 6:
                                    name = "Gold rush";
                                    text += "\nEmpty the bag by depositing at least 10% of its capacity to gain pickup speed x1.8 and movement speed +30% of base for 20 seconds.";
                                    break;
                                case 10:
                                    name = "Air step";
                                    text += "\nGain one extra jump in mid-air. Resets on landing.";
                                    break;
                                case 13:
                                    name = "Excavator";
                                    text = "Coins per shovel scoop x5.4.\nTime between shovel scoops x2.";
                                    break;
                                case 16:
                                    name = "Gold lance";
                                    text = "Coins per magnet pull x5.4.\nMagnet reach x1.7.\nMagnet pickup radius -55%.";
                                    break;
                                case 17:
                                    name = "Maelstrom";
                                    text = "Add 30% of base magnet radius, then multiply magnet radius by 1.8.\nAll tool reach +10% of base, then magnet reach -35%.\nTime between magnet pulls -20%.";
                                    break;
                                default:
                                    keystone = false;
                                    break;
                            }
                        }

                        // Rank 1 hangs from the branch root and later ranks from the previous
                        // rank; RefineToolRoute may redirect this on track 2.
                        SkillId? parent = rank == 1 ? RootId(branch) : NodeId(branch, track, rank - 1);
                        SkillId[] requires = null;
                        // Later passes overwrite earlier ones for the same cell, so
                        // RefineGlobalTool's values take precedence.
                        RefineToolRoute(branch, track, rank, ref name, ref text, ref bonus, ref keystone, ref parent, ref requires);
                        RefineSalvage(branch, track, rank, ref name, ref text, ref bonus, ref keystone);
                        RefineGlobalTool(branch, track, rank, ref name, ref text, ref bonus);
                        // Lane is track − 1 (−1, 0 or 1); elsewhere the code recovers the track as
                        // Lane + 1. Every grid node starts at cost 1 with no coin gate.
                        skills.Add(new SkillDefinition(
                            NodeId(branch, track, rank), name, text, RankCost(rank), branch, rank, track - 1,
                            icons[branch], parent, null, bonus, null, 0, keystone, null, requires));
                    }
                }
            }
            var signed = new List<SkillDefinition>(AuthorSignatureTree(ExpandMilestones(skills)));
            AddChutes(signed);
            BalanceV11(signed);
            return signed.ToArray();
        }

        /// <summary>
        /// First refinement, for branches 0, 4 and 5. Even ranks of track 0 become mechanic cards
        /// with an empty bonus, rank 8 being keystone. On track 2, rank 7 is reparented to rank 5
        /// and rank 6 becomes a side card under rank 3. The main line therefore runs 3 → 4 → 5 → 7
        /// → 8.
        /// </summary>
        private static void RefineToolRoute(int branch, int track, int rank,
            ref string name, ref string text, ref SkillBonuses bonus, ref bool keystone,
            ref SkillId? parent, ref SkillId[] requires)
        {
            if (branch != 0 && branch < 4) return;
            if (track == 0 && rank % 2 == 0)
            {
                bonus = new SkillBonuses();
                keystone = rank == 8;
                if (branch == 0)
                {
                    switch (rank)
                    {
                        case 2: name = "Picking rhythm"; text = "Streak speed bonus doubles to +10% per stack. Maximum 20 stacks: +200% pickup speed.\nMissing, releasing collect or switching tools resets the streak. Each next pickup must arrive within 0.1 seconds of its normal cooldown ending."; break;
                        case 4: name = "Moving rhythm"; text = "Movement speed +20% of base while a hand pickup streak is active."; break;
                        case 6: name = "Keep rolling"; text = "Keep your streak through missed pickups and short pauses."; break;
                        default: name = "Flow state"; text = "Each hand streak stack adds +2.5% coins per pickup and +1% pickup radius.\nAt 20 stacks: coins per hand pickup x1.5 and hand pickup radius x1.2. These bonuses end when the streak expires."; break;
                    }
                }
                else if (branch == 4)
                {
                    switch (rank)
                    {
                        case 2: name = "Heaped power scoop"; text = "Power scoop collects x4 your normal scoop.\nHold right mouse for 0.65 seconds, then release. Width x1.5; 6-second cooldown.\nNormal scooping pauses during charging and for one scoop interval after release."; break;
                        case 4: name = "Quick windup"; text = "Power scoop charge time: 0.4 seconds."; break;
                        case 6: name = "Loaded blade"; text = "Power scoop collects x6 your normal scoop."; break;
                        default: name = "Fault line"; text = "Power scoop width x3.\nPower scoop cooldown: 4 seconds.\nPower scoop recovery: 1.5 normal scoop intervals."; break;
                    }
                }
                else
                {
                    switch (rank)
                    {
                        case 2: name = "Strong pulse"; text = "Magnet pulse collects x4 your normal pull from the exposed surface.\nRight mouse; pickup radius x2; 6-second cooldown. Requires a visible target within magnet reach."; break;
                        case 4: name = "Quick pulse"; text = "Magnet pulse cooldown: 4 seconds."; break;
                        case 6: name = "Broad pulse"; text = "Magnet pulse radius: x3 your normal pickup radius."; break;
                        default: name = "Magnetic anchor"; text = "After a magnet pulse, the target collects again once per second for 3 seconds.\nEach extra pulse collects up to x2 your normal pull, using the pulse radius.\nKeep the magnet equipped, stay within reach and keep a clear path to the target. Moving out of range, switching tools or opening a menu cancels the anchor."; break;
                    }
                }
            }
            if (track != 2) return;
            if (rank == 7) parent = NodeId(branch, track, 5);
            if (rank != 6) return;
            bonus = new SkillBonuses();
            parent = NodeId(branch, track, 3);
            // Partner root by branch: 4 → branch 1, 0 → branch 3, 5 → branch 2. Example: 1426 gets
            // parent 1423 and requires {1100, 1402}.
            int partner = branch == 4 ? 1 : branch == 0 ? 3 : 2;
            requires = new[] { RootId(partner), NodeId(branch, 0, 2) };
            if (branch == 0)
            {
                name = "Hauling rhythm";
                text = "Movement speed +25% of base while a hand pickup streak is active and the bag is at least half full.";
                return;
            }
            if (branch == 4)
            {
                name = "Heavy load scoop";
                text = "Power scoop coin limit x1.5 while the bag is at least half full. Collection still stops when the bag is full.";
                return;
            }
            name = "Banked charge";
            text = "At a station, empty the bag by depositing at least 10% of its capacity to gain an 8-second bonus.\nMagnet pulses fired during this bonus have 50% shorter cooldowns.";
        }

        /// <summary>
        /// Cumulative coins for a point count; the index is clamped to 0..125, and the table has
        /// 126 entries. Examples: 3 → 110, −5 → 0, 200 → 900000.
        /// </summary>
        public static int CoinThreshold(int points)
        {
            return PointCoinThresholds[Mathf.Clamp(points, 0, RunPointBudget)];
        }

        /// <summary>
        /// Returns true for the ids in its case list (roots 1300–1600 and the listed mechanic
        /// cards), false for all others.
        /// </summary>
        public static bool IsMechanic(SkillId id)
        {
            switch ((int)id)
            {
                case 1300: case 1400: case 1500: case 1600:
                case 1002: case 1012: case 1014: case 1016: case 1411:
                case 1412: case 1414: case 1416: case 1522: case 1524: case 1527:
                case 1222: case 1224: case 1226:
                case 1208: case 1006: case 1402: case 1404: case 1502: case 1504:
                case 1026: case 1426: case 1526: case 1211: case 1217: case 1321:
                case 1611: case 1621:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Gap between consecutive thresholds: earned 0 → 25 − 0 = 25, earned 2 → 110 − 60 = 50. A
        /// negative count is treated as 0. At or above the budget it returns MaximumPointCost.
        /// </summary>
        public static int CoinsForNextPoint(int earned)
        {
            return earned < RunPointBudget
                ? CoinThreshold(Math.Max(0, earned) + 1) - CoinThreshold(Math.Max(0, earned))
                : MaximumPointCost;
        }

        /// <summary>
        /// Counts points by scanning thresholds upward from 1, after clamping collected to [0,
        /// TotalCoinGoal]. Example: 100 coins reaches 25 and 60 but not 110, giving 2 points,
        /// remainder 40, required 50. At 125 points the remainder is 0 and required is
        /// MaximumPointCost.
        /// </summary>
        public static int PointsAt(int collected, out int remainder, out int required)
        {
            collected = Mathf.Clamp(collected, 0, GameProgressManager.TotalCoinGoal);
            int points = 0;
            while (points < RunPointBudget && collected >= CoinThreshold(points + 1)) points++;
            remainder = points >= RunPointBudget ? 0 : collected - CoinThreshold(points);
            required = CoinsForNextPoint(points);
            return points;
        }

        /// <summary>
        /// Indexed by SkillDefinition.Branch, 0–6; chutes are index 6.
        /// </summary>
        public static readonly string[] BranchNames =
        {"MOMENTUM","BAGS","DEPOSITS","SALVAGE","EXCAVATION","ATTRACTION","CHUTES"};
        public static readonly string[] BranchDescriptions =
        {
            "Build momentum with every tool.","Build a walking vault.",
            "Unload in a heartbeat.","Support gloves, coverage and automatic bag unloading.",
            "Teach every tool to shatter coin piles.","Teach every tool to unleash chain lightning.",
            "Automatic banking."
        };

        // Cumulative proficiency requirements.
        private static readonly int[] PointCoinThresholds =
        {
            0,25,60,110,180,270,390,550,750,980,1220,1490,1780,1980,2200,
            2432,2675,2918,3187,3456,3725,4024,4329,4697,5070,5443,5827,6211,
            6633,7055,7477,8001,8533,9065,9606,10147,10688,11253,11818,12383,
            12970,13976,14982,16200,17418,18636,19910,21198,22486,23774,25309,
            26862,28415,29968,31544,33120,34696,36296,37896,39496,41121,42746,
            44377,46008,47644,49280,50916,52556,54196,55836,57480,59124,60768,
            62665,64562,66459,68356,70253,72150,74327,76504,77778,80644,84751,
            89953,96158,103299,111327,120201,129888,140360,151592,163562,
            176252,189644,203724,218476,233889,249950,266647,283972,301914,
            320464,339614,359356,379682,400586,422060,444098,466695,489843,
            513538,537774,562546,587849,613679,640031,666900,694282,722173,
            750570,779468,808863,838753,869133,900000
        };

        /// <summary>
        /// Built during type initialization, after PointCoinThresholds and before ById. Build also
        /// fills _legacyDevelopment and _signatureSources as a side effect.
        /// </summary>
        public static readonly SkillDefinition[] All = Build();
        /// <summary>
        /// Declared after All because Index enumerates All; in the opposite order All would still
        /// be null here.
        /// </summary>
        private static readonly Dictionary<SkillId, SkillDefinition> ById = Index();
    }
}
