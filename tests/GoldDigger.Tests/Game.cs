using System;
using System.IO;
using System.Linq;
using System.Globalization;
using UnityStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GoldDigger.Tests
{
    // Starts the game through stubs/Player, as a new user would, with its own persistent data folder per test.
    public sealed class Game : IDisposable
    {
        /// <summary>
        /// A new folder for each instance, so no test ever sees another's saves or settings.
        /// </summary>
        public readonly string Data = Path.Combine(Path.GetTempPath(), "golddigger-tests", Guid.NewGuid().ToString("N"));

        public Game(string scene = null, bool steam = true, bool start = true)
        {
            Environment.SetEnvironmentVariable("GOLDDIGGER_DATA", Data);
            // Null clears the variable, so Steam stays on by default. Only "off" turns it off.
            Environment.SetEnvironmentVariable("GOLDDIGGER_STEAM", steam ? null : "off");
            if (start) Start(scene);
        }

        public void Start(string scene = null) => Player.Program.Start(scene);
        public void Run(params string[] commands) { foreach (string command in commands) Player.Program.Run(command); }

        // A restart keeps the data folder, as quitting and starting the game again would.
        public void Restart(string scene = null) { Engine.Shutdown(); Start(scene); }

        // The last recorded IMGUI screen, one line per drawn control: "kind x,y,w,h text".
        public string Screen => GuiScreen.Last;
        /// <summary>
        /// Splitting into at most 3 parts keeps a text with spaces whole. A line without text has 2
        /// parts and never matches.
        /// </summary>
        public bool Shows(string text) => GuiScreen.Lines.Any(l => l.Split(' ', 3) is var p && p.Length > 2 && p[2] == text);

        // The screen rect (x, y, w, h) of a control of this kind showing this text (null: any): the topmost, or the first drawn after the line showing `after`.
        public int[] Find(string text, string kind = "button", string after = null)
        {
            var lines = GuiScreen.Lines.Select(l => l.Split(' ', 3)).ToList();
            // FindIndex gives -1 when `after` is absent, so start falls to 0. A match at index 0
            // gives 1, so 0 here can only mean "not found".
            int start = after == null ? 0 : lines.FindIndex(p => p.Length > 2 && p[2] == after) + 1;
            if (start == 0 && after != null) return null;
            var match = lines.Skip(start).Where(p => p[0] == kind && (text == null || p.Length > 2 && p[2] == text));
            // Without `after`, the last match is taken because the control drawn last lies on top.
            return (after == null ? match.LastOrDefault() : match.FirstOrDefault())?[1].Split(',').Select(int.Parse).ToArray();
        }

        // Clicks a control's centre, or the point at `across` (0..1) of its width, through the Player's click command as a player would.
        public void Click(string text, string after = null, string kind = "button", float across = 0.5f)
        {
            int[] r = Find(text, kind, after) ?? throw new InvalidOperationException($"No {kind} '{text}' on the screen:\n{Screen}");
            // Invariant culture keeps '.' as the decimal point the command expects. For rect
            // 100,200,80,30 at 0.5 this clicks "140 215".
            Run(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", r[0] + r[2] * across, r[1] + r[3] / 2f));
        }

        // Learns skills with every step before them, on the points of the testing loadout the proficiency browser offers.
        public static void Learn(params SkillId[] skills)
        {
            GameProgressManager progress = GameProgressManager.Instance;
            // The testing loadout supplies the points, so learning never fails for lack of them.
            progress.SetTestingLoadout(true);
            foreach (SkillId skill in skills)
                foreach (SkillId step in progress.SkillLearningQueue(skill)) Assert.True(progress.TryLearnSkill(step), step.ToString());
        }

        public void Dispose()
        {
            // The engine shuts down before the folder goes. An IOException from a folder still in
            // use is ignored so it cannot fail the test.
            Engine.Shutdown();
            Environment.SetEnvironmentVariable("GOLDDIGGER_STEAM", null);
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }
    }
}
