/*
 * Keeps the player's entry on the Steam "totalcoins" leaderboard in step with their banked coin
 * total. Per Steam user, PlayerPrefs holds a pending score and the last confirmed remote score.
 * Queue and ResetFromHistory set the desired score. Tick, polled repeatedly, finds the board,
 * reads the player's own entry, and uploads with keep-best when the remote value is behind.
 * CallResult handlers update the shared flags. Failed cancels every call and backs off for 65
 * seconds. After each upload the queue rereads the entry at short intervals until the new score
 * shows up or 20 seconds pass.
 */
using System;
using Steamworks;
using UnityEngine;

namespace GoldDigger
{
    internal sealed class SteamCollectorQueue : IDisposable
    {
        /// <summary>
        /// Minimum gap between non-expedited uploads; Expedite clears it.
        /// </summary>
        private const double BackgroundUploadSeconds = 120d;
        private readonly SteamService _steam;
        private readonly Action<string> _status;
        private readonly Action _uploaded;
        private readonly CallResult<LeaderboardFindResult_t> _find;
        private readonly CallResult<LeaderboardScoreUploaded_t> _upload;
        private readonly CallResult<LeaderboardScoresDownloaded_t> _download;
        private readonly Action<int?> _observed;
        private SteamLeaderboard_t _board;
        /// <summary>
        /// _busy means a Steam call is outstanding; _finding and _checking let late callbacks be
        /// ignored; _readQueued defers the read after Found to the next Tick.
        /// </summary>
        private bool _busy, _finding, _checking, _readQueued, _remoteKnown;
        private bool _expediteUpload;
        private int _score;
        /// <summary>
        /// All times are realtimeSinceStartup seconds: _next is the earliest next read, _deadline
        /// the 20 s timeout for the current call.
        /// </summary>
        private double _next, _deadline, _nextUpload, _confirmationDeadline;
        private int _confirmationReads;

        internal bool RemoteAhead => _remoteKnown && _remoteScore > _desiredScore;
        /// <summary>
        /// Being in sync also requires no pending key, which reads as -1.
        /// </summary>
        internal bool InSync => _remoteKnown && _remoteScore == _desiredScore && Pending < 0 && !_busy && !_mustRead;
        internal string SyncStatus
        {
            get
            {
                if (InSync) return "Up to date";
                if (_busy) return "Coins saved · Syncing with Steam…";
                double now = Time.realtimeSinceStartupAsDouble;
                // While a read is owed this counts down to that read; otherwise it counts down to
                // the later of the upload throttle and the service's own wait.
                double wait = _mustRead ? _next - now : Math.Max(_nextUpload - now, _steam.LeaderboardUploadWait);
                return wait > 0d ? "Coins saved · Steam sync in " + ((int)Math.Ceiling(wait)).ToString() + "s" : "Coins saved · Syncing with Steam…";
            }
        }
        internal void Expedite()
        {
            _expediteUpload = true;
            _nextUpload = 0d;
            // An idle queue that still owes a read has that read pulled forward too.
            if (!_busy && _mustRead) _next = 0d;
        }
        /// <summary>
        /// Example: remote 500, desired 800, pending 800, read done and not busy; the upload may go
        /// once now reaches _nextUpload.
        /// </summary>
        internal bool CanUpload(double now) => !_busy && !_mustRead && _remoteKnown && Pending >= 0 && _remoteScore < _desiredScore && UploadAllowed && now >= _nextUpload;
        /// <summary>
        /// One key per Steam user id; the unexplained number is used as it stands.
        /// </summary>
        internal static string PendingKey(ulong userId) => $"Steam.{5258340u}.{userId}.PendingTotalCoins";
        private string Key => PendingKey(_steam.UserId);
        private int Pending => PlayerPrefs.GetInt(Key, -1);
        internal SteamCollectorQueue(SteamService steam, Action<string> status, Action uploaded) : this(steam, status, uploaded, null) { }
        /// <summary>
        /// Starts true, so the first Tick reads the remote score before any upload.
        /// </summary>
        private bool _mustRead = true;
        private int _desiredScore = -1, _remoteScore = -1;
        private int _confirmingScore = -1;
        internal bool UploadAllowed { get; set; } = true;

        internal SteamCollectorQueue(SteamService steam, Action<string> status, Action uploaded, Action<int?> observed)
        {
            _steam = steam; _status = status; _uploaded = uploaded; _observed = observed;
            _find = CallResult<LeaderboardFindResult_t>.Create(Found);
            _upload = CallResult<LeaderboardScoreUploaded_t>.Create(Uploaded);
            _download = CallResult<LeaderboardScoresDownloaded_t>.Create(Downloaded);
        }

        internal void ResetFromHistory(long banked)
        {
            // The desired score is replaced rather than raised, and any pending value above it is
            // dropped so a stale larger total is never sent.
            _desiredScore = CollectorsRanking.TryScore(banked, out int score) ? score : -1;
            if (Pending > _desiredScore) { PlayerPrefs.DeleteKey(Key); PlayerPrefs.Save(); }
            Queue(banked);
            Recheck();
        }

        internal void Recheck() { _mustRead = true; _remoteKnown = false; if (!_busy) _next = 0d; }

        internal void Queue(long banked)
        {
            // Skips if there is no user or TryScore cannot turn the total into a score.
            if (_steam.UserId == 0 || !CollectorsRanking.TryScore(banked, out int score)) return;
            _desiredScore = Math.Max(_desiredScore, score);
            // Pending only ever rises: with confirmed 700 and pending 750, a score of 720 raises
            // the desired score but writes nothing.
            if (score <= PlayerPrefs.GetInt(Key + ".Confirmed", -1) || score <= Pending) return;
            PlayerPrefs.SetInt(Key, score); PlayerPrefs.Save();
            _status("Banked total queued for Steam.");
        }

        internal void Tick()
        {
            // While offline, nothing advances, not even the timeouts.
            if (!_steam.Online || _steam.UserId == 0) return;
            double now = Time.realtimeSinceStartupAsDouble;
            // The timeout check runs first so a stuck call frees the queue in this same Tick.
            if (_busy && now > _deadline) Failed();
            if (_busy && _readQueued) { _readQueued = false; ReadOwn(); return; }
            // When Upload declines, it clears _busy and control falls through to read scheduling.
            if (CanUpload(now)) { _busy = true; _deadline = now + 20d; if (Upload()) return; }
            if (_busy || now < _next) return;
            // Once _next passes, a fresh read is forced, so the remote value is rechecked about
            // every 65 s.
            if (!_mustRead && now >= _next) _mustRead = true;
            _busy = true; _next = now + 65d; _deadline = now + 20d;
            // The board handle is cached after the first successful find.
            if (_board.m_SteamLeaderboard != 0) { ReadOwn(); return; }
            _finding = true;
            var call = SteamUserStats.FindLeaderboard("totalcoins");
            if (call == SteamAPICall_t.Invalid) Failed(); else _find.Set(call);
        }

        private void Found(LeaderboardFindResult_t result, bool failed)
        {
            // A callback arriving after Failed or a cancel is ignored.
            if (!_finding) return; _finding = false;
            if (failed || result.m_bLeaderboardFound == 0) { Failed(); return; }
            _board = result.m_hSteamLeaderboard;
            // Only a descending numeric board is accepted; anything else drops the handle and
            // reports the required settings.
            if (SteamUserStats.GetLeaderboardSortMethod(_board) != ELeaderboardSortMethod.k_ELeaderboardSortMethodDescending ||
                SteamUserStats.GetLeaderboardDisplayType(_board) != ELeaderboardDisplayType.k_ELeaderboardDisplayTypeNumeric)
            { _board = default; Failed(); _status("Collector rankings must use Descending and Numeric."); return; }
            _readQueued = true;
        }

        private void ReadOwn()
        {
            _checking = true; _deadline = Time.realtimeSinceStartupAsDouble + 20d;
            // A range of 0 to 0 around the user asks for the player's row only, so the result has
            // zero or one entry.
            var call = SteamUserStats.DownloadLeaderboardEntries(_board, ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobalAroundUser, 0, 0);
            if (call == SteamAPICall_t.Invalid) Failed(); else _download.Set(call);
        }

        private void Downloaded(LeaderboardScoresDownloaded_t result, bool failed)
        {
            if (!_checking || result.m_hSteamLeaderboard != _board) return;
            _checking = _busy = false;
            if (failed || result.m_cEntryCount < 0 || result.m_cEntryCount > 1) { Failed(); return; }
            int? score = null;
            if (result.m_cEntryCount == 1)
            {
                // The entry must belong to this user and hold a non-negative score.
                if (!SteamUserStats.GetDownloadedLeaderboardEntry(result.m_hSteamLeaderboardEntries, 0, out var entry, null, 0) ||
                    entry.m_steamIDUser.m_SteamID != _steam.UserId || entry.m_nScore < 0) { Failed(); return; }
                score = entry.m_nScore;
            }
            // No entry becomes null, which ObserveRemote stores as -1.
            ObserveRemote(score);
        }

        internal void ObserveRemote(int? score)
        {
            _remoteKnown = true;
            _remoteScore = score ?? -1;
            _mustRead = false;
            if (_remoteScore >= _desiredScore) _expediteUpload = false;
            // The confirmed key mirrors the remote value exactly, even when that is lower or
            // missing.
            if (score.HasValue) PlayerPrefs.SetInt(Key + ".Confirmed", score.Value);
            else PlayerPrefs.DeleteKey(Key + ".Confirmed");
            // A behind remote re-queues the desired score; a caught-up remote clears the pending
            // key.
            if (_remoteScore < _desiredScore) PlayerPrefs.SetInt(Key, _desiredScore);
            else if (Pending <= _remoteScore) PlayerPrefs.DeleteKey(Key);
            PlayerPrefs.Save();
            _observed?.Invoke(score);
            _status(RemoteAhead ? "Banking history needs recovery." : "Your Steam total was checked.");
            double now = Time.realtimeSinceStartupAsDouble;
            _next = now + 65d;
            if (_confirmingScore >= 0)
            {
                // The confirmation loop rereads after 2, 4, 5, 5… seconds until Steam shows the
                // uploaded score or the 20 s deadline passes.
                if (_remoteScore >= _confirmingScore || now >= _confirmationDeadline)
                    _confirmingScore = -1;
                else
                {
                    _mustRead = true;
                    _next = now + Math.Min(5d, ++_confirmationReads * 2d);
                }
            }
        }

        private bool Upload()
        {
            _score = Pending;
            // Guards are rechecked because state may have changed since CanUpload. A refused start
            // clears _busy and returns false.
            if (_score < 0 || _score > _desiredScore || !UploadAllowed || !_remoteKnown || RemoteAhead || !_steam.TryBeginLeaderboardUpload(this)) { _busy = false; return false; }
            _expediteUpload = false;
            _nextUpload = Time.realtimeSinceStartupAsDouble + BackgroundUploadSeconds;
            _status("Uploading your banked total…");
            // Keep-best leaves a higher existing Steam score in place on this descending board.
            var call = SteamUserStats.UploadLeaderboardScore(_board, ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest, _score, null, 0);
            if (call == SteamAPICall_t.Invalid) Failed(); else _upload.Set(call);
            return true;
        }

        private void Uploaded(LeaderboardScoreUploaded_t result, bool failed)
        {
            if (result.m_hSteamLeaderboard != _board && !failed) return;
            _steam.EndLeaderboardUpload(this);
            _busy = false;
            // The score Steam reports must equal the one sent.
            if (failed || result.m_bSuccess == 0 || result.m_nScore != _score) { Failed(); return; }
            // The pending key is cleared only if no higher total was queued during the upload.
            if (Pending == _score) PlayerPrefs.DeleteKey(Key);
            // The confirmed value is never lowered here.
            PlayerPrefs.SetInt(Key + ".Confirmed", Math.Max(_score, PlayerPrefs.GetInt(Key + ".Confirmed", -1)));
            PlayerPrefs.Save();
            _status(result.m_bScoreChanged != 0 ? "Banked total uploaded to Steam." : "Your higher Steam total was kept.");
            _nextUpload = _expediteUpload ? 0d : Time.realtimeSinceStartupAsDouble + BackgroundUploadSeconds;
            _confirmingScore = _score;
            _confirmationReads = 0;
            _confirmationDeadline = Time.realtimeSinceStartupAsDouble + 20d;
            // The upload is followed straight away by a read to confirm it.
            _mustRead = true;
            _remoteKnown = false;
            _next = 0d;
            _uploaded();
        }

        private void Failed()
        {
            _find.Cancel(); _upload.Cancel(); _download.Cancel();
            _steam.EndLeaderboardUpload(this);
            _busy = _finding = _checking = _readQueued = false;
            _remoteKnown = false; _mustRead = true; _confirmingScore = -1; _expediteUpload = false;
            _next = Time.realtimeSinceStartupAsDouble + 65d;
            _status("Banked total pending. It will retry when Steam is available.");
        }
        /// <summary>
        /// Disposing releases the upload slot and all three pending call results.
        /// </summary>
        public void Dispose() { _steam.EndLeaderboardUpload(this); _find.Dispose(); _upload.Dispose(); _download.Dispose(); }
    }
}
