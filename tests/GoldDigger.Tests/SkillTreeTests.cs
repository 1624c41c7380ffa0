using System;
using System.Collections.Generic;
using System.Linq;
using GoldDigger;
using UnityEngine;
using Xunit;

namespace GoldDigger.Tests
{
    public class SkillTreeTests
    {
        /// <summary>
        /// Each theory case runs against both vault rulesets.
        /// </summary>
        public static TheoryData<string> VaultTrees => new TheoryData<string> { "v1.0", "v1.1" };

        /// <summary>
        /// Only "v1.0" maps to the legacy tree. Any other ruleset id reads the current catalog.
        /// </summary>
        static SkillDefinition[] Tree(string ruleset) => ruleset == "v1.0" ? SkillTreeDefinition.LegacyVault.All : SkillCatalog.All;

        [Theory, MemberData(nameof(VaultTrees))]
        public void VaultTreeBuildsWithEveryLinkInside(string ruleset)
        {
            SkillDefinition[] all = Tree(ruleset);
            var ids = new HashSet<SkillId>();
            // HashSet.Add returns false on a repeat, so the first duplicate id fails with its
            // name.
            foreach (SkillDefinition skill in all) Assert.True(ids.Add(skill.Id), $"duplicate {skill.Id}");
            // Every branch needs its root node in the tree.
            for (int branch = 0; branch < SkillCatalog.BranchNames.Length; branch++) Assert.Contains(SkillCatalog.RootId(branch), ids);
            foreach (SkillDefinition skill in all)
            {
                // Requires, connections, the optional parent and the optional exclusion must all
                // name nodes inside the same tree.
                IEnumerable<SkillId> links = skill.Requires.Concat(skill.Connections);
                if (skill.Parent.HasValue) links = links.Append(skill.Parent.Value);
                if (skill.Excludes.HasValue) links = links.Append(skill.Excludes.Value);
                foreach (SkillId link in links) Assert.True(ids.Contains(link), $"{skill.Id} links to missing {link}");
            }
        }

        [Fact]
        public void PointsAtCrossesAThreshold()
        {
            SkillTreeDefinition tree = SkillTreeDefinition.LegacyVault;
            // At 24 coins there are no points yet: 24 coins toward a first threshold of 25.
            Assert.Equal(0, tree.PointsAt(24, out int remainder, out int required));
            Assert.Equal((24, 25), (remainder, required));
            // Reaching 25 gives one point, resets the remainder to 0 and makes the next point need
            // 35.
            Assert.Equal(1, tree.PointsAt(25, out remainder, out required));
            Assert.Equal((0, 35), (remainder, required));
            // At the final point's coin count, the points equal the whole run budget.
            Assert.Equal(tree.RunPointBudget, tree.PointsAt(tree.FinalPointCoins, out remainder, out _));
        }

        [Fact]
        public void ValidateRefusesACustomTreeWithABadNode()
        {
            static SkillTreeDefinition Custom(string second)
            {
                var tree = ScriptableObject.CreateInstance<SkillTreeDefinition>();
                // Thresholds of 10 and 20 let 25 coins earn both points.
                JsonUtility.FromJsonOverwrite("{\"id\":\"custom\",\"branches\":[{\"name\":\"A\",\"rootId\":1000000}]," +
                    "\"nodes\":[{\"id\":1000000,\"cost\":1}," + second + "],\"pointThresholds\":[10,20]}", tree);
                return tree;
            }
            SkillTreeDefinition good = Custom("{\"id\":1000001,\"cost\":1,\"parentId\":1000000}");
            good.Validate();
            Assert.Equal(2, good.PointsAt(25, out _, out _));
            // Rejected in turn: a parent that does not exist, a node that is its own parent, a
            // zero cost, a second node reusing the root's id, and a node with id 5.
            foreach (string bad in new[] { "{\"id\":1000001,\"cost\":1,\"parentId\":1000005}", "{\"id\":1000001,\"cost\":1,\"parentId\":1000001}",
                "{\"id\":1000001,\"cost\":0,\"parentId\":1000000}", "{\"id\":1000000,\"cost\":1}", "{\"id\":5,\"cost\":1}" })
                Assert.Throws<InvalidOperationException>(() => Custom(bad).Validate());
        }
    }
}
