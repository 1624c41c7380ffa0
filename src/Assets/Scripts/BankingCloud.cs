/*
 * Adapts Steam Remote Storage to IBankingCloud. Enabled needs cloud storage on for both account
 * and app, and a nonzero quota. Files yields every stored file name, Read returns UTF-8 text or
 * null, and Write stores text only when it fits the free quota.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Steamworks;

namespace GoldDigger
{
    // Steam Cloud supplies storage quota for several small,
    // independently merged banking summaries.
    sealed class SteamBankingCloud : IBankingCloud
    {
        public bool Enabled => SteamRemoteStorage.IsCloudEnabledForAccount()
            && SteamRemoteStorage.IsCloudEnabledForApp()
            && SteamRemoteStorage.GetQuota(out ulong total, out _) && total > 0;
        public IEnumerable<string> Files { get { int count = SteamRemoteStorage.GetFileCount(); for (int i = 0; i < count; i++) yield return SteamRemoteStorage.GetFileNameAndSize(i, out _); } }
        public string Read(string name)
        {
            int size = SteamRemoteStorage.GetFileSize(name);
            // Missing, empty or larger-than-MaximumBytes files read as null, and so does a short
            // read.
            if (size <= 0 || size > BankingCloudSync.MaximumBytes) return null;
            byte[] bytes = new byte[size];
            return SteamRemoteStorage.FileRead(name, bytes, size) == size ? Encoding.UTF8.GetString(bytes) : null;
        }
        public bool Write(string name, string contents)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(contents);
            // The replaced file's size counts as reclaimable: 100 free bytes plus a 300-byte
            // existing file allows a 400-byte write. A negative size for a missing file counts as
            // zero.
            ulong replacedSize = (ulong)Math.Max(0, SteamRemoteStorage.GetFileSize(name));
            return Enabled && SteamRemoteStorage.GetQuota(out _, out ulong free)
                && (ulong)bytes.LongLength <= free + replacedSize
                && SteamRemoteStorage.FileWrite(name, bytes, bytes.Length);
        }
    }
}
