using System;

namespace GoldDigger
{
    /// <summary>Pure helpers for achievement eligibility, bit layout, and one-time index evaluation.</summary>
    public static class AchievementRules
    {
        /// <summary>All known achievement bits. Unknown future bits in a save are removed.</summary>
        public const int All = 65535;

        /// <summary>Combines already earned bits with those earned by this run. Ineligible or prototype runs never earn.</summary>
        /// <param name="p">Completed run facts, including eligibility fields.</param>
        /// <returns>Valid known bits already earned plus those earned by this run.</returns>
        public static int Evaluate(GameProgressManager p)
        {
            // An ineligible run keeps earlier bits but adds none; a null run yields 0.
            if (p == null || p.TestingLoadoutActive || !p.AchievementsEligible || p.Level.prototype)
                return p == null ? 0 : p.EarnedAchievementMask & All;
            // Masking with All (bits 0 through 15) drops unknown saved bits.
            int earned = p.EarnedAchievementMask & All;
            if (p.CollectedCoins > 0) earned |= 1;
            // Index i sets bit i + 1, so reaching 1000000 deposited sets bits 1 through 5.
            int[] deposits = { 100, 1000, 10000, 100000, 1000000 };
            for (int i = 0; i < deposits.Length; i++)
                if (p.TotalDepositedCoins >= deposits[i]) earned |= 1 << (i + 1);
            if (p.SpentSkillPoints > 0) earned |= 1 << 6;
            // Keystones in branches 0 through 6 set bits 7 through 13, so branch 2 sets bit 9;
            // other branch values are ignored.
            foreach (SkillDefinition s in p.SkillTree.All)
                if (s.IsKeystone && s.Branch >= 0 && s.Branch < 7 && p.HasSkill(s.Id))
                    earned |= 1 << (7 + s.Branch);
            if (p.SpentSkillPoints >= 100) earned |= 1 << 14;
            // Bit 15 needs a finite time above zero and under 3600 seconds, one hour.
            if (p.CurrentLeaderboardEligible && p.IsComplete && p.ExactPlayTimeSeconds > 0.0 &&
                p.ExactPlayTimeSeconds < 3600.0 && !double.IsNaN(p.ExactPlayTimeSeconds) &&
                !double.IsInfinity(p.ExactPlayTimeSeconds))
                earned |= 1 << 15;
            return earned;
        }

        /// <summary>Stable Steam API names for bits 0 through 15. Index 16 intentionally has no name.</summary>
        public static readonly string[] ApiNames = new[]
        {
            "ACH_FIRST_COIN", "ACH_DEPOSIT_100", "ACH_DEPOSIT_1000", "ACH_DEPOSIT_10000",
            "ACH_DEPOSIT_100000", "ACH_VAULT_EMPTY", "ACH_FIRST_PROFICIENCY", "ACH_MASTERY_MOMENTUM",
            "ACH_MASTERY_BAGS", "ACH_MASTERY_DEPOSITS", "ACH_MASTERY_SALVAGE", "ACH_MASTERY_EXCAVATION",
            "ACH_MASTERY_ATTRACTION", "ACH_MASTERY_CHUTES", "ACH_SPEND_100_POINTS", "ACH_VAULT_UNDER_60", null
        };
    }
}
