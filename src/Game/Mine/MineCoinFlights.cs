// Declared for the build with the members its callers use; the coin flights' real work is written in a later issue.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GoldDigger.Mine
{
    public sealed class MineCoinFlights : MonoBehaviour
    {
        public void Initialize(Transform intake, Camera view, Material material, Mesh mesh) => throw new NotImplementedException();
        public void Spawn(List<MineCoinPose> coins, float scale, float duration) => throw new NotImplementedException();
    }
}
