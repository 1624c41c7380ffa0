/*
 * Shows or hides every renderer and collider under this object, including inactive ones, depending
 * on whether an infrastructure feature has reached requiredRank. It re-evaluates on each
 * ProgressChanged, and work is skipped unless the level changed. For additional deposit stations,
 * the level is requiredRank when that station number is unlocked and 0 otherwise.
 */
using UnityEngine;

namespace GoldDigger
{
    public sealed class InfrastructureFeatureVisual : MonoBehaviour
    {
        [SerializeField] private InfrastructureUpgradeId feature;
        [SerializeField, Min(1)] private int requiredRank = 1;

        private GameProgressManager _progress;
        private Renderer[] _renderers;
        private Collider[] _colliders;
        private int _lastRank = -1;

        public void Configure(InfrastructureUpgradeId upgrade, int rank)
        {
            feature = upgrade;
            // Ranks below 1 are raised to 1.
            requiredRank = Mathf.Max(1, rank);
        }

        public void Initialize(GameProgressManager progress)
        {
            // Drops any earlier subscription so that calling Initialize again does not
            // double-subscribe.
            if (_progress != null) _progress.ProgressChanged -= Refresh;
            _progress = progress;
            _renderers = GetComponentsInChildren<Renderer>(true);
            _colliders = GetComponentsInChildren<Collider>(true);
            // Resetting to −1, which no level equals, forces the next Refresh to apply visibility.
            _lastRank = -1;
            _progress.ProgressChanged += Refresh;
            Refresh();
        }

        private void Refresh()
        {
            var level = _progress == null ? 0 :
                feature == InfrastructureUpgradeId.AdditionalDepositStations
                ? (_progress.IsDepositStationUnlocked(requiredRank) ? requiredRank : 0)
                : _progress.GetInfrastructureLevel(feature);
            if (level == _lastRank) return;
            _lastRank = level;
            var shouldBeActive = level >= requiredRank;
            foreach (var renderer in _renderers) renderer.enabled = shouldBeActive;
            foreach (var visualCollider in _colliders) visualCollider.enabled = shouldBeActive;
        }

        private void OnDestroy()
        {
            if (_progress != null) _progress.ProgressChanged -= Refresh;
        }
    }
}
