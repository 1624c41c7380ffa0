/*
 * Converts banked coins into leaderboard scores at 1000 coins per point, capped at int.MaxValue,
 * and formats scores back as coin counts.
 */
using System;
using System.Globalization;

namespace GoldDigger
{
    public static class CollectorsRanking
    {
        public const string LeaderboardName = "totalcoins";
        public const int TopLimit = 1000;
        public const long CoinsPerScore = 1000L;
        public const long MaximumRankedCoins = int.MaxValue * CoinsPerScore;
        public static bool TryScore(long banked, out int score)
        {
            score = 0;
            if (banked <= 0) return false;
            // For example, 12,345 coins gives 12, and totals from MaximumRankedCoins upward are
            // capped.
            score = (int)Math.Min(int.MaxValue, banked / CoinsPerScore);
            return true;
        }
        public static string FormatCoins(int score)
            => (score == int.MaxValue ? "≥ " : "")
                + (Math.Max(0L, score) * CoinsPerScore).ToString("N0", CultureInfo.CurrentCulture);
    }
}
