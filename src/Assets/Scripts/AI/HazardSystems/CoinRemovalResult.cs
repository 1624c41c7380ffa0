/*
 * Immutable record of one coin removal: coins taken, cells changed and a world position.
 */
using UnityEngine;

namespace GoldDigger
{
    public readonly struct CoinRemovalResult
    {
        public readonly int Coins;
        public readonly int CellsChanged;
        public readonly Vector3 WorldPosition;

        /// <summary>
        /// True only when coins were taken; changed cells with zero coins still count as nothing
        /// removed.
        /// </summary>
        public bool RemovedAnything => Coins > 0;

        public CoinRemovalResult(int coins, int cellsChanged, Vector3 worldPosition)
        {
            Coins = coins;
            CellsChanged = cellsChanged;
            WorldPosition = worldPosition;
        }
    }
}
