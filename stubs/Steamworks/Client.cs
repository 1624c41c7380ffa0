// Stand-in for the Steam client's state: the user, the app's settings, their stores in a folder, and the queue RunCallbacks empties.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Steamworks
{
    interface IHandler
    {
        void Deliver(SteamAPICall_t call, object result);
    }

    sealed class AppConfig
    {
        public uint AppId { get; set; }
        public ulong CloudQuota { get; set; }
        public List<BoardConfig> Leaderboards { get; set; } = new();
        public List<string> Achievements { get; set; } = new();
    }

    sealed record BoardConfig(string Name, ELeaderboardSortMethod SortMethod, ELeaderboardDisplayType DisplayType);

    sealed class UserConfig
    {
        public ulong SteamId = 76561198000000001;
        public string Name = "Player";
        public bool CloudAccount = true, CloudApp = true;
    }

    sealed class ScoreEntry
    {
        public ulong SteamId;
        public int Score;
        public int[] Details = [];
    }

    static class Client
    {
        internal const int SmallAvatar = 1;
        static readonly JsonSerializerOptions Json = new()
        {
            IncludeFields = true, WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Converters = { new JsonStringEnumConverter() }
        };
        internal static readonly List<IHandler> Handlers = new();
        internal static readonly Dictionary<ulong, List<(LeaderboardEntry_t Entry, int[] Details)>> Downloads = new();
        static readonly List<(SteamAPICall_t Call, object Result)> _queue = new();
        static ulong _lastCall, _lastDownload;
        static int _session;
        static string _folder;
        static AppConfig _app;
        static UserConfig _user;
        static Dictionary<string, List<ScoreEntry>> _scores;
        static HashSet<string> _achieved;

        internal static bool Running => _folder != null;
        internal static AppConfig App => Require(_app);
        internal static UserConfig User => Require(_user);
        internal static Dictionary<string, List<ScoreEntry>> Scores => Require(_scores);
        internal static HashSet<string> Achieved => Require(_achieved);
        static string Remote => Path.Combine(Require(_folder), "remote");

        internal static T Require<T>(T value) => Running ? value : throw new InvalidOperationException("Steamworks is not initialized.");

        internal static void Start()
        {
            var data = Environment.GetEnvironmentVariable("GOLDDIGGER_DATA");
            var folder = Path.Combine(string.IsNullOrEmpty(data)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "GoldDigger") : data, "Steam");
            if (folder == _folder)
                return;
            Stop();
            _folder = folder;
            Directory.CreateDirectory(Remote);
            _app = Load<AppConfig>("app.json")
                ?? JsonSerializer.Deserialize<AppConfig>(typeof(Client).Assembly.GetManifestResourceStream("App.json"), Json);
            _user = Load<UserConfig>("user.json");
            if (_user == null)
                Save("user.json", _user = new UserConfig());
            _scores = Load<Dictionary<string, List<ScoreEntry>>>("leaderboards.json") ?? new();
            _achieved = Load<HashSet<string>>("achievements.json") ?? new();
        }

        internal static void Stop()
        {
            _folder = null;
            _app = null;
            _user = null;
            _scores = null;
            _achieved = null;
            _queue.Clear();
            Handlers.Clear();
            Downloads.Clear();
            _session++;
        }

        static T Load<T>(string name) where T : class
        {
            var path = Path.Combine(_folder, name);
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : null;
        }

        static void Save(string name, object value) => Write(Path.Combine(_folder, name), JsonSerializer.SerializeToUtf8Bytes(value, Json));

        internal static bool TrySave(string name, object value)
        {
            try
            {
                Save(name, value);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        internal static void Write(string path, byte[] bytes)
        {
            var temp = Path.Combine(_folder, "write.tmp");
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, path, true);
        }

        internal static string CloudPath(string name) => Require(string.IsNullOrEmpty(name) || name.Length >= 260 || name is "." or ".." ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) ? null : Path.Combine(Remote, name);

        internal static FileInfo[] CloudFiles() => new DirectoryInfo(Remote).GetFiles().OrderBy(f => f.Name, StringComparer.Ordinal).ToArray();

        internal static BoardConfig Board(SteamLeaderboard_t board) =>
            board.m_SteamLeaderboard > 0 && board.m_SteamLeaderboard <= (ulong)App.Leaderboards.Count
                ? App.Leaderboards[(int)board.m_SteamLeaderboard - 1] : null;

        internal static List<ScoreEntry> Ranked(BoardConfig board) => (Scores.GetValueOrDefault(board.Name) ?? new())
            .OrderBy(e => board.SortMethod == ELeaderboardSortMethod.k_ELeaderboardSortMethodDescending ? -(long)e.Score : e.Score).ToList();

        internal static SteamAPICall_t Download(SteamLeaderboard_t board, List<ScoreEntry> ranked, IEnumerable<int> rows)
        {
            var entries = rows.Select(i => (new LeaderboardEntry_t
            {
                m_steamIDUser = new CSteamID(ranked[i].SteamId), m_nGlobalRank = i + 1, m_nScore = ranked[i].Score,
                m_cDetails = (ranked[i].Details ?? []).Length
            }, ranked[i].Details ?? [])).ToList();
            Downloads[++_lastDownload] = entries;
            return Call(new LeaderboardScoresDownloaded_t
            {
                m_hSteamLeaderboard = board, m_hSteamLeaderboardEntries = new(_lastDownload), m_cEntryCount = entries.Count
            });
        }

        internal static void Post(object result) => _queue.Add((Require(SteamAPICall_t.Invalid), result));

        internal static SteamAPICall_t Call(object result)
        {
            var call = new SteamAPICall_t(++_lastCall);
            _queue.Add((Require(call), result));
            return call;
        }

        internal static void Run()
        {
            var batch = Require(_queue).ToArray();
            var session = _session;
            _queue.Clear();
            foreach (var (call, result) in batch)
            {
                foreach (var handler in Handlers.ToArray())
                {
                    if (session != _session)
                        return;
                    handler.Deliver(call, result);
                }
                if (result is LeaderboardScoresDownloaded_t downloaded)
                    Downloads.Remove(downloaded.m_hSteamLeaderboardEntries.m_SteamLeaderboardEntries);
            }
        }
    }
}
