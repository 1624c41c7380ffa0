using UnityEngine;
using UnityStandIn;
using Xunit;

namespace GoldDigger.Tests
{
    // The game's own pickup aim over the physics stand-in, in a scene built here from primitives.
    public class PhysicsTests
    {
        static GameObject Block(string name, Vector3 at, Vector3 size)
        {
            GameObject block = GameObject.CreatePrimitive(PrimitiveType.Cube);
            block.name = name;
            block.transform.position = at;
            block.transform.localScale = size;
            return block;
        }

        static FirstPersonController Player(Vector3 at)
        {
            var body = new GameObject("Player");
            body.transform.position = at;
            var view = new GameObject("View");
            view.transform.SetParent(body.transform, false);
            // The eye sits .7 above the body; the test ray starts at the body itself, at y 1.
            view.transform.localPosition = Vector3.up * .7f;
            var player = body.AddComponent<FirstPersonController>();
            player.Initialize(view.transform);
            return player;
        }

        [Fact]
        public void PickupAssistFindsACoinBesideTheAimButNotOneBehindAWall()
        {
            using var game = new Game();
            FirstPersonController player = Player(new Vector3(0f, 1f, 0f));
            // A .05 cube centred .15 to the side: its near face is .125 off the forward ray, so a
            // plain cast misses it.
            GameObject coin = Block("Loose coin", new Vector3(.15f, 1f, 2f), Vector3.one * .05f);
            coin.AddComponent<LooseCoinPickup>();
            var ray = new Ray(player.transform.position, Vector3.forward);
            var cast = new PlayerWorldRaycast();
            Assert.False(cast.Cast(player.transform, ray, 3.5f, QueryTriggerInteraction.Ignore, out _));
            Assert.True(cast.CastPickup(player.transform, ray, 3.5f, out RaycastHit hit));
            Assert.Same(coin.GetComponent<Collider>(), hit.collider);
            // Stands between the player and the coin at z 2, wide enough to cross the ray.
            Block("Glass", new Vector3(0f, 1f, 1.5f), new Vector3(2f, 2f, .1f));
            Assert.True(cast.CastPickup(player.transform, ray, 3.5f, out hit));
            // The assist stops at the wall rather than reaching past it.
            Assert.Equal("Glass", hit.collider.name);
        }
    }
}
