/*
 * Holds the game's fixed item and tool data, and limits how often leaderboard uploads may start.
 * ItemCatalog keeps one static table of item definitions. Its lookup helpers scan that table by
 * id, by floor, or by floor plus the passive flag, and turn an item into a ShopOffer.
 * CreateToolTuning builds a separate table of per-tool numbers, seeded from the catalog's initial
 * constants. LeaderboardUploadBudget keeps the start times of recent upload attempts in a sliding
 * window. It reloads them from a semicolon-separated string and writes the whole list back through
 * a callback each time an attempt is spent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Rendering;

namespace GoldDigger
{

/// <summary>
/// Static lookup tables with no per-game state; every helper below reads the same All array.
/// </summary>
public static class ItemCatalog
{
    /// <summary>
    /// Starting values for hands, shovel and magnet; CreateToolTuning reads several of them so its
    /// Hands, Shovel, Magnet and Coin Rake rows start from these numbers.
    /// </summary>
    public const float InitialHandInterval = 1f;
    public const float MinimumCorePickupInterval = 0.02f;
    public const int InitialShovelStrength = 4;
    public const int InitialMagnetStrength = 3;
    public const float InitialShovelInterval = 1.2f;
    public const float InitialMagnetInterval = 0.7f;
    public const float InitialShovelReach = 2.8f;
    public const float MaximumShovelReach = 5f;
    public const float MaximumShovelScoopRadius = 1.5f;
    public const float InitialMagnetReach = 5.5f;
    public const float InitialShovelRadius = 1.25f;
    public const float InitialMagnetRadius = 1.1f;
    /// <summary>
    /// Order here is the order ForFloor and ForBoard return; Get returns the first entry with a
    /// matching id, so a duplicate id later in the list would never be found.
    /// </summary>
    public static readonly ItemDefinition[] All = {
        new ItemDefinition(ItemId.Hands, "HANDS", "Keep collecting to build resonance: up to x4 triggered-effect coins and 65% shorter effect recovery at full momentum.", 0, 0, null, 0, 1f ,false, CollectorPattern.Scoop),
        new ItemDefinition(ItemId.Shovel, "SHOVEL", $"Hold left mouse for close directional scoops through dense gold. Learn Jackhammer for a charged right-mouse slam where you aim. Unlock for 1 point after collecting {SkillCatalog.ShovelUnlockCoins:N0} coins.",
            0, 0, null,  0, 1f, false, CollectorPattern.Scoop),
        new ItemDefinition(ItemId.Pouch,       "POUCH",       "+500 carry and 3x base deposit speed. Longer trips, quicker unloading.",                  200, 500, null, 0, 3f, false, CollectorPattern.Scoop),
        new ItemDefinition(ItemId.TinyMagnet,  "TINY MAGNET", "Click for a snappy 12-coin pull. Hold to keep snapping gold into your hand. No charging.",        450, 0, null,  0, 1f, false, CollectorPattern.ChargeMagnet),
        new ItemDefinition(ItemId.CoinRake, "COIN RAKE", "Hold LMB and walk to rake up gold. Each moving stroke sweeps up to 16 coins; standing still stops collection.", 325, 0, null, 0, 1f, false, CollectorPattern.WalkingRake),
        new ItemDefinition(ItemId.SpringBoots, "SPRING BOOTS", "Jump 65% higher. Passive; no fuel, no slot, no prerequisites.", 300, 0, null, 0, 1f, true, CollectorPattern.Scoop),
        new ItemDefinition(ItemId.MagneticBoots, "MAGNETIC BOOTS", "Walking over gold sweeps up to 6 nearby coins every half second. Stops when your bag is full.", 550, 0, null, 0, 1f, true, CollectorPattern.Scoop),
        new ItemDefinition(ItemId.Magnet,      "MAGNET",      $"Hold left mouse for surface pulls at long reach. Purchase Magnetic Pulse  to unlock a right-mouse burst. Unlock for 1 point after collecting {SkillCatalog.MagnetUnlockCoins:N0} coins; shovel optional.",
            0, 0, null, 0, 1f, false, CollectorPattern.Scoop),
        new ItemDefinition(ItemId.Backpack, "BACKPACK", "+3,250 carry. 4,000 total with the pouch, before skill bonuses.", 1400,  3250, null, 1, 1f, false, CollectorPattern.Scoop),
        new ItemDefinition(ItemId.QuickDump,   "QUICK-DUMP LINER","8x base deposit speed at every hopper. Strongest coupler applies.",    900, 0, null, 1, 8f, false, CollectorPattern.Scoop),
        new ItemDefinition(ItemId.SprintSoles, "ROCKET SOLES",       "Move 25% faster. Shorten bank trips or race along the galleries. Always active.",        1600, 0, null, 1, 1f, true, CollectorPattern.Scoop),
        new ItemDefinition(ItemId.CoinRailgun, "COIN RAILGUN", "Click or hold to punch a crisp 90-coin line through gold every 0.45 seconds. A 12m beam; walls stop it.", 2800, 0, null, 1, 1f, false, CollectorPattern.Ray),
        new ItemDefinition(ItemId.DrillVac, "DRILLVAC", "Hold to bore straight down: 100 coins per pulse while you move freely. Watch the heat gauge and release to cool. Pushing past 2 seconds of heat overheats the drill for 3 seconds.", 2400, 0, null, 1, 1f, false, CollectorPattern.DownwardDrill),
        new ItemDefinition(ItemId.Vacuum,      "PRESSURE VACUUM", "Click to start suction. Hold LMB to raise pressure, release to lower it. Track the moving green zone; strain recovers slowly. Losing control spills your bag and triggers an 8-second repair.",         6500, 0, null,  2, 1f,    false, CollectorPattern.Cone),
        new ItemDefinition(ItemId.HopperPack,  "HOPPER PACK",  "+11,000 carry. 15,000 total with earlier bags, before skill bonuses.",                 4000, 11000, null, 2, 1f, false, CollectorPattern.Scoop),
        new ItemDefinition(ItemId.PressureCoupler,"PRESSURE COUPLER","30x base deposit speed. Replaces the liner's 8x bonus.",         3000, 0, null, 2, 30f, false, CollectorPattern.Scoop),
        new ItemDefinition(ItemId.DoubleJumpJets, "POP-JET BELT",    "Press jump again in mid-air for one extra jump. Recharges on landing. Works without spring boots.",4800, 0, null, 2, 1f, true, CollectorPattern.Scoop),
        new ItemDefinition(ItemId.VacuumGrenade,  "VACUUM GRENADE",       "G throws it with any tool equipped. Stores up to 1,200 coins. Walk over to collect, or right-click to recall through a clear path.", 7200, 0, null, 2, 1f, false, CollectorPattern.Grenade),
        new ItemDefinition(ItemId.CoinShotgun, "COIN BLUNDERBUSS", "Click or hold for a chunky 280-coin spread every 0.6 seconds. A quick pump and a recoil hop keep you moving.", 5800, 0, null, 2, 1f, false, CollectorPattern.Fan),
        new ItemDefinition(ItemId.Cyclone,     "POCKET BANK", "Hold LMB to preview; release on green to place. Collects visible gold within 12 m; Local branch extends this to 16 m. Banks 30 coins/sec plus 3 per 1,000 bag capacity, up to 150/sec. Hold F nearby to relocate.",      14000, 0, null,  3, 1f,    false, CollectorPattern.PocketBank),
        new ItemDefinition(ItemId.HaulFrame,   "HAUL FRAME",   "+25,000 carry. 40,000 total with earlier bags, before skill bonuses.",                   9000, 25000, null, 3, 1f, false, CollectorPattern.Scoop),
        new ItemDefinition(ItemId.TurbineCoupler, "TURBINE COUPLER", "90x base deposit speed. Pour large hauls into any hopper.",     6500, 0, null, 3, 90f, false, CollectorPattern.Scoop),
        new ItemDefinition(ItemId.HoverRig,   "BALLOON RIG", "Hold jump while falling to float gently down. Steer across gaps; release to drop normally.",     9500, 0, null, 3, 1f, true, CollectorPattern.Scoop),
        new ItemDefinition(ItemId.TeslaFork,  "TESLA STORMFORK", "Hold to crack lightning into gold. Each strike automatically chains across up to four nearby patches, 180 coins each. No marking or charging.", 15500, 0, null, 3, 1f, false, CollectorPattern.Chain),
        new ItemDefinition(ItemId.SeismicThumper, "SEISMIC THUMPER", "Click on the ground or in midair to slam down. Bigger drops unleash wider shockwaves and far bigger harvests, up to 82,000 coins. Bag overflow banks automatically. 3-second recovery after landing.", 12500, 0, null, 3, 1f, false, CollectorPattern.GroundPulse),
        new ItemDefinition(ItemId.Vortex,     "GOLD WINCH",    "Press LMB to hook a seam, then hold to reel in gold. If the cable breaks or the seam runs dry, release and click again to recast.",26000, 0, null,  4, 1f,    false, CollectorPattern.Tether),
        new ItemDefinition(ItemId.CargoHarness, "CARGO HARNESS", "+50,000 carry. 90,000 total with earlier bags, before skill bonuses.", 18000, 50000, null, 4, 1f, false, CollectorPattern.Scoop),
        new ItemDefinition(ItemId.HydraulicCoupler, "HYDRAULIC COUPLER", "240x base deposit speed. Keeps unloading brief as hauls grow.", 12000, 0, null, 4, 240f, false, CollectorPattern.Scoop),
        new ItemDefinition(ItemId.RecallCoil, "WORMHOLE COIL",   "Right-click recalls your deployed vacuum grenade from anywhere, even through walls. No earlier utility purchases required.", 14000, 0, null, 4, 1f, true, CollectorPattern.Scoop),
        new ItemDefinition(ItemId.PrismRail,  "RICOCHET PRISM", "Click or hold to launch fast, growing orbs. Direct hits scoop up to 900 coins; wall bounces widen the blast and raise it to 1,800.",29000, 0, null,  4, 1f,    false, CollectorPattern.Prism),
        new ItemDefinition(ItemId.GravityAnchor,"GOLD TRANSMITTER","Click to open a rift in aimed gold up to 18m away and pull up to 720 coins into your bag. Hold to repeat every 0.65 seconds. A broad 3m scoop, with no charge or player teleport.",24000, 0, null, 4, 1f, false, CollectorPattern.Translocator),
        new ItemDefinition(ItemId.Singularity,   "SINGULARITY",   "3,000 coins/sec and a 5m sweep. Gather the final scattered gold.",       16000, 0, null, 5, 1f, false, CollectorPattern.Scoop),
        new ItemDefinition(ItemId.VaultPack,  "VAULT PACK",  "+90,000 carry. 180,000 total with earlier bags, before skill bonuses.",                  10000, 90000, null, 5, 1f, false, CollectorPattern.Scoop),
        new ItemDefinition(ItemId.GravityCoupler, "GRAVITY COUPLER", "600x base deposit speed. A fast final cash-in at any hopper.",    6000, 0, null, 5, 600f, false, CollectorPattern.Scoop),
        new ItemDefinition(ItemId.RoyalSatchel,  "ROYAL SATCHEL",  "A skill-tree exclusive. +40,000 carry before skill bonuses. Stacks with your other bags.", 0, 40000, null, -1, 1f, false, CollectorPattern.Scoop),
        new ItemDefinition(ItemId.RoyalCoupler,  "ROYAL COUPLER",  "A skill-tree exclusive. 1,200x base deposit speed. Strongest coupler applies.",                0, 0,     null, -1, 1200f, false, CollectorPattern.Scoop),
        new ItemDefinition(ItemId.VaultPlush,    "VAULT BUDDY",    "A golden plushy with no financial qualifications. Zero stat bonuses. Unlimited moral support.", 0, 0, null, -1, 1f, false, CollectorPattern.Scoop),
    };

    /// <summary>
    /// Linear scan with Array.Find; when no entry matches it returns default(ItemDefinition) rather
    /// than throwing.
    /// </summary>
    public static ItemDefinition Get(ItemId id)
        => Array.Find(All, item => item.Id == id);

    /// <summary>
    /// The cast keeps the underlying enum number, so this finds the right item only when ToolId and
    /// ItemId give the same name the same value.
    /// </summary>
    public static ItemDefinition Get(ToolId id) => Get((ItemId)id);

    // Buyable this floor (main shop column; tool boards live separately).
    public static ItemDefinition[] ForFloor(int floor)
        => Array.FindAll(All, i => i.Id != 0 && i.Floor == floor);

    // Utilities (carry, coupling, jump, passives) vs Tools (combat actions).
    public static ItemDefinition[] ForBoard(int floor, bool utility)
        => Array.FindAll(ForFloor(floor), i => i.IsPassive == utility);

    // Tools that suction through the charge-bar overlay instead of the shovel.
    public static bool UsesSuction(ToolId id)
        => id == ToolId.Magnet || id == ToolId.Vacuum || id == ToolId.DrillVac
        || id == ToolId.Vortex || id == ToolId.Singularity;

    /// <summary>
    /// Copies the item's id, name, description and price into a new ShopOffer for the shop UI.
    /// </summary>
    public static ShopOffer Offer(ItemId id)
    {
        ItemDefinition item = Get(id);
        return new ShopOffer(id, item.Name, item.Description, item.Price);
    }

    /// <summary>
    /// Builds a new array each call, so a caller can change its copy without affecting the values
    /// other callers get.
    /// </summary>
    public static ToolDefinition[] CreateToolTuning() => new[]
    {
        new ToolDefinition(ToolId.Hands,        "HANDS",        0.22f,  1,  InitialHandInterval,   0.52f, 2.6f),
        new ToolDefinition(ToolId.Shovel,       "SHOVEL",       InitialShovelRadius, InitialShovelStrength, InitialShovelInterval, 0.24f, InitialShovelReach),
        new ToolDefinition(ToolId.TinyMagnet,   "TINY MAGNET",  1.05f, 12,  0.24f, 0.20f, 3.8f),
        new ToolDefinition(ToolId.Magnet,       "MAGNET",       InitialMagnetRadius, InitialMagnetStrength, InitialMagnetInterval, 0.23f, InitialMagnetReach),
        new ToolDefinition(ToolId.Vacuum,       "VACUUM",       2.40f, 72,  0.16f, 0.20f, 5.8f),
        new ToolDefinition(ToolId.Cyclone,      "POCKET BANK",   7.0f,  60, 1.00f, 0.28f, 5.8f, false),
        new ToolDefinition(ToolId.Vortex,       "GOLD WINCH",    2.5f,  252, 0.14f, 0.25f, 10f),
        new ToolDefinition(ToolId.Singularity,  "SINGULARITY",   5f,    360, 0.12f, 0.22f, 8f),
        new ToolDefinition(ToolId.CoinRake,     "COIN RAKE",    InitialShovelRadius, 16, 0.28f, 0.22f, 3.2f),
        new ToolDefinition(ToolId.CoinRailgun,  "COIN RAILGUN", 0.32f, 90,  0.45f, 0.16f, 12f),
        new ToolDefinition(ToolId.DrillVac,     "DRILLVAC",     0.90f, 100, 0.16f, 0.18f, 6f),
        new ToolDefinition(ToolId.VacuumGrenade,"VACUUM GRENADE", 2.6f, 1200, 0.30f, 0.35f, 9f, false),
        new ToolDefinition(ToolId.CoinShotgun,  "COIN BLUNDERBUSS", 1.6f, 280, 0.60f, 0.20f, 7f),
        new ToolDefinition(ToolId.TeslaFork, "TESLA STORMFORK", 2.3f, 180, 0.7f, 0.16f, 14f),
        new ToolDefinition(ToolId.SeismicThumper, "SEISMIC THUMPER", 4.5f, 2000, 3f, 0.35f, 2f, false),
        new ToolDefinition(ToolId.PrismRail, "RICOCHET PRISM",   0.32f, 1800, 0.7f, 0.18f, 24f),
        new ToolDefinition(ToolId.GravityAnchor,"GOLD TRANSMITTER",3f, 720,  0.65f, 0.30f, 18f),
    };

}

// Fixed upload attempts per window. Persistence stores attempt BEGINS, not successes,
// so restarts and failed uploads cannot bypass the cap.
public sealed class LeaderboardUploadBudget
{
    /// <summary>
    /// Most attempts that may start within any one WindowSeconds span.
    /// </summary>
    public const int Limit = 10;
    /// <summary>
    /// Length of the sliding window in seconds; an attempt stops counting once it is this old or
    /// older.
    /// </summary>
    public const double WindowSeconds = 610;
    /// <summary>
    /// Time source in seconds; saved timestamps must use the same base, because they are compared
    /// against it directly.
    /// </summary>
    readonly Func<double> _clock;
    /// <summary>
    /// Receives the serialized attempt list each time an attempt is spent, so the budget survives
    /// restarts.
    /// </summary>
    readonly Action<string> _save;
    /// <summary>
    /// Start times of attempts still inside the window; the sort and the append-only adds keep the
    /// oldest at index 0, which WaitSeconds relies on.
    /// </summary>
    readonly List<double> _attempts = new List<double>();

    /// <summary>
    /// Rebuilds the window from saved text. A null string acts as empty, and parts that fail to
    /// parse are skipped. NaN, infinite and negative values are rejected, and future times are
    /// clamped to now. For example, saved "100;abc;-5;900" with now = 700 gives 100 and 700; both
    /// are under 610 seconds old, so both remain.
    /// </summary>
    public LeaderboardUploadBudget(string saved, Func<double> clock, Action<string> save)
    {
        // now is read once so the clamping and the first Trim use the same moment.
        _clock = clock; _save = save; double now = clock();
        foreach (string part in (saved ?? "").Split(';'))
            if (double.TryParse(part, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double t)
                && !double.IsNaN(t) && !double.IsInfinity(t) && t >= 0) _attempts.Add(Math.Min(t, now));
        // Sorting puts the oldest first, so the RemoveRange below drops the oldest entries and
        // index 0 is the one that expires next.
        _attempts.Sort();
        // Keeps only the newest Limit entries; for example, 12 valid saved times lose the 2
        // oldest.
        if (_attempts.Count > Limit) _attempts.RemoveRange(0, _attempts.Count - Limit);
        // Drops entries already older than the window before anything reads the count.
        Trim(now);
    }

    /// <summary>
    /// Updates the list in memory only; the shortened list is not saved until the next successful
    /// TrySpend.
    /// </summary>
    void Trim(double now)
    {
        // Walks backwards so RemoveAt does not shift an unvisited entry into the current index.
        for (int i = _attempts.Count - 1; i >= 0; i--)
        {
            if (_attempts[i] > now) _attempts[i] = now; // clock moved backwards
            else if (now - _attempts[i] >= WindowSeconds) _attempts.RemoveAt(i);
        }
    }

    /// <summary>
    /// Reading this trims expired entries as a side effect.
    /// </summary>
    public double WaitSeconds
    {
        get
        {
            double now = _clock(); Trim(now);
            // Zero while fewer than Limit attempts remain; otherwise the time until the oldest
            // leaves the window. Example: 10 attempts, oldest at 100, now 500 gives 610 - 400 =
            // 210 seconds. Math.Max keeps the result from going below zero.
            return _attempts.Count < Limit ? 0 : Math.Max(0, WindowSeconds - (now - _attempts[0]));
        }
    }

    /// <summary>
    /// Counts an attempt when it starts, not when it succeeds. It returns false without changing
    /// anything while the budget is full.
    /// </summary>
    public bool TrySpend()
    {
        // The WaitSeconds read also trims expired entries, so the count checked here is current.
        if (WaitSeconds > 0) return false;
        // The clock is read again here, so the stored time can differ slightly from the one used
        // in the check.
        _attempts.Add(_clock());
        // Writes the entire list, using the "R" format and the invariant culture, so the
        // constructor's invariant parse reads back the same doubles on any locale.
        _save(string.Join(";", _attempts.ConvertAll(t =>
            t.ToString("R", System.Globalization.CultureInfo.InvariantCulture))));
        // True means the caller may start one upload now.
        return true;
    }
}
}
