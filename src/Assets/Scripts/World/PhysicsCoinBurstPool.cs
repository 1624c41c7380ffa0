/*
 * Keeps a fixed set of inactive physics coins and turns impacts into bursts of them. Burst
 * reserves surface coins near the hit and launches one pooled coin per reservation. Return later
 * releases or commits that surface coin and puts the coin back in the queue. Initialize builds the
 * pool only once and only with a prefab, while a surface renderer can be supplied on any call.
 * When a granular pile is set, Burst hands the impact to the pile instead.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GoldDigger
{
    public sealed class PhysicsCoinBurstPool : MonoBehaviour
    {
        [SerializeField, Min(8)] private int capacity = 48;
        [SerializeField] private PhysicsBurstCoin coinPrefab;

        private readonly Queue<PhysicsBurstCoin> _available = new Queue<PhysicsBurstCoin>();
        private readonly List<SurfaceCoinRenderer.CoinHit> _reserved = new List<SurfaceCoinRenderer.CoinHit>(28);
        private SurfaceCoinRenderer _surfaceCoins;
        private bool _initialized;
        private GranularCoinPile _granular;

        /// <summary>When a granular pile is set, bursts agitate it instead of launching pooled coins.</summary>
        public void SetGranularPile(GranularCoinPile pile) { _granular = pile; }

        public void Configure(PhysicsBurstCoin prefab, int poolCapacity)
        {
            coinPrefab = prefab;
            // Changing capacity after Initialize has no effect, because the pool is filled only
            // once.
            capacity = Mathf.Max(8, poolCapacity);
        }

        public void Initialize(SurfaceCoinRenderer surfaceCoins = null)
        {
            if (surfaceCoins != null) _surfaceCoins = surfaceCoins;
            if (_initialized || coinPrefab == null) return;
            for (var i = 0; i < capacity; i++)
            {
                var coin = Instantiate(coinPrefab, transform);
                coin.name = $"Physics Burst Coin {i:00}";
                coin.Initialize(this, coin.GetComponent<Rigidbody>());
                coin.gameObject.SetActive(false);
                _available.Enqueue(coin);
            }
            _initialized = true;
        }

        public void Burst(Vector3 point, Vector3 incomingVelocity, int amount)
        {
            if (_granular != null) { _granular.Agitate(point, amount); return; }
            Initialize();
            if (_surfaceCoins == null || _available.Count == 0) return;

            // Caps a burst at 28 coins, the starting size of the reserved list.
            var requested = Mathf.Clamp(amount, 1, 28);
            // Faster impacts launch more coins: a speed of 3 gives 8 + 6 = 14, which is then
            // capped by the requested amount and by the free coins.
            var bounded = Mathf.Clamp(8 + Mathf.RoundToInt(incomingVelocity.magnitude * 2f), 1, requested);
            bounded = Mathf.Min(bounded, _available.Count);
            // Nothing is launched when no surface coin within 1.45 units could be reserved.
            if (_surfaceCoins.ReserveCoinsInRadius(point, 1.45f, bounded, _reserved) == 0) return;
            // Slow or zero-velocity impacts push along world up.
            var dominant = incomingVelocity.sqrMagnitude > .1f ? incomingVelocity.normalized : Vector3.up;

            for (var i = 0; i < _reserved.Count && _available.Count > 0; i++)
            {
                var coin = _available.Dequeue();
                // Combines a random spray, an upward kick and 0.8 along the impact direction.
                var burstVelocity = Random.onUnitSphere * Random.Range(1.5f, 4f) +
                                    Vector3.up * Random.Range(2.5f, 6f) + dominant * .8f;
                // Spin has a magnitude of up to 24 rad/s, and each coin's lifetime is 3.8 to 6.2
                // s.
                coin.Launch(_reserved[i], burstVelocity, Random.insideUnitSphere * 24f, Random.Range(3.8f, 6.2f));
            }
        }

        public void Return(PhysicsBurstCoin coin, bool restoreSurfaceCoin)
        {
            if (_surfaceCoins != null)
            {
                // Expired or failed coins release their surface coin and collected ones commit it,
                // as the restoreSurfaceCoin flag from PhysicsBurstCoin chooses.
                if (restoreSurfaceCoin) _surfaceCoins.ReleaseCoin(coin.SourceCoin);
                else _surfaceCoins.CommitCoin(coin.SourceCoin);
            }
            coin.ResetForPool();
            coin.gameObject.SetActive(false);
            _available.Enqueue(coin);
        }
    }
}
