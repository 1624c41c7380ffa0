/*
 * Draws an immediate-mode panel of the level's skill tree. It shows a title and the unspent point
 * count, then a scrollable canvas with one 300-wide column per branch and one 184-high card per
 * skill. A tree with no skills shows a placeholder message and stops before the scroll view is
 * opened. Each card's button is live only for an unlearned skill with no lock reason, and a click
 * passes the skill id to TryLearnSkill.
 */
using System;
using System.Linq;
using UnityEngine;
using static GoldDigger.VaultUI;

namespace GoldDigger
{
    public sealed class LevelSkillTreePanel
    {
        /// <summary>
        /// Kept between calls so the scroll position carries over from one GUI pass to the next.
        /// </summary>
        private Vector2 _scroll;

        public void Draw(Rect rect, GameProgressManager progress)
        {
            VaultTheme theme = Theme;
            var tree = progress.SkillTree;
            theme.Panel(rect);

            GUI.Label(
                new Rect(rect.x + 24, rect.y + 20, rect.width - 48, 40f),
                progress.Level.Title + " · Proficiencies",
                theme.Title);

            if (tree.All.Length == 0)
            {
                GUI.Label(
                    new Rect(rect.x + 24, rect.center.y - 30, rect.width - 48, 60f),
                    "No proficiencies available yet.",
                    theme.Center);
                return;
            }

            GUI.Label(
                new Rect(rect.x + 24, rect.y + 66f, rect.width - 48, 28f),
                $"{progress.AvailableSkillPoints} points available",
                theme.Body);

            var canvas = new Rect(rect.x + 16, rect.y + 108, rect.width - 32, rect.height - 124f);
            const float branchWidth = 300f;
            // The content is never narrower than the canvas, so a few branches fill it and many
            // branches scroll sideways; three branches give a width of 900.
            float contentWidth = Mathf.Max(canvas.width - 24f, tree.branches.Length * branchWidth);
            // The branch with the most skills sets the height: if it holds 4 skills, the content
            // is 48 + 4 × 184 = 784 high, unless the canvas is taller.
            int maxBranchRows = tree.branches.Max((branch) =>
                tree.All.Count((skill) => skill.Branch == Array.IndexOf(tree.branches, branch)));
            float contentHeight = Mathf.Max(canvas.height, 48f + maxBranchRows * 184f);
            _scroll = MenuNavigation.Scroll(canvas, _scroll, contentHeight);
            _scroll = GUI.BeginScrollView(canvas, _scroll, new Rect(0, 0, contentWidth, contentHeight));

            for (int branch = 0; branch < tree.branches.Length; branch++)
            {
                float x = branch * branchWidth;
                GUI.Label(new Rect(x + 8, 4, branchWidth - 24, 36f), tree.branches[branch].name, theme.Heading);
                int row = 0;
                foreach (SkillDefinition node in tree.All
                    .Where((node) => node.Branch == branch)
                    .OrderBy((node) => node.Tier)
                    .ThenBy((node) => node.Lane))
                {
                    // Cards stack down the column in tier, then lane, order; each is 172 high with
                    // a 12-unit gap before the next.
                    var nodeRect = new Rect(x + 4, 48 + row++ * 184f, branchWidth - 16, 172f);
                    theme.Panel(nodeRect);
                    GUI.Label(new Rect(nodeRect.x + 12, nodeRect.y + 10, nodeRect.width - 24, 30f), node.Name, theme.Heading);
                    GUI.Label(new Rect(nodeRect.x + 12, nodeRect.y + 44, nodeRect.width - 24, 65f), node.Description, theme.Small);
                    // GUI.enabled is saved and restored around each card so one disabled button
                    // does not grey out the cards and controls drawn after it.
                    bool previousEnabled = GUI.enabled;
                    bool learned = progress.HasSkill(node.Id);
                    GUI.enabled = previousEnabled && !learned && progress.SkillLockReason(node.Id) == null;
                    if (ActionButton(
                        new Rect(nodeRect.x + 12, nodeRect.y + 122, nodeRect.width - 24, 38f),
                        learned ? "Learned" : $"Learn · {node.Cost} points",
                        theme.Compact))
                    {
                        progress.TryLearnSkill(node.Id);
                    }

                    GUI.enabled = previousEnabled;
                }
            }

            GUI.EndScrollView();
        }
    }
}
