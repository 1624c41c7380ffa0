using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace GoldDigger.Tests
{
    // The vault's infrastructure as its scene assembly builds it: the cargo lift, the buried shop, the terminals, the wall
    // chutes, the salvage automation, the gold bars and the deposit machine's presentation.
    public class InfrastructureTests
    {
        /// <summary>
        /// Lift layers count from the bottom: index 0 is "Floor 05" and index 5 is "Floor 00" (see
        /// the names below), so index 4 is "Floor 01".
        /// </summary>
        const int LandingFloor = 4;
        static GameProgressManager Progress => GameProgressManager.Instance;
        static T One<T>() where T : Object => Object.FindAnyObjectByType<T>();

        /// <summary>
        /// Outside the field the surface is negative infinity, so the dig's `top &gt; box.min.y`
        /// test skips those spots.
        /// </summary>
        static float Surface(Vector3 at) => One<CoinFieldManager>().TryGetColumn(at, out int x, out int z)
            ? One<CoinFieldManager>().GetColumnSurfacePosition(x, z).y : float.NegativeInfinity;

        // Digs the coins over a box of the pile down to its floor from the top, as the tools do, until `done` still holds
        // once the pile has settled.
        static void Dig(Game game, Bounds box, Func<bool> done, float step = .4f, float reach = .6f)
        {
            var field = One<CoinFieldManager>();
            var feedback = new List<GranularCoinPose>();
            for (int pass = 0; ; pass++)
            {
                // A dig that seems done is checked again after 30 frames, because coins sliding
                // back can refill it.
                if (done())
                {
                    game.Run("frames 30");
                    if (done()) return;
                }
                // This bounds the loop so a dig that never settles fails instead of hanging.
                Assert.True(pass < 100, "the dig does not end");
                // Sample points are `step` apart and each extraction reaches `reach` around it. A
                // reach larger than the step makes neighbouring cuts overlap.
                for (float x = box.min.x; x <= box.max.x; x += step)
                    for (float z = box.min.z; z <= box.max.z; z += step)
                        if (Surface(new Vector3(x, 0f, z)) is float top && top > box.min.y)
                            field.ExtractGranular(new Vector3(x, top, z), reach, 5000, feedback, minimumWorldY: box.min.y);
                game.Run("frames 2");
            }
        }

        // Stands the player at a spot facing a heading, as the unstuck command moves them.
        static FirstPersonController Place(Game game, Vector3 feet, float yaw)
        {
            var player = One<FirstPersonController>();
            var body = player.GetComponent<CharacterController>();
            // An enabled CharacterController overrides moves made through the transform, so it is
            // off while the player is set down.
            body.enabled = false;
            player.transform.SetPositionAndRotation(feet, Quaternion.Euler(0f, yaw, 0f));
            body.enabled = true;
            game.Run("frames 10");
            return player;
        }

        /// <summary>
        /// Copied to an array so a snapshot does not change with the field.
        /// </summary>
        static int[] Counts() => One<CoinFieldManager>().Granular.Model.Counts.ToArray();
        // A landing stays dug free once the pile's whole layer above its floor is cleared: narrower pits slump back in.
        static Bounds LayerAbove(int floor) => new Bounds(new Vector3(0f, 50f, 0f), new Vector3(9f, 100f - 2f * VaultLayerLayout.CreateHeights()[floor], 7.7f));

        [Fact]
        public void TheLiftCarriesThePlayerDownToADugOutFloorInARunFromTheMenu()
        {
            // No scene is given, so the game starts from its menu.
            using var game = new Game();
            game.Run("frames 5");
            game.Click("New Game");
            game.Run("frames 30");
            Assert.Equal(GameNavigation.GameScene, SceneManager.GetActiveScene().path);
            var lift = One<CargoElevator>();
            Game.Learn(CargoElevator.ActivationSkill);
            // Set 0.1 above the lift so the player stands on its deck.
            var player = Place(game, lift.transform.position + Vector3.up * .1f, 180f);
            var body = player.GetComponent<CharacterController>();
            game.Run("key tap e", "frames 2");
            Assert.True(game.Shows("Atlas cargo lift"));
            Assert.True(game.Shows("Floor 00 · You are here"));
            Assert.True(game.Shows("Floor 01 · Excavate landing"));

            // A landing not dug free is gold-blocked, so the dig must come before choosing Floor
            // 01.
            Dig(game, LayerAbove(LandingFloor), () => lift.IsLayerAccessible(LandingFloor));
            game.Click("Floor 01");
            game.Run("frames 10");
            Assert.True(lift.IsMoving);
            // The player's controller is off while the lift moves, so the lift carries them.
            Assert.False(body.enabled);
            Assert.Equal("Floor 00  >  Floor 01", lift.transform.Find("Floor readout").GetComponent<TextMesh>().text);
            game.Run("seconds 1");
            Assert.False(lift.IsMoving);
            Assert.True(body.enabled);
            Assert.Equal(LandingFloor, lift.CurrentFloor);
            // Floor 4 puts the deck at y 38.4, and the player's feet rest within 0.2 above it.
            Assert.Equal(38.4f, lift.transform.position.y, 3);
            Assert.InRange(player.transform.position.y, 38.4f, 38.6f);
            Assert.Equal("Floor 01", lift.transform.Find("Floor readout").GetComponent<TextMesh>().text);

            // At yaw 180 the player faces -z, so walking back with S moves toward +z and out onto
            // the landing.
            game.Run("key down s", "seconds .4", "key up s", "frames 2");
            Assert.True(player.transform.position.z > lift.transform.position.z + 1.1f, "the player walks out onto the landing");
            game.Run("key down w", "seconds .4", "key up w", "frames 2", "key tap e", "frames 2");
            game.Click("Floor 00");
            // Escape during the ride brings up the screen with the Unstuck button.
            game.Run("frames 10", "key tap escape", "frames 2");
            Assert.True(lift.IsMoving);
            game.Click("Unstuck (+60s penalty)");
            game.Run("frames 2");
            // Unstuck leaves the lift at floor 4 and moves only the player, to the spawn above the
            // pile.
            Assert.False(lift.IsMoving);
            Assert.True(body.enabled);
            Assert.Equal(LandingFloor, lift.CurrentFloor);
            Assert.Equal(38.4f, lift.transform.position.y, 3);
            Assert.True(player.transform.position.y > 42.6f, "unstuck returns the player to the spawn on the pile");
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void LiftStopsNeedTheActivationSkillAndALandingDugFree()
        {
            using var game = new Game(GameNavigation.GameScene);
            game.Run("frames 10");
            var lift = One<CargoElevator>();
            // The call panel of landing 4 is the one for "Floor 01".
            var call = Object.FindObjectsByType<ElevatorControl>().First(c => c.transform.parent.name == "Lift landing 4");
            // Landing 5 is "Floor 00", where the lift starts. Its first child is the sliding gate,
            // whose closed position is recorded.
            var topGate = Object.FindObjectsByType<ElevatorLandingGate>().First(g => g.name == "Lift landing 5").transform.GetChild(0);
            Vector3 closed = topGate.localPosition;
            Assert.Equal(6, lift.LayerCount);
            Assert.Equal(new[] { "Floor 05", "Floor 04", "Floor 03", "Floor 02", "Floor 01", "Floor 00" }, Enumerable.Range(0, 6).Select(lift.GetLayerName));
            Assert.False(lift.IsUnlocked);
            Assert.All(Enumerable.Range(0, 6), f => Assert.Equal(LiftFloorState.InfrastructureLocked, lift.GetFloorState(f)));
            // With the skill unlearned, every floor is locked and both calling and travelling are
            // refused.
            Assert.False(lift.CallTo(5));
            Assert.False(lift.TravelTo(LandingFloor));
            Assert.Equal("Lift offline  •  Learn Activate elevator in the proficiencies [Q]", call.Prompt);
            Place(game, lift.transform.position + Vector3.up * .1f, 180f);
            game.Run("key tap e", "frames 2");
            // On a locked lift, E opens no panel and the gate stays shut.
            Assert.False(game.Shows("Atlas cargo lift"));
            Assert.Equal(closed, topGate.localPosition);

            Game.Learn(CargoElevator.ActivationSkill);
            game.Run("frames 30");
            Assert.Equal(LiftFloorState.Current, lift.GetFloorState(5));
            Assert.All(Enumerable.Range(0, 5), f => Assert.Equal(LiftFloorState.GoldBlocked, lift.GetFloorState(f)));
            // Being authorised for a floor is separate from being dug free: floor 0 is authorised
            // yet still gold-blocked.
            Assert.True(lift.IsAuthorized(0));
            Assert.False(lift.TravelTo(LandingFloor));
            Assert.False(lift.CallTo(LandingFloor));
            // Calling the lift to the floor it is already on succeeds without a move, and opens
            // that landing's gate 2.3 units along local x.
            Assert.True(lift.CallTo(5));
            Assert.False(lift.IsMoving);
            Assert.Equal("E • CALL Floor 01", call.Prompt);
            Assert.Equal("Floor 01", call.transform.parent.GetComponentsInChildren<TextMesh>().Single().text);
            Assert.Equal(closed + Vector3.right * 2.3f, topGate.localPosition);

            Dig(game, LayerAbove(LandingFloor), () => lift.IsLayerAccessible(LandingFloor));
            Assert.Equal(LiftFloorState.Available, lift.GetFloorState(LandingFloor));
            // The player stands on landing 4, just above the deck height of 38.4 and outside the
            // lift.
            Vector3 standing = Place(game, new Vector3(0f, 39f, 1f), 180f).transform.position;
            Assert.True(lift.CallTo(LandingFloor));
            Assert.True(lift.IsMoving);
            // A new trip is refused while the lift is moving.
            Assert.False(lift.TravelTo(5));
            game.Run("seconds 1");
            Assert.Equal(LandingFloor, lift.CurrentFloor);
            // A call moves the lift alone: the player stays within 0.05 of where they stood.
            Assert.True(Vector3.Distance(standing, One<FirstPersonController>().transform.position) < .05f, "a call leaves the player where they stand");
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void DiggingOutTheBuriedBoardDiscoversTheShop()
        {
            using var game = new Game(GameNavigation.GameScene);
            game.Run("frames 10");
            var shop = Object.FindObjectsByType<ShopTerminal>(FindObjectsInactive.Include).Single();
            var discovery = Object.FindObjectsByType<BuriedDiscovery>().Single();
            Assert.Equal("Clear the coins around this board", shop.PurchaseHint(shop.AvailableItems[0]));
            Assert.False(Progress.ShopDiscovered);
            Bounds buried = discovery.GetComponent<Collider>().bounds;
            // The box has half its height equal to the board's centre-to-base distance, so it digs
            // from the centre's top down to the board's base.
            Dig(game, new Bounds(buried.center, new Vector3(2.4f, 2f * (buried.center.y - buried.min.y), 2f)), () => Progress.ShopDiscovered);
            Assert.NotEqual("Clear the coins around this board", shop.PurchaseHint(shop.AvailableItems[0]));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void ADiscoveryNeedsItsShareOfColumnsDugDownToItsBase()
        {
            using var game = new Game(GameNavigation.GameScene);
            game.Run("frames 10");
            var discovery = Object.FindObjectsByType<BuriedDiscovery>().Single();
            Bounds buried = discovery.GetComponent<Collider>().bounds;
            // Untouched, the board already counts 0.2 exposed.
            Assert.Equal(.2f, discovery.ExposedShare(), 3);
            // This strip spans from 1.0 left to 0.4 right of the board's left edge, so only some
            // of its columns reach the base. The finer step and reach keep the cut narrow.
            Dig(game, new Bounds(new Vector3(buried.min.x - .3f, buried.center.y, buried.center.z), new Vector3(1.4f, buried.size.y, 2f)),
                () => Surface(buried.center - Vector3.right * .5f) <= buried.min.y, .2f, .35f);
            // A partial share like this stays short of what discovery needs.
            Assert.InRange(discovery.ExposedShare(), .3f, .75f);
            Assert.False(Progress.ShopDiscovered);
        }

        [Fact]
        public void EachTerminalOpensTheProficiencyTreeAndTheUpgradeTerminalFocusesTheCamera()
        {
            using var game = new Game(GameNavigation.GameScene);
            game.Run("frames 10");
            Assert.Equal(2, One<WorkshopFeedback>().DustEmitterCount);
            // This spot faces the upgrade terminal at x -1.2. The skills terminal stands at x
            // +1.2.
            var player = Place(game, new Vector3(-1.2f, 42.7f, -5.6f), 180f);
            var view = player.GetComponentInChildren<Camera>();
            var focus = One<TerminalCameraFocus>();
            Vector3 eye = view.transform.position;
            Assert.True(game.Shows("Improve the vault"));
            // The upgrade terminal first moves the camera: the player's controller is off, and the
            // panel waits until the focus is ready.
            game.Run("key tap e", "frames 5");
            Assert.True(focus.IsActive);
            Assert.False(player.enabled);
            Assert.False(game.Shows("Stats"));
            game.Run("seconds .6");
            Assert.True(focus.IsReady);
            Assert.True(Vector3.Distance(focus.ViewPoint.position, view.transform.position) < 1e-3f);
            // The field of view is 42 while focused and returns to 60 after leaving.
            Assert.Equal(42f, view.fieldOfView);
            Assert.True(game.Shows("Stats"));
            game.Run("key tap escape", "seconds .7");
            Assert.False(focus.IsActive);
            Assert.True(player.enabled);
            Assert.True(Vector3.Distance(eye, view.transform.position) < 1e-3f);
            Assert.Equal(60f, view.fieldOfView);
            Assert.False(game.Shows("Stats"));

            Place(game, new Vector3(1.2f, 42.7f, -5.6f), 180f);
            Assert.True(game.Shows("Improve your skills"));
            // The skills terminal opens its panel at once, without moving the camera.
            game.Run("key tap e", "frames 2");
            Assert.True(game.Shows("Stats"));
            Assert.False(focus.IsActive);
            game.Run("key tap escape", "frames 2");
            Assert.False(game.Shows("Stats"));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void WallChutesDrainCoinsIntoTheBankAndOverdriveSpeedsThemUp()
        {
            using var game = new Game(GameNavigation.GameScene);
            game.Run("frames 10");
            var chutes = One<PassiveWallChutes>();
            var pipe = One<InfrastructureFeatureVisual>().GetComponent<Renderer>();
            var model = One<CoinFieldManager>().Granular.Model;
            Assert.False(pipe.enabled);
            Assert.Equal(0f, Progress.PassiveChuteRate);
            // Before the chutes are learned, a tick drains nothing and the pipe stays hidden.
            Assert.Equal(0, chutes.Tick(2f));

            // The root of branch 6 gives chute rank 1 at the base rate.
            Game.Learn(SkillCatalog.RootId(6));
            Assert.True(pipe.enabled);
            Assert.Equal(1, Progress.CoinChuteRank);
            Assert.Equal(GameProgressManager.BaseChuteRate, Progress.CurrentChuteRate);
            Assert.All(chutes.transform.Cast<Transform>(), mount => Assert.True(mount.gameObject.activeSelf));
            int money = Progress.Money, remaining = model.Remaining;
            Assert.Equal(2, chutes.Tick(2f));
            game.Run("seconds 3");
            // The 5 counted here are the 2 from the direct tick plus those drained over three
            // seconds of play. The same coins leave the pile and reach the bank.
            Assert.Equal(5, Progress.Money - money);
            Assert.Equal(5, remaining - model.Remaining);

            // Overdrive is refused until node (6, 2, 1) is learned.
            Assert.False(Progress.TryActivateChuteOverdrive());
            Game.Learn(SkillCatalog.NodeId(6, 2, 1));
            float rate = Progress.PassiveChuteRate;
            // R turns overdrive on.
            game.Run("key tap r");
            Assert.True(Progress.ChuteOverdriveActive);
            Assert.Equal(rate * Progress.ChuteOverdriveMultiplier, Progress.CurrentChuteRate, 3);
            money = Progress.Money;
            game.Run("seconds 2");
            // One coin either way allows for whole coins drained across stepped frames. For
            // example, a rate of 4.6 over 2 s accepts 8 to 10.
            Assert.InRange(Progress.Money - money, (int)(Progress.CurrentChuteRate * 2f) - 1, (int)(Progress.CurrentChuteRate * 2f) + 1);
            // A second activation is refused while one is running.
            Assert.False(Progress.TryActivateChuteOverdrive());
            // After the full duration the rate falls back to the one before overdrive.
            game.Run("seconds " + Progress.ChuteOverdriveDuration.ToString(CultureInfo.InvariantCulture));
            Assert.False(Progress.ChuteOverdriveActive);
            Assert.Equal(rate, Progress.CurrentChuteRate);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void MagneticShoesAndTheBagPumpCollectOnceLearned()
        {
            using var game = new Game(GameNavigation.GameScene);
            game.Run("frames 10");
            var salvage = One<SalvageAutomation>();
            int remaining = One<CoinFieldManager>().Granular.Model.Remaining;
            // Walking left and then right for 0.6 s each picks up nothing without the shoes.
            game.Run("key down a", "seconds .6", "key up a", "key down d", "seconds .6", "key up d");
            Assert.Equal(0, Progress.CarriedCoins);
            Game.Learn(SkillCatalog.NodeId(3, 0, 8));
            Assert.True(Progress.MagneticShoesUnlocked);
            game.Run("key down a", "seconds .6", "key up a", "key down d", "seconds .6", "key up d");
            Assert.True(Progress.CarriedCoins > 0);
            // Coins the shoes pick up come out of the pile, so pile and bag always add up to the
            // starting count.
            Assert.Equal(remaining - Progress.CarriedCoins, One<CoinFieldManager>().Granular.Model.Remaining);

            Game.Learn(SkillCatalog.NodeId(3, 2, 1));
            // A full bag gives the pump a whole batch to move.
            Progress.CollectCoinsImmediately(Progress.CarryCapacity);
            int carried = Progress.CarriedCoins, money = Progress.Money;
            // The wait is one pump cycle plus 1.1 s of margin.
            game.Run("seconds " + (salvage.PumpNextCycleSeconds + 1.1f).ToString(CultureInfo.InvariantCulture));
            Assert.Equal(Progress.BagPumpBatch, salvage.LastPumpDeposited);
            Assert.True(salvage.PumpReceiptVisible);
            Assert.Equal(carried - Progress.BagPumpBatch, Progress.CarriedCoins);
            Assert.Equal(money + Progress.BagPumpBatch, Progress.Money);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void AThrownGoldBarKnocksCoinsLoose()
        {
            using var game = new Game(GameNavigation.GameScene);
            game.Run("frames 10");
            var pit = new Vector3(0f, 0f, .5f);
            // The dig makes a pit in front of the player to throw into, ending once the surface
            // there is below 41.2.
            Dig(game, new Bounds(new Vector3(0f, 41.5f, .5f), new Vector3(2f, 1f, 2f)), () => Surface(pit) < 41.2f);
            var player = Place(game, new Vector3(0f, 43f, -3.4f), 180f);
            var view = player.GetComponentInChildren<Camera>();
            var bars = Object.FindObjectsByType<ThrowableObject>();
            Assert.Equal(3, bars.Length);
            // Looking down brings a bar into the interaction prompt.
            game.Run("mouse move 0 -485", "frames 2");
            Assert.True(game.Shows("Pick up gold bar"));
            game.Run("key tap e", "frames 10");
            // The held bar is the only kinematic one.
            var bar = bars.Single(b => b.Body.isKinematic);
            Assert.True(Vector3.Distance(bar.transform.position, view.transform.position) < 1.6f, "the bar is carried before the camera");
            Assert.True(game.Shows("Throw gold bar"));
            // The player turns toward the pit before throwing.
            game.Run("mouse move 1636 300", "frames 30");
            int[] before = Counts();
            game.Run("key tap e", "frames 40");
            Assert.False(bar.Body.isKinematic);
            Assert.True(bar.transform.position.z > 0f && bar.transform.position.y < 42.5f, "the bar lands in the pit");
            Assert.NotEqual(before, Counts());
            // The bar moves coins between columns but takes none: the total stays the same.
            Assert.Equal(before.Sum(), Counts().Sum());
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void TheDepositMachineCountsTheBankAndRunsCoinsThroughItsPath()
        {
            using var game = new Game(GameNavigation.GameScene);
            game.Run("frames 10");
            // The machine needing station rank 0 is the one usable from the start.
            var machine = Object.FindObjectsByType<DepositMachine>().Single(m => m.RequiredStationRank == 0);
            var visual = machine.GetComponent<DepositMachineVisual>();
            Assert.Equal(0, visual.DisplayedTotal);
            Progress.CollectCoinsImmediately(Progress.CarryCapacity);
            Place(game, machine.transform.position + new Vector3(0f, -.5f, 1.3f), 180f);
            // The player looks down at the machine and holds E to deposit.
            game.Run("mouse move 0 -409", "key down e", "frames 20");
            Assert.True(machine.IsDepositing);
            var coins = visual.transform.Cast<Transform>().Where(t => t.name.StartsWith("Deposit Coin")).ToArray();
            // Six pooled coin visuals fly along the path and are reused.
            Assert.Equal(6, coins.Length);
            Transform flying = coins.First(c => c.gameObject.activeSelf);
            Vector3 start = flying.position;
            game.Run("frames 10");
            Assert.NotEqual(start, flying.position);
            // E is held for 4.5 s, then 1.2 s more lets the last coins finish their flight.
            game.Run("seconds 4.5", "key up e", "seconds 1.2");
            Assert.Equal(0, Progress.CarriedCoins);
            Assert.Equal(Progress.TotalDepositedCoins, visual.DisplayedTotal);
            // The counter shows exactly one full bag, because nothing was banked before.
            Assert.Equal(Progress.CarryCapacity, visual.DisplayedTotal);
            Assert.All(coins, c => Assert.False(c.gameObject.activeSelf));
            Assert.Empty(Engine.Errors);
        }
    }
}
