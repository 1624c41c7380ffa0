/*
 * Pairs a position with a coin count, and GameSaveData stores an array of these.
 */
using UnityEngine;

namespace GoldDigger
{
    [System.Serializable]
    public struct SpilledGold
    {
        public Vector3 position;
        public int coins;

        public SpilledGold(Vector3 point, int amount)
        {
            position = point;
            coins = amount;
        }
    }
}
