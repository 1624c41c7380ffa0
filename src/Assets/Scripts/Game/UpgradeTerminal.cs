/*
 * Lists the upgrade branches a terminal offers and forwards rank queries and purchases to
 * GameProgressManager, falling back to its singleton when no manager was injected.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GoldDigger
{
    public sealed class UpgradeTerminal : MonoBehaviour
    {
        [Header("Skill branches sold by this terminal")]
        [SerializeField] private UpgradeDefinition[] branches = UpgradeCatalog.CreateDefaults();
        private GameProgressManager _progress;

        public IReadOnlyList<UpgradeDefinition> Branches => branches ?? System.Array.Empty<UpgradeDefinition>();

        public void Configure(UpgradeDefinition[] definitions)
        {
            // Null is kept as an empty array so Branches never returns null.
            branches = definitions ?? System.Array.Empty<UpgradeDefinition>();
        }

        public void Initialize(GameProgressManager progress)
        {
            _progress = progress;
        }

        public void Interact(GoldDiggerHUD hud)
        {
            EnsureProgress();
            if (_progress != null)
                hud.OpenInfrastructure(GetComponent<TerminalCameraFocus>());
        }
        public int GetRank(UpgradeDefinition branch)
        {
            EnsureProgress();
            // A missing branch or manager reads as rank 0.
            return branch == null || _progress == null ? 0 : _progress.GetUpgradeLevel(branch.Id);
        }

        public bool CanPurchase(UpgradeDefinition branch)
        {
            EnsureProgress();
            return _progress != null && _progress.CanPurchaseUpgrade(branch);
        }

        public bool TryPurchase(UpgradeDefinition branch)
        {
            EnsureProgress();
            return _progress != null && _progress.TryPurchaseUpgrade(branch);
        }

        private void EnsureProgress()
        {
            // Only stores the singleton, with no event subscription, unlike ShopTerminal.
            if (_progress == null) _progress = GameProgressManager.Instance;
        }
    }
}
