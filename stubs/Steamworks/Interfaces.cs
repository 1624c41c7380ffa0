// Stand-in for Steamworks.SteamUser, SteamUtils, SteamFriends and SteamRemoteStorage: the local user, blank avatars and cloud files in the folder.
using System;
using System.IO;
using System.Linq;

namespace Steamworks
{
    public static class SteamUser
    {
        public static bool BLoggedOn() => Client.Require(true);
        public static CSteamID GetSteamID() => new CSteamID(Client.User.SteamId);
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID() => new AppId_t(Client.App.AppId);

        public static bool GetImageSize(int iImage, out uint pnWidth, out uint pnHeight)
        {
            pnWidth = pnHeight = Client.Require(iImage == Client.SmallAvatar) ? 32u : 0u;
            return pnWidth > 0;
        }

        public static bool GetImageRGBA(int iImage, byte[] pubDest, int nDestBufferSize)
        {
            if (!GetImageSize(iImage, out var width, out var height) || pubDest == null ||
                nDestBufferSize < width * height * 4 || pubDest.Length < nDestBufferSize)
                return false;
            for (var i = 0; i < width * height * 4; i++)
                pubDest[i] = (byte)(i % 4 == 3 ? 255 : 128);
            return true;
        }
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() => Client.User.Name;
        public static string GetFriendPersonaName(CSteamID steamIDFriend) =>
            steamIDFriend.m_SteamID == Client.User.SteamId ? Client.User.Name : "[unknown]";
        public static bool RequestUserInformation(CSteamID steamIDUser, bool bRequireNameOnly) => Client.Require(false);
        public static int GetSmallFriendAvatar(CSteamID steamIDFriend) => Client.Require(steamIDFriend.m_SteamID == 0) ? 0 : Client.SmallAvatar;
    }

    public static class SteamRemoteStorage
    {
        public static bool FileWrite(string pchFile, byte[] pvData, int cubData)
        {
            var path = Client.CloudPath(pchFile);
            if (path == null || pvData == null || cubData < 0 || cubData > pvData.Length || cubData > 100 << 20 ||
                !GetQuota(out _, out var free) || (ulong)cubData > free + (ulong)GetFileSize(pchFile))
                return false;
            try
            {
                Client.Write(path, pvData[..cubData]);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        public static int FileRead(string pchFile, byte[] pvData, int cubDataToRead)
        {
            var path = Client.CloudPath(pchFile);
            if (path == null || pvData == null || !File.Exists(path))
                return 0;
            var bytes = File.ReadAllBytes(path);
            var count = Math.Clamp(cubDataToRead, 0, Math.Min(bytes.Length, pvData.Length));
            Array.Copy(bytes, pvData, count);
            return count;
        }

        public static int GetFileSize(string pchFile)
        {
            var path = Client.CloudPath(pchFile);
            return path != null && File.Exists(path) ? (int)new FileInfo(path).Length : 0;
        }

        public static int GetFileCount() => Client.CloudFiles().Length;

        public static string GetFileNameAndSize(int iFile, out int pnFileSizeInBytes)
        {
            var files = Client.CloudFiles();
            var file = iFile >= 0 && iFile < files.Length ? files[iFile] : null;
            pnFileSizeInBytes = (int)(file?.Length ?? 0);
            return file?.Name ?? "";
        }

        public static bool GetQuota(out ulong pnTotalBytes, out ulong puAvailableBytes)
        {
            var used = (ulong)Client.CloudFiles().Sum(f => f.Length);
            pnTotalBytes = Client.App.CloudQuota;
            puAvailableBytes = used < pnTotalBytes ? pnTotalBytes - used : 0;
            return true;
        }

        public static bool IsCloudEnabledForAccount() => Client.User.CloudAccount;
        public static bool IsCloudEnabledForApp() => Client.User.CloudApp;
    }
}
