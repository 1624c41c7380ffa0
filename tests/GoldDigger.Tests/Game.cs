using System;
using System.IO;
using UnityStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GoldDigger.Tests
{
    // Starts the game through stubs/Player, as a new user would, with its own persistent data folder per test.
    public sealed class Game : IDisposable
    {
        public readonly string Data = Path.Combine(Path.GetTempPath(), "golddigger-tests", Guid.NewGuid().ToString("N"));

        public Game(string scene = null, bool steam = true, bool start = true)
        {
            Environment.SetEnvironmentVariable("GOLDDIGGER_DATA", Data);
            Environment.SetEnvironmentVariable("GOLDDIGGER_STEAM", steam ? null : "off");
            if (start) Start(scene);
        }

        public void Start(string scene = null) => Player.Program.Start(scene);
        public void Run(params string[] commands) { foreach (string command in commands) Player.Program.Run(command); }

        // A restart keeps the data folder, as quitting and starting the game again would.
        public void Restart(string scene = null) { Engine.Shutdown(); Start(scene); }

        public void Dispose()
        {
            Engine.Shutdown();
            Environment.SetEnvironmentVariable("GOLDDIGGER_STEAM", null);
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }
    }
}
