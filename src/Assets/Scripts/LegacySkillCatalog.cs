/*
 * Builds the game's whole skill catalog once, when the class is first used, and answers questions
 * about it. Build writes eight ranks per lane for six branches and passes each node through
 * RefineToolRoute, RefineSalvage and RefineGlobalTool, in that order. It then adds the chute
 * branch. ExpandMilestones splits each rank into one to four development steps.
 * AuthorSignatureTree packs those steps into cards of at most three points, adds late and filler
 * cards, reorders the hand lanes and rescales bonuses. Growth bonuses are natural logarithms:
 * summing or dividing them composes or splits multipliers, and DescribeDevelopment turns them back
 * into percentages. Coin-to-point progression reads a cumulative table.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using GoldDigger;

namespace GoldDigger
{
    /// <summary>
    /// Every member is static. _legacyDevelopment and _signatureSources are assigned only while
    /// All's initializer runs Build, so ExpandLegacyAllocation and MigrateSignatureAllocation read
    /// data left behind by that build.
    /// </summary>
    public static class LegacySkillCatalog
    {
        /// <summary>
        /// Cache for DevelopmentRoute, keyed by branch * 3 + track. It is filled from All on the
        /// first call and never rebuilt.
        /// </summary>
        static Dictionary<int, SkillDefinition[]> _developmentRoutes;
        /// <summary>
        /// Lane length at which a card counts as the lane's finale. EqualizeLaneLengths makes the
        /// filler card landing on this position a keystone, and its renumbering flags any card
        /// reaching this step as keystone.
        /// </summary>
        public const int PurchasesPerLane = 12;
        /// <summary>
        /// The per-step list returned by ExpandMilestones, before steps were merged into cards.
        /// MigrateSignatureAllocation searches it to widen owned rank ids to all of their steps.
        /// </summary>
        static SkillDefinition[] _legacyDevelopment;
        /// <summary>
        /// Maps each signature card id to the ids of the steps merged into it, in step order.
        /// MigrateSignatureAllocation returns every card whose list contains an owned step.
        /// </summary>
        static Dictionary<SkillId, SkillId[]> _signatureSources;

        /// <summary>
        /// Rewrites tooltip text into plainer wording. Each multiplier token such as x1.15 becomes
        /// a signed percentage, and then fixed phrases are swapped for the current terms.
        /// </summary>
        internal static string PlainTooltip(string text)
        {
            // The \b before x requires a word boundary, so a token like max2 is left alone. The
            // chained Replace calls run in order, and specific phrases come before general ones.
            // If "coin limit" ran first, "coin limit per pickup" would become "coins collected per
            // pickup" instead of "coins collected per use".
            return System.Text.RegularExpressions.Regex.Replace(text,
                @"\bx([0-9]+(?:\.[0-9]+)?)",
                match =>
                {
                    // Computes the multiplier minus one, as a percentage: x1.15 gives 15 and x0.8
                    // gives -20. Parsing uses the invariant culture, so a dot is read as the
                    // decimal point on every locale.
                    double percent = (double.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) - 1d) * 100d;
                    // The sign picks the verb and the magnitude is printed with at most two
                    // decimals. So x0.8 reads "decreases by 20%", and x1 reads "increases by 0%".
                    return (percent >= 0d ? "increases by " : "decreases by ") + System.Math.Abs(percent).ToString("0.##",
                        System.Globalization.CultureInfo.InvariantCulture) + "%";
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
        /// Second per-node pass from Build, after RefineToolRoute and before RefineGlobalTool. It
        /// edits one node's name, text, bonuses, keystone flag and exclusion in place through ref
        /// parameters. The first blocks patch single nodes in branches 0, 1, 2 and 5, and
        /// everything after the branch check rebuilds branch 3. RefineGlobalTool runs afterwards,
        /// so its assignments for branches 0, 4 and 5 win wherever both passes touch the same node.
        /// </summary>
        static void RefineSalvage(int branch, int track, int rank, ref string name, ref string text,
            ref SkillBonuses bonus, ref bool keystone, ref SkillId? excludes)
        {
            // Branch 2 track 2 is the case-8 lane in Build. This gives it the "Efficient delivery"
            // names and restates the same x1.15 deposit and x1.1 capacity factors as log growths.
            if (branch == 2 && track == 2)
            {
                name = "Efficient delivery " + rank;
                bonus = new SkillBonuses { DepositGrowth = Mathf.Log(1.15f), CarryGrowth = Mathf.Log(1.1f) };
                text = "Deposit speed x1.15.\nBag capacity x1.1.";
            }
            // Ranks 3 and 6 of the fast-unloading lane are the station upgrades. This replaces the
            // station text Build appended with totals that include the station tier change.
            if (branch == 2 && track == 0 && (rank == 3 || rank == 6))
                text = rank == 3
                    ? "Deposit speed increases by 530% in total: this rank adds 260% and upgrades all stations to tier 2 (75% faster than tier 1). Station intake radius increases by 1.5 m."
                    : "Deposit speed increases by 517.14% in total: this rank adds 260% and upgrades all stations from tier 2 to tier 3 (71.43% faster). Station intake radius increases by another 1.5 m. Replaces the tier 2 station bonus.";
            // The hauling lane (case 5 in Build) drops its movement bonus and gains 0.15 m of
            // intake; the 1.15 capacity growth from Build stays. Rank 8 keeps the keystone flag
            // and exclusion Build gave it, but gets its own name and text.
            if (branch == 1 && track == 2)
            {
                bonus.Movement = 0f;
                bonus.Intake = 0.15f;
                name = rank == 8 ? "Express bag" : "Easy unloading " + rank;
                text = rank == 8
                    ? "Bag capacity -13.75%.\nStay 0.15 m farther from a station while unloading.\nDeposit speed x1.5."
                    : "Bag capacity x1.15.\nStay 0.15 m farther from a station while unloading.";
            }
            // Only the text of the rank-8 bag card changes here. The 1.65 capacity growth Build
            // set for rank 8 is left as it is.
            if (branch == 1 && track == 0 && rank == 8)
                text = "Bag capacity x4.95.\nDeposit speed -20%.";
            // Replaces only the deposit keystone's text. Build's case-6 bonus for rank 8, a x3.5
            // deposit factor, is kept.
            if (branch == 2 && track == 0 && rank == 8)
                text = "Deposit speed x1.8.\nAt a station, empty a bag containing at least 10% of its capacity: pickup speed x1.8 for 20 seconds.";
            // Adds 20% hand reach on top of the hand-speed growth that case 0 in Build set for
            // this rank.
            if (branch == 0 && track == 0 && rank == 4)
            {
                name = "Reaching rhythm";
                text = "Hand reach +20%.";
                bonus.HandReach = 0.2f;
            }
            // Renames and retexts rank 6 of branch 0 track 2. The bonus is not touched here.
            if (branch == 0 && track == 2 && rank == 6)
            {
                name = "Loaded reach";
                text = "Hand reach +25% while your streak is active and your bag is at least half full.";
            }
            // Clears the magnet radius bonus that Build's default case set for this rank, and
            // restates the rank's effects in text.
            if (branch == 5 && track == 2 && rank == 8)
            {
                bonus.PoweredRadius = 0f;
                text = "Magnet pickup radius x2.\nReach +10%.\nMagnet reach -35%.\nMagnet pickup interval -20%.";
            }
            // Everything below applies only to branch 3.
            if (branch != 3) return;
            // Branch 3 starts from an empty bonus and no exclusion. Numeric effects for its tracks
            // 0 and 2 come later from AutomationBonuses during ExpandMilestones. Only rank 8 of
            // tracks 0 and 2 is a keystone; track 1 never is.
            bonus = default; excludes = null; keystone = rank == 8 && track != 1;
            if (track == 0)
            {
                // Indexed by rank - 1, so rank must be between 1 and 8.
                string[] names = { "Light gloves", "Grippy gloves", "Lucky gloves", "Quick gloves", "Reinforced gloves", "Fortune gloves", "Swift gloves", "Magnetic footsteps" };
                string[] values = { "Shoe coin limit per pulse increases by 100%.", "Time between shoe pickups decreases by 20%.", "Shoe coin limit per pulse increases by 100%.", "Time between shoe pickups decreases by 20%.", "Shoe coin limit per pulse increases by 100%.", "Time between shoe pickups decreases by 20%.", "Shoe coin limit per pulse increases by 100%.", "Shoes also collect while standing still. Requires nearby coins and room in your bag." };
                name = names[rank - 1];
                // With track 0 the condition on track selects the rank chain. Rank 8 gives the
                // walking pickup, ranks 3 and 6 effect chance, ranks 2 and 5 extra coins, and
                // ranks 1, 4 and 7 tool speed. This is the same tier pattern AutomationBonuses
                // uses for this lane.
                text = track != 0 ? values[rank - 1] :
                    rank == 8 ? "While walking on coins, gather an extra 20% of your equipped tool's coins per second. Stops when standing still or your bag is full." :
                    rank == 3 || rank == 6 ? "Effect chance +3%. Improves learned chance-based effects with any tool." :
                    rank == 2 || rank == 5 ? "Every tool collects 15% more coins, plus 1 extra coin per use." : "Tool speed increases by 12% with every tool.";
            }
            else if (track == 1)
            {
                // Every rank of track 1 adds 8% of base reach. Odd ranks and rank 8 get an extra
                // shoe-radius line, matching the pickup-radius growth AutomationBonuses adds for
                // odd tiers and tier 8.
                bonus.Reach = 0.08f;
                // Odd ranks are named Magnetic reach 1 to 4 (rank 7 gives (7 + 1) / 2 = 4). Even
                // ranks 2, 4 and 6 are Long reach 1 to 3, and rank 8 is Wide soles.
                name = rank == 8 ? "Wide soles" : rank % 2 == 1 ? "Magnetic reach " + ((rank + 1) / 2) : "Long reach " + (rank / 2);
                text = "All tools: reach increases by 8% of the tool's starting reach." + (rank == 8 ? "\nShoe pickup radius increases by 50%." : rank % 2 == 1 ? "\nShoe pickup radius increases by 0.25 m." : "");
            }
            else
            {
                // Track 2 is the bag-pump lane; AutomationBonuses supplies its pump fraction and
                // interval values per tier.
                string[] names = { "Bag pump", "Large pump chamber", "Quick pump", "Deep pump chamber", "Rapid pump", "High-capacity pump", "Fast pump cycle", "Overflow pump" };
                string[] values = { "Automatically deposit 1% of bag capacity every 30 seconds (minimum 1 coin).\nEach cycle takes 1 second.\nDoes not trigger station bonuses.", "Pump transfers 2% of bag capacity per cycle.", "Pump interval: 25 seconds.", "Pump transfers 3% of bag capacity per cycle.", "Pump interval: 20 seconds.", "Pump transfers 5% of bag capacity per cycle.", "Pump interval: 15 seconds.", "A full bag triggers an extra pump cycle.\n60-second cooldown." };
                name = names[rank - 1];
                // Here track is 2, so the condition picks values[rank - 1], the pump description
                // for each rank.
                text = track != 0 ? values[rank - 1] :
                    rank == 8 ? "While walking on coins, gather an extra 20% of your equipped tool's coins per second. Stops when standing still or your bag is full." :
                    rank == 3 || rank == 6 ? "Effect chance +3%. Improves learned chance-based effects with any tool." :
                    rank == 2 || rank == 5 ? "Every tool collects 15% more coins, plus 1 extra coin per use." : "Tool speed increases by 12% with every tool.";
            }
        }
        /// <summary>
        /// Appends branch 6, which Build's loop does not generate. It adds a root card plus three
        /// eight-rank tracks: drain throughput, automatic flush and overdrive. Nodes chain to the
        /// previous rank or the root, and no bonuses are passed here. AutomationBonuses assigns the
        /// chute, flush and overdrive values by lane and tier during ExpandMilestones.
        /// </summary>
        static void AddChutes(List<SkillDefinition> skills)
        {
            // Root of branch 6 (id 1600): cost 1, tier 0, lane 0, using the QuickDump icon.
            skills.Add(new SkillDefinition(RootId(6), "Wall chutes", "Install wall chutes on floors 01–05.\nAutomatically bank 2 coins/sec.",
                1, 6, 0, 0, ItemId.QuickDump));
            string[] names = { "Automatic flush", "Large flush", "Quick flush", "Bulk flush", "Rapid flush", "Heavy flush", "Continuous flushing", "Industrial flush" };
            string[] effects = { "Automatically bank 20 extra coins every 15 seconds.", "Coins per flush x2.", "Flush interval -20%.", "Coins per flush x2.", "Flush interval -25%.", "Coins per flush x2.", "Flush interval: 6 seconds.", "Coins per flush x4." };
            string[] overdriveNames = { "Chute overdrive", "Long overdrive", "Boosted motors", "Extended overdrive", "Powerful motors", "Sustained overdrive", "Turbo motors", "Overflow pipes" };
            string[] overdriveEffects = {
                "Press [R] when a chute's red lamp is blinking to activate overdrive. Chute drain rate increases by 200% for 8 seconds. Cooldown: 45 seconds.",
                "Chute overdrive lasts 10 seconds instead of 8.",
                "During overdrive, chute drain rate is now 250% above normal, up from 200%.",
                "Chute overdrive lasts 12 seconds instead of 10.",
                "During overdrive, chute drain rate is now 300% above normal, up from 250%.",
                "Chute overdrive lasts 14 seconds instead of 12.",
                "During overdrive, chute drain rate is now 400% above normal, up from 300%.",
                "Time between automatic flushes decreases by 50% during chute overdrive."
            };
            // Ids come from NodeId(6, track, rank); for example, track 2 rank 8 is 1628. Lane is
            // track - 1. Only that card is a keystone, and besides its parent it requires 1611,
            // the first automatic-flush rank.
            for (int track = 0; track < 3; track++) for (int rank = 1; rank <= 8; rank++)
                skills.Add(new SkillDefinition(NodeId(6, track, rank), track == 1 ? names[rank - 1] : track == 0 ? "Chute throughput " + rank : overdriveNames[rank - 1],
                    track == 1 ? effects[rank - 1] : track == 0 ? "Total chute drain rate increases by 65%. Shared across all wall chutes; coins go directly to the bank." : overdriveEffects[rank - 1],
                    RankCost(rank), 6, rank, track - 1, ItemId.Chute,
                    rank == 1 ? RootId(6) : NodeId(6, track, rank - 1),
                    keystone: rank == 8 && track == 2,
                    requires: track == 2 && rank == 8 ? new[] { NodeId(6, 1, 1) } : null));
        }
        /// <summary>
        /// Rewires two hand lanes into a fixed purchase order. Each listed id gets a tier equal to
        /// its position plus one, and the previous listed id as parent; the first hangs off
        /// HandTraining. The lists mix rank cards with merged development cards such as 10015 and
        /// 10019, which exist only after AuthorSignatureTree has merged steps. All other fields are
        /// copied unchanged.
        /// </summary>
        static void ReorderOpeningHands(List<SkillDefinition> skills)
        {
            void Route(int[] ids)
            {
                for (int rank = 0; rank < ids.Length; rank++)
                {
                    // FindIndex returns -1 for a missing id, and skills[-1] then throws. So every
                    // listed id must be present in the list when this runs.
                    int index = skills.FindIndex(s => (int)s.Id == ids[rank]);
                    SkillDefinition skill = skills[index];
                    // The first entry gets HandTraining as parent; every later entry points at the
                    // id listed just before it.
                    SkillId parent = rank == 0 ? SkillId.HandTraining : (SkillId)ids[rank - 1];
                    skills[index] = new SkillDefinition(skill.Id, skill.Name, skill.Description, skill.Cost, skill.Branch, rank + 1,
                        skill.Lane, skill.Icon, parent, skill.Excludes, skill.Bonuses, skill.Reward, skill.MinimumCoins,
                        skill.IsKeystone, skill.Connections, skill.Requires, skill.SourceId);
                }
            }
            // In this order, 1002 becomes tier 4 with parent 1005, and 1008 becomes tier 10 with
            // parent 10019.
            Route(new[] { 1001, 1003, 1005, 1002, 1007, 1004, 1006, 10015, 10019, 1008 });
            Route(new[] { 1011, 1013, 1015, 1017, 1012, 10115, 1014, 10119, 1016, 1018 });
        }

        /// <summary>
        /// Cards that cost one point whatever cost was written. CurateBranches feeds this result
        /// into EffectBasedCost.
        /// </summary>
        static int OpeningHandCost(SkillId id, int authored) =>
            id is SkillId.PickingRhythm or SkillId.SharpFingers or SkillId.GlovesOfHaste
                or SkillId.NoBagLimits or SkillId.VeryMuchFaster or SkillId.GlovesOfValor
                ? 1 : authored;

        /// <summary>
        /// Point-cost table keyed by raw id number. Listed ids cost 1, 2, 3 or 4, and every other
        /// id keeps the cost passed in. CurateBranches applies this after OpeningHandCost, so for
        /// an id in both lists this table decides.
        /// </summary>
        static int EffectBasedCost(SkillId id, int authored) => (int)id switch
        {
            1004 or 1026 or 1123 or 1124 or 1125 or 1126 or 1223 or 1303 or 1306 or 1314 or 1316 or
                1324 or 1326 or 1426 or 1514 or 1516 or 1628 or 10015 or 10019 or 10115 or 10119 or
                10219 or 11115 or 11119 or 11215 or 11219 or 12115 or 12119 or 12215 or 12219 or
                13019 or 13115 or 13219 or 14019 or 14115 or 14119 or 15115 or 15119 or 15215 or
                15219 or 30321 or 30422 => 1,
            1018 or 1025 or 1027 or 1028 or 1106 or 1115 or 1116 or 1128 or 1215 or 1216 or 1305 or
                1315 or 1325 or 1415 or 1425 or 1515 or 1525 or 1526 or 1605 or 1606 or 1615 or
                1616 or 1625 or 1626 or 10215 or 11019 or 13119 or 13215 or 14215 or 14219 or
                15019 or 16015 or 16019 or 16115 or 16215 or 16219 or 20001 or 20401 or 30011 or
                30022 or 30101 or 30102 or 30121 or 30122 or 30201 or 30202 or 30211 or 30212 or
                30301 or 30302 or 30311 or 30322 or 30423 or 30601 or 30611 or 30621 => 2,
            1304 or 20002 or 20402 or 30012 or 30112 or 30222 or 30312 or 30512 or
                30602 or 30612 => 3,
            1006 or 1014 or 1016 => 4,
            _ => authored
        };

        /// <summary>
        /// Final display names for specific cards, applied last in CurateBranches so they override
        /// every earlier rename. Ids not listed keep the name passed in.
        /// </summary>
        static string CoherentCardName(SkillId id, string authored) => id switch
        {
            SkillId.SharpFingers => "Quick fingers 1",
            SkillId.GlovesOfHaste => "Quick fingers 2",
            SkillId.Optimised => "Quick fingers 3",
            SkillId.GreaterSpeed => "Flurry 1",
            SkillId.VeryMuchFaster => "Flurry 2",
            SkillId.GlovesOfValor => "Flurry 3",
            SkillId.TheOne => "Flurry 4",
            SkillId.GreaterStrength => "Fast unloading 3",
            SkillId.MuchMoreStrength => "Fast unloading 4",
            SkillId.MaximumStrength => "Fast unloading 5",
            SkillId.PerfectRecycling => "Efficient delivery 2",
            SkillId.MoreIntake => "Efficient delivery 3",
            SkillId.GreaterIntake => "Efficient delivery 4",
            SkillId.GoldenScoop => "Heaped blade 1",
            SkillId.SharpenedScoop2 => "Heaped blade 2",
            SkillId.WideShovel => "Heaped blade 3",
            SkillId.WiderScoop => "Broad shovel 6",
            SkillId.WidestScoop => "Broad shovel 7",
            SkillId.FarerStretch => "Wider field 2",
            SkillId.MuchFarerStretch => "Wider field 3",
            _ => authored
        };

        /// <summary>
        /// Last pass over the signature cards. Cards whose bonuses carry speed, coin or
        /// heavy-strike growth, or capacity and deposit gains from tier 4 on, count as development
        /// cards. For those, the growths are shrunk, the text is rebuilt from the shrunken values
        /// and fixed mechanic lines are added. Every card then gets its final name and cost and is
        /// rebuilt in place with its id, tier, lane, parent and links kept.
        /// </summary>
        static void CurateBranches(List<SkillDefinition> skills)
        {
            for (int i = 0; i < skills.Count; i++)
            {
                var skill = skills[i];
                var b = skill.Bonuses;
                // Detection reads the bonuses before they are scaled. HandTraining's own coin
                // growth does not count. Capacity or deposit growth counts only from tier 4, and
                // Tier here is the number assigned by EqualizeLaneLengths and ReorderOpeningHands.
                bool developmentRoute = (b.HandSpeedGrowth != 0f || b.ShovelSpeedGrowth != 0f ||
                    b.MagnetSpeedGrowth != 0f || b.HandlingGrowth != 0f || b.ToolCoinGrowth != 0f ||
                    b.ShovelCoinGrowth != 0f || b.MagnetCoinGrowth != 0f || b.HeavyPowerGrowth != 0f ||
                    (b.HandCoinGrowth != 0f && skill.Id != SkillId.HandTraining) ||
                    (skill.Tier >= 4 && (b.CarryGrowth > 0f || b.DepositGrowth > 0f)));
                // Multiplying a log growth by k raises its factor to the power k. For example, ln
                // 1.25 × 0.45 gives 1.25^0.45 ≈ 1.1056, so a 25% hand-speed gain shows as 10.56%.
                // Negative hand-speed growth is multiplied by 0.35 instead, so penalties shrink
                // further than gains.
                b.HandSpeedGrowth *= b.HandSpeedGrowth > 0f ? 0.45f : 0.35f; b.ShovelSpeedGrowth *= 0.45f; b.MagnetSpeedGrowth *= 0.45f;
                b.HandlingGrowth *= 0.6f; b.ToolCoinGrowth *= 0.85f; b.ShovelCoinGrowth *= 0.85f; b.MagnetCoinGrowth *= 0.85f;
                b.HeavyPowerGrowth *= 0.4f;
                // HandTraining keeps its full hand-coin growth.
                if (skill.Id != SkillId.HandTraining) b.HandCoinGrowth *= 0.8f;
                // From tier 4, only gains are softened: capacity is raised to the 0.85 power and
                // deposit speed to the 0.65 power. Negative capacity or deposit growth is kept as
                // it is.
                if (skill.Tier >= 4)
                {
                    if (b.CarryGrowth > 0f) b.CarryGrowth *= 0.85f;
                    if (b.DepositGrowth > 0f) b.DepositGrowth *= 0.65f;
                }
                // Development cards get text regenerated from the scaled bonuses, so the shown
                // numbers match the values that apply. Other cards keep their description.
                string name = skill.Name, text = developmentRoute ? DescribeDevelopment(b) : skill.Description;
                // RefineFeedbackCard may swap in a fixed mechanic text, rename some reach cards
                // and shorten the wording to "+" and "-" forms.
                if (developmentRoute)
                    RefineFeedbackCard(skill.Id, skill.SourceId, b, ref name, ref text);
                // These two cards get a fixed mechanic sentence followed by their scaled bonus
                // lines. They are assigned after RefineFeedbackCard, so their bonus lines keep the
                // long "increases by" wording.
                if (skill.Id == SkillId.PickingRhythm)
                {
                    name = "Find your rhythm";
                    text = "Collections build Flow: Hands gain up to +60% speed; other tools, +20%. Switching tools or opening menus resets Flow.\n" + DescribeDevelopment(b);
                }
                if (skill.Id == SkillId.OngoingPickingRhythm)
                {
                    name = "Keep rolling";
                    text = "Keep Flow through misses and short pauses: collect within 1.5s of your tool being ready. Switching tools or opening a menu still resets Flow.\n" + DescribeDevelopment(b);
                }
                // Ids 1213 to 1216 map to floors 02 to 05 through {id - 1211:00}; for example,
                // 1214 gives "03". Only cards flagged as development cards get this sentence.
                if (developmentRoute && (int)skill.Id is >= 1213 and <= 1216)
                    text = $"Unlock the deposit station on floor {(int)skill.Id - 1211:00}, usable once uncovered.\n" + DescribeDevelopment(b);
                if (developmentRoute && skill.Id == SkillId.GoldRush)
                    text = "Fully empty a bag after depositing at least 10% capacity at a station: uncovered, unlocked stations collect nearby gold for 20s; learned chutes work twice as fast. Cooldown: 40s.\n" + DescribeDevelopment(b);
                // Removes the "Grip recharge is unchanged." line only when a newline follows it. A
                // text ending with that sentence keeps it.
                if (skill.Id == SkillId.FasterCooldowns)
                    text = text.Replace("Grip recharge is unchanged.\n", "");
                // Adds penalty notes to these cards after the bonus lines; the texts are trimmed
                // at the end.
                if (skill.Id == SkillId.NoBagLimits)
                    text = text + "\nShovel/magnet helpers collect 30% less.";
                if ((int)skill.Id is 20001 or 20002)
                    text = text + "\nGhost hands inherit this bonus while using Hands.";
                if ((int)skill.Id == 20501)
                    text = text + "\nLearned lightning also benefits through your tool's coin strength.";
                if (skill.Id == SkillId.Haggler)
                    text = text + "\nHands/magnet strikes collect 30% less.";
                if (skill.Id == SkillId.HighVoltage)
                    text = text + "\nHands/shovel lightning collects 30% less.";
                // Applied after every other rename in this loop and in AuthorSignatureTree.
                name = CoherentCardName(skill.Id, name);
                // Trim drops a leading or trailing newline left when a joined part is empty. Cost
                // goes through OpeningHandCost first and then EffectBasedCost, which decides for
                // ids in its table.
                skills[i] = new SkillDefinition(skill.Id, name, text.Trim(),
                    EffectBasedCost(skill.Id, OpeningHandCost(skill.Id, skill.Cost)), skill.Branch, skill.Tier, skill.Lane,
                    skill.Icon, skill.Parent, skill.Excludes, b, skill.Reward, skill.MinimumCoins,
                    skill.IsKeystone, skill.Connections, skill.Requires, skill.SourceId);
            }
        }
        /// <summary>
        /// Id for a non-final step: 10000 + branch·1000 + track·100 + the step's combined tier. For
        /// branch 0, track 0, rank 7 (MilestoneEnd(6) = 12), steps 1 to 3 get 10013, 10014 and
        /// 10015. Non-final steps stay below tier 20, so the last two digits never spill into the
        /// track digit.
        /// </summary>
        static SkillId DevelopmentId(SkillDefinition source, int step) =>
            (SkillId)(10000 + source.Branch * 1000 + (source.Lane + 1) * 100 + MilestoneEnd(source.Tier - 1) + step);
        /// <summary>
        /// Reads NodeId's digit layout backwards to find the first step a rank was split into;
        /// ExpandMilestones uses it to point an exclusion at the start of the excluded chain. Ranks
        /// 1 and 2 have a single step and keep their id. For example, 1128 (branch 1, track 2, rank
        /// 8) has four steps and maps to 10000 + 1000 + 200 + 16 + 1 = 11217.
        /// </summary>
        static SkillId FirstDevelopmentId(SkillId source)
        {
            int branch = ((int)source - 1000) / 100;
            int rank = (int)source % 10;
            int track = ((int)source % 100) / 10;
            return MilestoneSteps(rank) == 1 ? source : (SkillId)(10000 + branch * 1000 + track * 100 + MilestoneEnd(rank - 1) + 1);
        }
        /// <summary>
        /// Divides every public field by count, so the shares of a split add back to the total. For
        /// log growths these are equal multiplicative shares: ln 2.3 over two steps gives about
        /// x1.517 each. SetValue works on the boxed copy in raw because a field of an unboxed
        /// struct cannot be set through reflection. The float cast needs every public field to be a
        /// float, and count is at least 1 since it comes from MilestoneSteps.
        /// </summary>
        static SkillBonuses Portion(SkillBonuses bonus, int count)
        {
            object raw = bonus;
            foreach (var field in typeof(SkillBonuses).GetFields())
                field.SetValue(raw, (float)field.GetValue(raw) / count);
            return (SkillBonuses)raw;
        }
        /// <summary>
        /// Adds effects Build left unset, chosen by tier, for branch 3 (gloves, reach and pump
        /// lanes) and branch 6 (chutes). The lane variable is Lane + 1, that is, the track. It
        /// starts from the authored bonuses and overwrites only the fields a tier sets, so other
        /// branches pass through unchanged.
        /// </summary>
        static SkillBonuses AutomationBonuses(SkillDefinition s)
        {
            SkillBonuses b = s.Bonuses;
            int tier = s.Tier, lane = s.Lane + 1;
            if (s.Branch == 3 && lane == 0)
            {
                // Glove ranks 1, 4 and 7 give all-tool speed factors of 1.5, 1.75 and 2.
                if (tier is 1 or 4 or 7) b.HandlingGrowth = Mathf.Log(tier == 4 ? 1.75f : tier == 1 ? 1.5f : 2f);
                // Ranks 2 and 5 give 15% more coins plus one flat coin per use.
                if (tier is 2 or 5) { b.ToolCoinGrowth = Mathf.Log(1.15f); b.ToolFlatCoins = 1f; }
                // Ranks 3 and 6 add 3 points of effect chance; DescribeDevelopment prints this as
                // "+3%".
                if (tier is 3 or 6) b.EffectChance = 0.03f;
            }
            if (s.Branch == 3 && lane == 2)
            {
                // Pump ranks 2 and 4 add 5% of bag capacity per cycle, and rank 6 adds 10%.
                if (tier is 2 or 4) b.PumpFraction = 0.05f;
                if (tier == 6) b.PumpFraction = 0.10f;
                // Ranks 3, 5 and 7 cut 3 seconds from the pump interval.
                if (tier is 3 or 5 or 7) b.PumpIntervalReduction = 3f;
            }
            // Reach lane: odd tiers widen pickup radius by 15%, and tier 8 by 30%.
            if (s.Branch == 3 && lane == 1 && tier % 2 == 1) b.HandRadiusGrowth = Mathf.Log(1.15f);
            if (s.Branch == 3 && lane == 1 && tier == 8) b.HandRadiusGrowth = Mathf.Log(1.3f);
            if (s.Branch == 6)
            {
                // Every throughput rank gets the 65% drain growth its description states.
                if (lane == 0) b.ChuteGrowth = Mathf.Log(1.65f);
                if (lane == 1)
                {
                    // Flush lane: ranks 2, 4 and 6 double the coins per flush, and rank 8
                    // quadruples them.
                    if (tier is 2 or 4 or 6) b.FlushGrowth = Mathf.Log(2f);
                    if (tier == 8) b.FlushGrowth = Mathf.Log(4f);
                    // These are read as recovery values when described. ln 1.25 shows as a 20%
                    // shorter interval, ln(4/3) as 25% shorter and ln 1.5 as 33.33% shorter.
                    if (tier == 3) b.FlushSpeedGrowth = Mathf.Log(1.25f);
                    if (tier == 5) b.FlushSpeedGrowth = Mathf.Log(4f / 3f);
                    if (tier == 7) b.FlushSpeedGrowth = Mathf.Log(1.5f);
                }
                if (lane == 2)
                {
                    // Overdrive lane: ranks 2, 4 and 6 each add 2 seconds, and ranks 3 and 5 add
                    // half the normal drain rate.
                    if (tier is 2 or 4 or 6) b.OverdriveSeconds = 2f;
                    if (tier is 3 or 5) b.OverdrivePower = .5f;
                    if (tier == 7) b.OverdrivePower = 1f;
                    // Also described as recovery, so ln 2 reads as flushes 50% closer together
                    // during overdrive.
                    if (tier == 8) b.OverdriveFlushGrowth = Mathf.Log(2f);
                }
            }
            return b;
        }
        /// <summary>
        /// Splits every tiered rank into MilestoneSteps(tier) steps, each carrying an equal share
        /// of the rank's bonuses, chained parent to child. Roots pass through untouched. Some ranks
        /// get extra effects on intermediate steps or extra text on the final step. The flat step
        /// list feeds AuthorSignatureTree, which groups it back by SourceId.
        /// </summary>
        static SkillDefinition[] ExpandMilestones(List<SkillDefinition> original)
        {
            var result = new List<SkillDefinition>();
            foreach (var s in original)
            {
                // Roots (tier 0) keep their id and all fields.
                if (s.Tier == 0) { result.Add(s); continue; }
                // Ranks 1 and 2 give one step, 3 and 4 give two, 5 and 6 give three, and 7 and 8
                // give four. An eight-rank lane therefore becomes 20 steps.
                int steps = MilestoneSteps(s.Tier);
                SkillBonuses total = AutomationBonuses(s);
                // The first step inherits the rank's parent. Each later step hangs off the step
                // before it through the assignment at the end of the loop.
                SkillId? parent = s.Parent;
                for (int step = 1; step <= steps; step++)
                {
                    bool final = step == steps;
                    // The last step keeps the rank's id, so parents, requirements and exclusions
                    // that name the rank still resolve. Earlier steps get DevelopmentId numbers.
                    SkillId id = final ? s.Id : DevelopmentId(s, step);
                    SkillBonuses b = Portion(total, steps);
                    // Extra text appended after a split rank's bonus lines; it stays empty unless
                    // a case below fills it.
                    string target = "";
                    // Intermediate steps of these ranks get a bonus on top of their share. Where a
                    // rank's split bonuses would otherwise describe nothing, this is what gives
                    // the step a line, because an empty description makes the check below throw.
                    if (!final && s.Id == SkillId.OngoingPickingRhythm) b.Reach += 0.2f;
                    if (!final && s.Id == SkillId.Automatic) b.HandSpeedGrowth += Mathf.Log(1.05f);
                    if (!final && s.Id == SkillId.BroadShovel) b.HeavyRadiusGrowth += Mathf.Log(1.10f);
                    if (!final && (s.Id == SkillId.HeavyChance || s.Id == SkillId.ImpactSpread2)) b.HeavyPowerGrowth += Mathf.Log(1.10f);
                    if (!final && s.Id == SkillId.ArcingCurrent) b.ChainRangeGrowth += Mathf.Log(1.10f);
                    if (!final && (s.Id == SkillId.ArcingCurrent2 || s.Id == SkillId.ChainReach4)) b.ChainBatchGrowth += Mathf.Log(1.08f);
                    if (!final && s.Id == SkillId.Courier) b.HandlingGrowth += Mathf.Log(1.05f);
                    if (!final && s.Id == SkillId.OverflowPump) b.PumpIntervalReduction += .5f;
                    if (!final && s.Id == SkillId.FasterCooldowns) b.HandSpeedGrowth += Mathf.Log(1.04f);
                    if (!final && s.Id == SkillId.TwoHandedSurge) b.HeavyPowerGrowth += Mathf.Log(1.10f);
                    if (!final && s.Id == SkillId.SteadierHands) b.EffectRecoveryGrowth += Mathf.Log(1f / .96f);
                    // Final-step extras. Growths added here go only to the rank's last step, and
                    // the target text explains effects that the bonus lines cannot.
                    if (final && s.Id == SkillId.BagLimits4) { b.HandSpeedGrowth += Mathf.Log(2f); target = "Total tool reach decreases by 35%."; }
                    if (final && s.Id == SkillId.CapacityBofGrowth) { b.CarryGrowth += Mathf.Log(3f); b.DepositGrowth += Mathf.Log(.8f); }
                    if (final && s.Id == SkillId.BagScoop) { b.CarryGrowth += Mathf.Log(.75f); b.DepositGrowth += Mathf.Log(1.5f); }
                    if (final && s.Id == SkillId.NoticeableImprovement2) { b.ShovelCoinGrowth += Mathf.Log(2f); b.HandlingGrowth += Mathf.Log(.65f); }
                    if (final && s.Id == SkillId.Chained) { b.ChainBatchGrowth += Mathf.Log(1.5f); target = "Total tool reach increases by 70%; pickup radius decreases by 55%."; }
                    if (final && s.Id == SkillId.LightningRod) { b.HandRadiusGrowth += Mathf.Log(2f); target = "After adding reach bonuses, total tool reach decreases by 35%."; }
                    if (final && s.Id == SkillId.StationUpgrade) target = "Stations upgrade to tier 2. Unload from 1.5 m farther away.";
                    if (final && s.Id == SkillId.StationUpgrade2) target = "Stations upgrade to tier 3. Unload from another 1.5 m away.";
                    if (final && s.Id == SkillId.GoldRush)
                        target = "At a station, deposit at least 10% of bag capacity and finish emptying it: pickup speed increases by 80% for 20 seconds.";
                    // Ids 1212 to 1216 name floors 01 to 05 through {id - 1211:00}.
                    if (final && (int)s.Id is >= 1212 and <= 1216)
                        target = $"Unlock the deposit station on floor {(int)s.Id - 1211:00}. Usable once uncovered.";
                    if (final && s.Id == SkillId.StarterStation)
                        target = "Automatically deposit near uncovered, unlocked stations.";
                    if (final && s.Id == SkillId.Courier)
                        target = "While walking on coins, collect an extra 20% of your equipped tool's coins per second. Stops when standing still or your bag is full.";
                    if (final && s.Id == SkillId.ExpertGloves2)
                        target = "";
                    if (final && s.Id == SkillId.OverflowPump)
                        target = "A full bag triggers an extra pump cycle. Cooldown: 60 seconds.";
                    // For these ranks, the final step shows its bonus share followed by the rank's
                    // authored description.
                    if (final && s.Id is SkillId.OngoingPickingRhythm or SkillId.Automatic or SkillId.BroadShovel or
                             SkillId.HeavyChance or SkillId.ImpactSpread2 or SkillId.ArcingCurrent or
                             SkillId.ArcingCurrent2 or SkillId.ChainReach4 or SkillId.FasterCooldowns or
                             SkillId.TwoHandedSurge or SkillId.SteadierHands) target = s.Description;
                    // Relay is not split: the last step carries the whole value and earlier steps
                    // get 0.
                    b.Relay = final ? total.Relay : 0f;
                    // A single-step rank keeps its authored description; a split rank describes
                    // only the step's own share.
                    string text = steps == 1 ? s.Description : DescribeDevelopment(b);
                    if (steps > 1 && target.Length > 0) text += (text.Length > 0 ? "\n" : "") + target;
                    // Every step must describe something. This runs inside All's static
                    // initializer, so the exception reaches callers as a
                    // TypeInitializationException the first time the class is used.
                    if (text.Length == 0) throw new System.InvalidOperationException("Development has no effect: " + s.Name);
                    // Intermediate steps of OngoingPickingRhythm are named Long arm 1 to 3, and
                    // other intermediate steps get "Name · step". Cost is 1, except a keystone's
                    // final step, which costs 3 and needs at least 150000 coins. Tier becomes the
                    // combined step index, so rank 8 spans tiers 17 to 20. The exclusion moves to
                    // the first step of the excluded rank, and SourceId records the rank each step
                    // came from.
                    result.Add(new SkillDefinition(id, !final && s.Id == SkillId.OngoingPickingRhythm ? "Long arm " + step : final ? s.Name : s.Name + " · " + step, text,
                        !final || !s.IsKeystone ? 1 : 3, s.Branch, MilestoneEnd(s.Tier - 1) + step, s.Lane, s.Icon, parent,
                        s.Excludes.HasValue ? FirstDevelopmentId(s.Excludes.Value) : (SkillId?)null, b, s.Reward,
                        !final || !s.IsKeystone ? s.MinimumCoins : System.Math.Max(150000, s.MinimumCoins), final && s.IsKeystone, null,
                        s.Requires, s.Id));
                    parent = id;
                }
            }
            return result.ToArray();
        }
        /// <summary>
        /// Prints up to two decimals without trailing zeros, in the invariant culture: 10.5f prints
        /// "10.5" and 33.3333f prints "33.33".
        /// </summary>
        internal static string Fmt(float value) =>
            value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Turns a bonus set into one line per nonzero effect, in a fixed order, joined by
        /// newlines. An all-zero bonus yields an empty string, which callers treat as having
        /// nothing to describe.
        /// </summary>
        static string DescribeDevelopment(SkillBonuses b)
        {
            var lines = new List<string>();
            void Add(float value, string label, bool recovery = false)
            {
                // Magnitudes under 1e-6 count as zero, which absorbs float noise left by splitting
                // and scaling.
                if (Mathf.Abs(value) < 1e-6f) return;
                // Converts a log growth back to a percentage: ln 1.15 gives 15%. With recovery
                // set, the sign is flipped because the growth shortens a duration, so ln 1.25
                // reads "decreases by 20%".
                float percent = (Mathf.Exp(recovery ? -value : value) - 1f) * 100f;
                lines.Add(label + (percent > 0f ? " increases by " : " decreases by ") + Fmt(Mathf.Abs(percent)) + "%.");
            }
            void AddCoins(float value, string subject, string action, bool singular = false)
            {
                if (Mathf.Abs(value) < 1e-6f) return;
                // Same conversion for coin growths, worded as "more" or "fewer" coins per action.
                float percent = (Mathf.Exp(value) - 1f) * 100f;
                // The singular flag picks "collects" for a subject like "Every tool" and "collect"
                // for "Your hands".
                lines.Add(subject + (singular ? " collects " : " collect ") + Fmt(Mathf.Abs(percent)) +
                    (percent >= 0f ? "% more coins per " : "% fewer coins per ") + action + ".");
            }
            // For linear amounts such as chances, seconds and metres, printed as given with a unit
            // rather than converted from logs.
            void Effect(float value, string label, string unit)
            {
                if (Mathf.Abs(value) > 1e-6f) lines.Add(label + " increases by " + Fmt(value) + unit + ".");
            }
            // The order of these calls fixes the order of lines in every generated description.
            Add(b.CarryGrowth, "Bag capacity");
            Add(b.DepositGrowth, "Deposit speed");
            Add(b.HandSpeedGrowth, "Tool speed (all tools)");
            // Shovel, magnet and all-tool speed growths are summed into one line. Adding logs
            // multiplies factors, so ln 1.25 + ln 1.05 reads 31.25%.
            Add(b.ShovelSpeedGrowth + b.MagnetSpeedGrowth + b.HandlingGrowth, "All tools: tool speed");
            AddCoins(b.HandCoinGrowth, "Your hands", "grab");
            // Likewise, all-tool, shovel and magnet coin growths are merged into one "Every tool"
            // line.
            AddCoins(b.ToolCoinGrowth + b.ShovelCoinGrowth + b.MagnetCoinGrowth, "Every tool", "use", true);
            // The flat extra coin is a plain count, not a growth.
            if (b.ToolFlatCoins > 0f) lines.Add("Every tool also collects " + Fmt(b.ToolFlatCoins) + " extra coin per use.");
            Add(b.HandRadiusGrowth, "All tools: pickup radius");
            // Passive cooldowns use recovery wording, so a positive growth shortens them.
            Add(b.EffectRecoveryGrowth, "Passive cooldowns", true);
            // Chance fields are fractions, so 0.03 prints as "increases by 3%".
            Effect(b.EffectChance * 100f, "Heavy Strike and lightning chance", "%");
            Effect(b.HeavyChance * 100f, "Heavy-strike chance", "%");
            Effect(b.ChainChance * 100f, "Lightning chance", "%");
            Add(b.HeavyRadiusGrowth, "Heavy-strike radius");
            Add(b.HeavyPowerGrowth, "Heavy-strike coin limit");
            Add(b.ChainRangeGrowth, "Lightning jump distance");
            Add(b.ChainBatchGrowth, "Lightning coin limit per patch");
            // Reach and hand reach are fractions of base reach added together: 0.15 + 0.20 reads
            // "35% of base".
            Effect(b.Reach * 100f + b.HandReach * 100f, "All tools: reach", "% of base");
            // Intake is a distance in metres and prints only when positive.
            if (b.Intake > 0f) lines.Add("Unload from " + Fmt(b.Intake) + " m farther away.");
            Add(b.ShoeCoinGrowth, "Shoe coin limit per pulse");
            Add(b.ShoeSpeedGrowth, "Shoe pickup speed");
            Effect(b.ShoeRadius, "Shoe pickup radius", " m");
            Effect(b.PumpFraction * 100f, "Bag capacity transferred per pump cycle", "%");
            // The pump interval reduction is in seconds and prints only when positive.
            if (b.PumpIntervalReduction > 0f) lines.Add("Time between pump cycles decreases by " + Fmt(b.PumpIntervalReduction) + " seconds.");
            Add(b.GhostPowerGrowth, "Ghost-hand coins per grab");
            Add(b.PocketBankGrowth, "Pocket Bank collection rate");
            Effect(b.RushDuration, "Gold Rush duration", " seconds");
            Add(b.ChuteGrowth, "Total chute drain rate");
            Add(b.FlushGrowth, "Coins per automatic flush");
            // With recovery wording, ln 1.25 here reads "decreases by 20%".
            Add(b.FlushSpeedGrowth, "Time between automatic flushes", true);
            Effect(b.OverdriveSeconds, "Chute overdrive duration", " seconds");
            // Overdrive power is a fraction of normal drain, so 0.5 prints as 50%.
            Effect(b.OverdrivePower * 100f, "Overdrive drain bonus", "% of normal drain rate");
            // Also recovery: ln 2 reads "decreases by 50%".
            Add(b.OverdriveFlushGrowth, "Time between flushes during overdrive", true);
            Effect(b.TwoHandedPower, "Two-handed pull strength", " normal grabs");
            Effect(b.TwoHandedBagFraction * 100f, "Two-handed bag-capacity harvest", "%");
            Effect(b.TwoHandedWindow, "Two-handed sweet-spot duration", " seconds");
            Effect(b.TwoHandedChargeSpeed, "Two-handed sweet-spot speed", " seconds sooner");
            Effect(b.TwoHandedRecovery, "Hand pickup recovery after Two-handed pull", " seconds sooner");
            Add(b.TwoHandedRadiusGrowth, "Two-handed pull radius");
            Effect(b.TwoHandedCombo * 100f, "Perfect-grip streak strength", "% per level");
            // An empty list joins to an empty string.
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Converts saved ids from before the split into signature card ids. Each owned rank is
        /// first widened to all of its steps.
        /// </summary>
        public static SkillId[] ExpandLegacyAllocation(SkillId[] ids) => MigrateSignatureAllocation(ids, true);
        /// <summary>
        /// Returns one lane's cards ordered by tier, roots excluded. The key is branch·3 + Lane +
        /// 1, and Lane is track - 1, so DevelopmentRoute(2, 1) reads route 7. A route with no
        /// tiered cards throws KeyNotFoundException. The cached array itself is returned, so every
        /// caller gets the same instance.
        /// </summary>
        public static SkillDefinition[] DevelopmentRoute(int branch, int track)
        {
            // The ??= builds the dictionary once, from All as finished by type initialization.
            _developmentRoutes ??= All.Where(s => s.Tier > 0)
                .GroupBy(s => s.Branch * 3 + s.Lane + 1)
                .ToDictionary(g => g.Key, g => g.OrderBy(s => s.Tier).ToArray());
            return _developmentRoutes[branch * 3 + track];
        }

        /// <summary>
        /// Sets a card's final wording. AuthorSignatureTree calls it for every signature card, and
        /// CurateBranches calls it again for development cards. It may regenerate text from the
        /// bonuses, rename reach cards, or replace the text with a fixed mechanic description plus
        /// bonus lines. It always ends by stripping example asides and shortening wording.
        /// </summary>
        static void RefineFeedbackCard(SkillId id, SkillId sourceId, SkillBonuses b, ref string name, ref string text)
        {
            int a = (int)id, s = (int)sourceId;
            // Tests on s use the rank a card came from, so merged intermediate cards of those
            // ranks match too. Tests on a match specific card ids only.
            if (s is 1001 or 1002 or 1004 or (>= 1011 and <= 1018) or (>= 1201 and <= 1207) or
                    (>= 1301 and <= 1307) or (>= 1311 and <= 1318) or (>= 1322 and <= 1327) or
                    1203 or 1206 || a is 1212 or (>= 1511 and <= 1517) or 15115 or 15119)
                text = DescribeDevelopment(b);
            // Cards from sources 1311 to 1318: odd sources give Wider grip 1 to 4 (1311 gives 1,
            // 1317 gives 4), even sources give Long reach 1 to 3 (1312 gives 1), and 1318 is Wide
            // coverage.
            if (s is >= 1311 and <= 1318)
                name = s == 1318 ? "Wide coverage" : s % 2 == 1 ? "Wider grip " + ((s % 10 + 1) / 2) : "Long reach " + (s % 10 / 2);
            if (a == 1225) name = "Working deposit";
            // Appended after any regenerated bonus lines, so the intake line follows the numbers.
            if (a is 1203 or 1206) text += "\nUnload from 1.5 m farther away.";
            // Fixed mechanic texts, keyed by card id; null means keep the current text.
            string passive = a switch
            {
                1006 => "Collect to build Flow: +10% tool speed per use, up to +200%. Keep collecting within 1.5s of your tool being ready. Changing tools or opening a menu resets Flow.",
                1008 => "At full Flow, collect twice as many coins over a 20% wider area. Scales with Flow. All tools.",
                1012 => "Ghost hand grabs gold every 0.6s with any tool; can trigger learned passives. Hands grab wider.",
                1014 => "Ghost hands take turns: a new hand launches every 0.2s instead of 0.6s, with up to three working alongside any tool.",
                1016 => "Up to five ghost hands take turns grabbing fresh coin patches every 0.12s. Hands grab wider.",
                1018 => "At full Flow, up to six ghost hands take turns every 0.1s. Otherwise, five launch every 0.12s.",
                1026 => "Grip recharge is unchanged.",
                1027 => "A perfect Two-handed pull tears out at least 14 normal grabs or 70% of your bag capacity.",
                1028 => "A perfect Two-handed pull tears out 80% of your bag capacity instead of 70%.",
                1402 => "At base speed, Heavy Strike has a 22% chance to collect 3 normal pickups (minimum 12 coins). Guaranteed within 8 successful collections while ready. Cooldown: 1.2s. All tools.",
                1404 => "Heavy strikes hit a second coin patch.",
                1406 => "Heavy strikes collect 50% more coins (base minimum 48 before the other-tool penalty) over a 50% wider area.",
                1408 => "Heavy Strike collects 33% more coins (minimum 96) within at least 4 m. At base speed, guaranteed within 4 successful collections while ready. Cooldown: 0.85s.",
                1411 => "Hold right mouse 0.65s, then release. Collect 200% more coins across a 50% wider area; normal scoops pause briefly. Cooldown: 6s.",
                1412 => "Hold right mouse 0.65s: aim, leap 25 m, slam. Harvest 20× the stronger of your scoop or Heavy Strike; falls boost impact. Cooldown: 14s. Replaces Power scoop.",
                1414 => "Jackhammer power doubles from 20 to 40 times your scoop or learned Heavy Strike strength. Excavation depth: 1.5 m. Cooldown: 11s instead of 14s.",
                1416 => "Jackhammer radius +50%.",
                1502 => "At base speed, 32% chance: lightning hits 5 patches, one normal pickup each (minimum 4 coins). Guaranteed within 6 successful collections while ready. Cooldown: 0.85s. All tools.",
                1504 => "Lightning bounces through 7 coin patches. Chance to keep jumping: 45% instead of 25%.",
                1506 => "Each discharge splits into 3 simultaneous chains. Total lightning strength +50%, shared across the chains. Each hit covers at least 1 m radius.",
                1508 => "Each discharge launches 6 chains through 12 patches. Chance to keep jumping: 65%. At base speed, guaranteed within 3 successful collections while ready. Cooldown: 0.4s.",
                1522 => "Right mouse launches 3 chains through 8 patches, sharing at least 4 normal pickups per bounce. Lightning upgrades improve it. Cooldown: 6s.",
                1524 => "Magnetic Pulse: minimum shared budget rises from 4 to 10 normal pickups per bounce. Radius +25%. Learned lightning strength also improves the storm.",
                1527 => "Magnetic Pulse cooldown: 4s instead of 6s.",
                1222 => "[4] equips Pocket Bank. Hold left mouse to place on green; [F] packs up. Banks 30 coins/s + 3 per 1,000 bag capacity (base cap 150/s) within 12 m.",
                1224 => "Pocket Bank range: 16 m. Hold [E] within 3 m to unload at half normal speed. No station bonuses.",
                1217 => "Automatic depositing near uncovered, unlocked stations. Keep using your tool while unloading.",
                1225 => "Keep using tools while unloading into a Pocket Bank. Manual station deposits still pause collection; automatic deposits let you keep working.",
                1226 => "Ghost hands send coins straight to a visible Pocket Bank within its range.",
                1321 => "Automatically bank 5% of bag capacity every 20s (at least 1 coin). Takes 1s. No station bonuses.",
                _ => null
            };
            // A passive text replaces everything. Bonus lines follow unless the bonuses describe
            // nothing or the card is 1027 or 1028, whose passive already states the pull amounts.
            if (passive != null) text = passive + (a is 1027 or 1028 || DescribeDevelopment(b).Length == 0 ? "" : "\n" + DescribeDevelopment(b));
            // Runs on every call. It drops " (for example, …)" asides, such as the heavy-chance
            // example AuthorSignatureTree appends, and removes two generic chance sentences. It
            // then shortens " increases by " and " decreases by " to "+" and "-", so "Deposit
            // speed increases by 15%." becomes "Deposit speed +15%.".
            text = System.Text.RegularExpressions.Regex.Replace(text, @" \(for example,[^)]*\)", "")
                .Replace(" Applies to any chance-based effects you have learned.", "")
                .Replace(" Improves learned chance-based effects with any tool.", "")
                .Replace("% of starting reach", "% of base").Replace(" increases by ", " +").Replace(" decreases by ", " -")
                .Replace("All tools: tool speed", "Tool speed (all tools)");
        }

        /// <summary>
        /// Appends six late cards in three pairs. Each takes branch, lane and icon from its parent,
        /// sits one tier above it and hangs off it. The second card of each pair names the first as
        /// parent, so the order of calls matters, and First throws if a parent id is not yet in the
        /// list.
        /// </summary>
        static void AddLateSpecialties(List<SkillDefinition> skills)
        {
            void Specialty(int id, int parent, string name, string text, int cost, int coins, SkillBonuses bonuses)
            {
                var source = skills.First(s => (int)s.Id == parent);
                // Reward is null; the coins argument becomes the card's minimum-coin requirement.
                skills.Add(new SkillDefinition((SkillId)id, name, text, cost, source.Branch, source.Tier + 1, source.Lane, source.Icon, source.Id, null, bonuses, null, coins));
            }
            Specialty(20001, (int)SkillId.Automatic, "Golden grip", "Hands collect 25% more coins per grab. Ghost hands inherit the increase while using Hands.", 3, 180000, new SkillBonuses { HandCoinGrowth = Mathf.Log(1.25f) });
            Specialty(20002, 20001, "A handful of gold", "Hands collect 40% more coins per grab.", 4, 300000, new SkillBonuses { HandCoinGrowth = Mathf.Log(1.40f) });
            Specialty(20401, (int)SkillId.ImpactSpread2, "Fault line", "Heavy strikes collect twice as many coins. All tools.", 3, 180000, new SkillBonuses { HeavyPowerGrowth = Mathf.Log(2f) });
            Specialty(20402, 20401, "Earth mover", "Every tool collects 50% more coins. Heavy strikes collect twice as many on top.", 4, 300000, new SkillBonuses { ToolCoinGrowth = Mathf.Log(1.5f), HeavyPowerGrowth = Mathf.Log(2f) });
            Specialty(20501, (int)SkillId.ChainReach4, "High voltage", "Every tool collects 35% more coins. Lightning inherits the increase.", 3, 180000, new SkillBonuses { ToolCoinGrowth = Mathf.Log(1.35f) });
            Specialty(20502, 20501, "Domino storm", "Each discharge launches 8 chains instead of 6. Total lightning strength +25%, shared across the chains. Chance to keep jumping: 80% instead of 65%.", 4, 300000, new SkillBonuses { ChainBatchGrowth = Mathf.Log(1.25f) });
        }
        /// <summary>
        /// Third and last per-node pass from Build, for branches 0, 4 and 5. Its assignments
        /// override the two earlier passes wherever they overlap.
        /// </summary>
        static void RefineGlobalTool(int branch, int track, int rank,
            ref string name, ref string text, ref SkillBonuses bonus)
        {
            if (branch != 0 && branch != 4 && branch != 5) return;
            // Branch 0 track 2 becomes the Two-handed lane. Every rank starts from an empty bonus
            // and sets only its own increments, and the early return keeps every branch below away
            // from it.
            if (branch == 0 && track == 2)
            {
                bonus = default;
                // Rank 1 unlocks the move with no bonus, and later ranks add increments to the
                // base values its text states.
                switch (rank)
                {
                    case 1:
                        name = "Two-handed technique";
                        text = "Hands: hold right mouse on gold; release at the sweet spot. Collect at least 8 grabs or 25% of bag capacity. Cooldown: 4.5s on success, 1.5s on failure; purchased speed shortens both.";
                        break;
                    case 2:
                        name = "Steady hands";
                        bonus.TwoHandedWindow = 0.015f;
                        text = "The Two-handed sweet spot stays open 0.015 seconds longer.";
                        break;
                    case 3:
                        name = "Deep grip";
                        // Adds 2 grabs and 15% bag capacity to the base of 8 grabs or 25%, so the
                        // text reads at least 10 grabs or 40%.
                        bonus.TwoHandedPower = 2f; bonus.TwoHandedBagFraction = 0.15f;
                        text = "A perfect Two-handed pull tears out at least 10 normal grabs or 40% of your bag capacity.";
                        break;
                    case 4:
                        name = "Quick clasp";
                        bonus.TwoHandedChargeSpeed = 0.12f;
                        text = "The Two-handed sweet spot begins 0.12 seconds sooner.";
                        break;
                    case 5:
                        name = "Wide grip";
                        bonus.TwoHandedRadiusGrowth = Mathf.Log(1.5f);
                        text = "Two-handed pulls cover a 50% wider area.";
                        break;
                    case 6:
                        name = "Rhythm grip";
                        bonus.TwoHandedWindow = 0.01f;
                        bonus.TwoHandedRecovery = 0.15f;
                        text = "The Two-handed sweet spot stays open another 0.01 seconds and normal hand pickups resume 0.15 seconds sooner after a pull. Grip recharge is unchanged. Requires Work gloves and Find your rhythm.";
                        break;
                    case 7:
                        name = "Heavy haul";
                        // Adds another 4 grabs and 30%, reaching 14 grabs or 70%.
                        bonus.TwoHandedPower = 4f; bonus.TwoHandedBagFraction = 0.30f;
                        text = "A perfect Two-handed pull tears out at least 14 normal grabs or 70% of your bag capacity.";
                        break;
                    case 8:
                        name = "Locked grip";
                        // Adds 10% more, taking 70% to 80%.
                        bonus.TwoHandedBagFraction = 0.10f;
                        text = "A perfect Two-handed pull tears out 80% of your bag capacity instead of 70%. Releases outside the sweet spot still fail completely.";
                        break;
                }
                return;
            }
            else if (track == 1)
            {
                if (branch == 0)
                {
                    // Branch 0 gets 12% speed and 14% more hand coins per rank, replacing whatever
                    // the earlier passes set.
                    bonus = new SkillBonuses
                    {
                        HandSpeedGrowth = Mathf.Log(1.12f),
                        HandCoinGrowth = Mathf.Log(1.14f) };
                    name = rank == 8 ? "Blur" : "Flurry " + rank;
                    text = "Tool speed (all tools) increases by 12%; coin limit per pickup increases by 14%.";
                }
                else if (branch == 4)
                {
                    bonus = new SkillBonuses { ShovelCoinGrowth = Mathf.Log(1.22f) };
                    name = rank == 8 ? "Excavator" : "Heaped blade " + rank;
                    text = "Every tool collects 22% more coins per use.";
                }
                else
                {
                    // Every rank of branch 5 adds 10% lightning coin limit, including rank 8,
                    // whose text describes larger effects.
                    bonus = new SkillBonuses { ChainBatchGrowth = Mathf.Log(1.10f) };
                    name = rank == 8 ? "Gold lance" : "Conductive current " + rank;
                    text = rank == 8
                        ? "All tools: lightning coin limits per patch increase by 170%. Total tool reach increases by 70%, but pickup radius decreases by 55%. Locks Maelstrom for this run."
                        : "All tools: lightning coin limit per patch increases by 10%. Requires Static discharge to collect lightning coins.";
                }
            }
            else if (track == 2 && rank != 6)
            {
                if (branch == 0)
                {
                    bool recovery = rank % 2 == 1;
                    bonus = recovery ? new SkillBonuses { EffectChance = .02f } :
                        rank == 8 ? new SkillBonuses { Reach = .6f } : new SkillBonuses { HandRadiusGrowth = Mathf.Log(rank == 2 ? 1.20f : 1.44f) };
                    name = recovery ? "Second wind " + ((rank + 1) / 2) : rank == 8 ? "Long reach" : "Wide sweep " + (rank / 2);
                    text = recovery ? "Effect chance +2%. Applies to any chance-based effects you have learned." :
                        rank == 8 ? "All tools: reach increases by 60% of starting reach." : "All tools: pickup radius increases by 20%. Collect from a wider area with each pickup.";
                }
                else if (branch == 4)
                {
                    // Every rank of branch 4 multiplies pickup radius by 1.25.
                    bonus = new SkillBonuses { HandRadiusGrowth = Mathf.Log(1.25f) };
                    name = "Broad shovel " + rank;
                    text = "All tools: pickup radius x1.25. Heavy strikes also inherit the wider pickup area.";
                }
                else
                {
                    // Each rank of branch 5 adds 15% of base reach and x1.12 pickup radius. Rank 8
                    // drops the radius growth and keeps the reach.
                    bonus = new SkillBonuses { HandRadiusGrowth = Mathf.Log(1.12f), Reach = .15f };
                    text = "All tools: reach +15% of base; pickup radius x1.12.";
                    if (rank == 8)
                    {
                        bonus.HandRadiusGrowth = 0f; text = "All tools: pickup radius increases by 100%. Reach gains 15% of the tool's starting reach, then the resulting total reach decreases by 35%. Locks Gold lance for this run.";
                    }
                }
            }
            else if (track == 0 && rank % 2 == 1)
            {
                if (branch == 0)
                {
                    // Rank 1 gives x1.5 speed and 15% of base reach; ranks 3, 5 and 7 give x1.2
                    // speed.
                    float multiplier = rank == 1 ? 1.5f : 1.2f;
                    bonus = new SkillBonuses { HandSpeedGrowth = Mathf.Log(multiplier),
                        HandReach = rank == 1 ? .15f : 0f };
                    // Ranks 3, 5 and 7 are named Quick fingers 2 to 4 through (rank + 1) / 2.
                    name = rank == 1 ? "Handling basics" : "Quick fingers " + ((rank + 1) / 2);
                    text = rank == 1 ? "Tool speed (all tools) increases by 50%.\nReach increases by 15% of the tool's starting reach." : "Tool speed (all tools) increases by 20%.";
                }
                else if (rank == 1)
                {
                    // Rank 1 of branches 4 and 5 gives 5% all-tool speed.
                    bonus = new SkillBonuses { HandlingGrowth = Mathf.Log(1.05f) };
                    name = branch == 4 ? "Scoop rhythm" : "Coil tuning";
                    text = "Tool speed increases by 5% with every tool.";
                }
                else if (branch == 4)
                {
                    // Ranks 3, 5 and 7 get coin factors 1.20, 1.30 and 1.40 and are named Impact
                    // spread 1 to 3. The coin line comes from DescribeDevelopment, so it matches
                    // the growth: ln 1.2 reads "Every tool collects 20% more coins per use."
                    bonus = new SkillBonuses { HeavyRadiusGrowth = Mathf.Log(1.15f), ToolCoinGrowth = Mathf.Log(rank == 5 ? 1.30f : rank == 3 ? 1.20f : 1.40f) };
                    name = "Impact spread " + ((rank - 1) / 2);
                    text = "Heavy-strike radius +15%.\n" + DescribeDevelopment(new SkillBonuses { ToolCoinGrowth = bonus.ToolCoinGrowth });
                }
                else
                {
                    // Same pattern for lightning, with coin factors 1.25, 1.40 and 1.60 and names
                    // Arcing current 1 to 3.
                    bonus = new SkillBonuses { ChainRangeGrowth = Mathf.Log(1.15f), ToolCoinGrowth = Mathf.Log(rank == 5 ? 1.40f : rank == 3 ? 1.25f : 1.60f) };
                    name = "Arcing current " + ((rank - 1) / 2);
                    text = "Lightning jump distance +15%.\n" + DescribeDevelopment(new SkillBonuses { ToolCoinGrowth = bonus.ToolCoinGrowth });
                }
            }
            else if (track == 0 && branch == 0)
            {
                // Rank 2 gets x1.5 hand speed and x2.5 hand coins.
                if (rank == 2) { bonus.HandSpeedGrowth = Mathf.Log(1.50f); bonus.HandCoinGrowth = Mathf.Log(2.5f); }
                if (rank == 2) text = "All tools: momentum now adds 10% pickup speed per stack, up from 5%. At 20 stacks, pickup speed increases by 200%. Keep collecting; releasing, missing or switching tools resets the streak. Keep rolling later lets you recover from misses and short pauses.";
                if (rank == 4)
                { name = "Lucky touch"; bonus = new SkillBonuses { EffectChance = .04f }; text = "Effect chance +4%. Applies to any chance-based effects you have learned."; }
                if (rank == 6)
                { bonus.HandSpeedGrowth = 0; name = "Keep rolling"; text = "Keep your pickup-speed streak through missed pickups and short pauses. Once your tool is ready, you have 1.5 seconds to collect again. Misses and releasing collect do not restart this timer. Switching tools or opening a menu still ends the streak."; }
                if (rank == 8)
                { bonus.HandSpeedGrowth = 0; text = "All tools: each momentum stack adds 5% to your coin limit per pickup and 1% to pickup radius. At 20 stacks: 100% more coins and 20% wider radius. If you also learn Chain storm, it reaches 12 patches at full momentum."; }
            }
            else if (track == 0 && branch == 4)
            {
                if (rank == 2) { name = "Heavy strike"; text = "Successful pickups with any tool have a 12% chance to trigger an extra impact. Its coin limit is 200% higher than a normal pickup, with a minimum limit of 12. After triggering, the effect must recover for 0.8 seconds. If it has not triggered by the eighth successful pickup, the next pickup after recovery triggers it. Requires coins in the impact area and room in your bag."; }
                if (rank == 4) { name = "Aftershock"; text = "Heavy strike hits a second pocket farther along your aim. Both impacts collect real coins."; }
                if (rank == 6) { name = "Deep impact"; text = "Heavy-strike coin limits increase by 50%; the minimum limit rises from 12 to 48 coins per impact. Tool-based impact radius increases by 50%. Applies to aftershocks too."; }
                if (rank == 8) { name = "World breaker"; text = "Heavy-strike coin limits increase by another 33.33%; the minimum limit rises from 48 to 96 coins per impact. Impact radius starts at at least 4 m before Impact spread bonuses. The trigger guarantee improves from eight to four successful pickups; base recovery decreases from 0.8 to 0.55 seconds. Applies to aftershocks too."; }
            }
            else if (track == 0 && branch == 5)
            {
                if (rank == 2) { name = "Static discharge"; text = "Successful pickups with any tool have an 18% chance to send lightning through up to 3 nearby coin patches. Each patch can supply one normal pickup (minimum coin limit: 4). After triggering, lightning must recover for 0.6 seconds. If it has not triggered by the sixth successful pickup, the next pickup after recovery triggers it. Requires reachable coins and room in your bag."; }
                if (rank == 4) { name = "Longer chain"; text = "Lightning bounces through 5 coin patches in sequence."; }
                if (rank == 6) { name = "Superconductor"; text = "Lightning coin limits per patch increase by 275%, including the minimum limit (4 becomes 15 before other bonuses). Minimum collection radius per patch increases from 0.45 m to 1 m."; }
                if (rank == 8) { name = "Chain storm"; text = "Lightning reaches up to 8 patches instead of 5, with every tool. The trigger guarantee improves from six to three successful pickups. Base recovery decreases from 0.6 to 0.45 seconds. Works with every tool."; }
            }
            if (branch == 0 && track == 2 && rank == 6) name = "Loaded tempo";
            // Rank 6 of track 2 for branches 4 and 5 gets its conditional text. RefineToolRoute
            // already made it a side card with an empty bonus.
            if (track == 2 && rank == 6)
                text = branch == 4 ? "Heavy strike coin limits x1.5 while your bag is at least half full. Works with every tool."
                : branch == 0 ? "Tool speed (all tools) x1.25 while momentum is active and your bag is at least half full."
                : "Fully empty a bag after depositing at least 10% of its capacity at a station: lightning recovery is halved for 8 seconds, with every tool.";
        }

        /// <summary>
        /// Pads lanes with filler cards and then renumbers every lane. Each Add appends one card
        /// after the current last card of its lane, so consecutive Adds on a lane chain to each
        /// other. The loop at the end gives tiers 1, 2 and so on in tier order and sets keystones
        /// at PurchasesPerLane.
        /// </summary>
        static void EqualizeLaneLengths(List<SkillDefinition> skills)
        {
            // G turns a multiplier into the log growth the bonus fields expect.
            float G(float multiplier) => Mathf.Log(multiplier);
            void Add(int branch, int track, int step, string name, string text, SkillBonuses bonuses = default)
            {
                // Counts only tiered, non-optional cards of the lane (Lane is track - 1), so
                // optional synergies do not lengthen it. Last throws on an empty lane.
                var lane = skills.Where(s => s.Branch == branch && s.Lane == track - 1 && s.Tier > 0 && !ProficiencyBrowser.IsOptionalSynergy(s)).OrderBy(s => s.Tier).ToArray();
                var last = lane.Last();
                // The new card's position sets cost and price. Position 10 costs 2 points and
                // 150000 coins, position 11 costs 3 and 180000, and any other position 4 and
                // 300000. Position 12 is a keystone, so a lane of ten cards given two Adds ends
                // with cards at 11 and 12.
                int tier = lane.Length + 1, cost = tier == 11 ? 3 : tier == 10 ? 2 : 4;
                int price = tier == 11 ? 180000 : tier == 10 ? 150000 : 300000;
                // The id is 30000 + branch·100 + track·10 + step; for example, Add(4, 2, 3) gives
                // 30423. The parent is the lane's last card, and the tier is provisional until the
                // renumbering below.
                skills.Add(new SkillDefinition((SkillId)(30000 + branch * 100 + track * 10 + step), name, text, cost, branch,
                    last.Tier + 1, track - 1, last.Icon, last.Id, null, bonuses, null, price, tier == PurchasesPerLane));
            }
            Add(0, 1, 1, "Helping crew", "Ghost hands collect 25% more coins. All tools.", new SkillBonuses { GhostPowerGrowth = G(1.25f) });
            Add(0, 1, 2, "Golden helpers", "Ghost hands collect 40% more coins. All tools.", new SkillBonuses { GhostPowerGrowth = G(1.40f) });
            // Adds 4 grabs and 10% to the 14 grabs or 80% the lane reaches, giving the 18 grabs or
            // 90% in the text.
            Add(0, 2, 1, "Goldbreaker", "A perfect Two-handed pull tears out 90% of your bag capacity instead of 80%, or at least 18 normal grabs.",
                new SkillBonuses { TwoHandedPower = 4f, TwoHandedBagFraction = .10f });
            Add(0, 2, 2, "Perfect form", "The sweet spot begins 0.15 seconds sooner and remains open another 0.01 seconds.",
                new SkillBonuses { TwoHandedChargeSpeed = .15f, TwoHandedWindow = .01f });
            Add(0, 2, 3, "Master grip", "Second consecutive perfect Two-handed pull within 7s gains +70% strength; each further pull adds +70%, up to +210%. A mistimed release breaks the streak.",
                new SkillBonuses { TwoHandedCombo = .70f });

            Add(1, 0, 1, "Vault liner", "Bag capacity +40%.", new SkillBonuses { CarryGrowth = G(1.40f) });
            Add(1, 0, 2, "Bottomless hold", "Bag capacity +60%.", new SkillBonuses { CarryGrowth = G(1.60f) });
            Add(1, 1, 1, "Perfect packing", "Bag capacity +60%. Deposit speed +25%.",
                new SkillBonuses { CarryGrowth = G(1.60f), DepositGrowth = G(1.25f) });
            Add(1, 1, 2, "Every inch counts", "Bag capacity +100%. Deposit speed +25%.",
                new SkillBonuses { CarryGrowth = G(2.00f), DepositGrowth = G(1.25f) });
            Add(1, 2, 1, "Quick release", "Deposit speed +40%. Bag capacity +25%.",
                new SkillBonuses { DepositGrowth = G(1.40f), CarryGrowth = G(1.25f) });
            Add(1, 2, 2, "Rapid unloading", "Deposit speed +60%.", new SkillBonuses { DepositGrowth = G(1.60f) });

            Add(2, 0, 1, "Longer rush", "Gold Rush lasts 5s longer. Deposit speed +25%.",
                new SkillBonuses { RushDuration = 5f, DepositGrowth = G(1.25f) });
            Add(2, 0, 2, "Lasting rush", "Gold Rush lasts another 5s. Deposit speed +50%.",
                new SkillBonuses { RushDuration = 5f, DepositGrowth = G(1.50f) });
            Add(2, 1, 1, "Fast hoppers", "Deposit speed +40%. Unload from 1 m farther away.",
                new SkillBonuses { DepositGrowth = G(1.40f), Intake = 1f });
            Add(2, 1, 2, "Hopper express", "Deposit speed +60%. Unload from 1 m farther away.",
                new SkillBonuses { DepositGrowth = G(1.60f), Intake = 1f });
            Add(2, 2, 1, "Double returns", "Pocket Bank automatically collects twice as many coins per second.",
                new SkillBonuses { PocketBankGrowth = G(2f) });
            Add(2, 2, 2, "Branch manager", "Pocket Bank automatically collects twice as many coins per second again. Bag capacity +40%.",
                new SkillBonuses { PocketBankGrowth = G(2f), CarryGrowth = G(1.40f) });

            Add(3, 0, 1, "Expert gloves", "Tool speed +25%. All tools.", new SkillBonuses { HandlingGrowth = G(1.25f) });
            Add(3, 0, 2, "Masterwork gloves", "Tool speed +40%. All tools.", new SkillBonuses { HandlingGrowth = G(1.40f) });
            Add(3, 1, 1, "Spacious grip", "Gathering radius +20%. Reach +20% of base. All tools.",
                new SkillBonuses { HandRadiusGrowth = G(1.20f), Reach = .20f });
            Add(3, 1, 2, "Full coverage", "Gathering radius +35%. Reach +30% of base. All tools.",
                new SkillBonuses { HandRadiusGrowth = G(1.35f), Reach = .30f });
            Add(3, 2, 1, "Deep pump", "Each pump cycle banks an extra 5% of your bag capacity.", new SkillBonuses { PumpFraction = .05f });
            Add(3, 2, 2, "Rapid pump", "Time between bag pump cycles -3s.", new SkillBonuses { PumpIntervalReduction = 3f });

            // No bonuses: these effects exist only as text.
            Add(4, 1, 1, "Pile driver", "Jackhammer power doubles from 40 to 80 times your scoop or learned Heavy Strike strength. Excavates 2.25 m deep.");
            Add(4, 1, 2, "Seismic slam", "Jackhammer power rises from 80 to 120 times your scoop or learned Heavy Strike strength. Excavates 3 m deep. Cooldown: 9s instead of 11s.");
            Add(4, 2, 1, "Wider swing", "Gathering radius +20%. All tools.", new SkillBonuses { HandRadiusGrowth = G(1.20f) });
            Add(4, 2, 2, "Crushing sweep", "Heavy-strike chance +4%. Heavy strikes collect 25% more coins. All tools.",
                new SkillBonuses { HeavyChance = .04f, HeavyPowerGrowth = G(1.25f) });
            Add(4, 2, 3, "Rolling thunder", "Gathering radius +25%. Heavy strikes collect 40% more coins. All tools.",
                new SkillBonuses { HandRadiusGrowth = G(1.25f), HeavyPowerGrowth = G(1.40f) });

            Add(5, 1, 1, "Live wire", "Lightning collects 50% more coins at each hit. All tools.", new SkillBonuses { ChainBatchGrowth = G(1.5f) });
            Add(5, 1, 2, "Overcharged chain", "Lightning collects 75% more coins at each hit. All tools.", new SkillBonuses { ChainBatchGrowth = G(1.75f) });
            // The Magnetic Pulse cards also pass no bonuses, so their effect is described only in
            // text.
            Add(5, 2, 1, "Pulse spread", "Magnetic Pulse radius +25%.");
            Add(5, 2, 2, "Pulse overload", "Magnetic Pulse: minimum shared budget rises to 14 normal pickups per bounce; lightning scaling also improves.");
            Add(5, 2, 3, "Magnetic surge", "Magnetic Pulse: minimum shared budget rises to 20 normal pickups per bounce; lightning scaling also improves. Cooldown: 3s instead of 4s.");

            Add(6, 0, 1, "Heavy flow", "Automatic chute drain rate +50%.", new SkillBonuses { ChuteGrowth = G(1.50f) });
            Add(6, 0, 2, "Gold river", "Automatic chute drain rate +100%.", new SkillBonuses { ChuteGrowth = G(2.00f) });
            Add(6, 1, 1, "Deep flush", "Coins per automatic flush +50%.", new SkillBonuses { FlushGrowth = G(1.50f) });
            Add(6, 1, 2, "Flash flood", "Coins per automatic flush +100%.", new SkillBonuses { FlushGrowth = G(2.00f) });
            Add(6, 2, 1, "Sustained power", "Active chute overdrive lasts 4s longer.", new SkillBonuses { OverdriveSeconds = 4f });
            Add(6, 2, 2, "Overloaded motors", "During active overdrive, add another 200% of the normal chute drain rate.", new SkillBonuses { OverdrivePower = 2f });
            // Renumbers every lane of branches 0 to 6 from 1 in tier order. Optional synergies do
            // not advance the counter and share the previous card's number. A card whose number
            // equals PurchasesPerLane becomes a keystone, and existing keystones stay keystones.
            for (int branch = 0; branch < 7; branch++) for (int track = 0; track < 3; track++)
            {
                int step = 0;
                // ToArray takes a snapshot of the lane before its entries are replaced in the
                // list.
                foreach (var skill in skills.Where(s => s.Branch == branch && s.Lane == track - 1 && s.Tier > 0)
                    .OrderBy(s => s.Tier).ToArray())
                {
                    if (!ProficiencyBrowser.IsOptionalSynergy(skill)) step++;
                    // IndexOf finds the card being replaced so it can be swapped for the
                    // renumbered copy.
                    skills[skills.IndexOf(skill)] = new SkillDefinition(skill.Id, skill.Name, skill.Description,
                        skill.Cost, skill.Branch, step, skill.Lane, skill.Icon, skill.Parent, skill.Excludes,
                        skill.Bonuses, skill.Reward, skill.MinimumCoins, skill.IsKeystone || step == PurchasesPerLane,
                        skill.Connections, skill.Requires, skill.SourceId);
                }
            }
        }

        /// <summary>
        /// Packs the split steps into purchasable cards and finishes the tree. Steps of each rank
        /// are batched into cards of up to 3 points, and ids, parents, exclusions and requirements
        /// are remapped to card ids. Card texts and names are then set, and late specialties, lane
        /// fillers, hand-lane reordering and bonus curation run in that order. It also stores the
        /// step list and the step-to-card map used for allocation migration.
        /// </summary>
        static SkillDefinition[] AuthorSignatureTree(SkillDefinition[] legacy)
        {
            _legacyDevelopment = legacy;
            _signatureSources = new Dictionary<SkillId, SkillId[]>();
            var signatures = new List<SkillDefinition>();
            // Maps every step id to the id of the card it was merged into.
            var remap = new Dictionary<SkillId, SkillId>();
            // Each tiered group holds the steps of one rank, in step order, so steps of different
            // ranks are never merged.
            foreach (var group in legacy.GroupBy(s => s.SourceId))
            {
                var stage = group.ToArray();
                for (int i = 0; i < stage.Length;)
                {
                    // Packs consecutive steps while the running cost stays at most 3. With cost-1
                    // steps, a four-step rank becomes a card of three steps plus a card for the
                    // final step, and a keystone final step costing 3 always stands alone. A
                    // standard eight-rank lane therefore yields ten cards.
                    int start = i, cost = 0;
                    while (i < stage.Length && cost + stage[i].Cost <= 3) cost += stage[i++].Cost;
                    // The card takes the id and most fields of the last step in its batch. For the
                    // final batch that is the rank's own id.
                    var source = stage[i - 1];
                    SkillBonuses bonus = default;
                    for (int j = start; j < i; j++)
                    {
                        // Combines each merged step's bonuses into the card through
                        // SkillBonuses.Add.
                        bonus.Add(stage[j].Bonuses);
                        remap[stage[j].Id] = source.Id;
                    }
                    string target = source.Description;
                    string effect = DescribeDevelopment(source.Bonuses);
                    // The final step's text starts with the lines DescribeDevelopment produces for
                    // its own bonuses. Removing that prefix leaves only its extra target sentence,
                    // to append after the combined bonus lines.
                    if (target.StartsWith(effect) && effect.Length > 0) target = target.Substring(effect.Length).Trim();
                    // A one-step card keeps its text as is.
                    string text = i - start == 1 ? source.Description :
                        DescribeDevelopment(bonus) + (target.Length > 0 ? "\n" + target : "");
                    // The parent is taken from the first step in the batch and remapped to a card
                    // id in the second loop.
                    signatures.Add(new SkillDefinition(source.Id, source.Name, text, cost, source.Branch,
                        source.Tier, source.Lane, source.Icon, stage[start].Parent,
                        source.Excludes, bonus, source.Reward, source.MinimumCoins, source.IsKeystone,
                        null, source.Requires, source.SourceId));
                    _signatureSources[source.Id] = stage.Skip(start).Take(i - start).Select(s => s.Id).ToArray();
                }
            }
            // Counts tiered cards per route, so cards are renumbered 1, 2 and so on in list order.
            var authored = new Dictionary<int, int>();
            for (int i = 0; i < signatures.Count; i++)
            {
                var skill = signatures[i];
                int route = skill.Branch * 3 + skill.Lane + 1;
                // A lane's merged cards get consecutive tiers; for example, the two cards of a
                // rank-7 split become the 7th and 8th cards. Roots keep tier 0.
                int tier = skill.Tier == 0 ? 0 : authored.TryGetValue(route, out int previous) ? previous + 1 : 1;
                if (tier > 0) authored[route] = tier;
                // Parent and exclusion ids name steps, so they are translated to the cards that
                // hold those steps.
                SkillId? parent = skill.Parent.HasValue ? remap[skill.Parent.Value] : (SkillId?)null;
                SkillId? excludes = skill.Excludes.HasValue ? remap[skill.Excludes.Value] : (SkillId?)null;
                var bonus = skill.Bonuses;
                string name = skill.Name, text = skill.Description; var reward = skill.Reward; int price = skill.MinimumCoins;
                // Hand-written names and texts for individual cards, replacing what the steps
                // carried.
                switch (skill.Id)
                {
                    case SkillId.Haggle: name = "Work gloves"; text = "Tool speed increases by 10% with every tool."; break;
                    case SkillId.HaggleOneUp: name = "Lower hopper 01"; text = "Unlock the deposit station on floor 01. Use it once you uncover the area."; break;
                    case SkillId.HaggleTwoUp: name = "Hopper access"; text = "Deposit from farther away and unload faster at every station."; text = DescribeDevelopment(bonus); break;
                    case SkillId.HandTraining: text = "Hands collect 2 coins per grab instead of 1."; break;
                    case SkillId.PickingRhythm: name = "Nimble fingers"; text = DescribeDevelopment(bonus); break;
                    case SkillId.OngoingPickingRhythm:
                        name = "Flow state"; text = "Keep collecting to build tool speed: +10% per successful use, up to +200%. Collect again within 1.5 seconds after your tool is ready to keep the streak. Switching tools or opening a menu ends it."; break;
                    case SkillId.Automatic:
                        name = "In the zone"; text = "Your streak also increases coins collected and pickup width. At 20 stacks: collect 100% more coins across a 20% wider area."; break;
                    case SkillId.Shovel:
                        // The interpolated constants print as "4", "1.2" and "2.8" through the
                        // given formats.
                        text = $"Equip with [2]. Scoop up to {4} coins every {1.2f:0.#} seconds, within {2.8f:0.#} m. Develop heavy strikes, Jackhammer or wider scoops.";
                        break;
                    case SkillId.Magnet:
                        text = $"Equip with [3]. Pull up to {3} surface coins every {0.7f:0.#} seconds, within {5.5f:0.#} m. Develop lightning, chain power or Magnetic Pulse.";
                        break;
                    case SkillId.PowerScoop: name = "Power scoop"; text = "Hold right mouse for 0.65 seconds, then release a powerful shovel scoop. Collect 200% more coins across a 50% wider area. Cooldown: 6 seconds."; break;
                    case SkillId.MagneticPulse: name = "Magnetic Pulse"; text = "Press right mouse to collect a burst where you aim. Collect 100% more coins across twice the normal radius. Cooldown: 6 seconds."; break;
                    case SkillId.PowerfulPulse: name = "Powerful pulse"; text = "Magnetic Pulse collects up to 3 normal pickups instead of 2. Its radius increases from twice to 2.5 times your normal pickup radius."; break;
                    case SkillId.RapidMagnetism: name = "Rapid recharge"; text = "Magnetic Pulse cooldown decreases from 6 seconds to 4 seconds."; break;
                    case SkillId.Haggler: name = "Heavy strike"; text = "12% chance per collection to smash nearby gold for 200% more coins (at least 12). Guaranteed by the 8th collection when ready. Cooldown: 0.8 seconds. Works with every tool."; break;
                    case SkillId.HighVoltage: name = "Static discharge"; text = "18% chance per collection to jump through 3 coin patches. Each collects your tool's usual amount, at least 4 coins. Guaranteed by the 6th collection when ready. Cooldown: 0.6 seconds. Works with every tool."; break;
                    case SkillId.ChainReach4: text = "Lightning reaches 8 patches instead of 5. Guaranteed by collection 3 when ready. Cooldown decreases from 0.6 to 0.45 seconds. Works with every tool."; break;
                    case SkillId.NoBagLimits: name = "Helping hand"; text = "While collecting, a ghost glove grabs a random nearby coin patch every 0.6 seconds. It can trigger your learned Heavy Strike and Static Discharge passives. Stronger pickups improve its grabs; speed helps at a reduced rate. Hands also gain a wider grab."; break;
                    case SkillId.BagLimits2: name = "Extra pair"; text = "Two ghost gloves can now appear over nearby coin patches and grab together."; break;
                    case SkillId.BagLimits3: name = "Busy hands"; text = "Your ghost gloves search nearby coin patches when their usual spot is empty. Base hand pickup radius increases from 0.5 m to 0.8 m. Purchased width bonuses apply to this larger base. Keep collecting with bare hands to keep the gloves working."; break;
                    // Cancels the +ln 2 hand speed that ExpandMilestones gave BagLimits4's final
                    // step. That step keeps the BagLimits4 id and ends its batch, so it is part of
                    // this card.
                    case SkillId.BagLimits4: bonus.HandSpeedGrowth -= Mathf.Log(2.0f); name = "All hands on deck"; text = "At a full 20-stack streak, six ghost gloves collect beside your bare hands instead of two. Lose the streak and the extra four disappear. Switching tools dismisses all helpers."; break;
                    case SkillId.Jackhammer: name = "Jackhammer"; text = "Hold right mouse for 0.65 seconds to leap up to 25 m toward your crosshair and slam on landing. Leap range is independent of shovel reach. Aim down to leap to lower floors. Falls beyond 3 m increase harvest with diminishing returns: about 3x for a full floor 00-to-05 descent, with no fixed fall-distance cutoff. Long drops also enlarge and deepen the impact. Harvest budget: 20 times your scoop or learned Heavy Strike strength, whichever is higher. Excavates 0.8 m deep; Heavy Strike radius also enlarges the slam, up to 12 m. Cooldown: 14 seconds. Works independently; replaces Power scoop if learned."; break;
                    case SkillId.HeavyPiston: name = "Heavy piston"; text = "Jackhammer power doubles from 20 to 40 times your scoop or learned Heavy Strike strength. Excavates 1.5 m deep. Cooldown decreases from 14 to 11 seconds."; break;
                    case SkillId.HammerSweep: name = "Hammer sweep"; text = "Jackhammer radius increases by 50%, covering more of the pile with each impact."; break;
                    case SkillId.PocketBank:
                        name = "Pocket Bank";
                        text = "Press [4] to equip. Hold left mouse to preview placement on a solid surface; release when green to place. Collects visible gold within 12 m, at 30 coins/sec plus 3 per 1,000 bag capacity (maximum 150/sec). Tool width penalties do not affect its range. Hold [F] nearby to pack it up.";
                        // Pocket Bank grants the Cyclone item and needs 4000 coins.
                        reward = ItemId.Cyclone; price = 4000;
                        break;
                    case SkillId.LocalBranch: name = "Local branch"; text = "Pocket Bank range grows from 12 to 16 m. Hold E within 3 m to unload your bag at half the speed of a normal deposit. Does not trigger station bonuses."; break;
                    case SkillId.SpecialDelivery: name = "Special delivery"; text = "Ghost gloves send their coins straight to your deployed Pocket Bank when it is within the bank's collection range and visible. Requires Helping hand to use this effect."; break;
                    case SkillId.GoldRush: name = "Gold Rush"; text = "Empty a bag containing at least 10% of capacity at a station: uncovered, unlocked stations vacuum nearby gold for 20 seconds. Learned chutes drain and flush twice as fast. Can start once every 40 seconds. Collected gold is banked directly."; break;
                }
                int sourceId = (int)skill.SourceId;
                // Only the final card of ranks 1511, 1513, 1515 and 1517 (card id equal to source)
                // gains 8 points of lightning chance.
                if (skill.Id == skill.SourceId && sourceId is >= 1511 and <= 1517 && sourceId % 2 == 1)
                {
                    bonus.ChainChance += .08f;
                    text += "\nLightning trigger chance +8 percentage points at starting tool speed.";
                }
                // The "(for example, …)" aside is stripped again by RefineFeedbackCard a few steps
                // later.
                if (skill.Id == skill.SourceId && sourceId is >= 1421 and <= 1427 && sourceId % 2 == 1)
                {
                    bonus.HeavyChance += .03f;
                    text += "\nHeavy-strike trigger chance increases by 3% (for example, 12% becomes 15%).";
                }
                // A renamed card gets its bonus lines appended. PickingRhythm is skipped because
                // its text already is those lines.
                if (name != skill.Name && skill.Id != SkillId.PickingRhythm) text += "\n" + DescribeDevelopment(bonus);
                // Merged intermediate cards of sources 1011 to 1018 and 1411 to 1418 share a
                // generic name, which PreparatoryName may still replace by id.
                if (skill.Id != skill.SourceId && sourceId is >= 1011 and <= 1018) name = "Steady grip";
                if (skill.Id != skill.SourceId && sourceId is >= 1411 and <= 1418) name = "Heavy blade";
                // Requirements name steps and are translated to card ids. The added requirements
                // name cards directly.
                var requires = skill.Requires.Select(id => remap[id]).ToList();
                if (skill.Id == SkillId.HighPower) requires.Add(SkillId.HighVoltage);
                if (skill.Id == SkillId.SuperPower) requires.Add(SkillId.Haggler);
                if (skill.Id == SkillId.BagLimits4) requires.Add(SkillId.PickingRhythm);
                RefineFeedbackCard(skill.Id, skill.SourceId, bonus, ref name, ref text);
                name = PreparatoryName(skill.Id, name);
                // Cost is the summed cost of the batch.
                signatures[i] = new SkillDefinition(skill.Id, name, text.Trim(), skill.Cost, skill.Branch, tier,
                    skill.Lane, skill.Icon, parent, excludes, bonus, reward,
                    price, skill.IsKeystone, null, requires.ToArray(), skill.SourceId);
            }
            // The order matters. Specialties must exist before EqualizeLaneLengths measures lanes.
            // ReorderOpeningHands must follow that renumbering, or its tiers would be overwritten.
            // CurateBranches reads the final tiers for its tier-4 rules.
            AddLateSpecialties(signatures);
            EqualizeLaneLengths(signatures);
            ReorderOpeningHands(signatures);
            CurateBranches(signatures);
            return signatures.ToArray();
        }

        /// <summary>
        /// Names for specific merged cards by id. Ids ending in 15 and 19 are the last intermediate
        /// steps of ranks 7 and 8 (MilestoneEnd(6) + 3 and MilestoneEnd(7) + 3). Ids not listed
        /// keep the fallback.
        /// </summary>
        static string PreparatoryName(SkillId id, string fallback) => (int)id switch
        {
            10015 => "Quick wrists",
            10019 => "Perfect rhythm",
            10115 => "Practiced grip",
            10119 => "Golden touch",
            10215 => "Palm brace",
            10219 => "Knuckle lock",
            11015 => "Deep reserves",
            11019 => "Reinforced lining",
            11115 => "Neat stacks",
            11119 => "Packed for delivery",
            11215 => "Room to spare",
            11219 => "Ready to unload",
            12015 => "Open floodgates",
            12019 => "Rapid transfer",
            12115 => "Extended intake",
            12119 => "Smooth handoff",
            12215 => "Bulk delivery",
            12219 => "Streamlined cargo",
            13015 => "Fast reflexes",
            13019 => "Light touch",
            13115 => "Sweeping reach",
            13119 => "Open span",
            13215 => "Short cycle",
            13219 => "Primed pump",
            14015 => "Weight behind it",
            14019 => "Crushing force",
            14115 => "Loaded scoop",
            14119 => "Bountiful haul",
            14215 => "Wide arc",
            14219 => "Full sweep",
            15015 => "Spreading current",
            15019 => "Surge capacity",
            15115 => "Charged harvest",
            15119 => "Concentrated charge",
            15215 => "Field expansion",
            15219 => "Far attraction",
            16015 => "Free flow",
            16019 => "Widened pipes",
            16115 => "Timed release",
            16119 => "Full discharge",
            16215 => "Power transmission",
            16219 => "Accelerated flushing",
            _ => fallback
        };

        /// <summary>
        /// Maps saved skill ids to current card ids. With originalMilestones set, owning a rank id
        /// adds every step whose SourceId is that rank; for example, owning 1005 adds 10007 and
        /// 10008. The result lists each card whose merged steps include any owned id, once, and ids
        /// matching no step are dropped.
        /// </summary>
        public static SkillId[] MigrateSignatureAllocation(SkillId[] ids, bool originalMilestones)
        {
            // A null list passes through as null.
            if (ids == null) return null;
            var owned = new HashSet<SkillId>(ids);
            if (originalMilestones)
                owned = new HashSet<SkillId>(_legacyDevelopment.Where(s => owned.Contains(s.Id) || owned.Contains(s.SourceId)).Select(s => s.Id));
            // The output follows the dictionary's enumeration, not the order of the input.
            return _signatureSources.Where(pair => pair.Value.Any(owned.Contains)).Select(pair => pair.Key).ToArray();
        }

        /// <summary>
        /// Every rank costs one point; point weighting happens later, in ExpandMilestones and
        /// CurateBranches.
        /// </summary>
        public static int RankCost(int rank) => 1;

        /// <summary>
        /// Number of steps a rank is split into: 1, 1, 2, 2, 3, 3, 4, 4 for ranks 1 to 8.
        /// </summary>
        public static int MilestoneSteps(int rank) =>
            rank <= 2 ? 1 : rank <= 4 ? 2 : rank <= 6 ? 3 : 4;

        /// <summary>
        /// Total steps of ranks 1 through rank: 0, 1, 2, 4, 6, 9, 12, 16 and 20 for ranks 0 to 8.
        /// It serves as the tier offset where a rank's steps start.
        /// </summary>
        public static int MilestoneEnd(int rank)
        {
            int total = 0;
            for (int step = 1; step <= rank; step++) total += MilestoneSteps(step);
            return total;
        }

        /// <summary>
        /// Sum of all card costs in All, recomputed on every read.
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
        /// For example, branch 4 gives 1400.
        /// </summary>
        public static SkillId RootId(int branch) => (SkillId)(1000 + branch * 100);
        /// <summary>
        /// For example, (1, 2, 8) gives 1128. Track and rank must be single digits for
        /// FirstDevelopmentId to read the id back.
        /// </summary>
        public static SkillId NodeId(int branch, int track, int rank) => (SkillId)(1000 + branch * 100 + track * 10 + rank);

        public const int MaxTooltipWords = 35;

        public const int MaxTooltipCharacters = 220;
        /// <summary>
        /// Points a run can earn; also the last index of PointCoinThresholds.
        /// </summary>
        public const int RunPointBudget = 125;
        /// <summary>
        /// Equal to the final entry of PointCoinThresholds.
        /// </summary>
        public const int FinalPointCoins = 900000;
        /// <summary>
        /// Returned by CoinsForNextPoint once the point budget is reached.
        /// </summary>
        public const int MaximumPointCost = 25704;
        /// <summary>
        /// Collected-coin totals that unlock the shovel and the magnet. They are shown in the root
        /// texts and used as those roots' minimum coins.
        /// </summary>
        public const int ShovelUnlockCoins = 1500;
        public const int MagnetUnlockCoins = 3000;

        /// <summary>
        /// Indexed by branch, 0 to 6.
        /// </summary>
        public static readonly string[] BranchNames = { "MOMENTUM", "BAGS", "DEPOSITS", "SALVAGE", "EXCAVATION", "ATTRACTION", "CHUTES" };
        public static readonly string[] BranchDescriptions = { "Build momentum with every tool.", "Build a walking vault.", "Unload in a heartbeat.", "Support gloves, coverage and automatic bag unloading.", "Teach every tool to shatter coin piles.", "Teach every tool to unleash chain lightning.", "Automatic banking." };
        /// <summary>
        /// Cumulative collected coins for each point count: entry n is the total needed for n
        /// points. There are 126 entries for 0 to RunPointBudget, and the last is 900000. The table
        /// is declared before All, and static initializers run in text order, so it is ready during
        /// Build.
        /// </summary>
        static readonly int[] PointCoinThresholds = {
            0,25,60,110,180,270,390,550,750,980,1220,1490,1780,1980,2200,2432,2675,2918,3187,3456,
            3725,4024,4329,4697,5070,5443,5827,6211,6633,7055,7477,8001,8533,9065,9606,10147,10688,11253,11818,12383,
            12970,13976,14982,16200,17418,18636,19910,21198,22486,23774,25309,26862,28415,29968,31544,33120,34696,36296,37896,39496,
            41121,42746,44377,46008,47644,49280,50916,52556,54196,55836,57480,59124,60768,62665,64562,66459,68356,70253,72150,74327,
            76504,77778,80644,84751,89953,96158,103299,111327,120201,129888,140360,151592,163562,176252,189644,203724,218476,233889,249950,266647,
            283972,301914,320464,339614,359356,379682,400586,422060,444098,466695,489843,513538,537774,562546,587849,613679,640031,666900,694282,722173,
            750570,779468,808863,838753,869133,900000
        };
        /// <summary>
        /// The point count is clamped to 0 to 125; for example, CoinThreshold(3) is 110, and
        /// CoinThreshold(200) is 900000.
        /// </summary>
        public static int CoinThreshold(int points) =>
            PointCoinThresholds[Mathf.Clamp(points, 0, RunPointBudget)];

        /// <summary>
        /// Coins between the current point total and the next one: earned 2 gives 110 - 60 = 50.
        /// Negative counts are treated as 0, and at or above the budget the fixed MaximumPointCost
        /// is returned.
        /// </summary>
        public static int CoinsForNextPoint(int earned) =>
            earned < RunPointBudget
                ? CoinThreshold(System.Math.Max(0, earned) + 1) - CoinThreshold(System.Math.Max(0, earned))
                : MaximumPointCost;

        /// <summary>
        /// Finds how many points a coin total has earned, plus the progress toward the next point.
        /// For example, 100 coins passes 25 and 60 but not 110, giving 2 points, remainder 40 and
        /// required 50.
        /// </summary>
        public static int PointsAt(int collected, out int remainder, out int required)
        {
            // Clamps to the game's total coin goal, so negative totals count as 0.
            collected = Mathf.Clamp(collected, 0, GameProgressManager.TotalCoinGoal);
            // Linear scan over the cumulative table, stopping at the first threshold not reached
            // or at the budget.
            int points = 0;
            while (points < RunPointBudget && collected >= CoinThreshold(points + 1)) points++;
            // At the budget there is no next point, so the remainder is 0.
            remainder = points >= RunPointBudget ? 0 : collected - CoinThreshold(points);
            required = CoinsForNextPoint(points);
            return points;
        }

        /// <summary>
        /// Membership test against a fixed list of card ids; any other id gives false.
        /// </summary>
        public static bool IsMechanic(SkillId id) =>
            id is SkillId.Haggle or SkillId.Shovel or SkillId.Magnet or SkillId.WallChutes or
            SkillId.PickingRhythm or SkillId.NoBagLimits or SkillId.BagLimits2 or SkillId.BagLimits3 or
            SkillId.PowerScoop or SkillId.Jackhammer or SkillId.HeavyPiston or SkillId.HammerSweep or
            SkillId.MagneticPulse or SkillId.PowerfulPulse or SkillId.RapidMagnetism or
            SkillId.PocketBank or SkillId.LocalBranch or SkillId.SpecialDelivery or
            SkillId.GoldRush or SkillId.OngoingPickingRhythm or SkillId.Haggler or SkillId.BroadShovel or
            SkillId.HighVoltage or SkillId.ArcingCurrent or SkillId.FasterCooldowns or
            SkillId.TwoHandedSurge or SkillId.SteadierHands or SkillId.HaggleOneUp or
            SkillId.StarterStation or SkillId.BagPump or SkillId.AutomaticFlush or SkillId.ChuteOverdrive;

        /// <summary>
        /// Built once during type initialization. ById is declared after this field so it indexes
        /// the finished array. Any exception in Build reaches callers as a
        /// TypeInitializationException on first use of the class.
        /// </summary>
        public static readonly SkillDefinition[] All = Build();
        /// <summary>
        /// ToDictionary throws on duplicate keys, so every card id in All must be unique.
        /// </summary>
        static readonly Dictionary<SkillId, SkillDefinition> ById = Index();
        /// <summary>
        /// Returns null for an unknown id.
        /// </summary>
        public static SkillDefinition Get(SkillId id) => ById.TryGetValue(id, out var skill) ? skill : null;
        static Dictionary<SkillId, SkillDefinition> Index() =>
            All.ToDictionary(s => s.Id);

        /// <summary>
        /// Writes the rank tree for branches 0 to 5: a root, then three tracks of eight ranks, with
        /// bonuses and text chosen by lane. Each node passes through RefineToolRoute, RefineSalvage
        /// and RefineGlobalTool in that order. The chute branch is then added, and the list goes
        /// through ExpandMilestones and AuthorSignatureTree.
        /// </summary>
        static SkillDefinition[] Build()
        {
            var skills = new List<SkillDefinition>();
            // Icons by branch; branches 0 and 3 both use Hands.
            var roots = new ItemId[] { ItemId.Hands, ItemId.Backpack, ItemId.QuickDump,
                ItemId.Hands, ItemId.Shovel, ItemId.Magnet };
            var rootNames = new[] { "Two at a time", "Your first bag", "Quick deposit",
                "Work gloves", "Unlock shovel", "Unlock magnet" };
            var rootText = new[]
            {
                "All tools: your coin limit per pickup increases by 100%. Hold collect to build momentum: each stack adds 5% pickup speed, up to 20 stacks. Releasing, missing or switching tools resets the streak. Keep rolling later lets you recover from misses and short pauses.\n\nWhen using hands, full momentum also increases heavy-strike and lightning coin limits by 150% and reduces their recovery time by 35%. Learn those effects in Excavation and Attraction. All purchased upgrades in the three tool branches work with every tool.",
                "Bag capacity x2.",
                "Deposit speed x2.",
                "Walking collects up to 4 coins every 0.75 seconds within 0.9 m of your feet.\nCoins go into your bag; stops when full.",
                $"Available at {ShovelUnlockCoins:N0} collected coins. Base shovel: up to {4} coins per scoop, one scoop every {1.2f:0.##} seconds, {2.8f:0.#} m reach. Your learned bonuses also apply. Equip with 2.\n\nHold right mouse for 0.65 seconds, then release: the charged scoop's coin limit increases by 200% and its width by 50% compared with a normal scoop. Cooldown: 6 seconds. Normal scooping pauses while charging and for one pickup interval after release. Excavation upgrades work with every tool.",
                $"Available at {MagnetUnlockCoins:N0} collected coins. Base magnet: up to 4 surface coins per pull, one pull every 0.45 seconds, 5.5 m reach. Your learned bonuses also apply. Equip with 3; no shovel required.\n\nRight mouse releases a pulse: the coin limit and pickup radius each increase by 100% compared with a normal pull. Cooldown: 6 seconds. Aim at a visible surface within reach. Attraction upgrades work with every tool."
            };
            var bonuses = new[]
            {
                new SkillBonuses { HandCoinGrowth = Mathf.Log(2f) },
                new SkillBonuses { CarryGrowth = Mathf.Log(2f) },
                new SkillBonuses { DepositGrowth = Mathf.Log(2f) },
                new SkillBonuses { HandlingGrowth = Mathf.Log(1.10f) },
                new SkillBonuses(),
                new SkillBonuses()
            };
            // Base names per branch and track; each node is named "base rank" unless a later step
            // renames it.
            var names = new[,]
            {
                { "Quick fingers", "Handful", "Gathering reach" },
                { "Deeper bag", "Tight packing", "Hauling stride" },
                { "Fast unloading", "Hopper network", "Efficient delivery" },
                { "Fleet feet", "Spring step", "Return journey" },
                { "Scoop rhythm", "Heaped blade", "Broad shovel" },
                { "Magnetic pulse", "Stronger pull", "Wider field" }
            };
            for (int branch = 0; branch < 6; branch++)
            {
                // Root card: cost 1, tier 0, lane 0, with that branch's bonus. Branches 4 and 5
                // grant the shovel or magnet and need ShovelUnlockCoins or MagnetUnlockCoins
                // collected; other roots need no coins.
                skills.Add(new SkillDefinition(RootId(branch), rootNames[branch], rootText[branch], 1,
                    branch, 0, 0, roots[branch], null, null, bonuses[branch], branch == 4 ? ItemId.Shovel : branch == 5 ? ItemId.Magnet : (ItemId?)null, branch == 4 ? ShovelUnlockCoins : branch == 5 ? MagnetUnlockCoins : 0));
                for (int track = 0; track < 3; track++)
                {
                    for (int rank = 1; rank <= 8; rank++)
                    {
                        float multiplier = 1f;
                        SkillBonuses bonus = new SkillBonuses();
                        string text;
                        // c = branch·3 + track selects one of 18 lane formulas. Cases 0 to 16 are
                        // explicit, and the default handles 17 (branch 5, track 2).
                        int c = branch * 3 + track;
                        switch (c)
                        {
                            case 0:
                                bonus.HandSpeedGrowth = Mathf.Log(1.25f);
                                text = "Time between hand pickups -20%.";
                                // Rank 1 of the first lane swaps hand-only speed for all-tool
                                // handling speed.
                                if (rank == 1)
                                {
                                    bonus.HandSpeedGrowth = 0f;
                                    bonus.HandlingGrowth = Mathf.Log(1.25f);
                                    text = "Time between hand pickups, shovel scoops and magnet pulls -20%.";
                                }
                                // Ranks 1 and 3 add 15% of base hand reach.
                                if (rank == 1 || rank == 3) { bonus.HandReach = .15f; text += "\nHand reach +15% of base."; }
                                break;
                            case 1: bonus.HandCoinGrowth = Mathf.Log(2f); text = "Coins per hand pickup x2."; break;
                            case 2: bonus.HandRadiusGrowth = Mathf.Log(1.25f); bonus.Reach = .08f; bonus.HandReach=.20f; text = "Hand pickup radius x1.25.\nAll tool reach +8% of base.\nHand reach gains another +20% of base."; break;
                            // Ranks 3, 5 and 7 give x2.5 capacity, and the others x1.65.
                            case 3: multiplier = rank is 3 or 5 or 7 ? 2.5f : 1.65f;
                                bonus.CarryGrowth = Mathf.Log(multiplier);
                                text = multiplier == 2.5f ? "Bag capacity x2.5." : "Bag capacity x1.65."; break;
                            case 4: bonus.CarryGrowth = Mathf.Log(1.30f); bonus.DepositGrowth = Mathf.Log(1.16f); text = "Bag capacity x1.3.\nDeposit speed x1.16."; break;
                            case 5: bonus.CarryGrowth = Mathf.Log(1.15f); bonus.Movement=.06f; text = "Bag capacity x1.15.\nMovement speed +6% of base."; break;
                            case 6:
                                // Deposit factors by rank: 1.8 for ranks 1 and 2, then 2, 2.3,
                                // 2.6, 3, and 3.5 for ranks 7 and 8.
                                multiplier = rank <= 2 ? 1.8f : rank == 3 ? 2f : rank == 4 ? 2.3f : rank == 5 ? 2.6f : rank == 6 ? 3f : 3.5f;
                                bonus.DepositGrowth = Mathf.Log(multiplier);
                                // For example, 3.5 gives (3.5 - 1) × 100 = 250%.
                                text = "Deposit speed increases by " + Mathf.RoundToInt((multiplier - 1) * 100f) + "%.";
                                break;
                            case 7: bonus.Intake = .5f; bonus.DepositGrowth = Mathf.Log(1.15f);
                                // Ranks 2 to 6 add stations and carry Relay. ExpandMilestones
                                // keeps Relay on the final step only.
                                if (rank is >= 2 and <= 6) bonus.Relay = 1f;
                                // Rank 1 activates the elevator, ranks 2 to 6 add stations on
                                // floors 01 to 05, and rank 7 enables automatic deposits.
                                text = "Deposit intake range +0.5 m.\nDeposit speed x1.15." +
                                    (rank == 1 ? "\nActivate the elevator. Stops require a clear shaft and landing." :
                                     rank <= 6 ? "\nAdd a deposit station on floor " + (rank - 1).ToString("00") + ". Usable when uncovered." :
                                     rank == 7 ? "\nAutomatically deposit within range of uncovered, unlocked stations." : "");
                                break;
                            case 8: bonus.DepositGrowth = Mathf.Log(1.15f); bonus.CarryGrowth = Mathf.Log(1.10f); text = "Deposit speed x1.15.\nBag capacity x1.1."; break;
                            case 9: bonus.Movement = .1f; text = "Movement speed +10% of base."; break;
                            case 10: bonus.Jump = .08f; bonus.Reach = .08f; text = "Jump height +8% of base.\nAll tool reach +8% of base."; break;
                            case 11:
                                bonus.EmptyMovement = .12f; bonus.DepositGrowth = Mathf.Log(1.12f);
                                text = "Movement speed +12% of base while the bag is less than half full.\nDeposit speed x1.12.";
                                break;
                            case 12: bonus.ShovelSpeedGrowth = Mathf.Log(1.25f); text = "Time between shovel scoops -20%."; break;
                            case 13: bonus.ShovelCoinGrowth = Mathf.Log(1.8f); text = "Coins per shovel scoop x1.8."; break;
                            case 14: bonus.ShovelRadius = .3f; bonus.Reach=.10f; text = "Shovel pickup radius +30% of base.\nAll tool reach +10% of base."; break;
                            case 15: bonus.MagnetSpeedGrowth = Mathf.Log(1.25f); text = "Time between magnet pulls -20%."; break;
                            case 16: bonus.MagnetCoinGrowth = Mathf.Log(1.8f); text = "Coins per magnet pull x1.8."; break;
                            default: bonus.PoweredRadius = .3f; bonus.Reach=.10f; text = "Magnet pickup radius +30% of base.\nAll tool reach +10% of base."; break;
                        }
                        string tierName = names[branch, track] + " " + rank;
                        // Rank 1 of the first hand lane gets its own name.
                        if (branch == 0 && track == 0 && rank == 1) tierName = "Handling basics";
                        // Elevator lane names follow the same rank split as its texts.
                        if (branch == 2 && track == 1)
                            tierName = rank == 1 ? "Activate elevator" : rank <= 6 ? "Lower hopper " + (rank - 1).ToString("00") :
                                rank == 7 ? "Vault valet" : "Hopper mastery";
                        // RefineSalvage later replaces the text of these two ranks.
                        if (branch == 2 && track == 0 && (rank == 3 || rank == 6))
                        {
                            tierName = rank == 3 ? "Station upgrade I" : "Station upgrade II";
                            text += rank == 3
                                ? "\nUpgrade all stations to tier 2: station bonus becomes x1.75 deposit speed and +1.5 m intake range."
                                : "\nUpgrade all stations to tier 3: station bonus becomes x3 deposit speed and +3 m intake range. Replaces the tier 2 bonus.";
                        }
                        bool keystone = false;
                        SkillId? excludes = null;
                        // Rank 8 is a keystone only for the cases listed. Two exclusion pairs are
                        // set: 1108 with 1128, and 1518 with 1528.
                        if (rank == 8)
                        {
                            keystone = true;
                            switch (c)
                            {
                                case 1: tierName = "Midas touch"; text = "Coins per hand pickup x6.\nHand reach -35%."; break;
                                case 3: tierName = "Walking vault"; text = "Bag capacity x4.95.\nMovement speed -20%."; excludes = NodeId(1, 2, 8); break;
                                case 5: tierName = "Courier"; text = "Bag capacity -13.75%.\nMovement speed +6% of base.\nMovement speed x1.5 while the bag is less than half full."; excludes = NodeId(1, 0, 8); break;
                                case 6: tierName = "Gold rush"; text += "\nEmpty the bag by depositing at least 10% of its capacity to gain pickup speed x1.8 and movement speed +30% of base for 20 seconds."; break;
                                case 10: tierName = "Air step"; text += "\nGain one extra jump in mid-air. Resets on landing."; break;
                                case 13: tierName = "Excavator"; text = "Coins per shovel scoop x5.4.\nTime between shovel scoops x2."; break;
                                case 16: tierName = "Gold lance"; text = "Coins per magnet pull x5.4.\nMagnet reach x1.7.\nMagnet pickup radius -55%."; excludes = NodeId(5, 2, 8); break;
                                case 17: tierName = "Maelstrom"; text = "Add 30% of base magnet radius, then multiply magnet radius by 1.8.\nAll tool reach +10% of base, then magnet reach -35%.\nTime between magnet pulls -20%."; excludes = NodeId(5, 1, 8); break;
                                default: keystone = false; break;
                            }
                        }
                        // Rank 1 hangs off the branch root, and later ranks off the previous rank;
                        // RefineToolRoute may change this.
                        SkillId? parent = rank == 1 ? RootId(branch) : NodeId(branch, track, rank - 1);
                        SkillId[] requires = null;
                        // Order matters: each pass can overwrite what the previous one set.
                        RefineToolRoute(branch, track, rank, ref tierName, ref text, ref bonus, ref keystone, ref parent, ref requires);
                        RefineSalvage(branch, track, rank, ref tierName, ref text, ref bonus, ref keystone, ref excludes);
                        RefineGlobalTool(branch, track, rank, ref tierName, ref text, ref bonus);
                        // Node fields: cost 1, tier equal to rank, lane track - 1 and the branch
                        // root's icon, with no reward and no minimum coins.
                        skills.Add(new SkillDefinition(NodeId(branch, track, rank), tierName,
                            text, RankCost(rank), branch, rank, track - 1, roots[branch],
                            parent, excludes, bonus, null, 0, keystone,
                            null, requires));
                    }
                }
            }
            // Chutes are appended after the loop, so they skip the three refine passes but still
            // go through ExpandMilestones.
            AddChutes(skills);
            return AuthorSignatureTree(ExpandMilestones(skills));
        }
        /// <summary>
        /// First per-node pass from Build, for branches 0, 4 and 5; the early return skips 1 to 3.
        /// Even ranks of track 0 become the lane's active-ability line with an empty bonus. Rank 6
        /// of track 2 becomes a side card, and rank 7 is reattached past it.
        /// </summary>
        static void RefineToolRoute(int branch, int track, int rank, ref string name, ref string text, ref SkillBonuses bonus, ref bool keystone, ref SkillId? parent, ref SkillId[] requires)
        {
            if (branch != 0 && branch < 4) return;
            if (track == 0 && rank % 2 == 0)
            {
                // Only rank 8 of this line is a keystone.
                bonus = default; keystone = rank == 8;
                if (branch == 0) switch (rank)
                {
                    case 2: name = "Picking rhythm"; text = "Streak speed bonus doubles to +10% per stack. Maximum 20 stacks: +200% pickup speed.\nMissing, releasing collect or switching tools resets the streak. Each next pickup must arrive within 0.1 seconds of its normal cooldown ending."; break;
                    case 4: name = "Moving rhythm"; text = "Movement speed +20% of base while a hand pickup streak is active."; break;
                    case 6: name = "Keep rolling"; text = "Keep your streak through missed pickups and short pauses."; break;
                    default: name = "Flow state"; text = "Each hand streak stack adds +2.5% coins per pickup and +1% pickup radius.\nAt 20 stacks: coins per hand pickup x1.5 and hand pickup radius x1.2. These bonuses end when the streak expires."; break;
                }
                else if (branch == 4) switch (rank)
                {
                    case 2: name = "Heaped power scoop"; text = "Power scoop collects x4 your normal scoop.\nHold right mouse for 0.65 seconds, then release. Width x1.5; 6-second cooldown.\nNormal scooping pauses during charging and for one scoop interval after release."; break;
                    case 4: name = "Quick windup"; text = "Power scoop charge time: 0.4 seconds."; break;
                    case 6: name = "Loaded blade"; text = "Power scoop collects x6 your normal scoop."; break;
                    default: name = "Fault line"; text = "Power scoop width x3.\nPower scoop cooldown: 4 seconds.\nPower scoop recovery: 1.5 normal scoop intervals."; break;
                }
                else switch (rank)
                {
                    case 2: name = "Strong pulse"; text = "Magnet pulse collects x4 your normal pull from the exposed surface.\nRight mouse; pickup radius x2; 6-second cooldown. Requires a visible target within magnet reach."; break;
                    case 4: name = "Quick pulse"; text = "Magnet pulse cooldown: 4 seconds."; break;
                    case 6: name = "Broad pulse"; text = "Magnet pulse radius: x3 your normal pickup radius."; break;
                    default: name = "Magnetic anchor"; text = "After a magnet pulse, the target collects again once per second for 3 seconds.\nEach extra pulse collects up to x2 your normal pull, using the pulse radius.\nKeep the magnet equipped, stay within reach and keep a clear path to the target. Moving out of range, switching tools or opening a menu cancels the anchor."; break;
                }
            }
            if (track != 2) return;
            // Rank 7 of track 2 hangs off rank 5, so rank 6 is not on the main chain.
            if (rank == 7) parent = NodeId(branch, track, 5);
            if (rank != 6) return;
            bonus = default;
            // Rank 6 hangs off rank 3 and also requires another branch's root plus rank 2 of the
            // same branch's track 0. For branch 0 that is 1300 and 1002, for branch 4 it is 1100
            // and 1402, and for branch 5 it is 1200 and 1502.
            parent = NodeId(branch, track, 3);
            requires = new[] { RootId(branch == 4 ? 1 : branch == 0 ? 3 : 2), NodeId(branch, 0, 2) };
            if (branch == 0) { name = "Hauling rhythm"; text = "Movement speed +25% of base while a hand pickup streak is active and the bag is at least half full."; }
            else if (branch == 4) { name = "Heavy load scoop"; text = "Power scoop coin limit x1.5 while the bag is at least half full. Collection still stops when the bag is full."; }
            else { name = "Banked charge"; text = "At a station, empty the bag by depositing at least 10% of its capacity to gain an 8-second bonus.\nMagnet pulses fired during this bonus have 50% shorter cooldowns."; }
        }

    }
}
