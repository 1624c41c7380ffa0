/*
 * Serializable record tying a floor number to its shop terminal, deposit machine, approach point
 * and height.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace GoldDigger
{
    [Serializable] public sealed class GranularLanding
    {
        public int floor;
        public ShopTerminal shop;
        public DepositMachine deposit;
        public UnityEngine.Vector3 approach;
        public float height;
    }
}
