using UnityEngine;

namespace GoldDigger
{
    /// <summary>
    /// Something buried in the pile (the shop's board). It watches the coin columns over and around
    /// its bounds and is discovered once enough of them are dug down to its base.
    /// </summary>
    public sealed class BuriedDiscovery : MonoBehaviour
    {
        public const int ProbesPerSide = 5;
        public const float CheckInterval = .25f;
        [SerializeField, Min(0f)] private float clearance = .5f;
        [SerializeField, Range(0f, 1f)] private float exposedShare = .8f;
        private CoinFieldManager _coins;
        private GameProgressManager _progress;
        private float _nextCheck;

        public bool IsDiscovered => _progress != null && _progress.ShopDiscovered;

        public void Initialize(CoinFieldManager coins, GameProgressManager progress)
        {
            _coins = coins; _progress = progress;
            Check();
        }

        private void Update()
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckInterval;
            Check();
        }

        private void Check()
        {
            if (_coins == null || IsDiscovered || _progress == null || ExposedShare() < exposedShare) return;
            _progress.DiscoverShop();
        }

        // The share of probe columns over its bounds, grown by the clearance, whose coins lie no higher than its base.
        public float ExposedShare()
        {
            var owned = GetComponentInChildren<Collider>();
            Bounds area = owned != null ? owned.bounds : new Bounds(transform.position, Vector3.zero);
            area.Expand(new Vector3(clearance * 2f, 0f, clearance * 2f));
            int exposed = 0;
            for (int i = 0; i < ProbesPerSide; i++)
                for (int j = 0; j < ProbesPerSide; j++)
                {
                    var probe = new Vector3(Mathf.Lerp(area.min.x, area.max.x, i / (ProbesPerSide - 1f)), area.min.y,
                        Mathf.Lerp(area.min.z, area.max.z, j / (ProbesPerSide - 1f)));
                    if (!_coins.TryGetColumn(probe, out int x, out int z) || _coins.GetColumnSurfacePosition(x, z).y <= area.min.y) exposed++;
                }
            return exposed / (float)(ProbesPerSide * ProbesPerSide);
        }
    }
}
