// Declared for the build with the members its callers use; the discovery's real work is written in a later issue.
using System;
using UnityEngine;

namespace GoldDigger
{
    public sealed class BuriedDiscovery : MonoBehaviour
    {
        public void Initialize(CoinFieldManager coins, GameProgressManager progress) => throw new NotImplementedException();
    }
}
