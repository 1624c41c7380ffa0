// Stand-in for Steamworks.SteamAPI, Packsize and DllCheck: starting, pumping and stopping the Steam client.
using System;

namespace Steamworks
{
    public static class SteamAPI
    {
        public static bool RestartAppIfNecessary(AppId_t unOwnAppID) => throw new NotImplementedException();
        public static ESteamAPIInitResult InitEx(out string OutSteamErrMsg) => throw new NotImplementedException();
        public static bool IsSteamRunning() => throw new NotImplementedException();
        public static void RunCallbacks() => throw new NotImplementedException();
        public static void Shutdown() => throw new NotImplementedException();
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
