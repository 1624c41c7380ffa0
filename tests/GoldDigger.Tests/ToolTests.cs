using System.Collections.Generic;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace GoldDigger.Tests
{
    // Every tool through ToolController in the vault as the game builds it, used with typed input as a player would.
    // The player stands on the pile facing -z; looking 66° down the aimed gold is within every tool's reach.
    public class ToolTests
    {
        /// <summary>
        /// The default 600 counts at 0.11 degrees each tilts the view 66 degrees down. Passing 0
        /// leaves the view level.
        /// </summary>
        static (GameProgressManager progress, ToolController tools) Vault(Game game, float lookDown = 600f)
        {
            game.Run("frames 2", $"mouse move 0 {-lookDown}", "frames 1");
            return (GameProgressManager.Instance, Object.FindAnyObjectByType<ToolController>());
        }

        /// <summary>
        /// Measures only the change in the bag, so coins already carried do not count.
        /// </summary>
        static int Gain(GameProgressManager progress, Game game, params string[] commands)
        {
            int before = progress.CarriedCoins;
            game.Run(commands);
            return progress.CarriedCoins - before;
        }

        /// <summary>
        /// Presses for a single frame, then gives the result the given number of frames to land.
        /// </summary>
        static int Click(GameProgressManager progress, Game game, string button = "left", int frames = 1)
            => Gain(progress, game, "mouse down " + button, "frames 1", "mouse up " + button, $"frames {frames}");

        [Fact]
        public void SkillTreeToolsScoopWithinReachUntilTheBagIsFullAndTheShovelPowerScoops()
        {
            using var game = new Game(GameNavigation.GameScene);
            var (progress, tools) = Vault(game, 0f);
            // Looking level, no gold is within reach, so holding collects nothing.
            Assert.Equal(0, Gain(progress, game, "mouse down left", "seconds 0.5", "mouse up left", "seconds 1"));
            game.Run("mouse move 0 -600", "frames 1");
            Assert.True(tools.CoinTargetInRange);
            // Looking 66 degrees down puts gold within reach, and a 1.1-second hold gains exactly
            // 2.
            Assert.Equal(2, Gain(progress, game, "mouse down left", "seconds 1.1", "mouse up left"));

            // Without the Shovel skill, the shovel's slot key leaves Hands equipped.
            game.Run("key tap digit2");
            Assert.Equal(ToolId.Hands, progress.EquippedTool);
            Assert.False(progress.TryLearnSkill(SkillId.Shovel));
            // Banking 1500 coins meets the Shovel's coin gate and gives points for both skills.
            progress.BankWorldCoins(1500);
            Assert.True(progress.TryLearnSkill(SkillId.Shovel) && progress.TryLearnSkill(SkillId.PowerScoop));
            game.Run("key tap digit2");
            Assert.Equal(ToolId.Shovel, progress.EquippedTool);
            ToolDefinition shovel = tools.GetEffectiveTool(ToolId.Shovel);
            // One click with the shovel scoops exactly its strength.
            Assert.Equal(shovel.strength, Click(progress, game));
            // Charging pauses normal scooping, and so does one pickup interval after the release.
            int power = Mathf.RoundToInt(shovel.strength * progress.PowerScoopCoins);
            // Left is held through the whole charge, yet the gain equals just the power scoop, so
            // no normal scoop adds to it.
            Assert.Equal(power, Gain(progress, game, "seconds 1.2", "mouse down right", "frames 1", "mouse down left", "seconds 0.7", "mouse up right", "frames 1"));
            // Waits just under one shovel interval after the release.
            Assert.Equal(0, Gain(progress, game, $"seconds {shovel.interval - .1f}"));
            // The pause is over once the interval passes.
            Assert.True(Gain(progress, game, "seconds 0.2", "mouse up left") > 0);
            // A second power scoop while on cooldown gains nothing.
            Assert.Equal(0, Gain(progress, game, "mouse down right", "seconds 0.7", "mouse up right", "frames 1"));
            Assert.True(game.Shows("Power scoop · 4s"));

            // Fills the bag directly, so the next hold has no space left.
            progress.CollectCoinsImmediately(progress.AvailableCarrySpace);
            Assert.Equal(0, Gain(progress, game, "seconds 1", "mouse down left", "seconds 1.5", "mouse up left"));
            Assert.True(game.Shows("Bag full · Deposit at a hopper"));
            Assert.Empty(Engine.Errors);
        }

        // Heavy Strike (branch 4) and Static Discharge (branch 5) fire within their guarantee of ready collections while Hands collect.
        [Theory]
        [InlineData(4, "HEAVY STRIKE\n+")]
        [InlineData(5, "CHAIN\n+")]
        public void LearnedPassivesStrikeWithinTheirGuaranteeWhileCollecting(int branch, string label)
        {
            using var game = new Game(GameNavigation.GameScene);
            var (progress, tools) = Vault(game);
            // Learns node 2 of path 0 in the branch under test.
            Game.Learn(SkillCatalog.NodeId(branch, 0, 2));
            ToolDefinition hands = tools.GetEffectiveTool(ToolId.Hands);
            // The coins plain Hands collecting would give in 8.5 seconds. For example, strength 1
            // at a 0.5-second interval gives 17.
            int plain = Mathf.CeilToInt(8.5f / hands.interval) * hands.strength;
            // Only a passive strike can push the gain above the plain amount.
            Assert.True(Gain(progress, game, "mouse down left", "seconds 8.5", "mouse up left") > plain);
            Assert.Contains(tools.ProcWidgets, w => w.Text.StartsWith(label));
            Assert.True(tools.Readout.Segments > 0);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void LearnedMovesGhostGripLeapPulseAndPocketBank()
        {
            using var game = new Game(GameNavigation.GameScene);
            var (progress, tools) = Vault(game);
            Game.Learn(SkillCatalog.NodeId(1, 0, 8), SkillId.GhostHands, SkillId.TwoHandedTechnique, SkillId.JackhammerPass,
                SkillId.ElectromagnetModule, SkillId.PocketBank);
            ToolDefinition hands = tools.GetEffectiveTool(ToolId.Hands);
            // One second of holding makes two grabs, and each adds its strength plus the ghost
            // coins.
            Assert.Equal(2 * hands.strength + 2 * progress.GhostCoinsPerGrab(hands), Gain(progress, game, "mouse down left", "seconds 1", "mouse up left"));

            // A grip released too early fumbles and locks the grip; released inside the sweet spot it pulls its whole budget.
            Assert.Equal(0, Click(progress, game, "right"));
            game.Run("mouse down right", "frames 2");
            // Right after a fumble the grip is locked, so no timing window is reported.
            Assert.False(tools.TryGetTwoHandedTiming(out _, out _, out _));
            // Waits 1.6 seconds for the lock to clear, then charges 0.3 seconds, which is still
            // below the window.
            game.Run("mouse up right", "seconds 1.6", "mouse down right", "seconds 0.3");
            Assert.True(tools.TryGetTwoHandedTiming(out float cursor, out float lower, out float upper) && cursor < lower);
            Assert.True(game.Shows("Two-handed grip"));
            int budget = progress.TwoHandedCoinBudget(tools.GetEffectiveTool(ToolId.Hands));
            // 0.3 seconds are already held, so waiting (lower + upper) / 2 - 0.3 more releases at
            // the window's midpoint.
            Assert.Equal(budget, Gain(progress, game, $"seconds {(lower + upper) * .5f - .3f}", "mouse up right", "frames 1"));
            Assert.True(budget > 10 * hands.strength);

            // The jackhammer leaps where it is aimed and slams; its cooldown starts on landing.
            game.Run("key tap digit2");
            Vector3 start = tools.transform.position;
            int slam = progress.JackhammerCoinBudget(tools.GetEffectiveTool(ToolId.Shovel));
            Assert.Equal(slam, Gain(progress, game, "mouse down right", "seconds 0.7", "mouse up right", "seconds 1.5"));
            // Only horizontal travel counts, so height changes from the leap are ignored.
            Assert.True(Vector3.ProjectOnPlane(tools.transform.position - start, Vector3.up).magnitude > .5f);
            Assert.StartsWith("Jackhammer · 1", tools.Readout.SecondaryLabel);

            game.Run("key tap digit3", "frames 1");
            // The magnet's secondary pulls more than one plain grab. A second use straight after
            // gains nothing.
            Assert.True(Click(progress, game, "right") > tools.GetEffectiveTool(ToolId.Magnet).strength);
            Assert.Equal(0, Click(progress, game, "right"));

            // The Pocket Bank: placed where aimed, it banks its rate each second; it refuses the slot while out and F packs it up.
            game.Run("key tap digit4", "frames 1");
            Assert.Equal(ToolId.Cyclone, progress.EquippedTool);
            // Placing the Pocket Bank empties its slot and switches to the Magnet.
            game.Run("mouse down left", "frames 2", "mouse up left", "frames 1");
            Assert.True(progress.StationDeployed);
            Assert.Equal(ToolId.Magnet, progress.EquippedTool);
            int money = progress.Money;
            // 2.05 seconds allows two whole banking ticks with a small margin.
            game.Run("seconds 2.05");
            Assert.Equal(2 * progress.PocketBankRate, progress.Money - money);
            game.Run("key tap digit4");
            Assert.Equal(ToolId.Magnet, progress.EquippedTool);
            // F must be held; 0.6 seconds is enough to pack the bank up.
            game.Run("key down f", "seconds 0.6", "key up f");
            Assert.False(progress.StationDeployed);
            Assert.Equal(ToolId.Cyclone, progress.EquippedTool);
            money = progress.Money;
            // Once packed, the bank adds no more money.
            game.Run("seconds 1.1");
            Assert.Equal(money, progress.Money);
            Assert.Empty(Engine.Errors);
        }
    }
}
