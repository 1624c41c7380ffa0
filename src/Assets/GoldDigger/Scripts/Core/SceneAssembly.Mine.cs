/*
 * Builds the Level2 mine when its scene loads: a walled floor whose top is y = 0, fifty coin
 * deposits in a grid, five carts, a first-person player and one "Mine" object. That object carries
 * the coin field, its renderer, the save store, the progress manager and the level controller.
 * Each component is configured right after it is added, and the controller receives the other
 * parts together in one Configure call. Carts get their ids and start state while inactive, so
 * their own start-up code sees those values.
 */
using GoldDigger.Mine;
using UnityEngine;

namespace GoldDigger
{
    public static partial class SceneAssembly
    {
        // The Level2 scene: the mine, MineLevelController and what it takes. The floor's top is y = 0; five galleries of ten deposits
        // run across it, a cart beside each gallery and one at the entrance, where the player starts.
        private static void Mine()
        {
            // The floor is 1 thick and centred at y = -0.5, so its top is y = 0; it spans x
            // -44..44 and z -25..91.
            Block("Mine floor", null, new Vector3(0f, -0.5f, 33f), new Vector3(88f, 1f, 116f));
            // The side walls' inner faces stand at x = ±44, flush with the floor edges, and rise
            // from 0 to 6.
            foreach (float x in new[] { -44.5f, 44.5f }) Block("Mine wall", null, new Vector3(x, 3f, 33f), new Vector3(1f, 6f, 116f));
            foreach (float z in new[] { -25.5f, 91.5f }) Block("Mine wall", null, new Vector3(0f, 3f, z), new Vector3(90f, 6f, 1f));
            // Deposit i lies in column i % 10 and row i / 10, so there are ten deposits per
            // gallery and five galleries.
            for (int i = 0; i < 50; i++)
            {
                var deposit = new GameObject("Coin deposit " + i).AddComponent<MineCoinDeposit>();
                // x steps by 8 from -36 to 36 and z by 22 from -10 to 78; for example, i = 23
                // gives x = -36 + 3·8 = -12 and z = -10 + 2·22 = 34.
                deposit.transform.position = new Vector3(-36f + i % 10 * 8f, 0f, -10f + i / 10 * 22f);
                // The form cycles through the four MineDepositForm values in declaration order,
                // and the heading is i·37 mod 180, so i = 5 gives 185 mod 180 = 5.
                deposit.stableId = "deposit-" + i; deposit.form = (MineDepositForm)(i % 4); deposit.shapeSeed = i;
                // The radius cycles through 2.4, 2.8 and 3.2.
                deposit.heading = i * 37 % 180; deposit.radius = 2.4f + i % 3 * 0.4f;
                deposit.depth = deposit.form == MineDepositForm.Bowl ? 3f : 1f;
            }
            var carts = new MineCart[5];
            for (int i = 0; i < carts.Length; i++)
            {
                // Cart 0 stands at the entrance (z = -18); carts 1-4 stand at z = -21 + 22i, that
                // is 1, 23, 45 and 67. The 1.1 height centred at 0.55 rests the cart on the floor.
                GameObject cart = Block("Mine cart " + i, null, new Vector3(0f, 0.55f, i == 0 ? -18f : -21f + i * 22f), new Vector3(1.4f, 1.1f, 2.2f));
                // With the object inactive, the MineCart's Awake and OnEnable wait until
                // SetActive(true), after stableId and startsActive are set.
                cart.SetActive(false);
                carts[i] = cart.AddComponent<MineCart>();
                carts[i].stableId = "cart-" + i; carts[i].startsActive = i == 0;
                cart.SetActive(true);
            }
            // The player's feet start beside cart 0, at the entrance.
            FirstPersonController player = Walker(new Vector3(-2.5f, 0f, -18f), out Camera view);
            new GameObject("Screenshots").AddComponent<GameplayScreenshots>();
            var mine = new GameObject("Mine");
            var field = mine.AddComponent<MineCoinField>();
            // The field is flat at y = 0 and spans x -43..43 and z -24..90, one unit inside the
            // walls' inner faces.
            field.Configure(new Bounds(new Vector3(0f, 0f, 33f), new Vector3(86f, 0f, 114f)), Resources.Load<Material>("Mine/CoinSurface"));
            var coins = mine.AddComponent<MineCoinRenderer>();
            coins.Configure(view, null, null, Resources.Load<Material>("Mine/Coins"));
            mine.AddComponent<MineBenchmark>();
            // The progress manager and save store are added to the same Mine object and handed
            // straight to the controller with the field, renderer, player, camera and carts.
            mine.AddComponent<MineLevelController>().Configure(mine.AddComponent<GameProgressManager>(), field, coins,
                mine.AddComponent<MineSaveStore>(), player, view, carts, Resources.Load<Material>("Mine/CoinFlight"));
        }

        // A first-person player, its root at the feet, and its camera at eye height.
        private static FirstPersonController Walker(Vector3 feet, out Camera view)
        {
            // Listing CharacterController in the constructor adds it before FirstPersonController,
            // which can then find it.
            var player = new GameObject("Player", typeof(CharacterController)).AddComponent<FirstPersonController>();
            player.transform.position = feet;
            // With the default height of 2, a centre 1 up puts the capsule's bottom at the root,
            // that is, at the feet.
            player.GetComponent<CharacterController>().center = Vector3.up;
            view = new GameObject("Player camera", typeof(Camera), typeof(AudioListener)).GetComponent<Camera>();
            // Passing false keeps local coordinates, so the camera ends up 1.6 above the feet.
            view.transform.SetParent(player.transform, false);
            view.transform.localPosition = Vector3.up * 1.6f;
            return player;
        }
    }
}
