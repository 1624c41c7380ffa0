// Stand-in for Steamworks.NET's handle and id types: SteamAPICall_t, SteamLeaderboard_t, SteamLeaderboardEntries_t, CSteamID, AppId_t.
namespace Steamworks
{
    public record struct SteamAPICall_t(ulong m_SteamAPICall)
    {
        public static readonly SteamAPICall_t Invalid = new(0);
    }

    public record struct SteamLeaderboard_t(ulong m_SteamLeaderboard);
    public record struct SteamLeaderboardEntries_t(ulong m_SteamLeaderboardEntries);
    public record struct CSteamID(ulong m_SteamID);
    public record struct AppId_t(uint m_AppId);
}
