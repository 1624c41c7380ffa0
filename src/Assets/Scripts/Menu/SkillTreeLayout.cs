/*
 * Computes and caches a world position for every skill node, with one column per branch and one
 * row per tier. SkillTreeMap does all the work once in its constructor. It builds child lists from
 * parent links, then a y for each tier, then each node's x and y, and finally a clearance radius
 * per node from the finished positions. SkillTreeLayout keeps one map per tree definition and
 * forwards its static queries to the map for the current vault's tree.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

namespace GoldDigger
{
    public sealed class SkillTreeMap
    {
        private readonly SkillTreeDefinition _tree;
        private readonly Dictionary<SkillId, Vector2> Positions = new Dictionary<SkillId, Vector2>();
        private readonly Dictionary<SkillId, List<SkillDefinition>> Children = new Dictionary<SkillId, List<SkillDefinition>>();
        private readonly Dictionary<SkillId, float> Clearance = new Dictionary<SkillId, float>();
        /// <summary>
        /// Left-to-right column order by branch index, with branch 6 last.
        /// </summary>
        public readonly int[] BranchOrder = { 0, 4, 5, 1, 2, 3, 6 };
        public const float ColumnWidth = 480;
        public const float ChuteColumnWidth = 280;
        public const float LaneWidth = 136;
        public Vector2 VaultPosition => new Vector2(0, -1050);
        /// <summary>
        /// Branch 6 is the narrow chute column unless the tree is a legacy vault, so the total is
        /// 480×6+280 = 3160 normally and 3360 for legacy.
        /// </summary>
        public float TotalWidth => ColumnWidth * (BranchOrder.Length - 1) + BranchWidth(6);
        public float BranchWidth(int branch) => branch == 6 && !_tree.IsLegacyVault ? ChuteColumnWidth : ColumnWidth;
        public float BranchX(int branch)
        {
            // Starting from the left edge centres the layout on x = 0. With a total of 3160,
            // branch 0 centres at -1340 and branch 4 at -860. A branch missing from the order
            // throws.
            float x = -TotalWidth * 0.5f;
            foreach (int ordered in BranchOrder)
            {
                // Accumulate actual branch widths rather than dividing the total
                // by the number of columns, which mispositions wide branches.
                float width = BranchWidth(ordered);
                if (ordered == branch) return x + width * 0.5f;
                x += width;
            }
            throw new ArgumentOutOfRangeException(nameof(branch));
        }

        public SkillTreeMap(SkillTreeDefinition tree) {
            _tree = tree;
            foreach (var skill in _tree.All) Children[skill.Id] = new List<SkillDefinition>();
            int deepest = 0;
            foreach (var skill in _tree.All) deepest = Mathf.Max(deepest, skill.Tier);
            // Rows grow from -550. The first gap is 210; later gaps are 230 if the tier holds a
            // keystone, else 180, plus 180 when the previous tier has an optional synergy. That
            // synergy node itself sits 180 below its row. So tier 1 lands at -340 and a keystone
            // tier 2 at -110.
            float[] tierY = new float[deepest + 1];
            tierY[0] = -550;
            for (int tier = 1; tier <= deepest; tier++) {
                bool keystoneEntrance = false, synergyExit = false;
                foreach (var skill in _tree.All) {
                    if (skill.Tier == tier && skill.IsKeystone) keystoneEntrance = true;
                    if (skill.Tier == tier - 1 && ProficiencyBrowser.IsOptionalSynergy(skill)) synergyExit = true;
                }
                tierY[tier] = tierY[tier - 1] + (tier == 1 ? 210 : keystoneEntrance ? 230 : 180) + (synergyExit ? 180 : 0);
            }
            // A parent must be in the tree, because its child list is looked up by id.
            foreach (var skill in _tree.All) if (skill.Parent.HasValue) Children[skill.Parent.Value].Add(skill);
            foreach (var skill in _tree.All)
            {
                float x = BranchX(skill.Branch);
                // Tier-0 nodes sit at the column centre; deeper nodes shift by 136 per lane.
                if (skill.Tier > 0) x += skill.Lane * LaneWidth;
                float y = tierY[skill.Tier] + (ProficiencyBrowser.IsOptionalSynergy(skill) ? 180 : 0);
                Positions[skill.Id] = new Vector2(x, y);
            }
            // Calculate from the finished layout, against every other node in the same column.
            foreach (var skill in _tree.All)
            {
                // A node alone in its branch keeps float.MaxValue. Otherwise the gap to each
                // same-branch node is split by weight with a 12% margin. A keystone (1.65) 200
                // away from a plain node (0.75) gets 200×0.88×1.65/2.4 ≈ 121.
                float clearance = float.MaxValue;
                foreach (var other in _tree.All)
                {
                    if (skill.Id == other.Id || skill.Branch != other.Branch) continue;
                    float self = NodeWeight(skill), neighbour = NodeWeight(other);
                    clearance = Mathf.Min(clearance, Vector2.Distance(Position(skill.Id), Position(other.Id)) * 0.88f * self / (self + neighbour));
                }
                Clearance[skill.Id] = clearance;
            }
        }

        public float NodeWeight(SkillDefinition skill) => SkillTreeLayout.NodeWeight(skill);
        public float NodeClearance(SkillId id) => Clearance[id];
        public Vector2 Position(SkillId id) => Positions[id];
        public IReadOnlyList<SkillDefinition> Successors(SkillId id) => Children[id];
    }

    public static class SkillTreeLayout
    {
        /// <summary>
        /// One map per definition, built on first request and never evicted.
        /// </summary>
        private static readonly Dictionary<SkillTreeDefinition, SkillTreeMap> Maps = new Dictionary<SkillTreeDefinition, SkillTreeMap>();
        public static SkillTreeMap For(SkillTreeDefinition tree)
        {
            if (!Maps.TryGetValue(tree, out var map)) Maps[tree] = map = new SkillTreeMap(tree);
            return map;
        }
        private static SkillTreeMap Current => For(LevelCatalog.Vault.skillTree);
        public static readonly int[] BranchOrder = { 0, 4, 5, 1, 2, 3, 6 };
        public const float ColumnWidth = SkillTreeMap.ColumnWidth;
        public const float ChuteColumnWidth = SkillTreeMap.ChuteColumnWidth;
        public const float LaneWidth = SkillTreeMap.LaneWidth;
        public static Vector2 VaultPosition => new Vector2(0, -1050);
        public static float TotalWidth => Current.TotalWidth;
        public static float BranchWidth(int branch) => Current.BranchWidth(branch);
        public static float BranchX(int branch) => Current.BranchX(branch);

        /// <summary>
        /// Order matters: a tier-0 node weighs 1.6 even if it is a keystone, and an optional
        /// synergy weighs 0.75 before the keystone or mechanic checks.
        /// </summary>
        public static float NodeWeight(SkillDefinition skill) => skill.Tier == 0 ? 1.6f : ProficiencyBrowser.IsOptionalSynergy(skill) ? 0.75f : skill.IsKeystone ? 1.65f : skill.IsMechanic ? 1.35f : 0.75f;
        public static float NodeClearance(SkillId id) => Current.NodeClearance(id);

        public static Vector2 Position(SkillId id) => Current.Position(id);
        public static IReadOnlyList<SkillDefinition> Successors(SkillId id) => Current.Successors(id);
    }
}
