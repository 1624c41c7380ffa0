// Stand-in for Steamworks.Callback<T> and CallResult<T>: handlers for callbacks and call results delivered by SteamAPI.RunCallbacks.
using System;

namespace Steamworks
{
    public sealed class Callback<T> : IDisposable, IHandler
    {
        public delegate void DispatchDelegate(T param);
        DispatchDelegate _func;

        Callback(DispatchDelegate func)
        {
            _func = func;
            Client.Handlers.Add(this);
        }

        public static Callback<T> Create(DispatchDelegate func) => new Callback<T>(func);

        public void Dispose()
        {
            _func = null;
            Client.Handlers.Remove(this);
        }

        void IHandler.Deliver(SteamAPICall_t call, object result)
        {
            if (call == SteamAPICall_t.Invalid && result is T param)
                _func?.Invoke(param);
        }
    }

    public sealed class CallResult<T> : IDisposable, IHandler
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);
        readonly APIDispatchDelegate _func;
        SteamAPICall_t _handle;

        CallResult(APIDispatchDelegate func) => _func = func;
        public static CallResult<T> Create(APIDispatchDelegate func = null) => new CallResult<T>(func);

        public void Set(SteamAPICall_t hAPICall)
        {
            Cancel();
            _handle = hAPICall;
            if (hAPICall != SteamAPICall_t.Invalid)
                Client.Handlers.Add(this);
        }

        public void Cancel()
        {
            _handle = SteamAPICall_t.Invalid;
            Client.Handlers.Remove(this);
        }

        public void Dispose() => Cancel();

        void IHandler.Deliver(SteamAPICall_t call, object result)
        {
            if (call == SteamAPICall_t.Invalid || call != _handle || result is not T param)
                return;
            Cancel();
            _func?.Invoke(param, false);
        }
    }
}
