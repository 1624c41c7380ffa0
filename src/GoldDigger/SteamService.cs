/*
 * Connects the game to Steam as a single persistent object: it starts the Steamworks API once,
 * tries again every 30 seconds after a failed start, and runs Steam callbacks each frame in
 * Update. Leaderboard reads work as a small state machine. FindBoard resolves a board handle, then
 * DownloadNext fetches the global, friends and own-entry pages in stages into pending lists, which
 * replace the public lists only after the last stage succeeds. Finished runs go to per-board
 * SteamScoreQueue objects. Lifetime banked coins go to a SteamCollectorQueue whose uploads stay
 * blocked until SyncBankingHistory has merged local saves, claimed history and Steam Cloud state.
 * Achievements, avatar textures and a persisted upload budget are set up from Initialize and
 * released in OnDestroy.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Steamworks;
using UnityEngine;

namespace GoldDigger
{
    /// <summary>
    /// A very low execution order makes Unity run this component's Awake and Update before scripts
    /// with the default order, so Steam callbacks are processed before other code reads this
    /// service in the same frame.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    public sealed class SteamService : MonoBehaviour
    {
        /// <summary>
        /// Checked against the App ID Steam reports after init, and built into every PlayerPrefs
        /// key, so saved state stays separate per app and per Steam user.
        /// </summary>
        public const uint AppId = 5258340;
        public const string LeaderboardName = "speedruns_vault_v1-1";
        /// <summary>
        /// Set in Awake, and cleared in OnDestroy and at subsystem registration so a play session
        /// without domain reload starts with no stale instance.
        /// </summary>
        public static SteamService Instance { get; private set; }

        public bool Initialized { get; private set; }
        /// <summary>
        /// Needs both a successful init and a current Steam logon; achievements and leaderboard
        /// reads are gated on this rather than on Initialized alone.
        /// </summary>
        public bool Online => Initialized && SteamUser.BLoggedOn();
        public ulong UserId { get; private set; }
        public string PlayerName => Initialized ? SteamFriends.GetPersonaName() : "Offline player";
        public string UploadStatus { get; private set; }
        public string Status { get; private set; } = "Steam is unavailable. You can still play locally.";
        public bool IsLoading { get; private set; }
        public bool HasResults { get; private set; }
        public string BoardStatus { get; private set; } = "Open the leaderboard to load times.";
        public bool LeaderboardReadFailed { get; private set; }
        /// <summary>
        /// Starts true, so the first board opened is the collector ranking rather than a level's
        /// times.
        /// </summary>
        public bool ViewingCollectors { get; private set; } = true;
        /// <summary>
        /// These lists are replaced, not filled in place, when a read completes, so a caller
        /// holding an old reference keeps the old results; persona changes do edit entry names in
        /// place.
        /// </summary>
        public IReadOnlyList<SpeedrunEntry> GlobalEntries => _global;
        public IReadOnlyList<SpeedrunEntry> FriendEntries => _friends;
        public SpeedrunEntry OwnEntry { get; private set; }
        public bool OverlayOpen { get; private set; }

        Callback<UserStatsStored_t> _achievementStored;
        AchievementDelivery _achievements;
        Callback<PersonaStateChange_t> _personaChanged;
        Callback<AvatarImageLoaded_t> _avatarLoaded;
        SteamCollectorQueue _collectorQueue;
        /// <summary>
        /// The object that currently holds the single leaderboard upload slot, or null when the
        /// slot is free.
        /// </summary>
        object _leaderboardUploadOwner;
        LeaderboardUploadBudget _leaderboardUploadBudget;
        /// <summary>
        /// Set by collector queue callbacks and by remote score checks; TickCollectorRefresh
        /// consumes it to reload the collector board.
        /// </summary>
        bool _refreshCollectorsAfterUpload;
        /// <summary>
        /// When non-null, this message wins in BankingSyncStatus and collector uploads stay
        /// disabled until a sync clears it.
        /// </summary>
        string _bankingIssue;
        string _bankingDevice;
        /// <summary>
        /// Realtime of the next periodic banking sync; every attempt pushes it 65 seconds ahead,
        /// whether or not the attempt succeeds.
        /// </summary>
        double _nextBankingSync;
        bool _bankingWasOnline, _bankingSyncRequested, _bankingBound, _bankingHistoryReady, _bankingRemoteChecked;
        /// <summary>
        /// Starting at 30 means a failed start is first retried no earlier than 30 seconds after
        /// launch.
        /// </summary>
        double _nextBankingConnection = 30;
        /// <summary>
        /// -1 means no recovery is pending. Otherwise it holds the highest collector score local
        /// history must reach, and it is persisted under BankingRecoveryKey until Cloud sync
        /// reports the account current.
        /// </summary>
        int _bankingRecoveryScore = -1;
        /// <summary>
        /// Highest collector score seen on Steam for this user, or -1 before any is seen.
        /// </summary>
        int _observedBankingMinimum = -1;
        BankingCloudResult _bankingCloudResult = BankingCloudResult.Unavailable;

        /// <summary>
        /// Keyed by "levelId:boardName", so one level can have separate queues for its current
        /// board and a legacy board.
        /// </summary>
        readonly Dictionary<string, SteamScoreQueue> _scoreQueues = new();
        LevelDefinition _boardLevel;
        int _boardSeason;
        /// <summary>
        /// Results of the read in progress; they become public only when all stages succeed, so a
        /// failed read leaves the last good results on screen.
        /// </summary>
        SpeedrunEntry _pendingOwnEntry;
        SteamLeaderboard_t _board;
        CallResult<LeaderboardFindResult_t> _find;
        CallResult<LeaderboardScoresDownloaded_t> _download;
        Callback<GameOverlayActivated_t> _overlay;
        /// <summary>
        /// _finding covers an outstanding FindLeaderboard call, _refreshRequested says downloads
        /// should follow a find, and _downloadQueued defers the next download stage to Update.
        /// </summary>
        bool _finding, _refreshRequested, _downloadQueued;
        /// <summary>
        /// 0 is the global page, 1 the friends page and 2 the player's own entry; reaching 3
        /// publishes the results.
        /// </summary>
        int _downloadStage;
        double _readDeadline, _nextRefresh;
        List<SpeedrunEntry> _global = new(), _friends = new();
        List<SpeedrunEntry> _pendingGlobal = new(), _pendingFriends = new();

        /// <summary>
        /// Including the user id keeps a second Steam account on the same machine from inheriting
        /// another account's pending achievement mask.
        /// </summary>
        string AchievementKey => $"Steam.{AppId}.{UserId}.PendingAchievements.v1";

        void InitializeAchievements()
        {
            if (Application.isEditor)
                return;

            var key = AchievementKey;
            // Delivery starts from the saved pending mask, and every change is written and saved
            // at once, so queued achievements survive a crash or restart.
            _achievements = new AchievementDelivery(PlayerPrefs.GetInt(key), pending =>
            {
                PlayerPrefs.SetInt(key, pending);
                PlayerPrefs.Save();
            });
            _achievementStored = Callback<UserStatsStored_t>.Create(result =>
            {
                // Stats-stored events for other game ids are ignored; only a failed store for this
                // app keeps the achievements queued, and a warning is logged.
                if (result.m_nGameID != AppId)
                    return;
                _achievements.Stored(result.m_eResult == EResult.k_EResultOK);
                if (result.m_eResult != EResult.k_EResultOK)
                    Debug.LogWarning("Steam achievements remain queued: " + result.m_eResult);
            });
        }

        /// <summary>
        /// Ignored in the editor and before a Steam user is known; in the editor _achievements is
        /// never created, so the null check also covers that case.
        /// </summary>
        public void QueueAchievements(int earnedMask)
        {
            if (!Application.isEditor && Initialized && UserId != 0)
                _achievements?.Queue(earnedMask);
        }

        /// <summary>
        /// Delivery runs only while online, and gets the Steam-backed store plus the realtime
        /// clock, which does not scale with Time.timeScale.
        /// </summary>
        void TickAchievements()
        {
            if (!Application.isEditor && Online)
                _achievements?.Tick(_achievementStore, Time.realtimeSinceStartupAsDouble);
        }

        void InitializeAvatars()
        {
            // Only users whose avatars were requested through GetAvatar are handled. Their avatar
            // is re-read and the new name is written into every loaded entry and the own entry.
            _personaChanged = Callback<PersonaStateChange_t>.Create(e =>
            {
                if (!_avatarHandles.ContainsKey(e.m_ulSteamID))
                    return;
                ReadAvatar(e.m_ulSteamID);
                var name = SteamFriends.GetFriendPersonaName(new CSteamID(e.m_ulSteamID));
                foreach (var entry in _global)
                    if (entry.SteamId == e.m_ulSteamID)
                        entry.Name = name;
                foreach (var entry in _friends)
                    if (entry.SteamId == e.m_ulSteamID)
                        entry.Name = name;
                if (OwnEntry?.SteamId == e.m_ulSteamID)
                    OwnEntry.Name = name;
            });
            // Fires when Steam finishes loading an image that was still pending; the handle is
            // read again so the texture can be built.
            _avatarLoaded = Callback<AvatarImageLoaded_t>.Create(e =>
            {
                if (_avatarHandles.ContainsKey(e.m_steamID.m_SteamID))
                    ReadAvatar(e.m_steamID.m_SteamID);
            });
        }

        /// <summary>
        /// Returns null until Steam has the image. The first call for a user records a placeholder
        /// handle of 0, so the persona and avatar callbacks know to re-read it. It also asks Steam
        /// for the full user information, not only the name.
        /// </summary>
        public Texture2D GetAvatar(ulong user)
        {
            if (!Initialized || user == 0)
                return null;
            if (!_avatarHandles.TryGetValue(user, out var handle))
            {
                // When either cache reaches 256 entries, everything is cleared: all avatar
                // textures are destroyed and each visible user is requested again on the next
                // call.
                const int maxCachedUsers = 256;
                const int maxTextures = 256;
                if (_avatarHandles.Count >= maxCachedUsers || _avatarImages.Count >= maxTextures)
                    ClearAvatarCache();
                _avatarHandles[user] = 0;
                SteamFriends.RequestUserInformation(new CSteamID(user), false);
                ReadAvatar(user);
                handle = _avatarHandles[user];
            }
            // A positive handle can still have no texture when the image size was rejected, so
            // both checks are needed.
            return handle > 0 && _avatarImages.TryGetValue(handle, out var texture) ? texture : null;
        }

        void ReadAvatar(ulong user)
        {
            // Steam returns 0 when the user has no avatar and -1 while the image is still loading;
            // both stop here, and the loaded callback retries the -1 case.
            var handle = SteamFriends.GetSmallFriendAvatar(new CSteamID(user));
            _avatarHandles[user] = handle;
            // Several users may share a handle, so an existing texture for it is reused rather
            // than rebuilt.
            if (handle <= 0 || _avatarImages.ContainsKey(handle))
                return;
            if (!SteamUtils.GetImageSize(handle, out var width, out var height) ||
                width == 0 || height == 0 || width > 256 || height > 256)
                return;
            // Four bytes per pixel in RGBA order; a 32 by 32 avatar needs 4096 bytes, and the 256
            // cap limits the buffer to 262144 bytes.
            var pixels = new byte[width * height * 4];
            if (SteamUtils.GetImageRGBA(handle, pixels, pixels.Length))
                _avatarImages[handle] = CreateAvatarTexture(pixels, (int)width, (int)height);
        }

        /// <summary>
        /// Steam delivers rows top first, while Unity's raw texture data starts at the bottom row,
        /// so rows are copied in reverse. With height 32 and width 32, source row 0 lands at offset
        /// 31 * 128 in the output.
        /// </summary>
        public static Texture2D CreateAvatarTexture(byte[] rgba, int width, int height)
        {
            var oriented = new byte[rgba.Length];
            var rowLength = width * 4;
            for (var row = 0; row < height; row++)
                System.Buffer.BlockCopy(rgba, row * rowLength,
                    oriented, (height - row - 1) * rowLength, rowLength);
            // HideAndDontSave keeps the texture out of scene saves and scene unloads, so
            // ClearAvatarCache is its only owner and must destroy it.
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            { name = "Steam avatar", hideFlags = HideFlags.HideAndDontSave };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.LoadRawTextureData(oriented);
            // Uploads without mipmaps and marks the texture non-readable, which frees the CPU copy
            // of the pixels.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Destroy is deferred and only valid in play mode, so DestroyImmediate is used otherwise.
        /// Clearing handles too makes later GetAvatar calls request each user again.
        /// </summary>
        void ClearAvatarCache()
        {
            foreach (var texture in _avatarImages.Values)
                if (texture != null)
                {
                    if (Application.isPlaying)
                        Destroy(texture);
                    else
                        DestroyImmediate(texture);
                }
            _avatarImages.Clear();
            _avatarHandles.Clear();
        }

        void DisposeAvatars()
        {
            _personaChanged?.Dispose();
            _avatarLoaded?.Dispose();
            ClearAvatarCache();
        }

        /// <summary>
        /// Takes the larger of the locally remembered minimum and the observed remote score
        /// converted to coins. An observed value of -1 gives -CoinsPerScore, which the inner Max
        /// turns into 0.
        /// </summary>
        public long KnownMinimumBanked
        {
            get
            {
                if (UserId == 0)
                    return 0;
                return System.Math.Max(
                    BankingProfiles.MinimumBanked(UserId.ToString(CultureInfo.InvariantCulture)),
                    System.Math.Max(0L, _observedBankingMinimum * CollectorsRanking.CoinsPerScore));
            }
        }

        /// <summary>
        /// True while online with no reported issue, until both the local history merge has
        /// finished and a remote score check has arrived since Steam last came online.
        /// </summary>
        public bool CheckingBankingHistory => _bankingIssue == null && !Application.isEditor && Initialized && Online &&
            (!_bankingHistoryReady || !_bankingRemoteChecked);
        public bool BankingRecoveryPending => _bankingRecoveryScore >= 0;
        string BankingRecoveryKey => $"Steam.{AppId}.{UserId}.BankingRecovery";
        public string CollectorUploadStatus { get; private set; }
        /// <summary>
        /// Checked in priority order: a reported issue, then the editor, offline state, Cloud
        /// results that need attention, and only then the queue's own status.
        /// </summary>
        public string BankingSyncStatus
        {
            get
            {
                if (_bankingIssue != null)
                    return _bankingIssue;
                if (Application.isEditor)
                    return "Editor · uploads disabled";
                if (!Initialized || !Online)
                    return "Offline · saved locally";
                if (_bankingCloudResult == BankingCloudResult.RecoveryNeeded)
                    return "Banking history needs recovery";
                if (_bankingCloudResult == BankingCloudResult.LocalSaveFailed)
                    return "Banking history could not be saved";
                if (_bankingCloudResult != BankingCloudResult.Current)
                    return "Saved locally · Cloud unavailable";
                return _collectorQueue == null ? "Coins saved · Syncing with Steam…" : _collectorQueue.SyncStatus;
            }
        }

        /// <summary>
        /// Any issue disables collector uploads at once; they come back only after a
        /// SyncBankingHistory pass reaches its end.
        /// </summary>
        public void ReportBankingIssue(string message)
        {
            _bankingIssue = message;
            if (_collectorQueue != null)
                _collectorQueue.UploadAllowed = false;
        }

        /// <summary>
        /// Called from Update only while Steam is not initialized.
        /// </summary>
        void RetryBankingConnection()
        {
            // Steam can become available after a transient startup failure.
            if (Application.isEditor || Time.realtimeSinceStartupAsDouble < _nextBankingConnection)
                return;
            // The next attempt is scheduled before trying, so a start that throws still waits the
            // full 30 seconds.
            _nextBankingConnection = Time.realtimeSinceStartupAsDouble + 30;
            try
            {
                if (SteamAPI.IsSteamRunning())
                    Initialize();
            }
            catch (System.Exception e) when (e is System.DllNotFoundException ||
                e is System.EntryPointNotFoundException || e is System.BadImageFormatException)
            {
                // The game remains fully playable and will retry after its interval.
            }
        }

        /// <summary>
        /// The queue is created once, even in the editor, so status and refresh callbacks work
        /// there. Its remote-score callback feeds OnCollectorRemoteObserved.
        /// </summary>
        void InitializeCollectors()
        {
            if (_collectorQueue == null)
                _collectorQueue = new SteamCollectorQueue(this, status => CollectorUploadStatus = status,
                    () => { if (ViewingCollectors) _refreshCollectorsAfterUpload = true; },
                    OnCollectorRemoteObserved);
            if (Application.isEditor)
                return;

            // Banking is the durable account record and must sync independently of time runs.
            _collectorQueue.UploadAllowed = false;
            TrySyncBankingHistory();
        }

        /// <summary>
        /// Runs at most once per call and always reschedules the periodic sync 65 seconds ahead, so
        /// a failing sync is retried by the timer rather than every frame.
        /// </summary>
        void TrySyncBankingHistory()
        {
            if (Application.isEditor || !Initialized || UserId == 0 || _collectorQueue == null)
                return;
            _bankingSyncRequested = false;
            _nextBankingSync = Time.realtimeSinceStartupAsDouble + 65;
            try
            {
                PersistObservedBankingMinimum();
                // Binding happens once per service lifetime. It ties banking profiles to this
                // Steam user, reads the device id, restores any persisted recovery score as a
                // maximum, and seeds the queue from the stored total.
                if (!_bankingBound)
                {
                    BankingProfiles.BindAccount(UserId);
                    _bankingDevice = BankingCloudSync.DeviceId(BankingProfiles.Root);
                    _bankingRecoveryScore = System.Math.Max(_bankingRecoveryScore,
                        PlayerPrefs.GetInt(BankingRecoveryKey, -1));
                    _collectorQueue.ResetFromHistory(BankingProfiles.OpenDefault().TotalBanked);
                    _bankingBound = true;
                }
                // Recovery is written before syncing, so a crash during sync still leaves the mark
                // in place for the next launch.
                if (_bankingRecoveryScore >= 0)
                {
                    PlayerPrefs.SetInt(BankingRecoveryKey, _bankingRecoveryScore);
                    PlayerPrefs.Save();
                }
                SyncBankingHistory();
            }
            catch (System.Exception e) when (e is IOException || e is System.UnauthorizedAccessException ||
                e is System.InvalidOperationException || e is System.ArgumentException || e is PlayerPrefsException)
            {
                // Only storage and argument errors are caught here. The issue text depends on
                // whether a recovery score is pending, and the next attempt comes from the timer
                // or a sync request.
                _bankingCloudResult = BankingCloudResult.Unavailable;
                ReportBankingIssue(_bankingRecoveryScore >= 0
                    ? "Banking history needs recovery" : "Sync pending · saved locally");
                Debug.LogWarning("Banking sync will retry: " + e.Message);
            }
        }

        void PersistObservedBankingMinimum()
        {
            var account = UserId.ToString(CultureInfo.InvariantCulture);
            BankingProfiles.RememberSteamMinimum(account, _observedBankingMinimum, null);
        }

        /// <summary>
        /// The total is not queued from here. This only requests a sync, which re-reads totals from
        /// the banking profiles on the next Update. A non-recovery issue is cleared first so the
        /// status can recover.
        /// </summary>
        public void SubmitLifetimeBankedCoins(long banked)
        {
            if (_bankingRecoveryScore < 0) _bankingIssue = null;
            if (Application.isEditor || !Initialized || UserId == 0)
                return;
            _bankingSyncRequested = true;
        }

        /// <summary>
        /// Expediting the queue lets the menu show a fresh remote check without waiting for the
        /// queue's own timing.
        /// </summary>
        public void RefreshBankingForMenu()
        {
            if (Application.isEditor)
                return;
            _bankingSyncRequested = true;
            _collectorQueue?.Expedite();
        }

        /// <summary>
        /// Saves each manager's lifetime coins so the following sync imports the final totals; null
        /// entries are skipped.
        /// </summary>
        internal static void CheckpointBankingForExit(IEnumerable<SaveManager> saves)
        {
            foreach (var save in saves)
                if (save != null)
                    save.SaveLifetimeCoins();
        }

        void FlushBankingForExit()
        {
            if (Application.isEditor || !Initialized)
                return;
            // Inactive save managers are included, so coins held by disabled objects are also
            // written before Steam shuts down.
            CheckpointBankingForExit(FindObjectsByType<SaveManager>(FindObjectsInactive.Include));

            TrySyncBankingHistory();
        }

        /// <summary>
        /// Merges claimed history and every release level's save file into the local banking
        /// record, syncs it with Steam Cloud, then queues the total for upload. Uploads are only
        /// re-enabled if every step succeeds.
        /// </summary>
        void SyncBankingHistory()
        {
            if (Application.isEditor || !Initialized || UserId == 0 || _collectorQueue == null)
                return;
            // Cleared first, so CheckingBankingHistory stays true through any early return.
            _bankingHistoryReady = false;
            var stats = BankingProfiles.OpenDefault();
            // A record owned by another account is never merged or uploaded.
            if (stats.OwnerId != UserId.ToString(CultureInfo.InvariantCulture))
            {
                ReportBankingIssue("Banking account needs recovery");
                return;
            }
            var recovered = BankingProfiles.MinimumScore(stats.OwnerId);
            BankingProfiles.ImportClaimedHistory(stats);
            if (stats.Available)
                foreach (var recoveryLevel in LevelCatalog.ReleaseLevels)
                    stats.ImportSave(LevelCatalog.SavePath(recoveryLevel, Application.persistentDataPath), recoveryLevel);
            // If local coins fall below the known remote minimum, recovery is raised. With a
            // recovered score of 5, any total under 5 * CoinsPerScore sets the recovery score to
            // at least 5.
            if (stats.Available && stats.TotalBanked < recovered * CollectorsRanking.CoinsPerScore)
                _bankingRecoveryScore = System.Math.Max(_bankingRecoveryScore, recovered);
            // Cloud sync can change the totals, so the history is flushed and then imported again
            // below, picking up saves that changed meanwhile.
            if (_bankingDevice != null)
                _bankingCloudResult = BankingCloudSync.Sync(stats, new SteamBankingCloud(), _bankingDevice, _bankingRecoveryScore);

            if (!stats.UploadEligible || !stats.Flush())
            {
                ReportBankingIssue("Banking history needs recovery");
                return;
            }
            // Snapshots the total and recovery score so the second Cloud sync runs only when this
            // second pass changed one of them.
            var before = stats.TotalBanked;
            var cloudRecovery = _bankingRecoveryScore;
            BankingProfiles.ImportClaimedHistory(stats);
            foreach (var recoveryLevel in LevelCatalog.ReleaseLevels)
                stats.ImportSave(LevelCatalog.SavePath(recoveryLevel, Application.persistentDataPath), recoveryLevel);
            if (!stats.UploadEligible || !stats.Flush())
            {
                ReportBankingIssue(stats.HistoryIssue ?? "Banking history needs recovery");
                return;
            }
            if (stats.TotalBanked < recovered * CollectorsRanking.CoinsPerScore)
                _bankingRecoveryScore = System.Math.Max(_bankingRecoveryScore, recovered);
            if (stats.TotalBanked != before || _bankingRecoveryScore != cloudRecovery)
                if (_bankingDevice != null)
                    _bankingCloudResult = BankingCloudSync.Sync(stats, new SteamBankingCloud(), _bankingDevice, _bankingRecoveryScore);
            _bankingHistoryReady = true;
            _collectorQueue.Queue(stats.TotalBanked);
            // The recovery mark and its persisted key are removed only after Cloud reports the
            // account current; otherwise uploads stay blocked.
            if (_bankingRecoveryScore >= 0)
            {
                // Keep the recovery mark until the Cloud sync reports the account as current.
                if (_bankingCloudResult != BankingCloudResult.Current)
                {
                    ReportBankingIssue("Banking history needs recovery");
                    return;
                }
                _bankingRecoveryScore = -1;
                PlayerPrefs.DeleteKey(BankingRecoveryKey);
                PlayerPrefs.Save();
            }
            _bankingIssue = null;
            // An unavailable Cloud still allows uploads; only a Cloud result that needs recovery
            // or a failed local save blocks them.
            _collectorQueue.UploadAllowed = _bankingCloudResult != BankingCloudResult.RecoveryNeeded &&
                _bankingCloudResult != BankingCloudResult.LocalSaveFailed;
            // If another synchronized source is ahead, do not present this machine as uploaded.
            if (_collectorQueue.RemoteAhead)
                ReportBankingIssue("Banking history needs recovery");
        }

        /// <summary>
        /// Called by the collector queue with the player's remote score, or null when Steam has
        /// none.
        /// </summary>
        void OnCollectorRemoteObserved(int? score)
        {
            _bankingRemoteChecked = true;
            // A higher remote score raises the observed minimum and requests a sync, so local
            // history is compared against it.
            if (score.HasValue && score.Value > _observedBankingMinimum)
            {
                _observedBankingMinimum = score.Value;
                _bankingSyncRequested = true;
            }

            // The collector board reloads when the shown own entry disagrees with the remote
            // score: a score appeared, disappeared or changed.
            if (ViewingCollectors && HasResults && (OwnEntry == null && score.HasValue ||
                OwnEntry != null && (!score.HasValue || OwnEntry.BankedThousands != score.Value)))
                _refreshCollectorsAfterUpload = true;
            // When Steam holds more than this machine, the score becomes a recovery target. Before
            // the first merge completes, a sync is only requested, so the merge can absorb the
            // score before it is treated as a gap.
            if (score.HasValue && _collectorQueue.RemoteAhead)
            {
                // Preserve this score until the banking history sync has merged it.
                if (!_bankingHistoryReady)
                {
                    _bankingSyncRequested = true;
                    return;
                }
                _bankingRecoveryScore = Mathf.Max(_bankingRecoveryScore, score.Value);
                ReportBankingIssue("Banking history needs recovery");
                _bankingSyncRequested = true;
            }
        }

        void TickCollectorRefresh()
        {
            if (!Application.isEditor)
            {
                var online = Online;
                // Coming back online forces a new remote check and an immediate sync, since
                // anything seen before going offline may be stale.
                if (online && !_bankingWasOnline)
                {
                    _bankingRemoteChecked = false;
                    _collectorQueue?.Recheck();
                }
                if (_bankingSyncRequested || online && !_bankingWasOnline || Time.realtimeSinceStartupAsDouble >= _nextBankingSync)
                    TrySyncBankingHistory();
                _bankingWasOnline = online;
            }
            // The collector board reload waits for any running read and for the two-second refresh
            // throttle.
            if (!_refreshCollectorsAfterUpload || !ViewingCollectors || IsLoading ||
                Time.realtimeSinceStartupAsDouble < _nextRefresh)
                return;
            _refreshCollectorsAfterUpload = false;
            _nextRefresh = 0;
            RefreshLeaderboard();
        }

        string LeaderboardBudgetKey => $"Steam.{AppId}.{UserId}.LeaderboardUploadBudget";
        /// <summary>
        /// Created on first use from the saved string. The clock is Unix time in seconds, and save
        /// errors are only logged, so the budget still works in memory for the session.
        /// </summary>
        LeaderboardUploadBudget UploadBudget => _leaderboardUploadBudget ??=
            new LeaderboardUploadBudget(PlayerPrefs.GetString(LeaderboardBudgetKey),
                () => System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0, saved =>
                {
                    try
                    {
                        PlayerPrefs.SetString(LeaderboardBudgetKey, saved);
                        PlayerPrefs.Save();
                    }
                    catch (System.Exception e) when (e is PlayerPrefsException ||
                        e is IOException || e is System.UnauthorizedAccessException)
                    {
                        Debug.LogWarning("Leaderboard budget could not be saved: " + e.Message);
                    }
                });
        internal double LeaderboardUploadWait => UploadBudget.WaitSeconds;
        /// <summary>
        /// One upload runs at a time; the budget is spent only once the slot is known to be free,
        /// so a busy slot costs nothing.
        /// </summary>
        internal bool TryBeginLeaderboardUpload(object owner)
        {
            if (_leaderboardUploadOwner != null) return false;
            if (!UploadBudget.TrySpend()) return false;
            _leaderboardUploadOwner = owner; return true;
        }
        /// <summary>
        /// Only the current owner can release the slot, so a stale caller cannot free another
        /// uploader's slot.
        /// </summary>
        internal void EndLeaderboardUpload(object owner)
        {
            if (_leaderboardUploadOwner == owner) _leaderboardUploadOwner = null;
        }

        /// <summary>
        /// Falls back to the menu's selected level until a board is chosen; the truthiness test
        /// uses Unity's destroyed-object check.
        /// </summary>
        public LevelDefinition BoardLevel => _boardLevel ? _boardLevel : GameNavigation.SelectedLevel;
        public int SelectedSeason => _boardSeason;
        /// <summary>
        /// Season 0 is the current board; higher seasons are archived ones.
        /// </summary>
        public bool ViewingArchivedSeason => !ViewingCollectors && _boardSeason > 0;
        public int GlobalLeaderboardLimit => ViewingCollectors ? CollectorsRanking.TopLimit : 100;
        public string SelectedLeaderboardName =>
            ViewingCollectors ? CollectorsRanking.LeaderboardName : BoardLevel.LeaderboardNameAt(_boardSeason);
        /// <summary>
        /// The vault level keeps an unsuffixed key; other levels add their id. User 7 on level
        /// "cave" gives "Steam.5258340.7.PendingSpeedrun.cave".
        /// </summary>
        public static string PendingScoreKey(ulong userId, string levelId) =>
            $"Steam.{AppId}.{userId}.PendingSpeedrun" + (levelId == "vault" ? "" : "." + levelId);
        /// <summary>
        /// The board name is appended only when it differs from the level's original board, so
        /// pending runs saved under older keys are still found.
        /// </summary>
        public static string PendingScoreKey(ulong userId, string levelId, string boardName)
        {
            var definition = LevelCatalog.Get(levelId);
            return PendingScoreKey(userId, levelId) +
                (boardName == definition?.OriginalLeaderboardName ? "" : "." + boardName);
        }
        /// <summary>
        /// Uploads go only to a non-prototype level's current board, or to the legacy "speedruns"
        /// board for the vault level.
        /// </summary>
        public static bool CanUploadToBoard(LevelDefinition level, string boardName) =>
            level != null && !level.prototype && !string.IsNullOrWhiteSpace(boardName) &&
            (boardName == level.leaderboardName || level.id == "vault" && boardName == "speedruns");

        /// <summary>
        /// Resets the singleton when play starts without a domain reload, so Bootstrap and Awake do
        /// not see an instance from the previous session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Instance = null; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Bootstrap()
        {
            if (Instance == null)
            {
                var go = new GameObject("Steam services");
                go.AddComponent<SteamService>();
            }
        }

        /// <summary>
        /// Adapts SteamUserStats to the interface AchievementDelivery uses.
        /// </summary>
        private readonly SteamAchievementStore _achievementStore = new SteamAchievementStore();
        sealed class SteamAchievementStore : IAchievementStore
        {
            public bool Get(string name, out bool achieved) => SteamUserStats.GetAchievement(name, out achieved);
            public bool Set(string name) => SteamUserStats.SetAchievement(name);
            public bool Store() => SteamUserStats.StoreStats();
        }
        private readonly Dictionary<ulong, int> _avatarHandles = new();
        private readonly Dictionary<int, Texture2D> _avatarImages = new();
        void Awake()
        {
            // A second copy destroys its whole GameObject, keeping the first instance and its
            // Steam handles.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            DontDestroyOnLoad(gameObject);
            Initialize();
        }

        /// <summary>
        /// Does nothing once initialized. A failed call leaves Initialized false, so Update keeps
        /// retrying through RetryBankingConnection, and RefreshLeaderboard can also call it.
        /// </summary>
        public void Initialize()
        {
            if (Initialized) return;
            try
            {
                // When Steam needs to relaunch the game through the client, this copy quits
                // without starting the API.
                if (SteamAPI.RestartAppIfNecessary(new AppId_t(AppId)))
                {
                    Status = "Opening the game through Steam…";
                    Application.Quit();
                    return;
                }
                // Native layout and library checks; a failure is thrown so the catch below reports
                // it as a failed start.
                if (!Packsize.Test() || !DllCheck.Test())
                    throw new System.InvalidOperationException("Steam native library check failed.");
                if (SteamAPI.InitEx(out var error) != ESteamAPIInitResult.k_ESteamAPIInitResult_OK)
                {
                    Status = "Steam unavailable. Start Steam with an account that owns this game, then Retry. Local play is available.";
                    Debug.LogWarning("Steam initialization: " + error);
                    return;
                }
                // Running under another App ID shuts the API down again, so nothing is stored
                // under the wrong app.
                if (SteamUtils.GetAppID().m_AppId != AppId)
                {
                    SteamAPI.Shutdown();
                    Status = "Steam App ID mismatch. Expected 5258340. Local play is available.";
                    return;
                }
                // Set before callbacks and queues are created, because queue setup and banking
                // sync check Initialized and UserId.
                Initialized = true;
                UserId = SteamUser.GetSteamID().m_SteamID;
                _find = CallResult<LeaderboardFindResult_t>.Create(OnFound);
                _download = CallResult<LeaderboardScoresDownloaded_t>.Create(OnDownloaded);
                _overlay = Callback<GameOverlayActivated_t>.Create(e => OverlayOpen = e.m_bActive != 0);
                InitializeAvatars();
                InitializeAchievements();
                // Queues for every level and for the vault's legacy board are created up front, so
                // pending uploads saved earlier resume without the player opening those boards.
                foreach (var level in LevelCatalog.All)
                    ScoreQueue(level);
                ScoreQueue(LevelCatalog.Vault, "speedruns");
                InitializeCollectors();
                Status = "Connected to Steam";
                Debug.Log($"Steam initialized for One Million Coins ({AppId}).");
            }
            catch (System.Exception e) when (e is System.DllNotFoundException || e is System.EntryPointNotFoundException ||
                e is System.BadImageFormatException || e is System.InvalidOperationException)
            {
                Status = "Steam could not initialize. Local play is available.";
                Debug.LogWarning("Steam initialization: " + e.Message);
            }
        }

        void Update()
        {
            if (!Initialized)
            {
                RetryBankingConnection();
                return;
            }
            SteamAPI.RunCallbacks();
            TickAchievements();
            // The next download stage starts here, on a later frame, rather than inside the
            // previous download's callback.
            if (_downloadQueued && IsLoading)
            {
                _downloadQueued = false;
                DownloadNext();
            }
            var now = Time.realtimeSinceStartupAsDouble;
            // A find or download outstanding longer than 20 seconds is cancelled and reported as a
            // failed read.
            if ((IsLoading || _finding) && now > _readDeadline)
            {
                _find.Cancel();
                _download.Cancel();
                _finding = false;
                FailRead("Steam took too long to respond. Retry to load the leaderboard.");
            }
            foreach (var queue in _scoreQueues.Values)
                queue.Tick();
            _collectorQueue?.Tick();
            TickCollectorRefresh();
        }

        public void SelectLeaderboard(LevelDefinition level, bool refresh = true) =>
            SelectLeaderboard(level, 0, refresh);
        public void SelectLeaderboardSeason(int season, bool refresh = true) =>
            SelectLeaderboard(BoardLevel, season, refresh);
        void SelectLeaderboard(LevelDefinition level, int season, bool refresh)
        {
            // Out-of-range seasons are rejected. Choosing the timed board already shown is a
            // no-op, but switching from collectors to the same level still resets.
            if (level == null || season < 0 || season >= level.LeaderboardCount ||
                !ViewingCollectors && _boardLevel == level && _boardSeason == season)
                return;
            ViewingCollectors = false;
            _boardLevel = level;
            _boardSeason = season;
            ResetLeaderboardRead(refresh);
        }

        public void SelectCollectorsLeaderboard(bool refresh = true)
        {
            if (ViewingCollectors) return;
            ViewingCollectors = true;
            ResetLeaderboardRead(refresh);
        }

        public void SelectTimedLeaderboard(bool refresh = true) =>
            SelectLeaderboard(BoardLevel, _boardSeason, refresh);

        /// <summary>
        /// Cancels outstanding Steam calls and forgets the board handle, so the next refresh looks
        /// up the newly selected board instead of downloading from the old one.
        /// </summary>
        void ResetLeaderboardRead(bool refresh)
        {
            _find?.Cancel();
            _download?.Cancel();
            _board = default;
            IsLoading = HasResults = LeaderboardReadFailed = _finding = _refreshRequested = _downloadQueued = false;
            _refreshCollectorsAfterUpload = false;
            _global.Clear();
            _friends.Clear();
            OwnEntry = null;
            // New list instances replace the old ones rather than being cleared, because the
            // public lists may point at the same objects after a completed read.
            _pendingGlobal = new();
            _pendingFriends = new();
            _pendingOwnEntry = null;
            _nextRefresh = 0;
            BoardStatus = ViewingCollectors ? "Open the leaderboard to load banked totals." : "Open the leaderboard to load times.";
            if (refresh)
                RefreshLeaderboard();
        }

        /// <summary>
        /// Creates a queue on first use; its completion callback reloads the board only when that
        /// board is on screen and no read is running.
        /// </summary>
        SteamScoreQueue ScoreQueue(LevelDefinition level, string boardName = null)
        {
            boardName ??= level.leaderboardName;
            var key = level.id + ":" + boardName;
            if (!_scoreQueues.TryGetValue(key, out var queue))
            {
                queue = new SteamScoreQueue(this, level, status => UploadStatus = status,
                    () => { if (SelectedLeaderboardName == boardName && !IsLoading) { _nextRefresh = 0; RefreshLeaderboard(); } }, boardName);
                _scoreQueues.Add(key, queue);
            }
            return queue;
        }

        /// <summary>
        /// Refreshes are spaced at least two seconds apart, and a running find or download blocks a
        /// new one. The handle is looked up only when none is cached.
        /// </summary>
        public void RefreshLeaderboard()
        {
            if (IsLoading || _finding || Time.realtimeSinceStartupAsDouble < _nextRefresh) return;
            _nextRefresh = Time.realtimeSinceStartupAsDouble + 2.0;
            if (!Initialized) Initialize();
            if (!Online)
            {
                FailRead("Steam is offline. Connect to Steam, then Retry.");
                return;
            }
            PrepareLeaderboardRefresh();
            _refreshRequested = true;
            if (_board.m_SteamLeaderboard == 0) FindBoard();
            else BeginDownloads();
        }

        void PrepareLeaderboardRefresh()
        {
            IsLoading = true;
            LeaderboardReadFailed = false;
            _downloadStage = 0;
            _pendingGlobal = new();
            _pendingFriends = new();
            _pendingOwnEntry = null;
            BoardStatus = HasResults ? "Refreshing…" : "Loading rankings…";
        }

        /// <summary>
        /// The board name is read at request time, so OnFound applies ViewingCollectors as it is
        /// when the result arrives.
        /// </summary>
        void FindBoard()
        {
            _finding = true;
            _readDeadline = Time.realtimeSinceStartupAsDouble + 20.0;
            var call = SteamUserStats.FindLeaderboard(SelectedLeaderboardName);
            if (call == SteamAPICall_t.Invalid) { _finding = false; FailRead("Could not request the Steam leaderboard. Retry."); return; }
            _find.Set(call);
        }

        /// <summary>
        /// The board must match the expected sort and display type, descending numeric for
        /// collectors and ascending milliseconds for times, or the handle is dropped and the read
        /// fails.
        /// </summary>
        void OnFound(LeaderboardFindResult_t result, bool failed)
        {
            _finding = false;
            if (failed || result.m_bLeaderboardFound == 0) { FailRead("This level's leaderboard could not be found. Check Steam and retry."); return; }
            _board = result.m_hSteamLeaderboard;
            var sort = ViewingCollectors ? ELeaderboardSortMethod.k_ELeaderboardSortMethodDescending
                : ELeaderboardSortMethod.k_ELeaderboardSortMethodAscending;
            var display = ViewingCollectors ? ELeaderboardDisplayType.k_ELeaderboardDisplayTypeNumeric
                : ELeaderboardDisplayType.k_ELeaderboardDisplayTypeTimeMilliSeconds;
            if (SteamUserStats.GetLeaderboardSortMethod(_board) != sort ||
                SteamUserStats.GetLeaderboardDisplayType(_board) != display)
            {
                _board = default;
                FailRead(ViewingCollectors
                    ? "Collector rankings must use Descending and Numeric."
                    : "Leaderboard configuration must use Ascending and Milliseconds.");
                return;
            }
            if (_refreshRequested)
                BeginDownloads();
        }

        void BeginDownloads()
        {
            _refreshRequested = false;
            IsLoading = true;
            DownloadNext();
        }

        /// <summary>
        /// Every stage restarts the 20-second deadline. Stage 0 asks for global ranks 1 through the
        /// limit, stage 1 for the friends page, and stage 2 for the player's own entry only.
        /// </summary>
        void DownloadNext()
        {
            _readDeadline = Time.realtimeSinceStartupAsDouble + 20.0;
            SteamAPICall_t call;
            if (_downloadStage == 0)
                call = SteamUserStats.DownloadLeaderboardEntries(_board,
                    ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobal, 1, GlobalLeaderboardLimit);
            else if (_downloadStage == 1)
                call = SteamUserStats.DownloadLeaderboardEntries(_board,
                    ELeaderboardDataRequest.k_ELeaderboardDataRequestFriends, 0, 0);
            else
                call = SteamUserStats.DownloadLeaderboardEntriesForUsers(_board,
                    new[] { new CSteamID(UserId) }, 1);
            if (call == SteamAPICall_t.Invalid) { FailRead("Steam could not load the rankings. Retry."); return; }
            _download.Set(call);
        }

        void OnDownloaded(LeaderboardScoresDownloaded_t result, bool failed)
        {
            // Results for a board that was replaced after the request are ignored.
            if (result.m_hSteamLeaderboard != _board)
                return;
            if (failed) { FailRead("Could not load all rankings. Retry."); return; }
            var entries = new List<SpeedrunEntry>();
            for (int i = 0; i < result.m_cEntryCount; i++)
            {
                if (!SteamUserStats.GetDownloadedLeaderboardEntry(result.m_hSteamLeaderboardEntries,
                    i, out var entry, null, 0))
                { FailRead("Steam returned an incomplete ranking. Retry."); return; }
                // Entries without a positive rank or with a negative score are skipped; collector
                // scores go to BankedThousands and time scores to Milliseconds.
                if (entry.m_nGlobalRank > 0 && entry.m_nScore >= 0)
                    entries.Add(new SpeedrunEntry
                    {
                        SteamId = entry.m_steamIDUser.m_SteamID,
                        Name = SteamFriends.GetFriendPersonaName(entry.m_steamIDUser),
                        GlobalRank = entry.m_nGlobalRank,
                        Milliseconds = ViewingCollectors ? 0 : entry.m_nScore,
                        BankedThousands = ViewingCollectors ? entry.m_nScore : 0
                    });
            }
            entries.Sort((a, b) => a.GlobalRank.CompareTo(b.GlobalRank));
            AcceptLeaderboardEntries(entries);
        }

        void AcceptLeaderboardEntries(List<SpeedrunEntry> entries)
        {
            // The own entry is also merged into the friends list before trimming, so the player
            // appears even with no friends on the board.
            if (_downloadStage == 0) _pendingGlobal = entries;
            else if (_downloadStage == 1)
                _pendingFriends = SpeedrunRanking.FriendsTopTen(entries, UserId);
            else
            {
                _pendingOwnEntry = entries.Find(e => e.SteamId == UserId);
                if (_pendingOwnEntry != null)
                {
                    _pendingFriends.Add(_pendingOwnEntry);
                    _pendingFriends = SpeedrunRanking.FriendsTopTen(_pendingFriends, UserId);
                }
            }

            // Collector rankings skip the friends download and go straight to the own entry.
            if (ViewingCollectors && _downloadStage == 0)
            {
                _downloadStage = 2;
                _downloadQueued = true;
                return;
            }

            // A timed read moves through stages 0, 1 and 2, and publishes at 3; a collector read
            // goes from 0 to 2 and then to 3.
            if (++_downloadStage < 3)
            {
                _downloadQueued = true;
                return;
            }
            _global = _pendingGlobal;
            _friends = _pendingFriends;
            OwnEntry = _pendingOwnEntry;
            IsLoading = false;
            HasResults = true;
            BoardStatus = ViewingCollectors ? "Lifetime banked coins · Most first"
                : "Personal bests · Fastest first";
        }

        /// <summary>
        /// Earlier results and HasResults are kept, so a failed refresh still shows the last good
        /// rankings under the error message.
        /// </summary>
        void FailRead(string message)
        {
            IsLoading = false;
            LeaderboardReadFailed = true;
            _refreshRequested = false;
            _downloadQueued = false;
            BoardStatus = message;
        }

        /// <summary>
        /// Checks run in order and only the first failing one sets UploadStatus. An accepted run
        /// goes to the queue for the board the run was played against.
        /// </summary>
        public void SubmitCompletedRun(GameProgressManager progress)
        {
            if (progress == null || !progress.IsComplete || !progress.RankingEligible ||
                progress.TestingLoadoutActive || progress.Level.prototype)
            { UploadStatus = "This run is not eligible for Steam rankings."; return; }
            if (!progress.CurrentLeaderboardEligible)
            { UploadStatus = "This run does not match its leaderboard. Start a new game with the matching skill tree."; return; }
            if (Application.isEditor) { UploadStatus = "Editor run: leaderboard submission disabled."; return; }
            if (!SpeedrunRanking.TryMilliseconds(progress.ExactPlayTimeSeconds, out var score))
            { UploadStatus = "Completion time is outside the supported leaderboard range."; return; }
            if (!Initialized || UserId == 0)
            { UploadStatus = "Steam is unavailable. This run could not be submitted."; return; }
            ScoreQueue(progress.Level, progress.RunLeaderboardName).Queue(score);
        }

        /// <summary>
        /// Only the live instance cleans up. Banking is flushed first, while Steam is still
        /// initialized, and the API is shut down only if it started.
        /// </summary>
        void OnDestroy()
        {
            if (Instance != this) return;
            FlushBankingForExit();
            DisposeAvatars();
            _achievementStored?.Dispose();
            _find?.Dispose();
            _download?.Dispose();
            _overlay?.Dispose();
            foreach (var queue in _scoreQueues.Values)
                queue.Dispose();
            _collectorQueue?.Dispose();
            if (Initialized) SteamAPI.Shutdown();
            Initialized = false;
            Instance = null;
        }
    }
}
