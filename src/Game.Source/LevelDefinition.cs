/*
 * Describes playable levels as assets, finds them at runtime, maps each level to its save file,
 * runs a level's pause and proficiency menus with autosave, and keeps a per-owner lifetime record
 * of coins banked per run. LevelCatalog loads and caches every LevelDefinition from Resources, and
 * its MatchesSave check is what LifetimeCoinStats.ImportSave uses to accept a save for a level.
 * LevelPrototypeController saves through SaveManager every 30 unscaled seconds, on focus loss, on
 * quit and before leaving through the pause menu. LifetimeCoinStats merges disk, backup and
 * snapshot data by keeping the larger value for each run.
 */
using System;
using System.Linq;
using UnityEngine;

namespace GoldDigger
{
    /// <summary>
    /// Pairs a display label with the name of a board that is no longer current; LeaderboardNameAt
    /// and LeaderboardLabelAt read these entries from index 1 up.
    /// </summary>
    [Serializable]
    public sealed class ArchivedLeaderboard
    {
        public string label;
        public string leaderboardName;
    }

    [CreateAssetMenu(menuName = "One Million Coins/Level")]
    public sealed class LevelDefinition : ScriptableObject
    {
        [Tooltip("Permanent save identity. Keep this when renaming or retheming a level.")]
        public string id;
        public string title;
        public int order;
        public string scenePath;
        public string leaderboardName;
        public string leaderboardLabel;
        /// <summary>
        /// Position k here is leaderboard index k+1, and the last entry is treated as the original
        /// board.
        /// </summary>
        public ArchivedLeaderboard[] archivedLeaderboards = Array.Empty<ArchivedLeaderboard>();
        public SkillTreeDefinition skillTree;

        /// <summary>
        /// Prototype levels are left out of ReleaseLevels and are not credited by
        /// LifetimeCoinStats.ImportSave.
        /// </summary>
        [Tooltip("Empty development level: no coin field or ranked completions yet.")]
        public bool prototype;

        /// <summary>
        /// Falls back to id when the title is null, empty or whitespace.
        /// </summary>
        public string Title => string.IsNullOrWhiteSpace(title) ? id : title;
        /// <summary>
        /// Index 0 is the current board and 1..Length the archived ones; a null array counts as no
        /// archived boards.
        /// </summary>
        public int LeaderboardCount => 1 + (archivedLeaderboards?.Length ?? 0);
        /// <summary>
        /// Index 0, negatives and anything past the end all fall back to the current board, so a
        /// null array is never indexed; with two archived entries the count is 3, index 2 reads
        /// archivedLeaderboards[1] and index 5 reads leaderboardName.
        /// </summary>
        public string LeaderboardNameAt(int index) =>
            index <= 0 || index >= LeaderboardCount ? leaderboardName : archivedLeaderboards[index - 1].leaderboardName;

        /// <summary>
        /// Same index rules as LeaderboardNameAt, returning labels instead.
        /// </summary>
        public string LeaderboardLabelAt(int index) =>
            index <= 0 || index >= LeaderboardCount ? leaderboardLabel : archivedLeaderboards[index - 1].label;

        /// <summary>
        /// The last archived board, or the current one when the array is empty or null.
        /// </summary>
        public string OriginalLeaderboardName => LeaderboardNameAt(LeaderboardCount - 1);
    }

    public static class LevelCatalog
    {
        public const string VaultId = "vault";
        public const string SecondLevelId = "level-2";
        /// <summary>
        /// Filled on first access to All and cleared by Reset.
        /// </summary>
        private static LevelDefinition[] _all;
        /// <summary>
        /// Loads every LevelDefinition under a Resources folder named Levels, ordered by order and
        /// then by id with ordinal comparison, so ties sort the same regardless of culture.
        /// </summary>
        public static LevelDefinition[] All => _all ??= Resources.LoadAll<LevelDefinition>("Levels")
            .OrderBy(level => level.order)
            .ThenBy(level => level.id, StringComparer.Ordinal)
            .ToArray();
        public static LevelDefinition Vault => Get(VaultId);
        /// <summary>
        /// Builds a new array on each access.
        /// </summary>
        public static LevelDefinition[] ReleaseLevels => All.Where(level => !level.prototype).ToArray();
        /// <summary>
        /// Returns the first level with that exact id, or null when none matches; Vault relies on
        /// this too.
        /// </summary>
        public static LevelDefinition Get(string id) => Array.Find(All, level => level.id == id);
        public static LevelDefinition ForScene(string path) => Array.Find(All, level => level.scenePath == path);

        /// <summary>
        /// A save with no levelId counts as a vault save. Every level needs a skill tree to match;
        /// the vault defers its identity check to VaultRulesets, while other levels need an empty
        /// vaultRulesetId and the save's skillTreeId equal to the level's tree id.
        /// </summary>
        public static bool MatchesSave(GameSaveData data, LevelDefinition level) =>
            data != null && level != null &&
            (string.IsNullOrEmpty(data.levelId) ? level.id == VaultId : data.levelId == level.id) &&
            level.skillTree != null &&
            (level.id == VaultId
                ? VaultRulesets.ValidSaveIdentity(data, level)
                : string.IsNullOrEmpty(data.vaultRulesetId) && data.skillTreeId == level.skillTree.Id);

        public static string SavePath(LevelDefinition level, string persistentPath)
        {
            if (level == null) throw new ArgumentNullException(nameof(level));
            // The vault passes two candidate paths to SaveManager.ResolveSavePath:
            // bunker-save.json inside persistentPath and one in a GoldDigger folder beside it.
            if (level.id == VaultId)
            {
                return SaveManager.ResolveSavePath(
                    System.IO.Path.Combine(persistentPath, "bunker-save.json"),
                    System.IO.Path.Combine(System.IO.Path.GetDirectoryName(persistentPath), "GoldDigger", "bunker-save.json"));
            }
            // Limiting the id to letters, digits, '-' and '_' keeps separators and dots out of the
            // file name; an empty or whitespace id throws.
            if (!string.IsNullOrWhiteSpace(level.id) && level.id.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_'))
                return System.IO.Path.Combine(persistentPath, "level-" + level.id + ".json");
            throw new InvalidOperationException("Level IDs must contain only letters, numbers, '-' and '_'.");
        }

        /// <summary>
        /// Runs as a play session starts, before scenes load, so a level list cached in an earlier
        /// session is dropped and reloaded on next access.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        public static void Reset() => _all = null;
    }

    /// <summary>
    /// Order 100 makes this Update run after components with the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class LevelPrototypeController : MonoBehaviour
    {
        [SerializeField] private GameProgressManager progress;
        [SerializeField] private SaveManager saves;
        [SerializeField] private FirstPersonController player;
        [SerializeField] private Camera playerCamera;
        private readonly LevelSkillTreePanel _tree = new LevelSkillTreePanel();
        /// <summary>
        /// At most one is true; both false means play mode with the HUD.
        /// </summary>
        private bool _paused, _skills;
        /// <summary>
        /// Last save failure text, shown under the pause buttons.
        /// </summary>
        private string _message;
        /// <summary>
        /// Unscaled time of the next autosave.
        /// </summary>
        private float _nextSave;

        /// <summary>
        /// Lets a caller assign the four references instead of the serialized fields; it must run
        /// before Start, which uses all of them.
        /// </summary>
        public void Configure(GameProgressManager state, SaveManager store, FirstPersonController mover, Camera camera)
        {
            progress = state; saves = store; player = mover; playerCamera = camera;
        }

        private void Start()
        {
            GameInput.Ensure();
            saves.Initialize(null, progress);
            player.Initialize(playerCamera.transform);
            SetMenu(false, false);
            // Unscaled time keeps the autosave clock running while menus hold timeScale at 0.
            _nextSave = Time.unscaledTime + 30f;
        }

        private void Update()
        {
            // No input or autosave while a scene load is in progress.
            if (GameNavigation.IsLoading) return;
            // Back opens pause from play and closes whichever menu is open; the proficiency key
            // toggles its panel and always closes pause. Because of the else, Back wins when both
            // are pressed in one frame.
            if (GameInput.BackPressed) SetMenu(!_paused && !_skills, false);
            else if (GameInput.Pressed("Proficiencies")) SetMenu(false, !_skills);
            if (Time.unscaledTime >= _nextSave)
            {
                saves.Save();
                _nextSave = Time.unscaledTime + 30f;
            }
        }

        /// <summary>
        /// The single place that switches modes: any open menu disables player movement, stops game
        /// time and frees the cursor, which is shown only when the player is not on a controller.
        /// </summary>
        private void SetMenu(bool pause, bool skills)
        {
            _paused = pause; _skills = skills; player.enabled = !pause && !skills;
            Time.timeScale = pause || skills ? 0 : 1;
            Cursor.lockState = pause || skills ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = (pause || skills) && !GameInput.UsesController;
        }

        private void OnApplicationFocus(bool focused)
        {
            // Losing focus saves and opens the pause menu so the game is frozen on return; the
            // null check covers a controller whose references were never set.
            if (!focused && saves != null) {
                saves.Save(); SetMenu(true, false);
            }
        }

        private void OnApplicationQuit()
        {
            if (saves != null) saves.Save();
        }

        /// <summary>
        /// Menus leave timeScale at 0, so it is restored here so the next scene does not start
        /// frozen.
        /// </summary>
        private void OnDestroy() => Time.timeScale = 1f;

        private void OnGUI()
        {
            VaultUI.Ensure();
            VaultTheme theme = VaultUI.Theme;
            // Lays out in a 1280x800 design space scaled uniformly by the smaller axis ratio; on
            // 1920x1080 the scale is min(1.5, 1.35) = 1.35, so Draw gets about 1422x800 and the
            // wider axis gains room. The previous matrix is restored afterwards.
            const float designWidth = 1280f, designHeight = 800f;
            float scale = Mathf.Min(Screen.width / designWidth, Screen.height / designHeight);
            var previous = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
            Draw(Screen.width / scale, Screen.height / scale);
            GUI.matrix = previous;
        }

        public void Draw(float width, float height)
        {
            VaultTheme theme = VaultUI.Theme;
            // Play mode shows only the title and controls hint and returns before menu navigation
            // begins.
            if (!_paused && !_skills)
            {
                GUI.Label(new Rect(28, 22, 500, 42), progress.Level.Title, theme.Heading);
                GUI.Label(new Rect(28, height - 52, width - 56, 30),
                    "Move · WASD     Jump · Space     Proficiencies · Q     Pause · Esc", theme.Small);
                return;
            }

            VaultTheme.DrawBackdrop(new Rect(0, 0, width, height));
            // Begin and End bracket the menu buttons and must stay paired; each menu uses its own
            // id.
            MenuNavigation.Begin(_skills ? "level-proficiencies" : "level-pause");
            if (_skills)
            {
                _tree.Draw(new Rect(60, 40, width - 120, height - 124), progress);
                if (VaultUI.ActionButton(new Rect(width - 260, height - 68, 200, 42), "Close", theme.Compact))
                    SetMenu(false, false);
            }
            else
            {
                // Centered 420x418 panel; buttons sit 66 units apart from y+86, and the message
                // label sits below them at y+350.
                var rect = new Rect((width - 420) / 2f, (height - 418) / 2f, 420, 418);
                theme.Panel(rect);
                GUI.Label(new Rect(rect.x + 24, rect.y + 22, 372, 40), "Paused", theme.Title);
                if (VaultUI.ActionButton(new Rect(rect.x + 24, rect.y + 86, 372, 54), "Resume", theme.Primary))
                    SetMenu(false, false);
                if (VaultUI.ActionButton(new Rect(rect.x + 24, rect.y + 152, 372, 54), "Proficiencies", theme.Button))
                    SetMenu(false, true);
                if (VaultUI.ActionButton(new Rect(rect.x + 24, rect.y + 218, 372, 54), "Main menu", theme.Button))
                {
                    // Leaves only after a successful save; on failure the panel stays open and
                    // shows the save manager's status or a default message.
                    if (saves.Save())
                        GameNavigation.MainMenu();
                    else
                        _message = saves.StatusMessage ?? "Save failed · Please retry";
                }
                // Same save-first rule as Main menu.
                if (VaultUI.ActionButton(new Rect(rect.x + 24, rect.y + 284, 372, 54), "Quit Game", theme.Button))
                {
                    if (saves.Save())
                        GameNavigation.Quit();
                    else
                        _message = saves.StatusMessage ?? "Save failed · Please retry";
                }
                GUI.Label(new Rect(rect.x + 24, rect.y + 350, 372, 50), _message ?? "", theme.Small);
            }
            MenuNavigation.End();
        }
    }

    /// <summary>
    /// Keeps the highest banked total seen for each run id, with TotalBanked as their sum, stored
    /// per owner at _path with a .bak copy. When files cannot be read it becomes unavailable and
    /// records nothing until a reload or a merged snapshot restores it.
    /// </summary>
    public sealed class LifetimeCoinStats
    {
        [Serializable]
        private sealed class RunTotal
        {
            public string id;
            public long banked;
        }

        [Serializable]
        private sealed class Data
        {
            public string ownerId;
            public RunTotal[] runs;
            public string checksum;
            /// <summary>
            /// Files are written as version 2 with owner and checksum; version 1 is read only for a
            /// store without an owner.
            /// </summary>
            public int version = 2;
        }

        /// <summary>
        /// Upper bound for a single run's value, checked on read and in Record.
        /// </summary>
        private const long MaximumRunTotal = 2147483648000000L;
        private readonly string _path;
        /// <summary>
        /// Second store at another path, kept in step by FlushRecoveryCopy.
        /// </summary>
        private LifetimeCoinStats _recoveryCopy;
        private readonly System.Collections.Generic.Dictionary<string, long> _runs = new System.Collections.Generic.Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// _dirty marks unsaved gains; _recoveredBackup means the next write must not turn the
        /// current primary into the new .bak; _futureVersion means the last read found a newer
        /// format, which blocks recovery; _recovering means memory was reset from a snapshot, so
        /// Flush copies aside and overwrites both files.
        /// </summary>
        private bool _dirty, _recoveredBackup, _futureVersion, _recovering;

        public string OwnerId { get; }
        public bool Available { get; private set; } = true;
        public string ProfilePath => _path;
        public long TotalBanked { get; private set; }
        public string HistoryIssue { get; private set; }
        /// <summary>
        /// HistoryIssue is only ever set, so one issue blocks uploads for the life of this object.
        /// </summary>
        public bool UploadEligible => Available && HistoryIssue == null;

        public LifetimeCoinStats(string path, string ownerId = null)
        {
            _path = path; OwnerId = ownerId ?? "";
            // With neither file present the store starts empty and available.
            if (!System.IO.File.Exists(path) && !System.IO.File.Exists(path + ".bak"))
                return;
            if (ReadFile(path, out var rows))
            {
                // Freshly loaded data matches disk, so it is not dirty; only gains from the backup
                // set _dirty again, which then marks the data as recovered.
                Apply(rows); _dirty = false;
                // ReadFile resets _futureVersion per call, so the check after a failed backup read
                // reflects the backup; a newer-format file in either place makes the store
                // unavailable, and an unreadable primary falls back to the backup.
                if (ReadFile(path + ".bak", out var backup)) { Apply(backup); _recoveredBackup = _dirty; }
                else if (_futureVersion) Available = false;
            }
            else if (_futureVersion)
                Available = false;
            else if (ReadFile(path + ".bak", out rows))
            { Apply(rows); _recoveredBackup = _dirty = true; }
            else
                Available = false;
        }

        /// <summary>
        /// Fails if the other store is unavailable, has no files there, or the merge fails; the
        /// copy is kept even then, so later flushes still sync with it.
        /// </summary>
        internal bool UseRecoveryCopy(string path)
        {
            _recoveryCopy = new LifetimeCoinStats(path, OwnerId);
            return _recoveryCopy.Available && (System.IO.File.Exists(path) || System.IO.File.Exists(path + ".bak")) &&
                MergeSnapshot(_recoveryCopy.Snapshot());
        }

        /// <summary>
        /// A true future flag also stops MergeSnapshot and ReloadIfUnavailable from recovering.
        /// </summary>
        internal void RequireHistoryRecovery(bool future)
        {
            Available = false;
            _futureVersion |= future;
        }

        /// <summary>
        /// No copy counts as success; otherwise this data is pushed into the copy, the copy writes
        /// itself, and its merged data is pulled back, so both end with the larger value per run.
        /// </summary>
        private bool FlushRecoveryCopy() => _recoveryCopy == null || _recoveryCopy.MergeSnapshot(Snapshot()) &&
            _recoveryCopy.Flush() && MergeSnapshot(_recoveryCopy.Snapshot());

        private bool ReadFile(string path, out System.Collections.Generic.Dictionary<string, long> rows)
        {
            return ReadFile(path, out rows, out _);
        }

        private bool ReadFile(string path, out System.Collections.Generic.Dictionary<string, long> rows, out bool inaccessible)
        {
            // Every read resets _futureVersion, so callers check it right after the read they care
            // about.
            rows = null; inaccessible = false; _futureVersion = false;
            try
            {
                // A missing file returns false with inaccessible left false; only IO, access and
                // path errors set inaccessible.
                return System.IO.File.Exists(path) &&
                    TryParse(System.IO.File.ReadAllText(path), OwnerId, OwnerId.Length == 0, out rows, out _futureVersion);
            }
            catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException or ArgumentException)
            {
                inaccessible = true;
                return false;
            }
        }

        private bool ReloadIfUnavailable()
        {
            if (Available) return true;
            // A newer-format file cannot be recovered, and with no files there is nothing to
            // reload.
            if (_futureVersion || !System.IO.File.Exists(_path) && !System.IO.File.Exists(_path + ".bak")) return false;
            // Reads disk into a fresh store and merges its runs, keeping higher values already in
            // memory.
            var replacement = new LifetimeCoinStats(_path, OwnerId);
            if (!replacement.Available || !Apply(replacement._runs)) return false;
            Available = true;
            _recoveredBackup = replacement._recoveredBackup;
            _dirty |= replacement._dirty;
            return true;
        }

        /// <summary>
        /// Rejects the whole file on any bad row: version 1 only when legacy is allowed, version 2
        /// only for the matching owner (null read as empty). Each run needs a unique non-empty id
        /// of at most 160 characters and a value from 0 to MaximumRunTotal; the checked sum throws
        /// on overflow, which is caught as failure.
        /// </summary>
        private static bool TryParse(string json, string owner, bool legacy,
            out System.Collections.Generic.Dictionary<string, long> rows, out bool future)
        {
            rows = null; future = false;
            try
            {
                var data = UnityEngine.JsonUtility.FromJson<Data>(json);
                // future is reported even when parsing then fails, so callers can tell a newer
                // file from a damaged one.
                if (data != null && data.version > 2) future = true;
                if (data == null || data.runs == null || data.version < 1 || data.version > 2 ||
                    data.version == 1 && !legacy || data.version == 2 && (data.ownerId ?? "") != owner)
                    return false;
                var parsed = new System.Collections.Generic.Dictionary<string, long>(StringComparer.Ordinal);
                long total = 0;
                foreach (var run in data.runs)
                {
                    if (run == null || string.IsNullOrEmpty(run.id) || run.id.Length > 160 ||
                        run.banked < 0 || run.banked > MaximumRunTotal || !parsed.TryAdd(run.id, run.banked))
                        return false;
                    total = checked(total + run.banked);
                }
                // The stored checksum must equal one recomputed from the parsed rows.
                if (data.version == 2 && data.checksum != Checksum(owner, parsed)) return false;
                rows = parsed;
                return true;
            }
            catch (Exception error) when (error is ArgumentException or OverflowException) { return false; }
        }

        /// <summary>
        /// Ordinal key order gives equal contents the same JSON and so the same checksum.
        /// </summary>
        private static RunTotal[] SortedRows(System.Collections.Generic.Dictionary<string, long> rows) =>
            rows.OrderBy(row => row.Key, System.StringComparer.Ordinal)
                .Select(row => new RunTotal { id = row.Key, banked = row.Value }).ToArray();

        /// <summary>
        /// Hashes the same shape Snapshot writes, with the checksum field empty.
        /// </summary>
        private static string Checksum(string owner, System.Collections.Generic.Dictionary<string, long> rows) =>
            BankingReceipt.Hash(UnityEngine.JsonUtility.ToJson(new Data
                { ownerId = owner, runs = SortedRows(rows), checksum = null }));

        /// <summary>
        /// The output passes TryParse for the same owner, so it can be merged into other stores.
        /// </summary>
        public string Snapshot() => UnityEngine.JsonUtility.ToJson(new Data
            { ownerId = OwnerId, runs = SortedRows(_runs), checksum = Checksum(OwnerId, _runs) });

        public static bool SnapshotScore(string json, string owner, out int score)
        {
            // Stays -1 when parsing fails; version 1 data is not accepted here.
            score = -1;
            return TryParse(json, owner, false, out var rows, out _) &&
                CollectorsRanking.TryScore(System.Linq.Enumerable.Sum(rows.Values), out score);
        }

        public static bool ValidSnapshot(string json, string owner, out bool future) =>
            TryParse(json, owner, false, out _, out future);

        /// <summary>
        /// Two passes make the merge all-or-nothing: the first sums each run's gain and returns
        /// false before any change if TotalBanked would overflow; the second keeps the larger value
        /// per run. With stored {a:100} and rows {a:150, b:20}, the gain is 70, a becomes 150, b is
        /// added and TotalBanked rises by 70.
        /// </summary>
        private bool Apply(System.Collections.Generic.Dictionary<string, long> rows)
        {
            long gained = 0;
            foreach (var row in rows)
            {
                _runs.TryGetValue(row.Key, out var old);
                long delta = Math.Max(0, row.Value - old);
                if (gained > long.MaxValue - delta || TotalBanked > long.MaxValue - gained - delta)
                    return false;
                gained += delta;
            }
            foreach (var row in rows)
                if (!_runs.TryGetValue(row.Key, out var old) || row.Value > old) _runs[row.Key] = row.Value;
            TotalBanked += gained;
            // A new zero row is stored but does not set _dirty.
            if (gained > 0) _dirty = true;
            return true;
        }

        public bool MergeSnapshot(string json)
        {
            if (!TryParse(json, OwnerId, false, out var rows, out _)) return false;
            // An unavailable store not blocked by a newer format drops its in-memory data and
            // adopts the snapshot, entering recovery so the next Flush keeps copies of the old
            // files and rewrites both.
            if (!Available)
            {
                if (_futureVersion) return false;
                _runs.Clear(); TotalBanked = 0;
                _recovering = true; Available = true;
            }
            return Apply(rows);
        }

        public bool ImportLegacy(string path)
        {
            try { return System.IO.File.Exists(path) && ImportLegacySnapshot(System.IO.File.ReadAllText(path)); }
            catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException or ArgumentException) { return false; }
        }

        /// <summary>
        /// An empty owner with legacy allowed admits version 1 files and ownerless version 2 files.
        /// </summary>
        internal bool ImportLegacySnapshot(string json) =>
            Available && TryParse(json, "", true, out var rows, out _) && Apply(rows);

        public void Record(string id, long banked)
        {
            // Invalid input is ignored silently, as is a value at or below the stored one or a
            // rise that would overflow TotalBanked. With 500 stored, recording 800 stores 800 and
            // adds 300.
            if (!ReloadIfUnavailable() || string.IsNullOrEmpty(id) || id.Length > 160 ||
                banked < 0 || banked > MaximumRunTotal) return;
            _runs.TryGetValue(id, out var old);
            if (banked <= old || TotalBanked > long.MaxValue - (banked - old)) return;
            _runs[id] = banked; TotalBanked += banked - old; _dirty = true;
        }

        public bool RecordVault(string id, int completedVaults, int banked)
        {
            if (completedVaults < 0 || banked < 0 || banked > GameProgressManager.TotalCoinGoal)
            { HistoryIssue = "Banking history needs recovery"; return false; }
            // Each completed vault is worth a full coin goal: with goal G, 2 vaults and 300 banked
            // coins record 2G+300.
            Record(id, completedVaults * (long)GameProgressManager.TotalCoinGoal + banked);
            // Record may have tried to reload, so availability is the result.
            return Available;
        }

        public void ImportSave(string path, LevelDefinition level)
        {
            if (level == null || level.prototype || !Available) return;
            // Tries the save and then its backup; a missing, unreadable or invalid file moves on,
            // while the first valid one is recorded and ends the loop.
            foreach (var file in new[] { path, path + ".bak" })
            {
                try
                {
                    if (!System.IO.File.Exists(file)) continue;
                    var data = UnityEngine.JsonUtility.FromJson<GameSaveData>(System.IO.File.ReadAllText(file));
                    if (!LevelCatalog.MatchesSave(data, level)
                        || data.version is < 2 or > GameSaveData.CurrentVersion
                        || data.completedVaults < 0 || data.collectedCoins is < 0 or > GameProgressManager.TotalCoinGoal || data.money < 0 || data.carriedCoins < 0 || data.trapCoins < 0
                        || !GameProgressManager.ValidSpills(data) || !GameProgressManager.ValidFinalCoin(data)) continue;
                    // An owner or receipt problem sets HistoryIssue and stops without trying the
                    // backup.
                    if (!BankingProfiles.MayCredit(data.statisticsOwnerId, OwnerId))
                    { HistoryIssue = "Saved run belongs to another account"; break; }
                    if (!BankingReceipt.Valid(data))
                    { HistoryIssue = "Banking history needs recovery"; break; }
                    // Completed vaults count only for save version 24 and later; older saves
                    // credit only the banked coins.
                    RecordVault(RunId(data, level), data.version >= 24 ? data.completedVaults : 0, BankingReceipt.Banked(data));
                }
                catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException or ArgumentException) { continue; }
                break;
            }
        }

        public static string DefaultPath => BankingProfiles.PathForOwner(BankingProfiles.Root, BankingProfiles.CurrentOwnerId);
        /// <summary>
        /// Places lifetime-coins.json in the same directory as the given save.
        /// </summary>
        public static string BesideSave(string path) =>
            System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)), "lifetime-coins.json");
        /// <summary>
        /// Saves without a statistics run id share one legacy id per level.
        /// </summary>
        public static string RunId(GameSaveData data, LevelDefinition level) =>
            !string.IsNullOrEmpty(data.statisticsRunId) ? data.statisticsRunId : "legacy:" + level.id;

        /// <summary>
        /// Writes only when there are gains or recovery is pending, and stops without writing when
        /// a read finds a newer format. A successful flush of the recovery copy still counts as
        /// success when this file cannot be written.
        /// </summary>
        public bool Flush()
        {
            if (!ReloadIfUnavailable()) return false;
            bool backupFlushed = _recoveryCopy != null && FlushRecoveryCopy();
            if (_recoveryCopy != null && _recoveryCopy._futureVersion) return false;
            if (!_dirty && !_recovering) return true;
            try
            {
                // Normal writes first merge what is on disk so values written elsewhere are kept;
                // a recovering store skips this because its old files are being replaced.
                if (!_recovering && System.IO.File.Exists(_path))
                {
                    if (ReadFile(_path, out var rows, out var primaryInaccessible))
                    {
                        if (!Apply(rows)) return false;
                        if (ReadFile(_path + ".bak", out var backup)) { if (!Apply(backup)) return false; }
                        else if (_futureVersion) return false;
                    }
                    else if (_futureVersion) return false;
                    else if (primaryInaccessible || !ReadFile(_path + ".bak", out rows) || !Apply(rows))
                        return backupFlushed;
                    else
                    {
                        // Damaged primary but good backup: the primary is copied aside under a
                        // name from its content hash, so identical damaged content is kept once,
                        // and the data is marked recovered so the damaged file does not become the
                        // new .bak.
                        string quarantine = _path + ".unreadable-" + BankingReceipt.Hash(System.IO.File.ReadAllText(_path));
                        if (!System.IO.File.Exists(quarantine))
                            System.IO.File.Copy(_path, quarantine);
                        _recoveredBackup = true;
                    }
                }
                // Syncs the recovery copy again now that disk data has been merged in.
                backupFlushed = _recoveryCopy != null && FlushRecoveryCopy();
                if (_recoveryCopy != null && _recoveryCopy._futureVersion) return false;
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_path)));
                if (_recovering)
                {
                    // Preserve both unreadable shapes rather than replacing them.
                    foreach (var suffix in new[] { "", ".bak" })
                        if (System.IO.File.Exists(_path + suffix))
                            System.IO.File.Copy(_path + suffix, _path + suffix + ".unreadable-" + Guid.NewGuid().ToString("N"));
                }
                // File.Replace keeps the old primary as .bak unless the data came from recovery; a
                // first write just moves the temp file into place.
                string temp = _path + ".tmp";
                System.IO.File.WriteAllText(temp, Snapshot());
                if (System.IO.File.Exists(_path))
                    System.IO.File.Replace(temp, _path, _recoveredBackup || _recovering ? null : _path + ".bak");
                else System.IO.File.Move(temp, _path);
                // In recovery the backup is overwritten with the new primary so both hold the same
                // data.
                if (_recovering) System.IO.File.Copy(_path, _path + ".bak", true);
                _recovering = _recoveredBackup = _dirty = false;
                return true;
            }
            catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException or ArgumentException)
            {
                // Flags stay set on failure, so a later Flush retries the write.
                Debug.LogWarning("Lifetime banked coins could not be saved to " + _path + ": " + error.Message);
                return backupFlushed;
            }
        }
    }
}
