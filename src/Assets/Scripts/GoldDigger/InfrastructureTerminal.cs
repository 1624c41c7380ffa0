/*
 * Data-bound terminal: holds the list of infrastructure projects and forwards rank lookups and
 * purchases to the progress manager, answering 0 or false until a manager is set. Interacting
 * opens the HUD upgrade tree.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GoldDigger
{
    /// <summary>Data-bound terminal for the full infrastructure tree.</summary>
    public sealed class InfrastructureTerminal : MonoBehaviour
    {
        [SerializeField] private InfrastructureDefinition[] projects = InfrastructureCatalog.CreateDefaults();
        private GameProgressManager _progress;
        /// <summary>
        /// A null array is exposed as an empty list.
        /// </summary>
        public IReadOnlyList<InfrastructureDefinition> Projects => projects ?? Array.Empty<InfrastructureDefinition>();
        public void Configure(InfrastructureDefinition[] definitions) => projects = definitions ?? Array.Empty<InfrastructureDefinition>();
        public void Initialize(GameProgressManager progress) => _progress = progress;

        public void Interact(GoldDiggerHUD hud)
        {
            // Falls back to the shared GameProgressManager instance when Initialize was never
            // called; without either, the tree stays closed.
            if (_progress == null) _progress = GameProgressManager.Instance;
            if (_progress != null) hud.OpenUpgradeTree();
        }

        public int GetRank(InfrastructureDefinition project) => project == null || _progress == null
            ? 0 : _progress.GetInfrastructureLevel(project.Id);
        public bool CanPurchase(InfrastructureDefinition project) => _progress != null && _progress.CanPurchaseInfrastructure(project);
        public bool TryPurchase(InfrastructureDefinition project) => _progress != null && _progress.TryPurchaseInfrastructure(project);
    }
}
