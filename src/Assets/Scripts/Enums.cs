/*
 * Shared identifiers for skills, items, tools, upgrades and game states. Many members are aliases
 * that share a number, so the aliased names compare equal and parse to the same value. For values
 * with several names, Enum.ToString returns one of them without saying which.
 */
namespace GoldDigger
{
    // Skill ids follow the catalogs' scheme: RootId(b) = 1000 + 100b, NodeId(b, track, rank) = 1000 + 100b + 10 track + rank.
    // A second name for the same node is an alias: the two catalogs and the game name some nodes differently.
    public enum SkillId
    {
        /// <summary>
        /// For example, PickingRhythm and FlowState are both 1002, the NodeId of branch 0, track 0,
        /// rank 2.
        /// </summary>
        HandTraining = 1000, QuickHands = 1001, PickingRhythm = 1002, FlowState = 1002, SharpFingers = 1003,
        GlovesOfHaste = 1005, OngoingPickingRhythm = 1006, Optimised = 1007, Automatic = 1008,
        /// <summary>
        /// Four names share 1011's successor 1012 (track 1, rank 2), so any of them stands for the
        /// same learned node.
        /// </summary>
        GreaterSpeed = 1011, GhostDebut = 1011, NoBagLimits = 1012, GhostHands = 1012, HandAutoCollect = 1012,
        VeryMuchFaster = 1013, GhostGang = 1013, BagLimits2 = 1014, GhostSquad = 1014,
        GlovesOfValor = 1015, DeepProbe = 1015, BagLimits3 = 1016, GhostSearch = 1016, TheOne = 1017,
        BagLimits4 = 1018, GhostCrew = 1018, TwoHandedTechnique = 1021, HandGrip = 1021,
        PowerCircuit = 1024, OverloadSurge = 1025, FasterCooldowns = 1026, PinpointShot = 1026, DoubleDive = 10015,
        BagTraining = 1100, CapacityBofGrowth = 1108, BagScoop = 1128,
        DepositTraining = 1200, StationUpgrade = 1203, GreaterStrength = 1204, MuchMoreStrength = 1205, StationUpgrade2 = 1206,
        MaximumStrength = 1207, GoldRush = 1208, LateralSweep = 1208, HaggleOneUp = 1211, HaggleTwoUp = 1212, StarterStation = 1217,
        PocketBank = 1222, PocketBankBuild = 1222, PerfectRecycling = 1223,
        LocalBranch = 1224, ImmaculateBags = 1224, PocketBankWithdraw = 1224, WorkingDeposit = 1225,
        SpecialDelivery = 1226, GhostMail = 1226, PocketBankHands = 1226, MoreIntake = 1227, GreaterIntake = 1228,
        Haggle = 1300, Courier = 1308, ExpertGloves2 = 1318, BagPump = 1321, OverflowPump = 1328,
        Shovel = 1400, UnlockShovel = 1400, Haggler = 1402, BroadShovel = 1404, HeavyChance = 1406, ImpactSpread2 = 1408,
        PowerScoop = 1411, ShovelCapacity = 1411, Jackhammer = 1412, JackhammerPass = 1412, ShovelDrop = 1412,
        GoldenScoop = 1413, HeavyPiston = 1414, SharpenedScoop2 = 1415, HammerSweep = 1416, Wrecking = 1416,
        WideShovel = 1417, NoticeableImprovement2 = 1418, SuperPower = 1421,
        TwoHandedSurge = 1426, DeepVein = 1426, StolenShift = 1426, WiderScoop = 1427, WidestScoop = 1428,
        Magnet = 1500, UnlockMagnet = 1500, HighVoltage = 1502, ArcingCurrent = 1504, ArcingCurrent2 = 1506, ChainReach4 = 1508,
        HighPower = 1511, Chained = 1518, PoweredMagnet = 1518,
        MagneticPulse = 1522, ElectromagnetModule = 1522, MagnetRadius = 1522, FarerStretch = 1523,
        PowerfulPulse = 1524, Ferromagnetic = 1524, MuchFarerStretch = 1525, SteadierHands = 1526, StormPulse = 1526,
        RapidMagnetism = 1527, PulseCapacitor = 1527, LightningRod = 1528, MagneticLeash = 1528,
        WallChutes = 1600, CoinChutes = 1600, AutomaticFlush = 1611, ChuteFlush = 1611, ChuteOverdrive = 1621,
        StormEnjoyer = 20502, GhostNet = 30022, MasterGrip = 30023, Tectonic = 30411, EruptionProtocol = 30412,
        MagneticAnchor = 30521, Tesla = 30522, Triangulation = 30523,
        // No node of either vault tree carries these two: they stay unlearned.
        WideHopper = 90001, DigErupt = 90002,
    }

    // Tools share their item's number, so (ToolId)item and (ItemId)tool meet.
    public enum ItemId
    {
        /// <summary>
        /// Items are numbered from 0 in declaration order: Hands 0, Shovel 1, Magnet 2, Pouch 3 and
        /// so on. Inserting or reordering one shifts every later number, and with it the ToolId
        /// members built from them.
        /// </summary>
        Hands, Shovel, Magnet, Pouch, TinyMagnet, CoinRake, SpringBoots, MagneticBoots, Backpack, QuickDump, SprintSoles,
        CoinRailgun, DrillVac, Vacuum, HopperPack, PressureCoupler, DoubleJumpJets, VacuumGrenade, CoinShotgun, Cyclone,
        HaulFrame, TurbineCoupler, HoverRig, TeslaFork, SeismicThumper, Vortex, CargoHarness, HydraulicCoupler, RecallCoil,
        PrismRail, GravityAnchor, Singularity, VaultPack, GravityCoupler, RoyalSatchel, RoyalCoupler, VaultPlush,
        ExpandedGrid, SpeedColumns,
        /// <summary>
        /// Scoop is 0 and ClassicShovel is 1, the same values as Hands and Shovel; Chute is set to
        /// 7.
        /// </summary>
        Scoop = Hands, ClassicShovel = Shovel, Chute = 7,
    }

    /// <summary>
    /// Only the tool items have a ToolId member; casting a non-tool ItemId such as Pouch gives a
    /// ToolId value with no name.
    /// </summary>
    public enum ToolId
    {
        Hands = ItemId.Hands, Shovel = ItemId.Shovel, Magnet = ItemId.Magnet, TinyMagnet = ItemId.TinyMagnet,
        CoinRake = ItemId.CoinRake, CoinRailgun = ItemId.CoinRailgun, DrillVac = ItemId.DrillVac, Vacuum = ItemId.Vacuum,
        VacuumGrenade = ItemId.VacuumGrenade, CoinShotgun = ItemId.CoinShotgun, Cyclone = ItemId.Cyclone,
        TeslaFork = ItemId.TeslaFork, SeismicThumper = ItemId.SeismicThumper, Vortex = ItemId.Vortex,
        PrismRail = ItemId.PrismRail, GravityAnchor = ItemId.GravityAnchor, Singularity = ItemId.Singularity,
        /// <summary>
        /// Hand, Touch and Pickaxe are all 0, the same as Hands.
        /// </summary>
        Hand = Hands, Touch = Hands, Pickaxe = Hands,
    }

    /// <summary>
    /// The members are numbered 0 to 6 in order.
    /// </summary>
    public enum UpgradeId { MovementSpeed, CarryCapacity, PickupRadius, ToolSpeed, ToolCapacity, ToolRange, DepositSpeed }

    /// <summary>
    /// Storage is 0, the same as DepositStation.
    /// </summary>
    public enum InfrastructureUpgradeId { DepositStation, AdditionalDepositStations, ConveyorBelts, CoinChutes, CargoElevator, Storage = DepositStation }

    /// <summary>
    /// Ready and Resource are 0 like Locked, so at runtime they cannot be told apart from Locked,
    /// which is also a new field's default.
    /// </summary>
    public enum FinalCoinStage { Locked, Presented, Open, Carried, Delivered, Ready = Locked, Resource = Locked }

    public enum CollectorPattern
    {
        Scoop, ChargeMagnet, WalkingRake, Ray, DownwardDrill, Cone, Grenade, Fan, PocketBank, Chain, GroundPulse, Tether, Prism, Translocator,
        /// <summary>
        /// Standard is 0, the same as Scoop.
        /// </summary>
        Standard = Scoop,
    }

    public enum SkillAvailability { Learned, Locked, Affordable, Unaffordable }

    public enum SkillType { Standard, QoL }

    public enum LateTestingBuild { Hands, Shovel, Magnet, Chutes, Hybrid }

    public enum LiftFloorState { Available, Current, GoldBlocked, InfrastructureLocked }

    public enum MineDepositForm { Bowl, Spill, Carpet, Ridge }

    /// <summary>
    /// Current is the same value as Saved.
    /// </summary>
    public enum BankingCloudResult { Unavailable, RecoveryNeeded, LocalSaveFailed, Saved, Current = Saved }
}
