// Stand-in for Unity.Profiling.ProfilerMarker: named profiler scopes; there is no profiler, so a scope records nothing.
using System;

namespace Unity.Profiling
{
    public struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }
        public AutoScope Auto() => default;

        public readonly struct AutoScope : IDisposable
        {
            public void Dispose() { }
        }
    }
}
