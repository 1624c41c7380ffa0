/*
 * Queues the player's best time for one level's Steam time leaderboard and uploads it when
 * possible. The queued time is kept in PlayerPrefs, so it survives restarts. Queue keeps the lower
 * of the new and pending times and calls Tick. Tick finds the board once, then Upload sends the
 * time with keep-best. Failed only reports and releases the slot, leaving the pending time for a
 * later attempt. Tick spaces attempts at least 65 seconds apart and gives each Steam call 20
 * seconds.
 */
using System;
using Steamworks;
using UnityEngine;

namespace GoldDigger
{
    internal sealed class SteamScoreQueue : IDisposable
    {
        private readonly SteamService _steam;
        private readonly LevelDefinition _level;
        private readonly string _leaderboardName;
        private readonly Action<string> _status;
        private readonly Action _uploaded;
        private readonly CallResult<LeaderboardFindResult_t> _find;
        private readonly CallResult<LeaderboardScoreUploaded_t> _upload;
        private SteamLeaderboard_t _board;
        private bool _busy, _finding;
        private int _score;
        private double _next, _deadline;

        private string Key => SteamService.PendingScoreKey(_steam.UserId, _level.id, _leaderboardName);
        private int PendingScore
        {
            // Zero means nothing is pending.
            get => PlayerPrefs.GetInt(Key, 0);
            // Writing zero or less deletes the key, and every write is saved at once.
            set { if (value > 0) PlayerPrefs.SetInt(Key, value); else PlayerPrefs.DeleteKey(Key); PlayerPrefs.Save(); }
        }
        private string RetryStatus => "Upload pending. Your time is saved locally and will retry.";

        public SteamScoreQueue(SteamService steam, LevelDefinition level, Action<string> status, Action uploaded, string leaderboardName = null)
        {
            _steam = steam; _level = level; _status = status; _uploaded = uploaded;
            _leaderboardName = leaderboardName ?? level.leaderboardName;
            _find = CallResult<LeaderboardFindResult_t>.Create(Found);
            _upload = CallResult<LeaderboardScoreUploaded_t>.Create(Uploaded);
        }

        public void Queue(int score)
        {
            if (!SteamService.CanUploadToBoard(_level, _leaderboardName) || score <= 0) return;
            int pending = PendingScore;
            // Lower is better: with 41000 pending, a new 43000 leaves 41000.
            PendingScore = pending <= 0 ? score : Math.Min(score, pending);
            _status("Personal best queued for Steam.");
            Tick();
        }

        public void Tick()
        {
            if (!SteamService.CanUploadToBoard(_level, _leaderboardName) || !_steam.Online) return;
            double now = Time.realtimeSinceStartupAsDouble;
            // On timeout, calls are cancelled and the slot is freed, but the pending time stays
            // queued.
            if (_busy && now > _deadline) { _find.Cancel(); _upload.Cancel(); _busy = _finding = false; _steam.EndLeaderboardUpload(this); _status(RetryStatus); }
            if (_busy || now < _next || PendingScore <= 0) return;
            // _next is set before calling, so even a successful attempt waits 65 s before the next
            // one.
            _busy = true; _next = now + 65d; _deadline = now + 20d;
            if (_board.m_SteamLeaderboard == 0)
            {
                _finding = true;
                SteamAPICall_t call = SteamUserStats.FindLeaderboard(_leaderboardName);
                if (call == SteamAPICall_t.Invalid) Failed(); else _find.Set(call);
            }
            else Upload();
        }

        private void Found(LeaderboardFindResult_t result, bool failed)
        {
            if (!_finding) return;
            _finding = false;
            if (failed || result.m_bLeaderboardFound == 0) Failed();
            else
            {
                _board = result.m_hSteamLeaderboard;
                // Only an ascending board that displays millisecond times is accepted.
                if (SteamUserStats.GetLeaderboardSortMethod(_board) != ELeaderboardSortMethod.k_ELeaderboardSortMethodAscending ||
                    SteamUserStats.GetLeaderboardDisplayType(_board) != ELeaderboardDisplayType.k_ELeaderboardDisplayTypeTimeMilliSeconds) { _board = default; Failed(); return; }
                Upload();
            }
        }

        private void Upload()
        {
            if (!SteamService.CanUploadToBoard(_level, _leaderboardName)) { _busy = false; return; }
            _score = PendingScore;
            if (_score <= 0) { _busy = false; return; }
            if (!_steam.TryBeginLeaderboardUpload(this))
            {
                _busy = false;
                // When the service refuses, the retry waits for its wait time but at least 0.25 s,
                // which replaces the 65 s gap.
                _next = Time.realtimeSinceStartupAsDouble + Math.Max(0.25, _steam.LeaderboardUploadWait);
                return;
            }
            _status("Uploading your personal best…");
            var call = SteamUserStats.UploadLeaderboardScore(_board, ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest, _score, null, 0);
            if (call == SteamAPICall_t.Invalid) Failed(); else _upload.Set(call);
        }

        private void Uploaded(LeaderboardScoreUploaded_t result, bool failed)
        {
            // The upload slot is released before the result is checked, so it is freed on both
            // success and failure.
            _steam.EndLeaderboardUpload(this);
            _busy = false;
            if (failed || result.m_bSuccess == 0 || result.m_hSteamLeaderboard != _board) { Failed(); return; }
            // The pending time is cleared only if no faster time was queued during the upload.
            if (PendingScore == _score) PendingScore = 0;
            _status(result.m_bScoreChanged != 0 ? "Personal best uploaded to Steam." : "Your faster Steam record was kept.");
            _uploaded();
        }

        private void Failed()
        {
            _steam.EndLeaderboardUpload(this);
            _busy = _finding = false;
            _status(RetryStatus);
        }

        public void Dispose() { _steam.EndLeaderboardUpload(this); _find.Dispose(); _upload.Dispose(); }
    }
}
