/*
 * Holds skill-tree data and the rules for reading it. SkillBonuses sums many float modifiers field
 * by field. SkillDefinition is an immutable skill node, built either by the built-in catalogs or
 * from AuthoredSkill entries edited in the inspector. SkillTreeDefinition runs in one of three
 * modes: the legacy instance hands every query to LegacySkillCatalog, vault trees hand queries to
 * SkillCatalog, and custom trees build, index and validate their own nodes. For custom trees, the
 * built nodes and the id index are cached on first use and cleared by OnValidate.
 */
using UnityEngine;

namespace GoldDigger
{
    /// <summary>
    /// Bonuses from several skills are combined by calling Add on one running total. Because this
    /// is a struct, calling Add on a copy leaves the original total unchanged.
    /// </summary>
    [System.Serializable] public struct SkillBonuses
    {
        public float CarryGrowth, DepositGrowth, HandSpeedGrowth, HandCoinGrowth, HandRadiusGrowth,
            ShovelSpeedGrowth, ShovelCoinGrowth, MagnetSpeedGrowth, MagnetCoinGrowth, HandlingGrowth,
            EffectRecoveryGrowth, HeavyRadiusGrowth, ChainRangeGrowth, ChainBatchGrowth;
        public float Jump, Relay;
        public float HeavyChance, ChainChance, HeavyPowerGrowth;
        public float ShoeCoinGrowth, ShoeSpeedGrowth, ShoeRadius, EffectChance, ToolCoinGrowth, ToolFlatCoins;
        public float PumpFraction, PumpIntervalReduction;
        public float ChuteGrowth, OverdriveSeconds, FlushGrowth, FlushSpeedGrowth, OverdrivePower, OverdriveFlushGrowth;
        public float TwoHandedPower, TwoHandedBagFraction, TwoHandedWindow, TwoHandedChargeSpeed,
            TwoHandedRecovery, TwoHandedRadiusGrowth, TwoHandedCombo;
        public float HandReach;
        public float GhostPowerGrowth, PocketBankGrowth;
        public float ShovelRadiusCap;
        public float Carry, Movement, EmptyMovement, Deposit, Intake, Speed, Capacity, Radius, Reach,
            ShovelCapacity, ShovelRadius, PoweredCapacity, PoweredSpeed, PoweredRadius, RushDuration;
        /// <summary>
        /// Every declared field is summed into this value. For example, Carry 1 plus Carry 2 gives
        /// Carry 3, and adding a default SkillBonuses changes nothing.
        /// </summary>
        public void Add(SkillBonuses b)
        {
            GhostPowerGrowth+=b.GhostPowerGrowth; PocketBankGrowth+=b.PocketBankGrowth; ShovelRadiusCap+=b.ShovelRadiusCap;
            HeavyChance+=b.HeavyChance; ChainChance+=b.ChainChance; HeavyPowerGrowth+=b.HeavyPowerGrowth;
            ShoeCoinGrowth+=b.ShoeCoinGrowth; EffectChance+=b.EffectChance; ToolCoinGrowth+=b.ToolCoinGrowth; ToolFlatCoins+=b.ToolFlatCoins;
            ShoeSpeedGrowth+=b.ShoeSpeedGrowth; ShoeRadius+=b.ShoeRadius;
            PumpFraction+=b.PumpFraction; PumpIntervalReduction+=b.PumpIntervalReduction;
            ChuteGrowth+=b.ChuteGrowth; OverdriveSeconds+=b.OverdriveSeconds;
            FlushGrowth+=b.FlushGrowth; FlushSpeedGrowth+=b.FlushSpeedGrowth;
            OverdrivePower+=b.OverdrivePower; OverdriveFlushGrowth+=b.OverdriveFlushGrowth;
            TwoHandedPower+=b.TwoHandedPower; TwoHandedBagFraction+=b.TwoHandedBagFraction;
            TwoHandedWindow+=b.TwoHandedWindow; TwoHandedChargeSpeed+=b.TwoHandedChargeSpeed;
            TwoHandedRecovery+=b.TwoHandedRecovery; TwoHandedRadiusGrowth+=b.TwoHandedRadiusGrowth;
            TwoHandedCombo+=b.TwoHandedCombo; EffectRecoveryGrowth+=b.EffectRecoveryGrowth;
            HeavyRadiusGrowth+=b.HeavyRadiusGrowth; ChainRangeGrowth+=b.ChainRangeGrowth; ChainBatchGrowth+=b.ChainBatchGrowth;
            CarryGrowth+=b.CarryGrowth; DepositGrowth+=b.DepositGrowth; HandSpeedGrowth+=b.HandSpeedGrowth;
            HandCoinGrowth+=b.HandCoinGrowth; HandRadiusGrowth+=b.HandRadiusGrowth; ShovelSpeedGrowth+=b.ShovelSpeedGrowth;
            ShovelCoinGrowth+=b.ShovelCoinGrowth; MagnetSpeedGrowth+=b.MagnetSpeedGrowth; MagnetCoinGrowth+=b.MagnetCoinGrowth; HandlingGrowth+=b.HandlingGrowth;
            Jump+=b.Jump; Relay+=b.Relay; HandReach+=b.HandReach;
            Carry+=b.Carry; Movement+=b.Movement; EmptyMovement+=b.EmptyMovement; Deposit+=b.Deposit; Intake+=b.Intake; Speed+=b.Speed; Capacity+=b.Capacity; Radius+=b.Radius;
            Reach+=b.Reach; ShovelCapacity+=b.ShovelCapacity; ShovelRadius+=b.ShovelRadius;
            PoweredCapacity+=b.PoweredCapacity; PoweredSpeed+=b.PoweredSpeed; PoweredRadius+=b.PoweredRadius; RushDuration+=b.RushDuration;
        }
    }
    /// <summary>
    /// Every field is readonly and set once in the constructor, so a definition never changes after
    /// it is built.
    /// </summary>
    public sealed class SkillDefinition
    {
        public readonly SkillId Id;
        public readonly SkillId SourceId;
        public readonly string Name;
        public readonly string Description;
        public readonly int Cost;
        public readonly int Branch;
        public readonly int Tier;
        public readonly int Lane;
        public readonly ItemId Icon;
        public readonly SkillId? Parent;
        public readonly SkillId? Excludes;
        public readonly SkillBonuses Bonuses;
        public readonly ItemId? Reward;
        public readonly int MinimumCoins;
        public readonly bool IsKeystone;
        private readonly bool _customMechanic;
        public readonly SkillId[] Connections;
        public readonly SkillId[] Requires;
        /// <summary>
        /// The catalog check uses the Id alone, no matter which tree built this definition.
        /// </summary>
        public bool IsMechanic => _customMechanic || SkillCatalog.IsMechanic(Id);
        public bool IsMilestone => IsMechanic || IsKeystone;
        /// <summary>
        /// Keystone takes precedence over mechanic, so a skill that is both is labelled MASTERY.
        /// </summary>
        public string MilestoneLabel => IsKeystone ? "MASTERY" : IsMechanic ? "NEW MECHANIC" : "IMPROVEMENT";
        /// <summary>
        /// The type comes only from the icon: a Chute icon marks the skill as QoL.
        /// </summary>
        public SkillType Type => Icon == ItemId.Chute ? SkillType.QoL : SkillType.Standard;
        /// <summary>
        /// The description is run through SkillCatalog.PlainTooltip unless plainDescription is set.
        /// SourceId falls back to id. Null arrays become empty arrays, so callers can loop over
        /// Connections and Requires without null checks.
        /// </summary>
        public SkillDefinition(SkillId id,string name,string description,int cost,int branch,int tier,int lane,ItemId icon,
            SkillId? parent=null,SkillId? excludes=null,SkillBonuses bonuses=default,ItemId? reward=null,int minimumCoins=0,bool keystone=false,
            SkillId[] connections=null,SkillId[] requires=null,SkillId? sourceId=null,bool mechanic=false,bool plainDescription=false)
        { Id=id; Name=name; Description=plainDescription?description:SkillCatalog.PlainTooltip(description); Cost=cost; Branch=branch;
          _customMechanic=mechanic;
          SourceId=sourceId ?? id; Tier=tier; Lane=lane; Icon=icon; Parent=parent; Excludes=excludes;
          Bonuses=bonuses; Reward=reward; MinimumCoins=minimumCoins; IsKeystone=keystone;
          Connections=connections ?? System.Array.Empty<SkillId>(); Requires=requires ?? System.Array.Empty<SkillId>(); }
    }
    /// <summary>
    /// Validate requires rootId to match the id of an authored node in the same tree.
    /// </summary>
    [System.Serializable] public sealed class SkillTreeBranch { public string name; public int rootId; }
    [System.Serializable] public sealed class AuthoredSkill {
        [Tooltip("Stable ID. Custom trees use IDs >= 1,000,000 to avoid vault-specific mechanics.")] public int id=1_000_000;
        public string name=""; [TextArea] public string description="";
        [Min(1)] public int cost=1; public int parentId=-1; public int excludesId=-1;
        public int branch; public int tier; public int lane; public ItemId icon;
        public int[] connections=System.Array.Empty<int>(); public int[] requires=System.Array.Empty<int>();
        public SkillBonuses bonuses; public bool grantsItem; public bool mastery; public bool mechanic; public ItemId reward; [Min(0)] public int minimumCoins;
        /// <summary>
        /// A negative parentId or excludesId becomes null, so -1 means no parent and 1000001 means
        /// skill 1000001. The reward is kept only when grantsItem is set, and the null sourceId
        /// makes SourceId equal the node's own id.
        /// </summary>
        internal SkillDefinition Build(){return new SkillDefinition((SkillId)id,name,description??"",cost,branch,tier,lane,icon,
            parentId>=0?(SkillId?)(SkillId)parentId:null,excludesId>=0?(SkillId?)(SkillId)excludesId:null,bonuses,
            grantsItem?reward:(ItemId?)null,minimumCoins,mastery,System.Array.ConvertAll(connections,value=>(SkillId)value),
            System.Array.ConvertAll(requires,value=>(SkillId)value),null,mechanic);}
    }
    /// <summary>
    /// The legacy flag is checked first, then useVaultCatalog, and only after those do the authored
    /// branches, nodes and thresholds apply.
    /// </summary>
    [CreateAssetMenu(menuName="One Million Coins/Skill Tree")] public sealed class SkillTreeDefinition : ScriptableObject {
        [SerializeField] private string id; public string Id=>id;
        [SerializeField] private bool useVaultCatalog; public bool IsVault=>useVaultCatalog;
        /// <summary>
        /// Unity does not serialize this private field, so only the LegacyVault instance created in
        /// code has it set.
        /// </summary>
        private bool _legacyVault; public bool IsLegacyVault=>_legacyVault;
        private static SkillTreeDefinition _legacy;
        /// <summary>
        /// The instance is created in memory on the first call and then reused. It sets both flags,
        /// so every member that checks the legacy flag delegates to LegacySkillCatalog.
        /// </summary>
        public static SkillTreeDefinition LegacyVault { get {
            if(_legacy!=null)return _legacy;
            _legacy=CreateInstance<SkillTreeDefinition>(); _legacy.name="Vault v1.0 release"; _legacy.id="vault-release-1.0"; _legacy.useVaultCatalog=true; _legacy._legacyVault=true;
            return _legacy; } }
        public SkillTreeBranch[] branches=System.Array.Empty<SkillTreeBranch>();
        public AuthoredSkill[] nodes=System.Array.Empty<AuthoredSkill>();
        [Tooltip("Cumulative collected-coin thresholds for points 1, 2, 3, ...")] public int[] pointThresholds=System.Array.Empty<int>();
        [Min(1)] public int freeplayPointCost=25_000;
        /// <summary>
        /// Authored nodes are built once and cached in _nodes. Later edits to nodes are not seen
        /// until OnValidate clears the cache.
        /// </summary>
        public SkillDefinition[] All=> _legacyVault ? LegacySkillCatalog.All : (useVaultCatalog ? SkillCatalog.All : _nodes ?? (_nodes=System.Array.ConvertAll(nodes,node=>node.Build())));
        /// <summary>
        /// A custom tree grants one point per threshold, so three thresholds give a budget of 3.
        /// </summary>
        public int RunPointBudget=>_legacyVault ? LegacySkillCatalog.RunPointBudget : (useVaultCatalog ? SkillCatalog.RunPointBudget : pointThresholds.Length);
        /// <summary>
        /// Keeps the cost at least 1, even if the serialized value is set below that.
        /// </summary>
        public int MaximumPointCost=>_legacyVault ? LegacySkillCatalog.MaximumPointCost : (useVaultCatalog ? SkillCatalog.MaximumPointCost : Mathf.Max(1,freeplayPointCost));
        /// <summary>
        /// Uses the last and largest cumulative threshold, or 0 when a custom tree has no
        /// thresholds.
        /// </summary>
        public int FinalPointCoins=>_legacyVault ? LegacySkillCatalog.FinalPointCoins : (useVaultCatalog ? SkillCatalog.FinalPointCoins : pointThresholds.Length==0 ? 0 : pointThresholds[^1]);
        /// <summary>
        /// The sum is recomputed from All on every read.
        /// </summary>
        public int TotalPointCost { get { int t=0; foreach(SkillDefinition s in All)t+=s.Cost; return t; } }
        private SkillDefinition[] _nodes; private System.Collections.Generic.Dictionary<SkillId,SkillDefinition> _index;
        /// <summary>
        /// RootId does not check the legacy flag, and the legacy instance also has useVaultCatalog
        /// set, so its roots come from SkillCatalog. For a custom tree, a branch index outside
        /// branches throws.
        /// </summary>
        public SkillId RootId(int branch) => useVaultCatalog ? SkillCatalog.RootId(branch) : (SkillId)branches[branch].rootId;
        public SkillDefinition Get(SkillId skill)
        {
            if(_legacyVault)return LegacySkillCatalog.Get(skill);
            if(useVaultCatalog)return SkillCatalog.Get(skill);
            // The index is built on the first lookup. Dictionary.Add throws on a duplicate Id,
            // which Validate rejects in advance. An unknown skill returns null.
            if(_index==null)
            { _index=new System.Collections.Generic.Dictionary<SkillId,SkillDefinition>(); foreach(SkillDefinition d in All)_index.Add(d.Id,d); }
            return _index.TryGetValue(skill,out SkillDefinition s)?s:null;
        }
        public int PointsAt(int collected,out int remainder,out int required)
        {
            if(_legacyVault)return LegacySkillCatalog.PointsAt(collected,out remainder,out required);
            if(useVaultCatalog)return SkillCatalog.PointsAt(collected,out remainder,out required);
            // Counts how many cumulative thresholds collected has reached. With thresholds {100,
            // 300, 600} and collected 350, points is 2, base_ is 300, remainder is 50 and required
            // is 300. Below the first threshold, remainder is the coins collected so far, with
            // negatives clamped to 0. Once every threshold is passed, or when there are none,
            // remainder is 0 and required switches to MaximumPointCost.
            int points=0; while(points<pointThresholds.Length && collected>=pointThresholds[points])points++;
            int base_=points==0?0:pointThresholds[points-1]; remainder=points==pointThresholds.Length?0:Mathf.Max(0,collected-base_);
            required=points==pointThresholds.Length?MaximumPointCost:pointThresholds[points]-base_; return points;
        }
        /// <summary>
        /// For custom trees, track is lane plus one, tier-0 nodes are left out, and the results
        /// keep the order of All.
        /// </summary>
        public SkillDefinition[] DevelopmentRoute(int branch,int track)=> _legacyVault ? LegacySkillCatalog.DevelopmentRoute(branch,track) : (useVaultCatalog ? SkillCatalog.DevelopmentRoute(branch,track) : System.Array.FindAll(All,s=>s.Branch==branch&&s.Lane+1==track&&s.Tier>0));
        /// <summary>
        /// Throws on the first problem it finds. A vault tree only needs a non-blank id.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(id)) throw new System.InvalidOperationException("A skill tree needs a stable ID.");
            if (useVaultCatalog) return;
            var ids=new System.Collections.Generic.HashSet<int>();
            // Checks each node and fills ids at the same time. A null node, an id below 1,000,000,
            // a repeated id, a cost below 1 or a branch index out of range all fail. Dependency
            // checks come after this loop because they need the full set of ids.
            foreach(AuthoredSkill node in nodes) if(node==null || node.id<1_000_000 || !ids.Add(node.id) || node.cost<1 || node.branch<0 || node.branch>=branches.Length)
                throw new System.InvalidOperationException("Invalid or duplicate custom skill, branch or cost in "+name);
            foreach(SkillTreeBranch b in branches) if(b==null || !ids.Contains(b.rootId))
                throw new System.InvalidOperationException("Missing branch root in "+name);
            foreach(AuthoredSkill node in nodes)
            {
                // Each parent, requirement and connection must name a different node that exists
                // in this tree.
                foreach(int other in Dependencies(node)) if(!ids.Contains(other)||other==node.id)
                    throw new System.InvalidOperationException("Invalid skill dependency in "+name);
                if(node.excludesId>=0&&(!ids.Contains(node.excludesId)||node.excludesId==node.id))
                    throw new System.InvalidOperationException("Invalid exclusive skill in "+name);
                // A fresh path set for each starting node lets Visit detect a cycle through any
                // node.
                var visiting=new System.Collections.Generic.HashSet<int>();
                Visit(node.id,ref visiting);
            }
            // Because previous starts at 0, the first threshold must be positive. Each later
            // threshold must be strictly larger than the one before, and none may exceed
            // 1,000,000.
            int previous=0;
            foreach(int threshold in pointThresholds)
            {
                if(threshold<=previous || threshold>1_000_000) throw new System.InvalidOperationException("Point thresholds must increase in "+name);
                previous=threshold;
            }
        }
        /// <summary>
        /// Yields the parent first, then requirements, then connections. Repeated ids are not
        /// removed.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<int> Dependencies(AuthoredSkill node)
        {
            if(node.parentId>=0)yield return node.parentId;
            foreach(int other in node.requires)yield return other;
            foreach(int other in node.connections)yield return other;
        }
        /// <summary>
        /// Depth-first walk in which visiting holds the current path. If A has parent B and B
        /// requires A, the walk adds A, then B, then fails to add A again and throws. Removing the
        /// key on the way back lets two branches meet at a shared ancestor without counting it as a
        /// cycle. Nothing is memoised, so shared sub-trees are walked again for each path.
        /// </summary>
        private void Visit(int key,ref System.Collections.Generic.HashSet<int> visiting)
        {
            if(!visiting.Add(key)) throw new System.InvalidOperationException("Cyclic skill dependencies in "+name);
            foreach(int other in Dependencies(System.Array.Find(nodes,value=>value.id==key))) Visit(other,ref visiting);
            visiting.Remove(key);
        }
        /// <summary>
        /// Unity calls this when the asset is edited in the inspector. Clearing both caches makes
        /// the next All or Get rebuild from the current nodes.
        /// </summary>
        private void OnValidate(){_nodes=null;_index=null;}
    }
}
