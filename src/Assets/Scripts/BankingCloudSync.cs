/*
 * Merges the player's lifetime coin history with every banking-v2 snapshot in cloud storage, then
 * uploads this installation's snapshot. DeviceId gives each data root a stable GUID, cached in
 * memory and in PlayerPrefs. Sync reads and merges the candidate cloud files into the local stats
 * and flushes them locally. It uploads only when no file names another owner, every file has a
 * valid primary or backup, the stats allow upload, and any requested recovery score is confirmed.
 * A cloud file that did not merge validly is kept under a hash-suffixed name before it is
 * overwritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace GoldDigger
{
    public static class BankingCloudSync
    {
        public const string Prefix = "banking-v2-";
        public const int MaximumBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Keyed by full path with ordinal comparison, so different spellings of the same root
        /// share one identity per process.
        /// </summary>
        static readonly Dictionary<string, string> Devices = new Dictionary<string, string>(StringComparer.Ordinal);
        public static string DeviceId(string root)
        {
            string normalized = System.IO.Path.GetFullPath(root);
            if (Devices.TryGetValue(normalized, out string existing)) return existing;
            string key = "Banking.Device." + BankingReceipt.Hash(normalized);
            // A saved value counts only in the 32-digit "N" GUID form; anything else leads to a
            // fresh identity.
            if (Guid.TryParseExact(PlayerPrefs.GetString(key, ""), "N", out Guid saved))
                return Devices[normalized] = saved.ToString("N");
            string value = Guid.NewGuid().ToString("N");
            try
            {
                PlayerPrefs.SetString(key, value);
                PlayerPrefs.Save();
            }
            catch (Exception error) when (error is PlayerPrefsException || error is System.IO.IOException
                || error is UnauthorizedAccessException)
            {
                // The new GUID still serves this process through the cache, but a later run may
                // generate a different one.
                Debug.LogWarning("Banking installation identity could not be saved; local recovery files remain usable: "
                    + error.Message);
            }
            Devices[normalized] = value;
            return value;
        }
        public static BankingCloudResult Sync(LifetimeCoinStats local, IBankingCloud cloud, string deviceId,
                                              int recoveryScore = -1)
        {
            // The owner must be a nonzero numeric id and deviceId an "N"-form GUID before any
            // cloud access.
            if (!BankingProfiles.ValidOwner(local.OwnerId) || !Guid.TryParseExact(deviceId, "N", out _))
                return BankingCloudResult.Unavailable;
            try
            {
                if (!cloud.Enabled) return BankingCloudResult.Unavailable;
                HashSet<string> allFiles = new HashSet<string>(cloud.Files, StringComparer.Ordinal);
                string[] names = allFiles.Where(n => n != null && n.StartsWith(Prefix, StringComparison.Ordinal)
                    && (n.EndsWith(".json", StringComparison.Ordinal) || n.EndsWith(".json.bak", StringComparison.Ordinal))).ToArray();
                // More than 256 matching files, or more than 32 MiB read in total, means recovery
                // instead of syncing.
                if (names.Length > 256) return BankingCloudResult.RecoveryNeeded;
                Dictionary<string, string> contents = new Dictionary<string, string>(StringComparer.Ordinal);
                HashSet<string> validFiles = new HashSet<string>(StringComparer.Ordinal);
                long totalBytes = 0; bool ownerMismatch = false;
                // With no recovery score requested this is satisfied at once; otherwise some
                // merged snapshot must score at least recoveryScore.
                bool recoveryVerified = recoveryScore < 0;
                foreach (string file in names)
                {
                    string text = cloud.Read(file);
                    // One unreadable file stops the whole sync before anything is flushed or
                    // written.
                    if (text == null) return BankingCloudResult.Unavailable;
                    if ((totalBytes += Encoding.UTF8.GetByteCount(text)) > 32L * 1024 * 1024)
                        return BankingCloudResult.RecoveryNeeded;
                    contents[file] = text;
                    bool mismatch;
                    bool valid = LifetimeCoinStats.ValidSnapshot(text, local.OwnerId, out mismatch);
                    ownerMismatch |= mismatch;
                    if (valid && local.MergeSnapshot(text))
                    {
                        validFiles.Add(file);
                        if (recoveryScore >= 0 && LifetimeCoinStats.SnapshotScore(text, local.OwnerId,
                            out int snapshotScore) && snapshotScore >= recoveryScore) recoveryVerified = true;
                    }
                }
                if (!local.Flush()) return BankingCloudResult.LocalSaveFailed;
                // Primaries and backups are reduced to base names: if neither "x.json" nor
                // "x.json.bak" merged validly, the history needs repair.
                bool historyNeedsRepair = names.Select(n => n.EndsWith(".bak", StringComparison.Ordinal)
                    ? n.Substring(0, n.Length - 4) : n).Distinct(StringComparer.Ordinal)
                    .Any(n => !validFiles.Contains(n) && !validFiles.Contains(n + ".bak"));
                if (ownerMismatch || historyNeedsRepair || !local.UploadEligible || !recoveryVerified)
                    return BankingCloudResult.RecoveryNeeded;
                string snapshot = local.Snapshot();
                string name = Prefix + deviceId + ".json";
                if (Encoding.UTF8.GetByteCount(snapshot) > MaximumBytes) return BankingCloudResult.Unavailable;
                contents.TryGetValue(name, out string priorPrimary);
                string backupName = name + ".bak";
                // A backup that did not merge validly is preserved under its unreadable name, then
                // overwritten with the current snapshot.
                if (contents.TryGetValue(backupName, out string backup) && !validFiles.Contains(backupName))
                {
                    if (!Preserve(backupName, backup) || !cloud.Write(backupName, snapshot)) return BankingCloudResult.Unavailable;
                }
                if (priorPrimary == snapshot) return BankingCloudResult.Saved;
                if (priorPrimary != null)
                {
                    // An invalid primary is preserved before it is replaced; a valid one is copied
                    // to the backup first, so the last valid state survives the overwrite.
                    if (!validFiles.Contains(name) && !Preserve(name, priorPrimary)) return BankingCloudResult.Unavailable;
                    if (validFiles.Contains(name) && !cloud.Write(backupName, priorPrimary)) return BankingCloudResult.Unavailable;
                }
                return cloud.Write(name, snapshot) ? BankingCloudResult.Saved : BankingCloudResult.Unavailable;
                // Writes text to sourceName plus ".unreadable-" plus its hash, and skips the write
                // when that name was already listed, so identical content is kept once.
                bool Preserve(string sourceName, string text)
                {
                    string unreadableName = sourceName + ".unreadable-" + BankingReceipt.Hash(text);
                    return allFiles.Contains(unreadableName) || cloud.Write(unreadableName, text);
                }
            }
            catch (Exception error) when (error is System.IO.IOException || error is UnauthorizedAccessException
                || error is InvalidOperationException || error is ArgumentException)
            {
                return BankingCloudResult.Unavailable;
            }
        }
    }
}
