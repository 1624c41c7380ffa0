/*
 * Turns hard hits of a thrown physics object against the coin field into a pooled coin burst and
 * an impact sound, so Initialize must supply the pool and audio before collisions occur.
 */
using UnityEngine;

namespace GoldDigger
{
    [RequireComponent(typeof(Rigidbody), typeof(Collider))]
    public sealed class ThrowableObject : MonoBehaviour
    {
        private Rigidbody _body;
        private PhysicsCoinBurstPool _burstPool;
        private GameAudio _audio;
        private float _nextImpact;

        public Rigidbody Body => _body;

        public void Initialize(CoinFieldManager field, GameProgressManager progress,
            PhysicsCoinBurstPool burstPool, GameAudio audio, GoldDiggerHUD hud)
        {
            _body = GetComponent<Rigidbody>();
            _burstPool = burstPool;
            _audio = audio;
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (Time.time < _nextImpact || collision.relativeVelocity.magnitude < 2.6f
                || collision.collider.GetComponentInParent<CoinFieldManager>() == null) return;
            // A 0.35 s cooldown keeps one bounce or scrape from firing repeated bursts.
            _nextImpact = Time.time + 0.35f;
            Vector3 impact = collision.contactCount > 0
                ? collision.GetContact(0).point : transform.position;
            float speed = collision.relativeVelocity.magnitude;
            // Coin count scales with impact speed: 5 gives 11, a minimum hit of 2.6 is raised to
            // 8, and 20 caps at 28.
            int count = Mathf.Clamp(Mathf.RoundToInt(speed * 2.2f), 8, 28);
            _burstPool.Burst(impact, -collision.relativeVelocity, count);
            _audio.PlayPileImpact(speed);
        }
    }
}
