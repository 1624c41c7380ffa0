// Stand-in for Steamworks.SteamUserStats: achievements and leaderboards kept in the Steam folder, results through RunCallbacks.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    public static class SteamUserStats
    {
        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            var known = Client.App.Achievements.Contains(pchName);
            pbAchieved = known && Client.Achieved.Contains(pchName);
            return known;
        }

        public static bool SetAchievement(string pchName)
        {
            if (!Client.App.Achievements.Contains(pchName))
                return false;
            Client.Achieved.Add(pchName);
            return true;
        }

        public static bool StoreStats()
        {
            Client.Post(new UserStatsStored_t
            {
                m_nGameID = Client.App.AppId,
                m_eResult = Client.TrySave("achievements.json", Client.Achieved.Order(StringComparer.Ordinal)) ? EResult.k_EResultOK : EResult.k_EResultFail
            });
            return true;
        }

        public static SteamAPICall_t FindLeaderboard(string pchLeaderboardName)
        {
            var index = Client.App.Leaderboards.FindIndex(b => b.Name == pchLeaderboardName);
            return Client.Call(new LeaderboardFindResult_t
            {
                m_hSteamLeaderboard = new SteamLeaderboard_t((ulong)(index + 1)), m_bLeaderboardFound = (byte)(index < 0 ? 0 : 1)
            });
        }

        public static ELeaderboardSortMethod GetLeaderboardSortMethod(SteamLeaderboard_t hSteamLeaderboard) =>
            Client.Board(hSteamLeaderboard)?.SortMethod ?? ELeaderboardSortMethod.k_ELeaderboardSortMethodNone;

        public static ELeaderboardDisplayType GetLeaderboardDisplayType(SteamLeaderboard_t hSteamLeaderboard) =>
            Client.Board(hSteamLeaderboard)?.DisplayType ?? ELeaderboardDisplayType.k_ELeaderboardDisplayTypeNone;

        public static SteamAPICall_t DownloadLeaderboardEntries(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardDataRequest eLeaderboardDataRequest, int nRangeStart, int nRangeEnd)
        {
            var board = Client.Board(hSteamLeaderboard);
            if (board == null)
                return SteamAPICall_t.Invalid;
            var ranked = Client.Ranked(board);
            var me = ranked.FindIndex(e => e.SteamId == Client.User.SteamId);
            var count = Math.Clamp(nRangeEnd - nRangeStart + 1, 0, ranked.Count);
            IEnumerable<int> rows = eLeaderboardDataRequest switch
            {
                ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobal =>
                    Enumerable.Range(0, ranked.Count).Where(i => i + 1 >= nRangeStart && i + 1 <= nRangeEnd),
                ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobalAroundUser when me >= 0 =>
                    Enumerable.Range(Math.Clamp(me + nRangeStart, 0, ranked.Count - count), count),
                ELeaderboardDataRequest.k_ELeaderboardDataRequestFriends when me >= 0 => [me],
                _ => []
            };
            return Client.Download(hSteamLeaderboard, ranked, rows);
        }

        public static SteamAPICall_t DownloadLeaderboardEntriesForUsers(SteamLeaderboard_t hSteamLeaderboard, CSteamID[] prgUsers, int cUsers)
        {
            var board = Client.Board(hSteamLeaderboard);
            if (board == null || cUsers < 0 || cUsers > 100 || cUsers > (prgUsers?.Length ?? 0))
                return SteamAPICall_t.Invalid;
            var users = prgUsers.Take(cUsers).Select(u => u.m_SteamID).ToHashSet();
            var ranked = Client.Ranked(board);
            return Client.Download(hSteamLeaderboard, ranked, Enumerable.Range(0, ranked.Count).Where(i => users.Contains(ranked[i].SteamId)));
        }

        public static bool GetDownloadedLeaderboardEntry(SteamLeaderboardEntries_t hSteamLeaderboardEntries, int index, out LeaderboardEntry_t pLeaderboardEntry, int[] pDetails, int cDetailsMax)
        {
            pLeaderboardEntry = default;
            if (!Client.Require(Client.Downloads).TryGetValue(hSteamLeaderboardEntries.m_SteamLeaderboardEntries, out var entries) ||
                index < 0 || index >= entries.Count)
                return false;
            var (entry, details) = entries[index];
            pLeaderboardEntry = entry;
            if (pDetails != null)
                Array.Copy(details, pDetails, Math.Clamp(cDetailsMax, 0, Math.Min(pDetails.Length, details.Length)));
            return true;
        }

        public static SteamAPICall_t UploadLeaderboardScore(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardUploadScoreMethod eLeaderboardUploadScoreMethod, int nScore, int[] pScoreDetails, int cScoreDetailsCount)
        {
            var board = Client.Board(hSteamLeaderboard);
            var force = eLeaderboardUploadScoreMethod == ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodForceUpdate;
            if (board == null || !force && eLeaderboardUploadScoreMethod != ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest ||
                cScoreDetailsCount < 0 || cScoreDetailsCount > 64 || cScoreDetailsCount > (pScoreDetails?.Length ?? 0))
                return SteamAPICall_t.Invalid;
            var user = Client.User.SteamId;
            var before = Client.Scores.GetValueOrDefault(board.Name) ?? new();
            var previous = Client.Ranked(board).FindIndex(e => e.SteamId == user) + 1;
            var mine = before.Find(e => e.SteamId == user);
            var changed = mine == null || (force ? nScore != mine.Score
                : board.SortMethod == ELeaderboardSortMethod.k_ELeaderboardSortMethodDescending ? nScore > mine.Score : nScore < mine.Score);
            var after = new List<ScoreEntry>(before);
            var entry = new ScoreEntry { SteamId = user, Score = nScore, Details = pScoreDetails?[..cScoreDetailsCount] ?? [] };
            if (changed)
            {
                after.Remove(mine);
                after.Add(entry);
            }
            else if (force)
                after[after.IndexOf(mine)] = entry;
            Client.Scores[board.Name] = after;
            var saved = Client.TrySave("leaderboards.json", Client.Scores);
            if (!saved)
                Client.Scores[board.Name] = before;
            return Client.Call(new LeaderboardScoreUploaded_t
            {
                m_bSuccess = (byte)(saved ? 1 : 0), m_hSteamLeaderboard = hSteamLeaderboard, m_nScore = nScore,
                m_bScoreChanged = (byte)(saved && changed ? 1 : 0),
                m_nGlobalRankNew = Client.Ranked(board).FindIndex(e => e.SteamId == user) + 1, m_nGlobalRankPrevious = previous
            });
        }
    }
}
