// Stand-in for Steamworks.SteamAPI, Packsize and DllCheck: starting, pumping and stopping the Steam client (off when GOLDDIGGER_STEAM=off).
using System;
using System.IO;
using System.Text.Json;

namespace Steamworks
{
    public static class SteamAPI
    {
        public static bool RestartAppIfNecessary(AppId_t unOwnAppID) => false;

        public static ESteamAPIInitResult InitEx(out string OutSteamErrMsg)
        {
            OutSteamErrMsg = IsSteamRunning() ? "" : "Steam is not running.";
            if (OutSteamErrMsg != "")
                return ESteamAPIInitResult.k_ESteamAPIInitResult_NoSteamClient;
            try
            {
                Client.Start();
                return ESteamAPIInitResult.k_ESteamAPIInitResult_OK;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is JsonException)
            {
                Client.Stop();
                OutSteamErrMsg = e.Message;
                return ESteamAPIInitResult.k_ESteamAPIInitResult_FailedGeneric;
            }
        }

        public static bool IsSteamRunning() =>
            !string.Equals(Environment.GetEnvironmentVariable("GOLDDIGGER_STEAM"), "off", StringComparison.OrdinalIgnoreCase);

        public static void RunCallbacks() => Client.Run();
        public static void Shutdown() => Client.Stop();
    }

    public static class Packsize
    {
        public static bool Test() => true;
    }

    public class DllCheck
    {
        public static bool Test() => true;
    }
}
