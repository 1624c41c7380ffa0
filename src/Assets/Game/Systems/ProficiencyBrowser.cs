/*
 * Answers skill-tree screen queries for a branch and track by walking
 * progress.SkillTree.DevelopmentRoute in order and checking which skills progress holds.
 * StormPulse, DeepVein and PinpointShot count as optional synergies: they are left out of
 * upgrades, milestones and rank counts and are offered separately through OptionalSynergy. No
 * state is kept between calls.
 */
namespace GoldDigger
{
    /// <summary>Pure filtering and effect text used by the skill-tree screen.</summary>
    public static class ProficiencyBrowser
    {
        public static string Summary(SkillDefinition skill) => skill.Description;
        public static bool IsOptionalSynergy(SkillDefinition skill) =>
            skill != null && (skill.SourceId == SkillId.StormPulse || skill.SourceId == SkillId.DeepVein || skill.SourceId == SkillId.PinpointShot);

        /// <summary>
        /// Until the branch root is learned, only track 0 offers the root and other tracks return
        /// null. After that, the first unlearned non-synergy skill in route order is returned.
        /// </summary>
        public static SkillDefinition NextUpgrade(GameProgressManager progress, int branch, int track)
        {
            SkillId root = SkillCatalog.RootId(branch);
            if (!progress.HasSkill(root))
                return track == 0 ? progress.SkillTree.Get(root) : null;
            foreach (SkillDefinition skill in progress.SkillTree.DevelopmentRoute(branch, track))
                if (!progress.HasSkill(skill.Id) && !IsOptionalSynergy(skill)) return skill;
            return null;
        }

        /// <summary>
        /// Only milestones in a strictly higher tier than the immediate upgrade qualify, so a
        /// milestone in that same tier is skipped.
        /// </summary>
        public static SkillDefinition NextMilestone(GameProgressManager progress, int branch, int track)
        {
            SkillDefinition immediate = NextUpgrade(progress, branch, track);
            if (immediate == null) return null;
            foreach (SkillDefinition skill in progress.SkillTree.DevelopmentRoute(branch, track))
                if (skill.Tier > immediate.Tier && !progress.HasSkill(skill.Id) && skill.IsMilestone
                    && !IsOptionalSynergy(skill))
                    return skill;
            return null;
        }

        /// <summary>
        /// Only track 2 is searched, for an unlearned synergy whose parent has already been
        /// learned.
        /// </summary>
        public static SkillDefinition OptionalSynergy(GameProgressManager progress, int branch)
        {
            foreach (SkillDefinition skill in progress.SkillTree.DevelopmentRoute(branch, 2))
                if (IsOptionalSynergy(skill) && !progress.HasSkill(skill.Id)
                    && skill.Parent.HasValue && progress.HasSkill(skill.Parent.Value))
                    return skill;
            return null;
        }

        public static int LearnedRanks(GameProgressManager progress, int branch, int track)
        {
            int ranks = 0;
            foreach (SkillDefinition skill in progress.SkillTree.DevelopmentRoute(branch, track))
                if (!IsOptionalSynergy(skill) && progress.HasSkill(skill.Id)) ranks++;
            return ranks;
        }

        /// <summary>
        /// Without a tree, the vault's skill tree is used, so a total can be computed with no
        /// progress object.
        /// </summary>
        public static int RankCount(int branch, int track, SkillTreeDefinition tree = null)
        {
            int count = 0;
            foreach (SkillDefinition skill in (tree ?? LevelCatalog.Vault.skillTree).DevelopmentRoute(branch, track))
                if (!IsOptionalSynergy(skill)) count++;
            return count;
        }
    }
}
