/*
 * Converts run times to whole milliseconds, formats them as hours:minutes:seconds.milliseconds,
 * and decides which leaderboard entries to show: one best entry per friend, plus whether a player
 * ranks outside the top list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GoldDigger
{
    public sealed class SpeedrunEntry
    {
        public ulong SteamId; public string Name; public int GlobalRank; public int Milliseconds; public int BankedThousands;
    }

    public static class SpeedrunRanking
    {
        public static bool TryMilliseconds(double seconds,out int milliseconds)
        {
            milliseconds=0;
            // Rejects NaN, infinite, non-positive and overflowing times. Rounding up turns 0.0001
            // seconds into 1 ms rather than 0.
            if(double.IsNaN(seconds)||double.IsInfinity(seconds)||seconds<=0||seconds*1000.0>int.MaxValue) return false;
            milliseconds=(int)Math.Ceiling(seconds*1000.0); return milliseconds>0;
        }

        public static string FormatTime(int milliseconds)
        {
            long value=Math.Max(0,milliseconds);
            // For example, 3723004 ms becomes 01:02:03.004, and negative input shows as zero.
            return string.Format("{0:00}:{1:00}:{2:00}.{3:000}",value/3600000,(value/60000)%60,(value/1000)%60,value%1000);
        }

        // Display each friend once, by their best captured global rank, ordered by that rank.
        public static List<SpeedrunEntry> FriendsTopTen(IEnumerable<SpeedrunEntry> entries,ulong self)
        {
            return entries.GroupBy(e=>e.SteamId).Select(g=>g.OrderBy(e=>e.GlobalRank).First())
                .OrderBy(e=>e.GlobalRank).Take(10).ToList();
        }

        public static bool ShowSeparateSelf(SpeedrunEntry entry,int topLimit=100)
        {
            // A null entry is never shown on its own. With the default limit, rank 101 is shown
            // separately.
            return entry!=null && entry.GlobalRank>topLimit;
        }
    }
}
