// Stand-in for Steamworks.NET's handle and id types: SteamAPICall_t, SteamLeaderboard_t, SteamLeaderboardEntries_t, CSteamID, AppId_t.
using System;

namespace Steamworks
{
    [Serializable]
    public struct SteamAPICall_t : IEquatable<SteamAPICall_t>
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0x0);
        public ulong m_SteamAPICall;
        public SteamAPICall_t(ulong value) => m_SteamAPICall = value;
        public override string ToString() => m_SteamAPICall.ToString();
        public override bool Equals(object other) => other is SteamAPICall_t o && this == o;
        public bool Equals(SteamAPICall_t other) => m_SteamAPICall == other.m_SteamAPICall;
        public override int GetHashCode() => m_SteamAPICall.GetHashCode();
        public static bool operator ==(SteamAPICall_t x, SteamAPICall_t y) => x.m_SteamAPICall == y.m_SteamAPICall;
        public static bool operator !=(SteamAPICall_t x, SteamAPICall_t y) => !(x == y);
        public static explicit operator SteamAPICall_t(ulong value) => new SteamAPICall_t(value);
        public static explicit operator ulong(SteamAPICall_t that) => that.m_SteamAPICall;
    }

    [Serializable]
    public struct SteamLeaderboard_t : IEquatable<SteamLeaderboard_t>
    {
        public ulong m_SteamLeaderboard;
        public SteamLeaderboard_t(ulong value) => m_SteamLeaderboard = value;
        public override string ToString() => m_SteamLeaderboard.ToString();
        public override bool Equals(object other) => other is SteamLeaderboard_t o && this == o;
        public bool Equals(SteamLeaderboard_t other) => m_SteamLeaderboard == other.m_SteamLeaderboard;
        public override int GetHashCode() => m_SteamLeaderboard.GetHashCode();
        public static bool operator ==(SteamLeaderboard_t x, SteamLeaderboard_t y) => x.m_SteamLeaderboard == y.m_SteamLeaderboard;
        public static bool operator !=(SteamLeaderboard_t x, SteamLeaderboard_t y) => !(x == y);
        public static explicit operator SteamLeaderboard_t(ulong value) => new SteamLeaderboard_t(value);
        public static explicit operator ulong(SteamLeaderboard_t that) => that.m_SteamLeaderboard;
    }

    [Serializable]
    public struct SteamLeaderboardEntries_t : IEquatable<SteamLeaderboardEntries_t>
    {
        public ulong m_SteamLeaderboardEntries;
        public SteamLeaderboardEntries_t(ulong value) => m_SteamLeaderboardEntries = value;
        public override string ToString() => m_SteamLeaderboardEntries.ToString();
        public override bool Equals(object other) => other is SteamLeaderboardEntries_t o && this == o;
        public bool Equals(SteamLeaderboardEntries_t other) => m_SteamLeaderboardEntries == other.m_SteamLeaderboardEntries;
        public override int GetHashCode() => m_SteamLeaderboardEntries.GetHashCode();
        public static bool operator ==(SteamLeaderboardEntries_t x, SteamLeaderboardEntries_t y) => x.m_SteamLeaderboardEntries == y.m_SteamLeaderboardEntries;
        public static bool operator !=(SteamLeaderboardEntries_t x, SteamLeaderboardEntries_t y) => !(x == y);
        public static explicit operator SteamLeaderboardEntries_t(ulong value) => new SteamLeaderboardEntries_t(value);
        public static explicit operator ulong(SteamLeaderboardEntries_t that) => that.m_SteamLeaderboardEntries;
    }

    [Serializable]
    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;
        public CSteamID(ulong ulSteamID) => m_SteamID = ulSteamID;
        public override string ToString() => m_SteamID.ToString();
        public override bool Equals(object other) => other is CSteamID o && this == o;
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public static bool operator ==(CSteamID x, CSteamID y) => x.m_SteamID == y.m_SteamID;
        public static bool operator !=(CSteamID x, CSteamID y) => !(x == y);
        public static explicit operator CSteamID(ulong value) => new CSteamID(value);
        public static explicit operator ulong(CSteamID that) => that.m_SteamID;
    }

    [Serializable]
    public struct AppId_t : IEquatable<AppId_t>
    {
        public uint m_AppId;
        public AppId_t(uint value) => m_AppId = value;
        public override string ToString() => m_AppId.ToString();
        public override bool Equals(object other) => other is AppId_t o && this == o;
        public bool Equals(AppId_t other) => m_AppId == other.m_AppId;
        public override int GetHashCode() => m_AppId.GetHashCode();
        public static bool operator ==(AppId_t x, AppId_t y) => x.m_AppId == y.m_AppId;
        public static bool operator !=(AppId_t x, AppId_t y) => !(x == y);
        public static explicit operator AppId_t(uint value) => new AppId_t(value);
        public static explicit operator uint(AppId_t that) => that.m_AppId;
    }
}
