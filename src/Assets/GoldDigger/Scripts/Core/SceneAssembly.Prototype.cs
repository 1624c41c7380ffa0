/*
 * Builds the granular prototype scene around a GranularCoinPile. The pile's own heights place the
 * ground, walls and workshop, and the six landings are built while the pile object is still
 * inactive. The pile is then activated, followed by a coin-flight pool, a player with camera and
 * held-tool holder, and a GranularPrototypeGame. Every reference the game needs is assigned
 * directly on that game object.
 */
using UnityEngine;

namespace GoldDigger
{
    public static partial class SceneAssembly
    {
        // The granular prototype scene: GranularPrototypeGame with its pile and landings. The pile (56 x 56 columns) stands at the
        // origin, where the benchmark aims; walls hold it on three sides and the workshop block, floor 0, stands at its front at
        // WorkshopHeight. Floors 1-5 are slabs inside the pile, from FirstLandingHeight down, each with its shop and deposit machine.
        private static void Prototype()
        {
            // One coin mesh and material serve both the pile and the flying-coin prefab.
            var mesh = Resources.Load<Mesh>("Meshes/Coin");
            var material = Resources.Load<Material>("Materials/Coin");
            var pileObject = new GameObject("Granular coin pile");
            // The pile stays inactive while it is configured and the landings are placed; its
            // WorkshopHeight and FirstLandingHeight are read before it wakes.
            pileObject.SetActive(false);
            var pile = pileObject.AddComponent<GranularCoinPile>();
            pile.Configure(mesh, material, Vector3.one * .7f, new Vector3(270f, 0f, 0f));
            // width = 56.5·.245 ≈ 13.84. depth = 56·.245·sin 60° ≈ 11.88, with front at ≈ -5.94,
            // half the depth toward -z.
            float width = 56.5f * .245f, depth = 56 * .245f * Mathf.Sin(Mathf.PI / 3f), front = -depth * .5f, top = pile.WorkshopHeight;
            Block("Ground", null, new Vector3(0f, -.5f, 0f), new Vector3(width + 2f, 1f, depth + 12f));
            foreach (int side in new[] { -1, 1 })
                Block("Side wall", null, new Vector3(side * (width * .5f + .25f), top * .5f + 3f, 0f), new Vector3(.5f, top + 6f, depth));
            // The back wall's front face lies at z = -front, the pile's back edge.
            Block("Back wall", null, new Vector3(0f, top * .5f + 3f, -front + .25f), new Vector3(width + 1f, top + 6f, .5f));
            // The workshop runs from front - 5 to front in z, and its top face is the floor-0
            // walking height.
            Block("Workshop", null, new Vector3(0f, top * .5f, front - 2.5f), new Vector3(width + 1f, top, 5f));

            var landings = new GranularLanding[6];
            for (int floor = 0; floor < landings.Length; floor++)
            {
                // Floor 0 is the workshop top; floor n ≥ 1 lies 3.3 lower per floor, so floor 3 is
                // FirstLandingHeight - 6.6.
                float height = floor == 0 ? top : pile.FirstLandingHeight - (floor - 1) * 3.3f;
                // Floor 0 is approached 1.4 in front of the pile. Floors 1-5 sit at z = -3, with x
                // at 4.5, 2.25, 0, -2.25 and -4.5.
                var approach = floor == 0 ? new Vector3(0f, height, front - 1.4f) : new Vector3(4.5f - 2.25f * (floor - 1), height, -3f);
                // The 0.3-thick slab, centred 0.15 below the approach, has its top at the landing
                // height.
                if (floor > 0) Block("Landing " + floor, null, approach - new Vector3(0f, .15f, 0f), new Vector3(2.2f, .3f, 2.4f));
                var shop = new GameObject("Shop " + floor).AddComponent<ShopTerminal>();
                shop.transform.position = approach + new Vector3(-.7f, 0f, -.5f);
                shop.ConfigureFloor(floor);
                // Each shop item gets a 0.3 display cube under the shop, spaced 0.35 apart
                // starting at x = -0.35.
                for (int i = 0; i < shop.AvailableItems.Count; i++)
                {
                    var display = Block(shop.AvailableItems[i].DisplayName, shop.transform, new Vector3(.35f * i - .35f, 1f, 0f), Vector3.one * .3f);
                    display.AddComponent<ShopDisplayItem>().Configure(shop, shop.AvailableItems[i].Item, null, display.GetComponent<Collider>());
                }
                var deposit = Block("Deposit machine " + floor, null, approach + new Vector3(.7f, .6f, -.5f), new Vector3(.8f, 1.2f, .8f)).AddComponent<DepositMachine>();
                landings[floor] = new GranularLanding { floor = floor, shop = shop, deposit = deposit, approach = approach, height = height };
            }
            // The pile wakes only once the landings exist.
            pileObject.SetActive(true);

            // The out value of CoinPrefab is not used here.
            GameObject coin = CoinPrefab(mesh, material, out _);
            var flights = new GameObject("Flying coins").AddComponent<CosmeticCoinPool>();
            // The flight pool is built from the prefab's CosmeticCoin with 96 entries.
            flights.Configure(coin.AddComponent<CosmeticCoin>(), 96);

            // The player root is at the feet; the game puts it at home when it starts.
            var player = new GameObject("Player", typeof(CharacterController), typeof(FirstPersonController));
            // The player starts on the workshop top, just in front of the pile edge.
            player.transform.position = new Vector3(-.5f, top, front - .6f);
            player.GetComponent<CharacterController>().center = Vector3.up;
            var view = new GameObject("Player camera", typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" };
            view.transform.SetParent(player.transform, false);
            // Because the camera is parented with local coordinates, this puts it at eye height
            // 1.6 above the feet.
            view.transform.localPosition = Vector3.up * 1.6f;
            var held = new GameObject("Held tool");
            held.transform.SetParent(view.transform, false);

            // The game's references are set as fields rather than through a Configure call.
            var game = new GameObject("Granular prototype").AddComponent<GranularPrototypeGame>();
            game.pile = pile;
            game.progress = new GameObject("Progress").AddComponent<GameProgressManager>();
            game.movement = player.GetComponent<FirstPersonController>();
            game.view = view.GetComponent<Camera>();
            game.held = held.AddComponent<HeldToolDisplay>();
            game.flights = flights;
            game.audioManager = new GameObject("Game audio").AddComponent<GameAudio>();
            game.landings = landings;
            // Home is the start position assigned above.
            game.home = player.transform.position;
            new GameObject("Screenshots").AddComponent<GameplayScreenshots>();
        }
    }
}
