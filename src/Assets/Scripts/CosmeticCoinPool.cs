/*
 * Pre-instantiates a fixed number of hidden coin objects under this transform and lends one out
 * per flight; Return hides a coin and puts it back in the queue. Initialize runs once, lazily from
 * FlyCoin, and only after a prefab is set, so Configure must be called before the first flight for
 * its prefab or capacity to take effect.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GoldDigger
{
    public sealed class CosmeticCoinPool : MonoBehaviour
    {
        [SerializeField] [Min(8)] private int capacity = 96;
        [SerializeField] private CosmeticCoin coinPrefab;
        private readonly Queue<CosmeticCoin> _available = new Queue<CosmeticCoin>();
        private bool _initialized;

        public int AvailableCount => _available.Count;

        public void Configure(CosmeticCoin prefab, int poolCapacity)
        {
            coinPrefab  = prefab;
            // Capacity never drops below 8, which matches the inspector's Min attribute.
            capacity    = Mathf.Max(8, poolCapacity);
        }

        public void Initialize()
        {
            // Without a prefab, no coins are created and _initialized stays false, so a later call
            // can still build the pool.
            if (_initialized || coinPrefab == null) return;
            for (int i = 0; i < capacity; i++)
            {
                CosmeticCoin coin = Instantiate(coinPrefab, transform);
                coin.name = $"Flying Coin {i:00}";
                coin.gameObject.SetActive(false);
                _available.Enqueue(coin);
            }
            _initialized = true;
        }

        /// <summary>
        /// Launches one pooled coin. Returns false when the bounded pool is
        /// exhausted.
        /// </summary>
        public bool FlyCoin(Vector3 origin, Quaternion rotation, Transform target, ToolId tool,
                            float flightDuration, Action onArrived = null, bool exactTarget = false,
                            Vector3? intakeApproach = null, Vector3? excavationCenter = null, bool soundLocalPitch = false,
                            Vector3? trajectoryHorizontalOffset = null, Vector3? trajectoryVerticalOffset = null)
        {
            Initialize();
            // The pool never grows; when every coin is out, no coin flies and the caller gets
            // false.
            if (_available.Count == 0) return false;
            CosmeticCoin coin = _available.Dequeue();
            // Durations are floored at 0.08 s and then jittered by up to ±10%: a 0.5 s request
            // lands between 0.45 and 0.55 s.
            float duration = Mathf.Max(0.08f, flightDuration) * UnityEngine.Random.Range(0.9f, 1.1f);
            coin.Launch(origin, rotation, target, duration, tool, this, onArrived, exactTarget,
                        intakeApproach ?? trajectoryHorizontalOffset, excavationCenter);
            return true;
        }

        internal void Return(CosmeticCoin coin)
        {
            coin.gameObject.SetActive(false);
            _available.Enqueue(coin);
        }
    }
}
