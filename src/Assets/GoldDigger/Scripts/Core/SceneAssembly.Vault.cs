using UnityEngine;

namespace GoldDigger
{
    public static partial class SceneAssembly
    {
        // Seven-segment bar centres A-G on a deposit counter digit.
        private static readonly Vector3[] CounterBars =
            { new Vector3(0f, .08f), new Vector3(.035f, .04f), new Vector3(.035f, -.04f), new Vector3(0f, -.08f), new Vector3(-.035f, -.04f), new Vector3(-.035f, .04f), Vector3.zero };

        // The GoldBunker scene: GameSceneController and everything it takes. A walled shaft: the pile stands on the bottom floor,
        // 36 x 36 columns high enough for a million coins to reach the top floor; in front of it a landing per floor, each with a
        // deposit station (rank 0 at the top, 5 at the bottom); the terminals and gold bars on the top landing.
        private static void Vault()
        {
            // Index 0 is the bottom floor the pile stands on and the last index is the top floor.
            // Floor 01 below uses the second-to-last entry, so at least two floors are needed.
            float[] floors = VaultLayerLayout.CreateHeights();
            const int columns = 36;
            const float pitch = .245f, rise = .055f;
            // Alternate rows of the pile are offset by half a pitch, and rows sit pitch·sin 60°
            // apart. With 36 columns at .245 that gives a width of 36.5 × .245 ≈ 8.94 and a depth
            // of 8.82 × .866 ≈ 7.64. The landings fill the 4 units between the front wall and the
            // pile's face at -depth/2.
            float width = (columns + .5f) * pitch, depth = columns * pitch * Mathf.Sin(Mathf.PI / 3f), front = -depth * .5f - 4f;
            // One coin layer over all 36 × 36 columns adds one rise. For 1,000,000 coins that is
            // 1,000,000 × .055 / 1296 ≈ 42.4 above floor[0], plus 3 of headroom.
            float topFloor = floors[floors.Length - 1], height = floors[0] + GameProgressManager.TotalCoinGoal * rise / (columns * columns) + 3f;
            var mesh = Resources.Load<Mesh>("Meshes/Coin");
            var material = Resources.Load<Material>("Materials/Coin");

            // The top face sits at floors[0]. The centre at -2 with length depth+5 spans from
            // front-.5 to depth/2+.5, so the floor also runs under the front and back walls.
            Block("Vault floor", null, new Vector3(0f, floors[0] - .5f, (front + depth * .5f) * .5f), new Vector3(width + 1f, 1f, depth + 5f));
            // Each wall is .5 thick and centred .25 outside ±width/2, so its inner face is exactly
            // at the pile's edge.
            foreach (int side in new[] { -1, 1 })
                Block("Shaft wall", null, new Vector3(side * (width * .5f + .25f), height * .5f, (front + depth * .5f) * .5f), new Vector3(.5f, height, depth + 5f));
            Block("Back wall", null, new Vector3(0f, height * .5f, depth * .5f + .25f), new Vector3(width + 1f, height, .5f));
            Block("Front wall", null, new Vector3(0f, height * .5f, front - .25f), new Vector3(width + 1f, height, .5f));
            // Starts at 1 because floor 0 is the vault floor itself. Each landing's top is at its
            // floor height and runs from the front wall to the pile's face.
            for (int floor = 1; floor < floors.Length; floor++)
                Block("Landing " + floor, null, new Vector3(0f, floors[floor] - .15f, front + 2f), new Vector3(width, .3f, 4f));

            var pileObject = new GameObject("Coin pile");
            pileObject.SetActive(false);
            pileObject.transform.position = Vector3.up * floors[0];
            var pile = pileObject.AddComponent<GranularCoinPile>();
            // This scale and rotation must match the coin prefab's (.7 and 270°) so piled coins
            // and flying coins look the same.
            pile.Configure(mesh, material, Vector3.one * .7f, new Vector3(270f, 0f, 0f));
            pile.ConfigureVolume(columns, pitch, rise);
            pile.ConfigureInventory(GameProgressManager.TotalCoinGoal, 0);
            var field = pileObject.AddComponent<CoinFieldManager>();
            field.ConfigureGranular(pile);
            pileObject.SetActive(true);

            GameObject coin = CoinPrefab(mesh, material, out Transform prefabs);
            // Under the inactive prefab holder, so this burst coin stays a template and is never
            // simulated itself.
            var burstCoin = Block("Physics burst coin", prefabs, Vector3.zero, new Vector3(.2f, .02f, .2f));
            burstCoin.AddComponent<Rigidbody>();

            var flights = new GameObject("Flying coins").AddComponent<CosmeticCoinPool>();
            flights.Configure(coin.AddComponent<CosmeticCoin>(), 96);
            var bursts = new GameObject("Physics coin bursts").AddComponent<PhysicsCoinBurstPool>();
            bursts.Configure(burstCoin.AddComponent<PhysicsBurstCoin>(), 48);
            var surfaceCoins = new GameObject("Surface coins").AddComponent<SurfaceCoinRenderer>();
            var progress = new GameObject("Progress").AddComponent<GameProgressManager>();
            var saves = new GameObject("Saves").AddComponent<SaveManager>();
            var hud = new GameObject("HUD").AddComponent<GoldDiggerHUD>();
            var audio = new GameObject("Game audio").AddComponent<GameAudio>();
            var voices = new AudioSource[8];
            for (int i = 0; i < voices.Length; i++) voices[i] = audio.gameObject.AddComponent<AudioSource>();
            audio.Configure(voices, Sound("CoinPickedUp"), Sound("CoinBurst"), Sound("DroppingCoinPile"), Sound("ShopBuy"));
            audio.ConfigureVacuum(Sound("VacuumStart"), Sound("VacuumActive"), Sound("VacuumEnd"));

            // The player root is at the feet; GameSceneController lifts it onto the pile's surface.
            var player = new GameObject("Player", typeof(CharacterController), typeof(FirstPersonController), typeof(ToolController), typeof(PlayerInteraction));
            // The 180° yaw faces the player toward the landings and the front wall.
            player.transform.SetPositionAndRotation(new Vector3(0f, floors[0], 1f), Quaternion.Euler(0f, 180f, 0f));
            // With the controller's height of 2, a centre at 1 puts the capsule's bottom at the
            // root, which is at the feet.
            player.GetComponent<CharacterController>().center = Vector3.up;
            var view = new GameObject("Player camera", typeof(Camera), typeof(AudioListener));
            view.transform.SetParent(player.transform, false);
            view.transform.localPosition = Vector3.up * 1.6f;
            var heldObject = new GameObject("Held tool");
            heldObject.SetActive(false);
            heldObject.transform.SetParent(view.transform, false);
            var held = heldObject.AddComponent<HeldToolDisplay>();
            var magnet = Block("Magnet", heldObject.transform, Vector3.zero, new Vector3(.2f, .29f, .2f), PrimitiveType.Cylinder, false);
            new GameObject("Intake").transform.SetParent(magnet.transform, false);
            held.Configure(Block("Shovel", heldObject.transform, Vector3.zero, new Vector3(.22f, .03f, 1.45f), PrimitiveType.Cube, false), magnet,
                Block("Vacuum", heldObject.transform, Vector3.zero, new Vector3(.18f, .35f, .18f), PrimitiveType.Cylinder, false));
            heldObject.SetActive(true);

            // Ranks count down from the top: rank 0 goes to the last floor and the highest rank to
            // floors[0]. x -2.6 and front+1.5 keep each station on its landing, clear of the pile.
            for (int rank = 0; rank < floors.Length; rank++)
                DepositStation(rank, new Vector3(-2.6f, floors[floors.Length - 1 - rank], front + 1.5f), coin);
            // The terminals face the pile; the upgrade terminal's camera focus looks at its screen from the landing.
            var upgrades = Block("Upgrade terminal", null, new Vector3(-.9f, topFloor + 1f, front + .4f), new Vector3(1.4f, 2f, .6f));
            upgrades.AddComponent<UpgradeTerminal>();
            var upgradeView = new GameObject("Upgrade terminal view").transform;
            // This point is 1.4 on the pile side of the terminal's centre. With a 180° yaw and a
            // 10° downward tilt, it looks back at the face that turns toward the pile.
            upgradeView.SetPositionAndRotation(new Vector3(-.9f, topFloor + 1.5f, front + 1.8f), Quaternion.Euler(10f, 180f, 0f));
            upgrades.AddComponent<TerminalCameraFocus>().Configure(upgradeView);
            Block("Infrastructure terminal", null, new Vector3(.9f, topFloor + 1f, front + .4f), new Vector3(1.4f, 2f, .6f)).AddComponent<InfrastructureTerminal>();
            foreach (float x in new[] { -2f, 2f })
            {
                var lamp = new GameObject("Warm pool of light").AddComponent<Light>();
                lamp.transform.position = new Vector3(x, topFloor + 3f, front + 2f);
            }
            Block("Gravity vein pipe", null, new Vector3(-width * .5f + .3f, height * .5f, front + .3f), new Vector3(.3f, height, .3f), PrimitiveType.Cylinder, false)
                .AddComponent<InfrastructureFeatureVisual>().Configure(InfrastructureUpgradeId.CoinChutes, 1);
            // The door sill is at the pile's face on the top floor. It is 1.3 in from the right
            // wall, so the 2.2-wide cab ends .2 short of the wall.
            CargoLift(floors, new Vector3(width * .5f - 1.3f, topFloor, -depth * .5f));

            // The shop board on floor 01 with a board item per offer; the coins in front of its landing bury its discovery.
            var shop = new GameObject("Shop board").AddComponent<ShopTerminal>();
            // floors[Length-2] is floor 01, the landing one below the top.
            shop.transform.position = new Vector3(0f, floors[floors.Length - 2], front + .2f);
            shop.ConfigureFloor(1);
            Block("Board", shop.transform, Vector3.up * 1.2f, new Vector3(1.8f, 1.6f, .2f));
            for (int i = 0; i < shop.AvailableItems.Count; i++)
            {
                // The board item needs its own collider. The tool block inside it is drawn-only,
                // so this box is what gets hit.
                var item = new GameObject("Board item", typeof(BoxCollider)).AddComponent<ShopDisplayItem>();
                item.transform.SetParent(shop.transform, false);
                // Items sit .55 apart starting at -.55, so three offers land at -.55, 0 and .55 on
                // the 1.8-wide board.
                item.transform.localPosition = new Vector3(-.55f + .55f * i, 1.2f, .2f);
                item.GetComponent<BoxCollider>().size = Vector3.one * .3f;
                item.Configure(shop, shop.AvailableItems[i].Item, Block("Tool", item.transform, Vector3.zero, Vector3.one * .3f, PrimitiveType.Cube, false),
                    item.GetComponent<Collider>());
            }
            // This sits .6 behind the pile's face and 1 above floor 01, inside the coin volume, so
            // coins cover it.
            var discovery = Block("Buried discovery", null, new Vector3(0f, floors[floors.Length - 2] + 1f, -depth * .5f + .6f), Vector3.one * .5f)
                .AddComponent<BuriedDiscovery>();
            var bars = new ThrowableObject[3];
            for (int i = 0; i < bars.Length; i++)
                bars[i] = Block("Gold bar", null, new Vector3(-.6f + .6f * i, topFloor + .04f, front + 3f), new Vector3(.25f, .07f, .12f)).AddComponent<ThrowableObject>();

            new GameObject("Screenshots").AddComponent<GameplayScreenshots>();
            var root = new GameObject("Vault");
            // Inactive so GameSceneController wakes up only after Configure has handed it every
            // reference built above.
            root.SetActive(false);
            root.AddComponent<GameSceneController>().Configure(progress, field, surfaceCoins, flights, bursts, audio, saves, hud, player.transform,
                view.GetComponent<Camera>(), player.GetComponent<FirstPersonController>(), player.GetComponent<ToolController>(),
                player.GetComponent<PlayerInteraction>(), shop, discovery, bars);
            root.SetActive(true);
        }

        // A deposit machine on its spawn root with its visual: the 7-digit counter, activity lamp and the coin path.
        private static void DepositStation(int rank, Vector3 position, GameObject coin)
        {
            var spawn = new GameObject("Deposit station " + rank).transform;
            spawn.position = position;
            // A 1.2 cube centred .6 up, so its base is on the spawn point. In its local space the
            // faces are at ±.5.
            var machine = Block("Deposit machine", spawn, Vector3.up * .6f, Vector3.one * 1.2f);
            var deposit = machine.AddComponent<DepositMachine>();
            deposit.Configure(DepositMachine.DefaultCoinsPerSecond, rank);
            // 49 segments: 7 digits of 7 bars each.
            var segments = new Renderer[49];
            for (int i = 0; i < segments.Length; i++)
                segments[i] = Block("Counter segment", machine.transform, new Vector3((i / 7 - 3) * .1f, .3f, .51f) + CounterBars[i % 7],
                    i % 7 % 3 == 0 ? new Vector3(.05f, .01f, .01f) : new Vector3(.01f, .05f, .01f), PrimitiveType.Cube, false).GetComponent<Renderer>();
            var path = new Transform[5];
            for (int i = 0; i < path.Length; i++)
            {
                // The path points stay in this order in the array. Drop is above the top face (.7
                // > .5), and Hidden is inside the body.
                path[i] = new GameObject(new[] { "Drop", "Tray", "Intake", "Throat", "Hidden" }[i]).transform;
                path[i].SetParent(machine.transform, false);
                path[i].localPosition = new[] { new Vector3(0f, .7f, .45f), new Vector3(0f, .5f, .45f), new Vector3(0f, .35f, .2f), new Vector3(0f, .1f, 0f), new Vector3(0f, -.3f, 0f) }[i];
            }
            var lamp = Block("Activity lamp", machine.transform, new Vector3(.35f, .42f, .51f), Vector3.one * .06f, PrimitiveType.Sphere, false);
            machine.AddComponent<DepositMachineVisual>().Configure(deposit, machine, Resources.Load<AnimationClip>("Animations/DepositLoop"), segments,
                Resources.Load<Material>("Materials/CounterSegmentOn"), Resources.Load<Material>("Materials/CounterSegmentOff"), lamp.GetComponent<Renderer>(), coin, path);
        }

        // The cargo lift's cab, its door on the pile's face at the top stop (door: the door sill's centre), with the in-cab
        // floor buttons and readout; on every stop a landing gate across the door and a call button beside it.
        private static void CargoLift(float[] floors, Vector3 door)
        {
            var cab = new GameObject("Atlas cargo lift", typeof(BoxCollider));
            cab.transform.position = door - Vector3.forward * 1.1f;
            var backWall = cab.GetComponent<BoxCollider>();
            (backWall.center, backWall.size) = (new Vector3(0f, 1.35f, -1.05f), new Vector3(2.2f, 2.7f, .1f));
            var lift = cab.AddComponent<CargoElevator>();
            lift.Configure(floors, Vector3.forward * 1.6f);
            Block("Back wall", cab.transform, backWall.center, backWall.size, PrimitiveType.Cube, false);
            // Floor, roof and side walls are sized to the 2.2 footprint. The roof's underside at
            // 2.7 meets the top of the 2.7-high walls.
            Block("Cab floor", cab.transform, Vector3.down * .1f, new Vector3(2.2f, .2f, 2.2f));
            Block("Cab roof", cab.transform, Vector3.up * 2.8f, new Vector3(2.2f, .2f, 2.2f));
            foreach (int side in new[] { -1, 1 })
                Block("Cab wall", cab.transform, new Vector3(side * 1.05f, 1.35f, 0f), new Vector3(.1f, 2.7f, 2.2f));
            // z -.98 sits just inside the back wall's inner face at -1.0.
            cab.AddComponent<ElevatorFloorIndicator>().Configure(lift, Label("Floor readout", cab.transform, new Vector3(0f, 2.4f, -.98f)));
            for (int floor = 0; floor < floors.Length; floor++)
            {
                // Buttons are stacked .15 apart on the left wall, with floor 0 lowest. With six
                // floors they run from .9 to 1.65.
                var button = Block("Floor button", cab.transform, new Vector3(-.98f, .9f + .15f * floor, -.5f), new Vector3(.06f, .1f, .1f));
                button.AddComponent<ElevatorControl>().Configure(lift, floor, false, Label("Label", cab.transform, button.transform.localPosition + Vector3.forward * .12f),
                    button.GetComponent<Renderer>());
                // Landing stops are scene roots, not children of the cab, so gates and call
                // buttons stay at their floor while the cab moves.
                var stop = new GameObject("Lift landing " + floor).transform;
                stop.position = new Vector3(door.x, floors[floor], door.z);
                var gate = Block("Gate", stop, new Vector3(0f, 1f, -.05f), new Vector3(2.2f, 2f, .1f));
                stop.gameObject.AddComponent<ElevatorLandingGate>().Configure(lift, floor, gate.transform, Vector3.right * 2.3f);
                // x -1.35 is outside the cab's 1.1 half-width, so the call button sits beside the
                // door rather than in it.
                var call = Block("Call button", stop, new Vector3(-1.35f, 1.2f, -.15f), new Vector3(.15f, .15f, .1f));
                call.AddComponent<ElevatorControl>().Configure(lift, floor, true, Label("Label", stop, new Vector3(-1.35f, 1.45f, -.15f)), call.GetComponent<Renderer>());
            }
        }

        private static TextMesh Label(string name, Transform parent, Vector3 position)
        {
            var label = new GameObject(name).AddComponent<TextMesh>();
            label.transform.SetParent(parent, false);
            label.transform.localPosition = position;
            return label;
        }

        // A plain primitive at a local position and size; drawn-only parts lose their collider.
        private static GameObject Block(string name, Transform parent, Vector3 position, Vector3 size, PrimitiveType type = PrimitiveType.Cube, bool solid = true)
        {
            var block = GameObject.CreatePrimitive(type);
            block.name = name;
            block.transform.SetParent(parent, false);
            block.transform.localPosition = position;
            block.transform.localScale = size;
            // DestroyImmediate removes the collider at once rather than at the end of the frame,
            // so code later in this assembly never sees it.
            if (!solid) Object.DestroyImmediate(block.GetComponent<Collider>());
            return block;
        }

        // Prefabs: active objects under an inactive holder, as a prefab asset is active but never awake until copied.
        private static GameObject CoinPrefab(Mesh mesh, Material material, out Transform prefabs)
        {
            prefabs = new GameObject("Prefabs").transform;
            prefabs.gameObject.SetActive(false);
            var coin = new GameObject("Coin", typeof(MeshFilter), typeof(MeshRenderer));
            coin.GetComponent<MeshFilter>().sharedMesh = mesh;
            coin.GetComponent<MeshRenderer>().sharedMaterial = material;
            coin.transform.SetParent(prefabs, false);
            coin.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.Euler(270f, 0f, 0f));
            coin.transform.localScale = Vector3.one * .7f;
            return coin;
        }

        private static AudioClip Sound(string name) => Resources.Load<AudioClip>("Sounds/" + name);
    }
}
