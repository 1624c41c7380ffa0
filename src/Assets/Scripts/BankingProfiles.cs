/*
 * Manages where lifetime coin profiles live and which Steam account owns them. Owners are nonzero
 * decimal ids, and an empty owner means the guest profile in lifetime-coins.json. OpenProfile
 * loads the owner's file and merges recovery copies named by owner or guest plus a device GUID. It
 * flags history recovery when existing data could not be restored or belongs to another owner.
 * BindAccount lets the first account to bind claim and import the guest history, then records the
 * account in banking-account.txt, which CurrentOwnerId reads back.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace GoldDigger
{
    public static class BankingProfiles
    {
        /// <summary>
        /// The account bound in this process and the root it was bound under; CurrentOwnerId trusts
        /// it only while Root is unchanged.
        /// </summary>
        static string _identityRoot, _authenticatedOwner;
        public static string Root => Application.persistentDataPath;
        /// <summary>
        /// NumberStyles.None rejects signs, spaces and separators, so "0", "-5" and " 12" are all
        /// invalid owners.
        /// </summary>
        public static bool ValidOwner(string owner) => ulong.TryParse(owner, NumberStyles.None,
            CultureInfo.InvariantCulture, out ulong id) && id != 0;
        const uint LegacyDeviceScope = 5258340u;
        static string MinimumKey(string owner) => $"Steam.{LegacyDeviceScope}.{owner}.BankingMinimum";
        public static int MinimumScore(string owner)
        {
            if (!ValidOwner(owner)) return -1;
            // A missing value and a stored negative one both read as -1, meaning no minimum.
            return Mathf.Max(-1, PlayerPrefs.GetInt(MinimumKey(owner), -1));
        }
        public static long MinimumBanked(string owner)
            => Math.Max(0L, MinimumScore(owner) * CollectorsRanking.CoinsPerScore);
        public static void RememberSteamMinimum(string owner, int score, Action flush = null)
        {
            if (!ValidOwner(owner) || score < 0) return;
            // The stored minimum only rises; a lower score is ignored, but the save or flush still
            // runs.
            if (score > MinimumScore(owner)) PlayerPrefs.SetInt(MinimumKey(owner), score);
            if (flush == null) PlayerPrefs.Save();
            else flush.Invoke();
        }
        public static string CurrentOwnerId
        {
            get
            {
                string root = Root;
                if (_identityRoot == root && ValidOwner(_authenticatedOwner)) return _authenticatedOwner;
                try
                {
                    string value = File.ReadAllText(Path.Combine(root, "banking-account.txt")).Trim();
                    // Without a cached binding the identity file is reread on each call; an
                    // unreadable or invalid file means the guest owner "".
                    return ValidOwner(value) ? value : "";
                }
                catch (IOException) { return ""; }
                catch (UnauthorizedAccessException) { return ""; }
            }
        }
        public static string PathForOwner(string root, string owner)
            => Path.Combine(root, ValidOwner(owner) ? "lifetime-coins-" + owner + ".json" : "lifetime-coins.json");
        public static LifetimeCoinStats OpenProfile(string root, string owner, string device)
        {
            owner = owner ?? "";
            // An empty owner is allowed as guest, but a non-empty owner must be valid and device
            // must be an "N"-form GUID.
            if ((owner.Length > 0 && !ValidOwner(owner)) || !Guid.TryParseExact(device, "N", out _))
                throw new ArgumentException("A banking profile needs a valid account and installation identity.");
            LifetimeCoinStats stats = new LifetimeCoinStats(PathForOwner(root, owner), owner);
            bool hadExisting = File.Exists(stats.ProfilePath) || File.Exists(stats.ProfilePath + ".bak");
            bool restored = hadExisting && stats.Available;
            bool ownerMismatch = false;
            string recoveryRoot = Path.Combine(root, "banking-recovery");
            string ownerPrefix = (owner.Length == 0 ? "guest" : owner) + "-";
            string preciseRecovery = Path.Combine(recoveryRoot, ownerPrefix + device + ".json");
            // The recovery copy for exactly this owner and device is applied first, then every
            // other device copy for the same owner is merged.
            restored |= stats.UseRecoveryCopy(preciseRecovery);
            hadExisting |= File.Exists(preciseRecovery) || File.Exists(preciseRecovery + ".bak");
            try
            {
                if (Directory.Exists(recoveryRoot)) foreach (string file in Directory.EnumerateFiles(recoveryRoot, ownerPrefix + "*.json*"))
                {
                    string invariantName = Path.GetFileName(file);
                    if (invariantName.EndsWith(".bak", StringComparison.Ordinal))
                        invariantName = invariantName.Substring(0, invariantName.Length - 4);
                    if (!invariantName.EndsWith(".json", StringComparison.Ordinal)) continue;
                    // Takes the text between the owner prefix and ".json"; only names where that
                    // text is an "N"-form GUID count.
                    string rawDevice = invariantName.Substring(ownerPrefix.Length, invariantName.Length - ownerPrefix.Length - ".json".Length);
                    if (!Guid.TryParseExact(rawDevice, "N", out _)) continue;
                    hadExisting = true;
                    try
                    {
                        string snapshot = File.ReadAllText(file);
                        if (stats.MergeSnapshot(snapshot)) restored = true;
                        else
                        {
                            // After a failed merge, only checks whether the copy belongs to
                            // another owner, so that case is reported separately.
                            LifetimeCoinStats.ValidSnapshot(snapshot, owner, out bool backupOwnerMismatch);
                            ownerMismatch |= backupOwnerMismatch;
                        }
                    }
                    catch (Exception error) when (error is IOException
                        || error is UnauthorizedAccessException)
                    {
                        Debug.LogWarning("Banking recovery copy will be read again: " + error.Message);
                    }
                }
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                Debug.LogWarning("Banking recovery copies are temporarily unavailable: " + error.Message);
            }
            // Recovery is required when some copy names another owner, or when history existed but
            // nothing could be restored.
            if (ownerMismatch || hadExisting && !restored) stats.RequireHistoryRecovery(ownerMismatch);
            return stats;
        }
        public static LifetimeCoinStats OpenDefault()
            => OpenProfile(Root, CurrentOwnerId, BankingCloudSync.DeviceId(Root));
        public static void BindAccount(ulong user)
        {
            if (user == 0) return;
            string owner = user.ToString(CultureInfo.InvariantCulture);
            Directory.CreateDirectory(Root);
            string legacyOwner = Path.Combine(Root, "lifetime-coins.claim");
            try
            {
                // FileMode.CreateNew makes the claim first-come: once the file exists, later binds
                // fall into the catch and leave it unchanged.
                using (StreamWriter writer = new StreamWriter(new FileStream(
                    legacyOwner, FileMode.CreateNew, FileAccess.Write)))
                    writer.Write(owner);
            }
            catch (IOException) when (File.Exists(legacyOwner)) { }
            // Only the account named in the claim file imports the guest history.
            if (File.ReadAllText(legacyOwner).Trim() == owner)
            {
                LifetimeCoinStats account = OpenProfile(Root, owner, BankingCloudSync.DeviceId(Root));
                ImportClaimedHistory(account);
                account.Flush();
            }
            string identity = Path.Combine(Root, "banking-account.txt");
            string temp = identity + ".tmp";
            File.WriteAllText(temp, owner);
            // The identity is written to a temp file and swapped in, keeping the previous identity
            // as .bak.
            if (File.Exists(identity)) File.Replace(temp, identity, identity + ".bak");
            else File.Move(temp, identity);
            _identityRoot = Root; _authenticatedOwner = owner;
        }
        public static void ImportClaimedHistory(LifetimeCoinStats stats)
        {
            // Guest history is imported only into a valid owner that holds the claim.
            if (!ValidOwner(stats.OwnerId) || !MayCredit("", stats.OwnerId)) return;
            LifetimeCoinStats oldProfile = OpenProfile(Root, "",
                BankingCloudSync.DeviceId(Root));
            if (oldProfile.Available) stats.ImportLegacySnapshot(oldProfile.Snapshot());
        }
        public static bool MayCredit(string savedOwner, string targetOwner)
        {
            savedOwner = savedOwner ?? ""; targetOwner = targetOwner ?? "";
            // A saved owner credits only itself; a guest save credits a guest, or an account only
            // when the claim file names it.
            if (savedOwner.Length > 0) return savedOwner == targetOwner;
            if (targetOwner.Length == 0) return true;
            try
            {
                return File.ReadAllText(Path.Combine(Root, "lifetime-coins.claim")).Trim()
                    == targetOwner;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
