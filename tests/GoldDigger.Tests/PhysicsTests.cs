using UnityEngine;
using UnityStandIn;
using Xunit;

namespace GoldDigger.Tests
{
    // The game's own movement and aiming code over the physics stand-in, in a scene built here from primitives.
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
            view.transform.localPosition = Vector3.up * .7f;
            var player = body.AddComponent<FirstPersonController>();
            player.Initialize(view.transform);
            return player;
        }

        [Fact]
        public void ThePlayerFallsOntoTheFloorThenWalksUntilAWallStopsIt()
        {
            using var game = new Game();
            Block("Floor", new Vector3(0f, -.5f, 0f), new Vector3(40f, 1f, 40f));
            Block("Wall", new Vector3(0f, 2f, 6f), new Vector3(10f, 4f, 1f));
            FirstPersonController player = Player(new Vector3(0f, 4f, 0f));
            var controller = player.GetComponent<CharacterController>();
            game.Run("frames 90");
            Assert.True(controller.isGrounded);
            Assert.Equal(1.08f, player.transform.position.y, 2);
            game.Run("key down w", "frames 120", "key up w", "frames 2");
            Assert.Equal(5.5f - .58f, player.transform.position.z, 2);
            Assert.Equal(1.08f, player.transform.position.y, 2);
            Assert.True(controller.isGrounded);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void WorldRaySkipsThePlayerAndIgnoredTriggersAndStopsAtTheNearestSurface()
        {
            using var game = new Game();
            FirstPersonController player = Player(new Vector3(0f, 1f, 0f));
            GameObject trigger = Block("Doorway trigger", new Vector3(0f, 1f, 2f), new Vector3(2f, 2f, .2f));
            trigger.GetComponent<Collider>().isTrigger = true;
            GameObject crate = Block("Crate", new Vector3(0f, 1f, 3f), Vector3.one);
            Block("Back wall", new Vector3(0f, 1f, 6f), new Vector3(4f, 4f, 1f));
            var ray = new Ray(player.transform.position, Vector3.forward);
            var cast = new PlayerWorldRaycast();
            Assert.True(cast.Cast(player.transform, ray, 10f, QueryTriggerInteraction.Ignore, out RaycastHit hit));
            Assert.Equal("Crate", hit.collider.name);
            Assert.Equal(2.5f, hit.distance, 3);
            Assert.Equal(Vector3.back, hit.normal);
            Assert.True(cast.Cast(player.transform, ray, 10f, QueryTriggerInteraction.Collide, out hit));
            Assert.Same(trigger.GetComponent<Collider>(), hit.collider);
            crate.layer = 2;
            Assert.True(cast.Cast(player.transform, ray, 10f, QueryTriggerInteraction.Ignore, out hit));
            Assert.Equal("Back wall", hit.collider.name);
            crate.layer = 0;
            crate.SetActive(false);
            Assert.True(cast.Cast(player.transform, ray, 10f, QueryTriggerInteraction.Ignore, out hit));
            Assert.Equal("Back wall", hit.collider.name);
            Assert.False(cast.Cast(player.transform, ray, 4f, QueryTriggerInteraction.Ignore, out _));
        }

        [Fact]
        public void PickupAssistFindsACoinBesideTheAimButNotOneBehindAWall()
        {
            using var game = new Game();
            FirstPersonController player = Player(new Vector3(0f, 1f, 0f));
            GameObject coin = Block("Loose coin", new Vector3(.15f, 1f, 2f), Vector3.one * .05f);
            coin.AddComponent<LooseCoinPickup>();
            var ray = new Ray(player.transform.position, Vector3.forward);
            var cast = new PlayerWorldRaycast();
            Assert.False(cast.Cast(player.transform, ray, 3.5f, QueryTriggerInteraction.Ignore, out _));
            Assert.True(cast.CastPickup(player.transform, ray, 3.5f, out RaycastHit hit));
            Assert.Same(coin.GetComponent<Collider>(), hit.collider);
            Block("Glass", new Vector3(0f, 1f, 1.5f), new Vector3(2f, 2f, .1f));
            Assert.True(cast.CastPickup(player.transform, ray, 3.5f, out hit));
            Assert.Equal("Glass", hit.collider.name);
        }
    }
}
