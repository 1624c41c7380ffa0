// Stand-in for Steamworks.SteamUser, SteamUtils, SteamFriends, SteamUserStats and SteamRemoteStorage: the client interfaces the game calls.
using System;

namespace Steamworks
{
    public static class SteamUser
    {
        public static bool BLoggedOn() => throw new NotImplementedException();
        public static CSteamID GetSteamID() => throw new NotImplementedException();
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID() => throw new NotImplementedException();
        public static bool GetImageSize(int iImage, out uint pnWidth, out uint pnHeight) => throw new NotImplementedException();
        public static bool GetImageRGBA(int iImage, byte[] pubDest, int nDestBufferSize) => throw new NotImplementedException();
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() => throw new NotImplementedException();
        public static string GetFriendPersonaName(CSteamID steamIDFriend) => throw new NotImplementedException();
        public static bool RequestUserInformation(CSteamID steamIDUser, bool bRequireNameOnly) => throw new NotImplementedException();
        public static int GetSmallFriendAvatar(CSteamID steamIDFriend) => throw new NotImplementedException();
    }

    public static class SteamUserStats
    {
        public static bool GetAchievement(string pchName, out bool pbAchieved) => throw new NotImplementedException();
        public static bool SetAchievement(string pchName) => throw new NotImplementedException();
        public static bool StoreStats() => throw new NotImplementedException();
        public static SteamAPICall_t FindLeaderboard(string pchLeaderboardName) => throw new NotImplementedException();
        public static ELeaderboardSortMethod GetLeaderboardSortMethod(SteamLeaderboard_t hSteamLeaderboard) => throw new NotImplementedException();
        public static ELeaderboardDisplayType GetLeaderboardDisplayType(SteamLeaderboard_t hSteamLeaderboard) => throw new NotImplementedException();
        public static SteamAPICall_t DownloadLeaderboardEntries(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardDataRequest eLeaderboardDataRequest, int nRangeStart, int nRangeEnd) => throw new NotImplementedException();
        public static SteamAPICall_t DownloadLeaderboardEntriesForUsers(SteamLeaderboard_t hSteamLeaderboard, CSteamID[] prgUsers, int cUsers) => throw new NotImplementedException();
        public static bool GetDownloadedLeaderboardEntry(SteamLeaderboardEntries_t hSteamLeaderboardEntries, int index, out LeaderboardEntry_t pLeaderboardEntry, int[] pDetails, int cDetailsMax) => throw new NotImplementedException();
        public static SteamAPICall_t UploadLeaderboardScore(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardUploadScoreMethod eLeaderboardUploadScoreMethod, int nScore, int[] pScoreDetails, int cScoreDetailsCount) => throw new NotImplementedException();
    }

    public static class SteamRemoteStorage
    {
        public static bool FileWrite(string pchFile, byte[] pvData, int cubData) => throw new NotImplementedException();
        public static int FileRead(string pchFile, byte[] pvData, int cubDataToRead) => throw new NotImplementedException();
        public static int GetFileSize(string pchFile) => throw new NotImplementedException();
        public static int GetFileCount() => throw new NotImplementedException();
        public static string GetFileNameAndSize(int iFile, out int pnFileSizeInBytes) => throw new NotImplementedException();
        public static bool GetQuota(out ulong pnTotalBytes, out ulong puAvailableBytes) => throw new NotImplementedException();
        public static bool IsCloudEnabledForAccount() => throw new NotImplementedException();
        public static bool IsCloudEnabledForApp() => throw new NotImplementedException();
    }
}
