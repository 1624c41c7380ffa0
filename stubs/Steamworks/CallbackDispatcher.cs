// Stand-in for Steamworks.Callback<T> and CallResult<T>: handlers for callbacks and call results delivered by SteamAPI.RunCallbacks.
using System;

namespace Steamworks
{
    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);
        DispatchDelegate _func;

        Callback(DispatchDelegate func) => _func = func;
        public static Callback<T> Create(DispatchDelegate func) => new Callback<T>(func);
        public void Dispose() => _func = null;
    }

    public sealed class CallResult<T> : IDisposable
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);
        APIDispatchDelegate _func;
        SteamAPICall_t _handle;

        CallResult(APIDispatchDelegate func) => _func = func;
        public static CallResult<T> Create(APIDispatchDelegate func = null) => new CallResult<T>(func);
        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null) _func = func;
            _handle = hAPICall;
        }
        public bool IsActive() => _handle != SteamAPICall_t.Invalid;
        public void Cancel() => _handle = SteamAPICall_t.Invalid;
        public void Dispose() => Cancel();
    }
}
